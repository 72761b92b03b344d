namespace DrareriaShared.UI.Services
{
    /// <summary>
    /// Light is 0 and so is the enum's default value.
    /// </summary>
    public enum DrareriaTheme
    {
        Light,
        Dark
    }
}
