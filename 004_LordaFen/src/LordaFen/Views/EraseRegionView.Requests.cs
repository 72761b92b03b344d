using System;
using LordaFen.Bridge;
using LordaFen.Services;
using LordaFen.Services.CanvasBoard;

namespace LordaFen.Views
{
    /// <summary>
    /// The cloud erase and inpaint calls of the erase window, and the install of the local erase
    /// module.
    /// </summary>
    public partial class EraseRegionView
    {
        /// <summary>The local inference module the local erase runs on.</summary>
        private const string EraseModuleName = EraseLocalPolicy.LocalModuleName;

        /// <summary>Sends the erase body to the erase service; the result image's local path.</summary>
        private string RunEraseRequest(string requestJson)
        {
            return RunEditRequest(OperationCatalog.Find(OperationCatalog.Erase), requestJson);
        }

        /// <summary>Sends the inpaint body to the inpaint service; the result image's local path.</summary>
        private string RunInpaintRequest(string requestJson)
        {
            return RunEditRequest(OperationCatalog.Find(OperationCatalog.Inpaint), requestJson);
        }

        /// <summary>
        /// Posts the body to the operation's endpoint, reads the reply with the operation's
        /// adapter and saves the image (inline or downloaded) to a temp file tracked by the view.
        /// </summary>
        private string RunEditRequest(OperationSpec spec, string requestJson)
        {
            IDrareriaHttpClient http = AttachBridge.Services?.Http;
            if (http == null)
            {
                throw new InvalidOperationException("基座未注入");
            }
            HttpProxyResponse response = http.SendHttpRequest(new HttpProxyRequest
            {
                Method = "POST",
                Url = spec.Endpoint,
                Body = requestJson,
                TimeoutMilliseconds = EditSubmitter.TimeoutMs,
                Headers = { ["Content-Type"] = "application/json" }
            }, EditSubmitter.TimeoutMs);
            if (response == null || !response.Success)
            {
                throw new InvalidOperationException(response?.ErrorMessage ?? spec.DisplayName + "请求失败");
            }
            if (response.StatusCode < 200 || response.StatusCode >= 300)
            {
                throw new InvalidOperationException(spec.DisplayName + "请求失败：HTTP " + response.StatusCode);
            }
            EditResult result = OperationAdapters.Find(spec.Id).ParseResponse(response.Body);
            string path = result.Kind == EditResultKind.Url
                ? DownloadHelper.DownloadFileSync(result.Url, spec.Id, ".png", spec.Id)
                : DownloadHelper.SaveToTempFile(result.Bytes, "." + (result.MimeType ?? "png"), spec.Id);
            Dispatcher.Invoke(new Action(() => TrackTempFile(path)));
            return path;
        }

        /// <summary>Opens the module page where the local erase module is installed.</summary>
        private void StartModuleInstall(IModuleService moduleService)
        {
            moduleService.NavigateToModulePage(EraseModuleName, EraseLocalPolicy.LocalTitle);
        }
    }
}
