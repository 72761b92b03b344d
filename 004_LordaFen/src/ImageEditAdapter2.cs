/*
 * Turns an edit request into the JSON body of one operation, which carries the source image and
 * mask as Base64 plus a fixed mask text. It then turns the service reply back into the result
 * image bytes.
 */
using System;
using System.Collections.Generic;
using LordaFen.Services.CanvasBoard;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// 编辑操作的业务适配器：把 <see cref="EditRequest"/> 翻译为该操作约定的 JSON 请求体，
/// 并把响应中的结果图片解析为 <see cref="EditResult"/>。
/// </summary>
internal sealed class ImageEditAdapter2 : IOperationAdapter
{
    public string OperationId => "anywhere_placeholder";
    public string BuildPayloadJson(EditRequest request)
    {
        var source = request.FindImage(ImageRole.Source);
        var maskImage = request.FindImage(ImageRole.Mask);
        var payload = new Dictionary<string, object>
        {
            ["aw_picture_file"] = Convert.ToBase64String(source.Bytes),
            ["aw_mask_image_file"] = Convert.ToBase64String(maskImage.Bytes),
            ["aw_mask_text"] = "占位"
        };
        return JsonConvert.SerializeObject(payload);
    }
    public EditResult ParseResponse(string responseBody)
    {
        // ApiResponseReader returns the data object, and the result field is read from it.
        var dataSegment = ApiResponseReader.ParseResponse(responseBody);
        var b64 = dataSegment.Value<string>("aw_result_image_file");
        if (string.IsNullOrWhiteSpace(b64))
        {
            throw new InvalidOperationException("编辑服务响应缺少 data.aw_result_image_file 处理后图片");
        }

        // The value may carry a prefix, so only the Base64 part is decoded; when no extension
        // comes back, the result is labelled png.
        ApiResponseReader.SplitDataUri(b64, out var imageExtension, out var pureBase64);
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(pureBase64);
        }
        catch (FormatException)
        {
            // Bad Base64 is reported with the same exception type as a missing field, so callers
            // handle one type for a bad reply.
            throw new InvalidOperationException("data.aw_result_image_file 不是有效的 Base64");
        }

        return EditResult.FromBytes(bytes, imageExtension ?? "png");
    }
}
