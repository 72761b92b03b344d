// Stand-in for MaterialDesignThemes' PackIconKind: the icon names the views and view models use.
namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        AlertCircleOutline,
        Check,
        CheckCircleOutline,
        Close,
        ContentSave,
        Delete,
        DeleteOutline,
        Edit,
        FileImage,
        FolderOpen,
        FolderSearchOutline,
        HelpCircleOutline,
        ImagePlus,
        OpenInNew,
        Pencil,
        Plus,
        Refresh,
        Upload,
        WindowMaximize,
        WindowRestore
    }
}
