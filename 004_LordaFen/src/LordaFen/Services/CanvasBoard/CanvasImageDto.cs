using Newtonsoft.Json;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// The `image` member of an image object.
    /// </summary>
    public sealed class CanvasImageDto
    {
        /// <summary>
        /// Json.NET can build the object through this parameterless constructor. Members absent
        /// from the JSON keep their defaults: null strings and zero sizes.
        /// </summary>
        public CanvasImageDto() { }

        [JsonProperty("artifactId")]
        public string ArtifactId { get; set; }
        /// <summary>Local path of the image file.</summary>
        [JsonProperty("localFile")]
        public string LocalFile { get; set; }
        [JsonProperty("pixelWidth")]
        public int PixelWidth { get; set; }
        [JsonProperty("pixelHeight")]
        public int PixelHeight { get; set; }
    }

    /// <summary>
    /// The decision whether an image may be added to the board, as pure data.
    /// </summary>
    public static class CanvasImportPolicy
    {
        public static AddImageRefusal Evaluate(bool boardActive, bool maskSession, bool readOnly)
        {
            // The order sets precedence: a missing board wins over a mask session, which wins over
            // read-only.
            if (!boardActive)  return AddImageRefusal.NoBoard;
            if (maskSession)   return AddImageRefusal.MaskSession;
            if (readOnly)      return AddImageRefusal.ReadOnly;
            return AddImageRefusal.None;
        }

        /// <summary>
        /// Whether the refusal should be SAID rather than silently ignored.
        /// </summary>
        public static bool ShouldAnnounce(AddImageRefusal refusal)
        {
            // None and NoBoard stay silent. Every other refusal is shown to the user.
            return refusal != AddImageRefusal.None && refusal != AddImageRefusal.NoBoard;
        }
    }
}
