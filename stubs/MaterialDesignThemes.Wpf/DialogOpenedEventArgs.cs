// Stand-in for MaterialDesignThemes' DialogOpenedEventArgs: raised with the session when a DialogHost opens.
using System;

namespace MaterialDesignThemes.Wpf
{
    public class DialogOpenedEventArgs : EventArgs
    {
        public DialogOpenedEventArgs(DialogSession session)
        {
            this.Session = session;
        }

        public DialogSession Session { get; }
    }
}
