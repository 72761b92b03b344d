namespace DrareriaShared.UI.Services
{
    /// <summary>The colour families of the light theme.</summary>
    public enum CoraPalette
    {
        Teal,
        Iris,
        Sand,
        Cherry,
        Peach
    }
}
