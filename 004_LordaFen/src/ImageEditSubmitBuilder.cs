/*
 * Builds the JSON submit body for the image-edit operation from the supplied images plus one
 * parameter taken from the request, using the shared watermark request helpers.
 */
using System.Collections.Generic;
using LordaFen.Services.CanvasBoard;

internal sealed class ImageEditSubmitBuilder : OperationAdapterBase
{
    private const string OperationName = "image_edit";
    private const string ParamKey = "edit_param";

    public override string OperationId
    {
        get { return OperationName; }
    }

    public override string BuildSubmitBodyJson(OperationSpec spec, EditRequest request, IReadOnlyDictionary<ImageRole, string> images)
    {
        // One key both reads the value from the request and names it in the body.
        return WatermarkRequestHelpers.BuildRequestBody(
            OperationName,
            images,
            new[]
            {
                new KeyValuePair<string, object>(ParamKey, WatermarkRequestHelpers.GetRequestParam(request, ParamKey))
            });
    }
}
