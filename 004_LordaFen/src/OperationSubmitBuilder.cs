using System.Collections.Generic;
using System.Globalization;
using LordaFen.Services.CanvasBoard;

/// <summary>
/// Submit body of the board operations that run as a remote function (upscale, cutout,
/// background change, edit): the operation id, the uploaded images and every parameter the
/// operation's spec declares, read from the request.
/// </summary>
internal sealed class OperationSubmitBuilder : OperationAdapterBase
{
    public const string Name = "segment_operation";

    public override string OperationId
    {
        get { return Name; }
    }

    public override string BuildSubmitBodyJson(OperationSpec spec, EditRequest request, IReadOnlyDictionary<ImageRole, string> images)
    {
        List<KeyValuePair<string, object>> fields = new List<KeyValuePair<string, object>>();
        ParamDef[] defs = spec.Params ?? new ParamDef[0];
        for (int i = 0; i < defs.Length; i++)
        {
            fields.Add(new KeyValuePair<string, object>(defs[i].Key, WatermarkRequestHelpers.GetRequestParam(request, defs[i].Key)));
        }
        // The scale of an upscale comes from the request, not from a declared parameter.
        string scale = WatermarkRequestHelpers.GetRequestParam(request, OperationCatalog.ScaleParamKey);
        if (!string.IsNullOrWhiteSpace(scale))
        {
            int value;
            fields.Add(new KeyValuePair<string, object>(OperationCatalog.ScaleParamKey,
                int.TryParse(scale, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? (object)value : scale));
        }
        return WatermarkRequestHelpers.BuildRequestBody(spec.Id, images, fields.ToArray());
    }
}
