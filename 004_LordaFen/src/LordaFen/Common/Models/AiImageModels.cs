/*
 * Models for the AI image feature: a selectable API version option for UI binding, and JSON
 * records for saved favorites, request history and input asset references. The favorites and
 * history file records each wrap a list of entries with a schema version. Each entry carries a
 * request snapshot. Newtonsoft attributes fix the JSON key names, and defaults keep fresh objects
 * free of null strings and lists.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;

namespace LordaFen.Common.Models
{
    /// <summary>
    /// Derives from the MvvmLight ViewModelBase, but only IsSelected raises change notification;
    /// Key, Label, Description and Cost are plain properties.
    /// </summary>
    public class AiImageApiVersionOption : ViewModelBase
    {
        private bool _isSelected;

        public string Key { get; set; }

        public string Label { get; set; }

        public string Description { get; set; }

        public int Cost { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Setting the same value raises nothing.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }
    }

    public sealed class AiImageFavoriteEntryDto
    {
        /// <summary>
        /// Each new instance gets a fresh 32-hex-digit id without hyphens; on deserialization an
        /// "id" present in the JSON replaces it.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Defaults to local time at construction, not UTC.
        /// </summary>
        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        [JsonProperty("displayName")]
        public string DisplayName { get; set; } = string.Empty;

        [JsonProperty("requiresInputAssets")]
        public bool RequiresInputAssets { get; set; }

        [JsonProperty("referenceImageCount")]
        public int ReferenceImageCount { get; set; }

        /// <summary>
        /// A new entry starts with an empty snapshot, never null.
        /// </summary>
        [JsonProperty("snapshot")]
        public AiImageRequestSnapshot Snapshot { get; set; } = new AiImageRequestSnapshot();
    }

    public sealed class AiImageFavoritesFileDto
    {
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        [JsonProperty("items")]
        public List<AiImageFavoriteEntryDto> Items { get; set; } = new List<AiImageFavoriteEntryDto>();
    }

    public sealed class AiImageHistoryEntryDto
    {
        [JsonProperty("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        [JsonProperty("createdAt")]
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        [JsonProperty("snapshot")]
        public AiImageRequestSnapshot Snapshot { get; set; } = new AiImageRequestSnapshot();
    }

    public sealed class AiImageHistoryFileDto
    {
        [JsonProperty("schemaVersion")]
        public int SchemaVersion { get; set; } = 1;

        [JsonProperty("items")]
        public List<AiImageHistoryEntryDto> Items { get; set; } = new List<AiImageHistoryEntryDto>();
    }

    /// <summary>
    /// Points at one input file for a request, with its asset type, path, display name and role.
    /// </summary>
    public sealed class AiImageInputAssetRef
    {
        [JsonProperty("type")]
        public AiImageInputAssetType Type { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; } = string.Empty;

        [JsonProperty("displayName")]
        public string DisplayName { get; set; } = string.Empty;

        /// <summary>"reference" for a reference image the user chose.</summary>
        [JsonProperty("role")]
        public string Role { get; set; } = string.Empty;
    }
}
