/// <summary>
/// 上传确认框的结果：IsOptional 为是否确认上传，IsEnabled 为是否上传原图。
/// </summary>
internal sealed class LoadFlags
{
    public bool IsOptional { get; set; }

    public bool IsEnabled { get; set; }
}
