/// <summary>The error texts of the product management page.</summary>
internal static class UiText
{
    internal const string EditProductFailed = "编辑产品失败：";
    internal const string SaveProductFailed = "保存产品失败：";
    internal const string UploadImageFailed = "上传产品图片失败：";
}
