/*
 * Turns an edit request into an inpaint JSON body and turns the service reply into an edit result.
 * BuildPayloadJson sends the source and mask images as Base64 strings in originalFiles, source
 * first and mask second, together with the prompt, an expansion pixel value and extras set to
 * true. ParseResponse accepts a data object carrying url, imageUrl or image, or a bare string. It
 * returns a URL result when one is present and otherwise decodes the inline image.
 */
using LordaFen.Services.CanvasBoard;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

internal sealed class ImageEditAdapter : IOperationAdapter
{
    public string OperationId => "inpaint";

    public string BuildPayloadJson(EditRequest request)
    {
        var source = request.FindImage(ImageRole.Source);
        var mask = request.FindImage(ImageRole.Mask);
        // Default expansion, kept when the parameter is missing, blank or not an integer: "24"
        // gives 24, "abc" keeps 101, and "-5" gives -5 because NumberStyles.Integer allows a sign.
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

    /// <summary>
    /// The edited image comes back in data as a URL, or as Base64 (a data URI or plain, then
    /// taken as PNG).
    /// </summary>
    public EditResult ParseResponse(string responseBody)
    {
        JToken data = ApiResponseReader.ParseResponse(responseBody);
        // A URL is looked for only when data is an object, and "url" wins over "imageUrl" when
        // both are present.
        string url = data.Type == JTokenType.Object ? data.Value<string>("url") ?? data.Value<string>("imageUrl") : null;
        if (!string.IsNullOrWhiteSpace(url))
        {
            return EditResult.FromUrl(url);
        }
        // With no URL, the Base64 comes from the object's "image" field, or from data itself when
        // data is a plain string; any other token type ends up as null.
        string image = data.Type == JTokenType.Object ? data.Value<string>("image") : (data.Type == JTokenType.String ? data.Value<string>() : null);
        if (string.IsNullOrWhiteSpace(image))
        {
            throw new InvalidOperationException("编辑服务响应缺少结果图片");
        }
        ApiResponseReader.SplitDataUri(image, out var extension, out var pureBase64);
        try
        {
            // When SplitDataUri yields no extension, as with plain Base64, the bytes are labelled
            // as png.
            return EditResult.FromBytes(Convert.FromBase64String(pureBase64), extension ?? "png");
        }
        catch (FormatException)
        {
            // Malformed Base64 is rethrown as InvalidOperationException, so callers see one
            // exception type for every bad response.
            throw new InvalidOperationException("编辑服务返回的图片不是有效的 Base64");
        }
    }
}
