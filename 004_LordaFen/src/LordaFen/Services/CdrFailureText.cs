/*
 * Turns CDR file error codes into user-facing Chinese messages. A caller-supplied override table
 * is consulted first, then the built-in map, then the caller's fallback, and finally the generic
 * retry text.
 */
using System.Collections.Generic;

namespace LordaFen.Services
{
    /// <summary>CDR 文件类失败码文案映射（TASK-402-04）。</summary>
    public static class CdrFailureText
    {
        /// <summary>
        /// Last-resort text, returned when the code is null or found in neither table and the
        /// caller passes no fallback.
        /// </summary>
        public const string Fallback = "操作失败，请重试";

        /// <summary>
        /// Keys use the default case-sensitive comparer, so codes must match exactly. Several
        /// numeric and protocol codes share one message; for example, both 000x0806 and
        /// SRV_IMPORT_FILE_DUPLICATE give the duplicate-file-name text.
        /// </summary>
        private static readonly Dictionary<string, string> Map =
            new Dictionary<string, string>()
            {
                ["000x0801"] = "文件过大，请选择小于 1GB 的文件",
                ["000x08102"] = "文件数量过多，一次最多选择 1000 个文件",
                ["000x0802"] = "文件格式不支持，仅支持 CDR/CDT/CDRW/PNG/JPG/JPEG",
                ["E__USER_FILE_UPLOAD_PROTOCOL__FILEFORMAT_AND_FUNCTION_MISSMATCH"] = "文件格式不支持，仅支持 CDR/CDT/CDRW/PNG/JPG/JPEG",
                ["000x0804"] = "文件名不合法或无法识别",
                ["000x0805"] = "文件不存在或无读取权限",
                ["000x0803"] = "文件版本过低，仅支持 CorelDRAW 10 及以上版本",
                ["E__USER_FILE_UPLOAD_PROTOCOL__UNSUPPORT_TAG_FORMAT"] = "文件版本过低，仅支持 CorelDRAW 10 及以上版本",
                ["E__USER_FILE_UPLOAD_PROTOCOL__UNSUPPORT_CDR_FORMAT"] = "文件版本过低，仅支持 CorelDRAW 10 及以上版本",
                ["E__USER_FILE_UPLOAD_PROTOCOL__INVALID_OLEDOCUMENT_DATA"] = "文件不完整或已损坏",
                ["E__USER_FILE_UPLOAD_PROTOCOL__FAILED_TO_DETECTED_FORMAT"] = "文件格式不支持，仅支持 CDR/CDT/CDRW/PNG/JPG/JPEG",
                ["E__USER_FILE_UPLOAD_PROTOCOL__FILE_DELETEED"] = "文件已被删除或移动",
                ["000x0807"] = "文件已损坏或格式不被支持",
                ["000x0806"] = "存在重复文件名，请重命名后再上传",
                ["SRV_IMPORT_FILE_DUPLICATE"] = "存在重复文件名，请重命名后再上传",
                ["E_BS_CORELDRAW_INTERNAL"] = "上传失败，请重试或联系客服",
                ["SRV_CONVERT_BAD_PHASE"] = "操作未生效，请稍后重试",
                ["SRV_CONVERT_PHASE_TRANSITION"] = "操作失败，请刷新后重试",
                ["SRV_CONVERT_SAVE_SOURCE_MISSING"] = "请先保存当前文件后再尝试",
                ["SRV_CONVERT_REGENERATE_FAILED"] = "重新生成封面失败，请稍后重试",
            };

        public static string Describe(
            string errorCode,
            IDictionary<string, string> overrides = null,
            string fallback = null)
        {
            // A null code skips both lookups, since TryGetValue throws on a null key, so
            // Describe(null) yields the fallback.
            if (errorCode != null)
            {
                if (overrides != null && overrides.TryGetValue(errorCode, out var o))
                    return o;
                if (Map.TryGetValue(errorCode, out var m))
                    return m;
            }
            return fallback ?? Fallback;
        }
    }
}
