using System.Windows.Controls;
using System.Windows.Input;

namespace LordaFen.Views.TaskCenter
{
    public partial class TaskCardView : UserControl
    {
        public TaskCardView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Click on the card row → load the task's details for server tasks. Clicks that
        /// originated on a Button inside the card are ignored.
        /// </summary>
        private void OnContentClick(object sender, MouseButtonEventArgs e)
        {
            // Walks up the visual tree from the clicked element. Any Button ancestor means the
            // click belongs to that button, so no details are loaded.
            var src = e.OriginalSource as System.Windows.DependencyObject;
            while (src != null)
            {
                if (src is System.Windows.Controls.Button) return;
                src = System.Windows.Media.VisualTreeHelper.GetParent(src);
            }
            if (!(sender is System.Windows.FrameworkElement fe)) return;
            if (!(fe.DataContext is LordaFen.ViewModels.Tasks.TaskItemViewModel vm)) return;
            // Details are loaded only for server tasks. LoadDetailAsync is started without being
            // awaited.
            if (!vm.IsServerTask) return;
            TaskListViewModel.GetInstance().LoadDetailAsync(vm.TaskId);
        }
    }
}
