namespace DrareriaShared.UI.Models
{
    /// <summary>How a new store is applied for: by an administrator, or by the owner themselves.</summary>
    public enum StoreCreateMode
    {
        SelfApplication,
        AdminApplication
    }
}
