namespace LordaFen.Services.ImageTools;

/// <summary>
/// The default kinds of a downloaded result: its MIME type when the reply names none, and the
/// extension of a file of unknown type.
/// </summary>
public static class FileKinds
{
    public const string Png = "image/png";
    public const string Bin = ".bin";
}
