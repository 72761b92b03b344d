/*
 * Uploads one local file through FileUploadPipeline and returns the URL the pipeline reports. The
 * caller may inject the HTTP channel and the object putter. Otherwise the bridge channel and a new
 * OssDirectUploader are used. A FileRecordException is logged and turned into
 * LoginRequiredException or a plain Exception, while other exceptions pass through unchanged.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Services;
using SilverUtil.FileUpload;
using SilverUtil.Logging;
using static StringTable;

namespace LordaFen.Common {
    /// <summary>
    /// 把一个本地文件上传到服务器，返回可请求的完整 URL。
    ///
    /// 实质是 SilverUtil.FileUpload.FileUploadPipeline 的薄门面。
    /// </summary>
    public static class TempFileUploader {
        /// <summary>
        /// 整条上传超时（毫秒），交由 FileUploadPipeline 统一管理。
        /// </summary>
        public const int TimeoutMilliseconds = 120000;

        /// <param name="localPath">源文件本地绝对路径，文件必须已存在。</param>
        /// <param name="logCategory">日志记录类别标签。</param>
        /// <param name="http">测试替身通道；null 时取 AttachBridge.Services.Http。</param>
        /// <param name="putter">测试替身 OSS 直传客户端；null 时取 SilverUtil.FileUpload.OssDirectUploader 的实例。</param>
        public static async Task<string> UploadAsync(string localPath, string logCategory
            , IDrareriaHttpClient http = null
            , IOssObjectPutter putter = null) {
            // These checks run before any logging or network work. A blank or missing path throws
            // FileNotFoundException, with an empty file name when the path is null.
            if (string.IsNullOrWhiteSpace(localPath) == true || File.Exists(localPath) == false) {
                throw new FileNotFoundException(bgg(-533175601), localPath ?? string.Empty);
            }
            if (string.IsNullOrWhiteSpace(logCategory)) logCategory = bgg(-533175646);

            var http2 = http ?? AttachBridge.Services.Http;
            // Fails early when neither an injected channel nor a bridge channel exists.
            if (http2 == null) {
                throw new Exception(bgg(-533175664));
            }

            LocalLogger.Write(logCategory, bgg(-533175671) + localPath);

            var pipeline = new FileUploadPipeline(
                new DrareriaHttpFileRecordTransport(http2),
                putter ?? new OssDirectUploader(),
                TimeoutMilliseconds);

            FileRecordUploadResult result;
            try {
                // The key sent with the upload is built from the current local year and month, so
                // uploads in the same month share it.
                result = await pipeline.UploadAsync(localPath, TodayKey()).ConfigureAwait(false);
                LocalLogger.Write(logCategory, bgg(-533175456) + result.FileKey);
            } catch (FileRecordException exception) {
                LocalLogger.Write(logCategory, bgg(-533175457) + exception.Code + bgg(-533175499) + exception.StatusCode + bgg(-533175514) + exception.Message, LogLevel.Debug);
                throw MapException(exception);
            }

            return result.Url;
        }
        private static string TodayKey() {
            var now = DateTime.Now;
            return bgg(-533175534) + now.Year.ToString(bgg(-533175546)) + bgg(-533175539) + now.Month.ToString(bgg(-533175307)) + bgg(-533175539);
        }
        private static Exception MapException(FileRecordException exception) {
            // Status 401 or 403, or code 20001, becomes LoginRequiredException. Any other failure
            // keeps its message, or a bgg fallback when the message is null.
            if ((exception.StatusCode == 401
                || exception.StatusCode == 403
                || exception.Code == 20001)) {
                return new LoginRequiredException(bgg(-533182975));
            }
            return new Exception(exception.Message ?? bgg(-533175300));
        }
    }
}
