// Stand-in for MaterialDesignThemes' DialogSession: one dialog shown on a DialogHost, until it is closed.
using System.Threading.Tasks;

namespace MaterialDesignThemes.Wpf
{
    public class DialogSession
    {
        private readonly DialogHost host;
        private readonly TaskCompletionSource<object> completion = new TaskCompletionSource<object>();

        internal DialogSession(DialogHost host, object content)
        {
            this.host = host;
            this.Content = content;
        }

        public object Content { get; }

        public bool IsEnded { get; private set; }

        internal Task<object> Task => this.completion.Task;

        public void Close()
        {
            this.host.CloseSession(this, null);
        }

        public void Close(object parameter)
        {
            this.host.CloseSession(this, parameter);
        }

        internal void End(object parameter)
        {
            this.IsEnded = true;
            this.completion.TrySetResult(parameter);
        }
    }
}
