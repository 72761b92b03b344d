/*
 * Describes one built-in operation as plain settable data plus a few derived read-only values.
 * OperationCatalog fills the instances. The derived members are computed from the stored fields on
 * each read, so the badge text, mask-session need and result counts follow whatever those fields
 * hold. DefaultMaxTotalBytes works out to 20 × 1024 × 1024 = 20,971,520 bytes.
 */
using System.Globalization;

namespace LordaFen.Services.CanvasBoard;

/// <summary>
/// 一个内置操作的静态条目定义：菜名、点数、端点、所需图像、参数等。
/// 条目统一在 <see cref="OperationCatalog"/> 注册。
/// </summary>
public sealed class OperationSpec
{
    /// <summary>默认最大总图片负载（20 MB）。</summary>
    public const long DefaultMaxTotalBytes = 20 * 1024 * 1024;


    /// <summary>
    /// Shared empty arrays returned when roles are missing, so those reads do not allocate.
    /// </summary>
    private static readonly string[] _emptyRoles = new string[0];
    private static readonly ImageRole[] _emptyImageRoles = new ImageRole[0];

    /// <summary>条目 ID，比如 <c>erase</c> / <c>inpaint</c> / <c>upscale</c>。</summary>
    public string Id { get; set; }

    /// <summary>菜单里显示的名字。</summary>
    public string DisplayName { get; set; }

    /// <summary>这一项收多少点。</summary>
    public int Points { get; set; }

    /// <summary>
    /// 点数徽标文字，单一来源是 <see cref="Points"/>：点数大于 0 才显示，否则为 null。
    /// </summary>
    public string? PointsBadgeText
    {
        get
        {
            // Zero or negative points give no badge. 12 gives "12", formatted without
            // culture-specific digits.
            if (Points <= 0) return null;
            return Points.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>提交端点，比如 <c>cuca-image-erase</c>。</summary>
    public string Endpoint { get; set; }

    /// <summary>条目需要的输入图像角色。</summary>
    public ImageRole[] RequiredImages { get; set; }

    /// <summary>状态查询端点；null 表示未单独指定。</summary>
    public string? StatusEndpoint { get; set; }

    /// <summary>源图的提交格式。</summary>
    public SourceImageFormat SourceFormat { get; set; }

    /// <summary>是否需要 prompt。</summary>
    public bool RequiresPrompt { get; set; }

    /// <summary>mask 是否必须与底图同尺寸。</summary>
    public bool MaskMustMatchSourceSize { get; set; }

    /// <summary>最大总负载。</summary>
    public long MaxTotalBytes { get; set; }

    /// <summary>端点特有参数；可以为空。</summary>
    public ParamDef[] Params { get; set; }

    /// <summary>没有 mask 时能否运行。</summary>
    public bool CanRunWithoutMask { get; set; }

    /// <summary>mask 可给可不给。</summary>
    public bool MaskOptional { get; set; }

    /// <summary>是否要打开选区编辑会话：需要 mask 或 mask 可选时为真。</summary>
    public bool OpensMaskSession => Requires(ImageRole.Mask) || MaskOptional;

    /// <summary>选区的提示文字。</summary>
    public string? MaskHint { get; set; }

    /// <summary>选区超出底图时的处理方式。</summary>
    public MaskOverrunHandling MaskOverrun { get; set; }

    /// <summary>mask 不限制结果的渲染范围。</summary>
    public bool MaskDoesNotLimitRender { get; set; }

    /// <summary>函数名。</summary>
    public string? FunctionName { get; set; }

    /// <summary>
    /// Only entries with this set to true pass OperationGate.Diagnose. It stays false when an
    /// initializer omits it.
    /// </summary>
    public bool IsWired { get; set; }

    /// <summary>菜单项在多少个选中对象下可用（<see cref="SelectionScope"/>）。</summary>
    public SelectionScope SelectionScope { get; set; }

    /// <summary>没有选区时，结果覆盖整张图。</summary>
    public bool RendersWholeImageWithoutMask { get; set; }

    /// <summary>
    /// 运行后要取回的结果角色；为空时只有一个结果。
    /// </summary>
    public string[]? ResultRoles { get; set; }

    /// <summary>本次运行将创建几个独立的结果图对象。</summary>
    public int ResultCount => ResultRoles is { Length: > 0 } ? ResultRoles.Length : 1;

    /// <summary><see cref="ResultRoles"/> 的倒序。</summary>
    public string[] ResultRolesBottomUp
    {
        get
        {
            var roles = ResultRoles;
            // Null or empty roles return the shared empty array, even though ResultCount reports 1
            // in that case.
            if (roles == null || roles.Length == 0) return _emptyRoles;
            var result = new string[roles.Length];
            // A new reversed array is built on each read, so roles [a, b] give [b, a] and the
            // stored array is left untouched.
            for (var i = 0; i < roles.Length; i++) result[i] = roles[roles.Length - 1 - i];
            return result;
        }
    }

    /// <summary>条目是否需要给定角色的图像。</summary>
    public bool Requires(ImageRole role)
    {
        // Reads through RequiredImagesOrEmpty, so a null RequiredImages answers false for every
        // role. OpensMaskSession relies on this for Mask: it is true for Erase, true for Layer via
        // MaskOptional, and false for Upscale.
        foreach (var r in RequiredImagesOrEmpty)
        {
            if (r == role) return true;
        }
        return false;
    }

    /// <summary><see cref="RequiredImages"/>，为 null 时给空数组。</summary>
    public ImageRole[] RequiredImagesOrEmpty => RequiredImages ?? _emptyImageRoles;
}
