using System;
using System.Threading.Tasks;
using DrareriaInterface.Cdr;
using LordaFen.Common;
using Newtonsoft.Json.Linq;

namespace LordaFen.Services.ImageTools {
    public static partial class WatermarkRemoveSubmit {
        /// <summary>The result image: results.image, data.image or image (also *_url); null when none.</summary>
        public static string ReadDirectImageUrl(JObject response) {
            // The paths are tried in this order, so a value under results wins over one under
            // data, and one under data wins over a top-level one.
            return FirstText(response, "results.image", "results.image_url", "data.image", "data.image_url", "image", "image_url");
        }

        public static string ReadTaskId(JObject response) {
            return FirstText(response, "results.task_id", "data.task_id", "task_id", "taskId");
        }

        public static string ReadStateDetail(JObject response) {
            return FirstText(response, "results.state_detail", "data.state_detail", "state_detail", "message");
        }

        /// <summary>
        /// Returns the first path that holds a non-blank scalar. JSON null, objects and arrays are
        /// passed over, so a nested object at a path never comes back as JSON text. A null response
        /// gives null.
        /// </summary>
        private static string FirstText(JObject response, params string[] paths) {
            if (response == null) return null;
            foreach (string path in paths) {
                JToken token = response.SelectToken(path);
                if (token != null && token.Type != JTokenType.Null && token.Type != JTokenType.Object && token.Type != JTokenType.Array) {
                    string text = token.ToString();
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes the watermark of the selected bitmap: upload, submit, poll, download, and the
        /// result is placed over the original.
        /// </summary>
        public static async Task SubmitFromSelectionAsync(ICdrService cdrService, IntPtr hwnd) {
            // The exported shapes are kept so the result can be placed where the original sits. On
            // failure, reason holds the message to show.
            string sourcePath = SelectedBitmapExport.Export(cdrService, true, ".png", 4096, out var shapes, out var reason);
            if (sourcePath == null) {
                ToastNotifier.ShowToast(hwnd, reason, true, 3000);
                return;
            }
            BusyIndicator.Show(hwnd, "去水印处理中…");
            try {
                // Upload, submit, poll and download run on a pool thread. The outer await keeps
                // the captured context, so the import below resumes there.
                string resultPath = await Task.Run(async () => {
                    string imageUrl = await TempFileUploader.UploadAsync(sourcePath, "去水印", null, null).ConfigureAwait(false);
                    string taskId = Submit(imageUrl, out string directUrl);
                    // A direct URL in the submit response skips polling.
                    string resultUrl = !string.IsNullOrWhiteSpace(directUrl) ? directUrl : PollResult(taskId);
                    if (string.IsNullOrWhiteSpace(resultUrl)) throw new Exception("去水印结果为空。");
                    return DownloadHelper.DownloadFileSync(NormalizeResultUrl(resultUrl), "去水印", ".png", "watermark");
                });
                bool imported = cdrService.ImportFile(resultPath, SelectedBitmapExport.PlacementOf(shapes));
                ToastNotifier.ShowToast(hwnd, imported ? "去水印完成" : "去水印完成，置入 CorelDRAW 失败：" + resultPath, !imported, 3000);
            }
            catch (Exception ex) {
                ToastNotifier.ShowToast(hwnd, ex.Message, true, 3500);
            }
            finally {
                BusyIndicator.Hide();
            }
        }
    }
}
