/*
 * Defines the JSON shape of a board file; each property is tied to a lowercase key through
 * Newtonsoft attributes. CanvasBoardStore reads it on load and on upsert, and builds it on save.
 */
using System.Collections.Generic;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>Disk DTO for the whole board file.</summary>
    public sealed class CanvasBoardFileDto
    {
        /// <summary>
        /// The initializer stays in place when the JSON has no schemaVersion key, so such a file
        /// reads as version 1.
        /// </summary>
        private int schemaVersion = 1;
        private string boardId;
        private string name;
        /// <summary>
        /// Kept as text. The store writes it with DateTime's round-trip "o" format and never parses
        /// it back here.
        /// </summary>
        private string savedAtUtc;
        private CanvasBoardViewDto view;
        /// <summary>
        /// Null after reading a file with no objects key. Load and UpsertObject both check for
        /// that.
        /// </summary>
        private List<CanvasObjectDto> objects;

        public CanvasBoardFileDto() { }

        [Newtonsoft.Json.JsonProperty("schemaVersion")]
        public int SchemaVersion { get => this.schemaVersion; set => this.schemaVersion = value; }
        [Newtonsoft.Json.JsonProperty("boardId")]
        public string BoardId { get => this.boardId; set => this.boardId = value; }
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get => this.name; set => this.name = value; }
        [Newtonsoft.Json.JsonProperty("savedAtUtc")]
        public string SavedAtUtc { get => this.savedAtUtc; set => this.savedAtUtc = value; }
        [Newtonsoft.Json.JsonProperty("view")]
        public CanvasBoardViewDto View { get => this.view; set => this.view = value; }
        [Newtonsoft.Json.JsonProperty("objects")]
        public List<CanvasObjectDto> Objects { get => this.objects; set => this.objects = value; }
    }
}
