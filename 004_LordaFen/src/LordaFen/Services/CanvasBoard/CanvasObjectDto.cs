using Newtonsoft.Json;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// The on-disk shape of one canvas object.
    /// </summary>
    /// <remarks>
    /// `kind` decides how `image` is interpreted. Field names here ARE the contract, so tightening one
    /// is a conscious, schema-visible change rather than an incidental rename.
    /// </remarks>
    public sealed class CanvasObjectDto
    {
        /// <summary>
        /// Json.NET builds the object through this parameterless constructor. A member missing from
        /// the file keeps its default, so an absent isVisible reads as false (hidden), unlike a new
        /// CanvasObject.
        /// </summary>
        public CanvasObjectDto() { }

        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("kind")]
        public string Kind { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("x")]
        public double X { get; set; }
        [JsonProperty("y")]
        public double Y { get; set; }
        /// <summary>
        /// The saved keys are the JsonProperty strings, so renaming a C# property does not change
        /// the file, but editing a string does.
        /// </summary>
        [JsonProperty("w")]
        public double Width { get; set; }
        [JsonProperty("h")]
        public double Height { get; set; }
        /// <summary>Layer lock.</summary>
        [JsonProperty("isLocked")]
        public bool IsLocked { get; set; }
        /// <summary>Visibility.</summary>
        [JsonProperty("isVisible")]
        public bool IsVisible { get; set; }
        /// <summary>Group membership; null for objects not in a group.</summary>
        [JsonProperty("parentId")]
        public string ParentId { get; set; }
        /// <summary>Work still in flight for this object.</summary>
        [JsonProperty("pendingTaskId")]
        public string PendingTaskId { get; set; }
        /// <summary>Where the pending work delivers.</summary>
        [JsonProperty("pendingRole")]
        public string PendingRole { get; set; }
        /// <summary>
        /// This is null when the file has no image member. How it is read depends on kind.
        /// </summary>
        [JsonProperty("image")]
        public CanvasImageDto Image { get; set; }
    }
}
