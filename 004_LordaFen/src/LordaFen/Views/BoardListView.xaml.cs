using System.Windows;
using System.Windows.Controls;

namespace LordaFen.Views
{
    /// <summary>
    /// 画布窗口中的“我的画板”列表：新建、打开、重命名、删除画板。
    /// </summary>
    public partial class BoardListView : UserControl
    {
        /// <summary>
        /// The same instance is both the DataContext and what GetViewModel returns, so code outside
        /// sees the state the view is bound to.
        /// </summary>
        private readonly BoardListViewModel _viewModel = new BoardListViewModel();

        public BoardListView()
        {
            InitializeComponent();
            DataContext = _viewModel;
        }

        internal BoardListViewModel GetViewModel()
        {
            return _viewModel;
        }

        /// <summary>重新读取画板目录。</summary>
        public void RefreshBoards()
        {
            _viewModel.Reload();
        }

        /// <summary>
        /// Null when the sender is not a FrameworkElement or its DataContext is not a board card;
        /// each handler must allow for that.
        /// </summary>
        private static CanvasBoardCardViewModel CardOf(object sender)
        {
            return (sender as FrameworkElement)?.DataContext as CanvasBoardCardViewModel;
        }

        private void OnCreateClick(object sender, RoutedEventArgs e)
        {
            _viewModel.CreateBoard(null);
        }

        private void OnOpenClick(object sender, RoutedEventArgs e)
        {
            // OpenBoard is called even when no card was found, so it receives null in that case.
            _viewModel.OpenBoard(CardOf(sender));
        }

        private void OnRenameClick(object sender, RoutedEventArgs e)
        {
            CanvasBoardCardViewModel card = CardOf(sender);
            if (card != null)
            {
                // The new name is read from the card itself, so a rename uses whatever value is
                // currently bound to card.Name.
                _viewModel.RenameBoard(card, card.Name);
            }
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            CanvasBoardCardViewModel card = CardOf(sender);
            // Info supplies the name shown in the confirmation, so a card without Info is never
            // deleted.
            if (card == null || card.Info == null)
            {
                return;
            }
            // Only OK deletes the board. Cancel or closing the box leaves it in place.
            if (MessageBox.Show("确定删除画板“" + card.Info.DisplayName + "”？", "删除画板", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
            {
                return;
            }
            _viewModel.DeleteBoard(card);
        }

        private void OnMoreClick(object sender, RoutedEventArgs e)
        {
            _viewModel.LoadMore();
        }
    }
}
