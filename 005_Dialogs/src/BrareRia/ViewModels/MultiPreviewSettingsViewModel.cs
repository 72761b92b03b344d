namespace BrareRia.ViewModels
{
    using Prism.Mvvm;

    /// <summary>
    /// The multi-file preview's settings: how many previews a row holds. A change is saved and
    /// shown by open previews at once.
    /// </summary>
    internal sealed class MultiPreviewSettingsViewModel : BindableBase
    {
        public int ColumnCount
        {
            get { return PreviewSettingsStore.GetPreview().ColumnCount; }
            set
            {
                PreviewSettingsStore.SetZoomLevel(value, true);
                RaisePropertyChanged(nameof(ColumnCount));
            }
        }
    }
}
