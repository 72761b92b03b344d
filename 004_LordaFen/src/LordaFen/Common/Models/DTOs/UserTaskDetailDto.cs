/*
 * Assembles the full view of one user task from JSON: identity and labels as strings, status text,
 * and nested blocks for cover, inputs, result, failure, progress, times and allowed actions. Each
 * block is its own DTO, and Newtonsoft.Json builds the whole tree in one pass from the snake_case
 * keys in the attributes. The input block nests sections, then fields, then artifact attachments,
 * and the result block holds its own artifact list, both using TaskArtifactDto. Every field starts
 * null, so any block the payload omits stays null and must be checked before use.
 */
using System;
using Newtonsoft.Json;

namespace LordaFen.Common.Models.DTOs
{
    /// <summary>
    /// 用户任务详情。
    /// </summary>
    public class UserTaskDetailDto
    {
        /// <summary>
        /// A string, as in TaskStatusDto and RegenerateResponseDto, so ids pass through without
        /// numeric parsing.
        /// </summary>
        private string taskId;
        /// <summary>
        /// Task type and scene are free strings; this class does not restrict them to known values.
        /// </summary>
        private string taskType;
        private string scene;
        /// <summary>
        /// Title, subtitle and description are display text read as sent; any may be null.
        /// </summary>
        private string title;
        private string subtitle;
        private string description;
        /// <summary>
        /// A flat one-line summary, separate from Input, which has its own Summary; nothing here
        /// keeps the two the same.
        /// </summary>
        private string inputSummary;
        /// <summary>
        /// These three use the same JSON keys as TaskStatusDto, so both types read the status
        /// fields of a payload the same way.
        /// </summary>
        private string semanticStatus;
        private string statusText;
        private string statusHint;
        /// <summary>
        /// A TaskCoverDto, whose numbers are all nullable, so the cover may carry only URLs.
        /// </summary>
        private TaskCoverDto cover;
        private TaskInputDto input;
        /// <summary>
        /// Result and Failure are separate objects and the class does not keep them exclusive, so a
        /// payload may fill either, both or neither.
        /// </summary>
        private TaskResultDetailDto result;
        private TaskFailureDto failure;
        /// <summary>
        /// Progress is the same TaskProgressDto that TaskStatusDto uses, but Time is the four-field
        /// TaskTimeDto rather than TaskStatusTimeDto.
        /// </summary>
        private TaskProgressDto progress;
        private TaskTimeDto time;
        /// <summary>
        /// Null when "actions" is absent; if present but missing a flag, that flag reads false.
        /// </summary>
        private TaskActionsDto actions;

        /// <summary>
        /// Parameterless constructor that Newtonsoft.Json calls before setting properties; it sets
        /// nothing, so all seventeen fields begin null.
        /// </summary>
        public UserTaskDetailDto()
        {
        }

        /// <summary>
        /// 任务 ID。
        /// </summary>
        [JsonProperty("task_id")]
        public string TaskId
        {
            get
            {
                return taskId;
            }
            set
            {
                taskId = value;
            }
        }

        /// <summary>
        /// 任务类型。
        /// </summary>
        [JsonProperty("task_type")]
        public string TaskType
        {
            get
            {
                return taskType;
            }
            set
            {
                taskType = value;
            }
        }

        /// <summary>
        /// 场景。
        /// </summary>
        [JsonProperty("scene")]
        public string Scene
        {
            get
            {
                return scene;
            }
            set
            {
                scene = value;
            }
        }

        /// <summary>
        /// 标题。
        /// </summary>
        [JsonProperty("title")]
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }

        /// <summary>
        /// 副标题。
        /// </summary>
        [JsonProperty("subtitle")]
        public string Subtitle
        {
            get
            {
                return subtitle;
            }
            set
            {
                subtitle = value;
            }
        }

        /// <summary>
        /// 描述。
        /// </summary>
        [JsonProperty("description")]
        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        /// <summary>
        /// 输入简介。
        /// </summary>
        [JsonProperty("input_summary")]
        public string InputSummary
        {
            get
            {
                return inputSummary;
            }
            set
            {
                inputSummary = value;
            }
        }

        /// <summary>
        /// 语义状态。
        /// </summary>
        [JsonProperty("semantic_status")]
        public string SemanticStatus
        {
            get
            {
                return semanticStatus;
            }
            set
            {
                semanticStatus = value;
            }
        }

        /// <summary>
        /// 状态文案。
        /// </summary>
        [JsonProperty("status_text")]
        public string StatusText
        {
            get
            {
                return statusText;
            }
            set
            {
                statusText = value;
            }
        }

        /// <summary>
        /// 状态说明。
        /// </summary>
        [JsonProperty("status_hint")]
        public string StatusHint
        {
            get
            {
                return statusHint;
            }
            set
            {
                statusHint = value;
            }
        }

        /// <summary>
        /// 封面。
        /// </summary>
        [JsonProperty("cover")]
        public TaskCoverDto Cover
        {
            get
            {
                return cover;
            }
            set
            {
                cover = value;
            }
        }

        /// <summary>
        /// 输入结构。
        /// </summary>
        [JsonProperty("input")]
        public TaskInputDto Input
        {
            get
            {
                return input;
            }
            set
            {
                input = value;
            }
        }

        /// <summary>
        /// 成果结构。
        /// </summary>
        [JsonProperty("result")]
        public TaskResultDetailDto Result
        {
            get
            {
                return result;
            }
            set
            {
                result = value;
            }
        }

        /// <summary>
        /// 失败详情。
        /// </summary>
        [JsonProperty("failure")]
        public TaskFailureDto Failure
        {
            get
            {
                return failure;
            }
            set
            {
                failure = value;
            }
        }

        /// <summary>
        /// 进度。
        /// </summary>
        [JsonProperty("progress")]
        public TaskProgressDto Progress
        {
            get
            {
                return progress;
            }
            set
            {
                progress = value;
            }
        }

        /// <summary>
        /// 时间。
        /// </summary>
        [JsonProperty("time")]
        public TaskTimeDto Time
        {
            get
            {
                return time;
            }
            set
            {
                time = value;
            }
        }

        /// <summary>
        /// 动作开关。
        /// </summary>
        [JsonProperty("actions")]
        public TaskActionsDto Actions
        {
            get
            {
                return actions;
            }
            set
            {
                actions = value;
            }
        }
    }

}
