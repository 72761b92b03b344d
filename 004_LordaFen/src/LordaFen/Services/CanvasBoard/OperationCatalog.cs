/*
 * Holds the fixed table of built-in image operations as OperationSpec entries and exposes it
 * read-only through All and by case-insensitive id through Find. Each entry carries the data the
 * other classes read. OperationGate checks IsWired, RequiredImages, RequiresPrompt and required
 * Params. OperationDraft seeds a new request from Params defaults. OperationSpec derives the
 * mask-session need and the result count from the mask and ResultRoles fields. The string
 * constants are the ids and parameter keys shared with callers, so an id used elsewhere must match
 * one defined here.
 */
using System.Collections.Generic;

namespace LordaFen.Services.CanvasBoard;

/// <summary>
/// 内置"操作菜单"的全部条目，单一注册点。菜名、是否要 mask、要不要 prompt、
/// 端点、是否已接通都在这里，别处一律读这里。
/// </summary>
public static class OperationCatalog
{
    /// <summary>智能消除</summary>
    public const string Erase = "erase";

    /// <summary>智能填充</summary>
    public const string Inpaint = "inpaint";

    /// <summary>无损放大</summary>
    public const string Upscale = "upscale";

    /// <summary>智能抠主体</summary>
    public const string Cutout = "cutout";

    /// <summary>智能换背景</summary>
    public const string Layer = "layer";

    /// <summary>智能编辑</summary>
    public const string Edit = "edit";

    /// <summary>消除图片水印。无 mask、无 prompt。</summary>
    public const string WatermarkRemove = "watermarkRemove";

    public const string SubjectParamKey = "subject";

    /// <summary>
    /// Matches the "complete" key in the Cutout and Layer parameter definitions. That key is not
    /// one of ParamAccessor's typed keys, so its value is stored in the request's Extra map.
    /// </summary>
    public const string CompleteParamKey = "complete";
    public const string ScaleParamKey = "scale";

