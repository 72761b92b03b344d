/*
 * Plain Newtonsoft.Json data shapes for the task list and for input options. Each JsonProperty
 * attribute binds a property to its wire key, so a C# property can be renamed freely, but changing
 * an attribute string breaks deserialization. UserTaskListResponse wraps a page of UserTaskItemDto
 * items with paging numbers and per-status counts. Each item nests cover, result, time and actions
 * objects.
 */
namespace LordaFen.Common.Models.DTOs {
    using Newtonsoft.Json;
    public class UserTaskItemDto {
        [JsonProperty("task_id")]
        public string TaskId { get; set; }
        [JsonProperty("task_type")]
        public string TaskType { get; set; }
        [JsonProperty("scene")]
        public string Scene { get; set; }
        [JsonProperty("title")]
        public string Title { get; set; }
        [JsonProperty("subtitle")]
        public string Subtitle { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("input_summary")]
        public string InputSummary { get; set; }
        /// <summary>
        /// TaskPollPolicy.Classify takes this kind of raw status string. It trims and lower-cases
        /// the value, and treats null, blank or unknown values as pending. StatusText is a separate
        /// field.
        /// </summary>
        [JsonProperty("semantic_status")]
        public string SemanticStatus { get; set; }
        [JsonProperty("status_text")]
        public string StatusText { get; set; }
        [JsonProperty("cover")]
        public TaskCoverDto Cover { get; set; }
        [JsonProperty("result")]
        public TaskResultSummaryDto Result { get; set; }
        [JsonProperty("time")]
        public TaskTimeDto Time { get; set; }
        [JsonProperty("actions")]
        public TaskActionsDto Actions { get; set; }
    }
    public class UserTaskListResponse {
        [JsonProperty("items")]
        public System.Collections.Generic.List<UserTaskItemDto> Items { get; set; }
        [JsonProperty("page")]
        public int Page { get; set; }
        [JsonProperty("page_size")]
        public int PageSize { get; set; }
        [JsonProperty("total")]
        public int Total { get; set; }
        /// <summary>
        /// The three status counts are read as their own wire fields and are not computed from
        /// Items.
        /// </summary>
        [JsonProperty("processing_count")]
        public int ProcessingCount { get; set; }
        [JsonProperty("completed_count")]
        public int CompletedCount { get; set; }
        [JsonProperty("failed_count")]
        public int FailedCount { get; set; }
    }
    public class UserTextInputDto {
        [JsonProperty("enabled")]
        public bool Enabled { get; set; }
        [JsonProperty("label")]
        public string Label { get; set; }
        [JsonProperty("placeholder")]
        public string Placeholder { get; set; }
        [JsonProperty("required")]
        public bool Required { get; set; }
        /// <summary>
        /// Nullable, so a missing or null maxLength stays distinct from an explicit zero. Its key
        /// is camelCase, unlike the snake_case task fields above.
        /// </summary>
        [JsonProperty("maxLength")]
        public System.Nullable<int> MaxLength { get; set; }
    }
    public class VariableOptionDto {
        [JsonProperty("value")]
        public string Value { get; set; }
        [JsonProperty("label")]
        public string Label { get; set; }
        [JsonProperty("promptValue")]
        public string PromptValue { get; set; }
    }
}
