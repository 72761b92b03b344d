// Stand-in for MaterialDesignThemes' DialogSession: one dialog shown on a DialogHost, until it is closed.
using System.Threading.Tasks;

namespace MaterialDesignThemes.Wpf
{
    public class DialogSession
    {
        private readonly TaskCompletionSource<object> completion = new TaskCompletionSource<object>();

        internal DialogSession(object content)
        {
            this.Content = content;
        }

        public object Content { get; }

        internal Task<object> Task => this.completion.Task;

        internal void End(object parameter)
        {
            this.completion.TrySetResult(parameter);
        }
    }
}
