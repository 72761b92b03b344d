/*
 * Builds the submit body for the "textbook:create" operation by passing the submitted image URLs
 * and three parameters to WatermarkRequestHelpers.BuildRequestBody.
 */
using System.Collections.Generic;
using LordaFen.Services.CanvasBoard;

internal sealed class SubmitImageOperation : OperationAdapterBase
{
    public override string OperationId
    {
        get { return "textbook:create"; }
    }

    public override string BuildSubmitBodyJson(
        OperationSpec spec,
        EditRequest request,
        IReadOnlyDictionary<ImageRole, string> submittedImageUrls)
    {
        // pages is copied from the request, coverCount becomes a boolean from the request flag,
        // and bindType is always sent as true.
        return WatermarkRequestHelpers.BuildRequestBody(
            OperationId,
            submittedImageUrls,
            new KeyValuePair<string, object>[]
            {
                new KeyValuePair<string, object>("pages", WatermarkRequestHelpers.GetRequestParam(request, "pages")),
                new KeyValuePair<string, object>("coverCount", WatermarkRequestHelpers.HasTrueFlag(request, "coverCount")),
                new KeyValuePair<string, object>("bindType", true)
            });
    }
}