    /// <summary>
    /// Find walks the entries in this order and returns the first whose id matches ignoring case,
    /// so ids must stay distinct even by case. Inpaint sets no IsWired, so it keeps the default
    /// false, and OperationGate.Diagnose answers NotWired for it; the other six entries set IsWired
    /// to true. Layer is the only entry with two ResultRoles, giving ResultCount 2. The rest leave
    /// ResultRoles null and get 1.
    /// </summary>
    private static readonly OperationSpec[] Specs =
    {
        new OperationSpec
        {
            // Erase lists Source before Mask, so with neither an active object nor mask strokes
            // the gate reports NoSource first. Its empty Params array means nothing beyond the
            // images and busy state is checked. Erase, Inpaint and Cutout require a mask. Layer
            // and Edit only mark it optional, which still opens a mask session through
            // OpensMaskSession.
            Id = Erase,
            DisplayName = "智能消除",
            Points = 6,
            Endpoint = "cuca-image-erase",
            RequiredImages = new[] { ImageRole.Source, ImageRole.Mask },
            RequiresPrompt = false,
            MaskMustMatchSourceSize = true,
            CanRunWithoutMask = false,
            MaxTotalBytes = OperationSpec.DefaultMaxTotalBytes,
            Params = new ParamDef[0],
            IsWired = true,
        },
        new OperationSpec
        {
            Id = Inpaint,
            DisplayName = "智能填充",
            Points = 30,
            Endpoint = "ai-gateway-v2/api/image/edit",
            RequiredImages = new[] { ImageRole.Source, ImageRole.Mask },
            RequiresPrompt = true,
            MaskMustMatchSourceSize = true,
            CanRunWithoutMask = false,
            MaxTotalBytes = OperationSpec.DefaultMaxTotalBytes,
            Params = new[]
            {
                ParamDef.Text("prompt", "要在选区内生成的内容", required: true),
            },
        },
        new OperationSpec
        {
            Id = Upscale,
            DisplayName = "无损放大",
            Points = 12,
            Endpoint = "cuca-image-segment-adapter",
            RequiredImages = new[] { ImageRole.Source },
            RequiresPrompt = false,
            CanRunWithoutMask = true,
            MaxTotalBytes = OperationSpec.DefaultMaxTotalBytes,
            Params = new ParamDef[0],
            FunctionName = "cuca-image-segment-adapter",
            IsWired = true,
        },
        new OperationSpec
        {
            Id = Cutout,
            DisplayName = "智能抠主体",
            Points = 10,
            Endpoint = "cuca-image-segment-adapter",
            RequiredImages = new[] { ImageRole.Source, ImageRole.Mask },
            CanRunWithoutMask = false,
            RequiresPrompt = false,
            MaskMustMatchSourceSize = true,
            MaskHint = StringTable.bgg(-533200280),
            MaskOverrun = MaskOverrunHandling.Hint,
            MaxTotalBytes = OperationSpec.DefaultMaxTotalBytes,
            Params = new[]
            {
                ParamDef.Text("complete", "要抠出的主体", required: true, placeholder: "如：抠出图中的人物"),
                ParamDef.Bool("blend", "自动抠边", false),
            },
            FunctionName = "cuca-image-segment-adapter",
            IsWired = true,
        },
        // 选区可给可不给；没给选区时，结果覆盖整张图。
        new OperationSpec
        {
            Id = Layer,
            DisplayName = "智能换背景",
            Points = 12,
            Endpoint = "cuca-image-segment-adapter",
            RequiredImages = new[] { ImageRole.Source },
            CanRunWithoutMask = true,
            MaskOptional = true,
            RequiresPrompt = false,
            MaskMustMatchSourceSize = true,
            MaxTotalBytes = OperationSpec.DefaultMaxTotalBytes,
            Params = new[]
            {
                ParamDef.Text("complete", "要抠出的主体", required: true, placeholder: "如：抠出图中的人物"),
                ParamDef.Bool("blend", "自动抠边", true),
            },
            ResultRoles = new[] { StringTable.bgg(-533200169), StringTable.bgg(-533200190) },
            MaskDoesNotLimitRender = true,
            FunctionName = "cuca-image-segment-adapter",
            IsWired = true,
        },
        new OperationSpec
        {
            Id = Edit,
            DisplayName = StringTable.bgg(-533200207),
            Points = 8,
            Endpoint = "cuca-image-segment-adapter",
            RequiredImages = new[] { ImageRole.Source },
            CanRunWithoutMask = true,
            MaskOptional = true,
            RequiresPrompt = true,
            MaskMustMatchSourceSize = true,
            MaskHint = StringTable.bgg(-533200222),
            RendersWholeImageWithoutMask = true,
            MaxTotalBytes = OperationSpec.DefaultMaxTotalBytes,
            Params = new[]
            {
                ParamDef.Text("prompt", "要在选区内生成的内容", required: true, placeholder: StringTable.bgg(-533200031)),
            },
            FunctionName = "cuca-image-segment-adapter",
            IsWired = true,
        },
        new OperationSpec
        {
            Id = WatermarkRemove,
            DisplayName = "消除图片水印",
            Points = 10,
            Endpoint = LordaFen.Services.ImageTools.WatermarkRemoveSubmit.SubmitUrl,
            StatusEndpoint = "cuca-image-completions-query",
            RequiredImages = new[] { ImageRole.Source },
            CanRunWithoutMask = true,
            RequiresPrompt = false,
            SourceFormat = SourceImageFormat.Png,
            MaxTotalBytes = OperationSpec.DefaultMaxTotalBytes,
            Params = new ParamDef[0],
            IsWired = true,
        },
    };

    public static IReadOnlyList<OperationSpec> All => Specs;

    /// <summary>
    /// Looks up an entry by id ignoring case, so "ERASE" finds the Erase entry. A null, empty or
    /// blank id, or one matching no entry, yields null.
    /// </summary>
    public static OperationSpec? Find(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        for (var i = 0; i < Specs.Length; i++)
        {
            if (string.Equals(Specs[i].Id, id, System.StringComparison.OrdinalIgnoreCase))
                return Specs[i];
        }
        return null;
    }
}
