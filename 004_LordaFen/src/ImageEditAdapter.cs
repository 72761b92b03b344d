using LordaFen.Services.CanvasBoard;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

internal sealed class ImageEditAdapter : IOperationAdapter
{
    public string OperationId => "inpaint";

    public string BuildPayloadJson(EditRequest request)
    {
        var source = request.FindImage(ImageRole.Source);
        var mask = request.FindImage(ImageRole.Mask);
        // Used when expansionPixel is absent, blank or not an integer. Parsing uses the invariant
        // culture, so the machine's locale never changes the result.
        var expansion = 101;
        if (ParamAccessor.TryGetString(request, "expansionPixel", out var expansionText)
            && !string.IsNullOrWhiteSpace(expansionText)
            && int.TryParse(expansionText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var parsedExpansion))
        {
            expansion = parsedExpansion;
        }

        return JsonConvert.SerializeObject(new Dictionary<string, object>
        {
            ["prompt"] = request.Prompt,
            ["expansionPixel"] = expansion,
            ["originalFiles"] = new List<string> { Convert.ToBase64String(source.Bytes), Convert.ToBase64String(mask.Bytes) },
            ["extras"] = true
        });
    }
}
