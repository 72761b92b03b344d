/*
 * Exposes a set of CorelDRAW operations as tools an agent can call. GetToolDefinitions pairs each
 * tool's name, display name, description and JSON-schema parameter object with an executor
 * delegate. Each executor reads positional arguments arg0..argN from a JObject and fetches the CDR
 * service through GetSvc. It then calls one service method and turns the outcome into a compact
 * JSON string carrying a "success" flag. An unavailable service, a false or negative return, or an
 * exception inside the try block all become an ErrorResult. The SVG import and the
 * bitmap-to-library tool go through temporary files that are deleted in finally blocks; the bitmap
 * tool also copies its export into the resource library and registers it with TaskPoller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using LordaFen.Common;
using LordaFen.Services.CdrAgent;

/// <summary>
/// CDR 工具集 — 代理可调用的工具定义
/// </summary>
internal static partial class CdrToolRegistry
{
    // ═══════════════════════════════════════
    // 辅助方法
    // ═══════════════════════════════════════

    private static CdrToolDefinition MakeTool(string name, string displayName, string description, JObject parametersSchema, Func<JObject, string> execute)
    {
        // Packs the five values into a definition without checking them. Execute later receives
        // the argument object whose keys match the schema's property names.
        return new CdrToolDefinition
        {
            Name = name,
            DisplayName = displayName,
            Description = description,
            Parameters = parametersSchema,
            Execute = execute
        };
    }

    /// <summary>简单工具: 无参数, 无前置条件</summary>
    private static JObject EmptyParams()
    {
        // Builds a fresh schema object with no properties and no "required" list on every call, so
        // the tools don't share one mutable instance.
        return new JObject { ["type"] = "object", ["properties"] = new JObject() };
    }

    /// <summary>
    /// Despite its name, returns only {"success":true} with no data. Executors whose service call
    /// yields a bool use it for the true case.
    /// </summary>
    private static string EnsureBool()
    {
        return new JObject { ["success"] = true }.ToString(Formatting.None);
    }

    /// <summary>
    /// Wraps a payload under the "data" key. In this class it is used only for the empty
    /// open-documents case.
    /// </summary>
    private static string SuccessResult(JToken data)
    {
        return new JObject { ["success"] = true, ["data"] = data }.ToString(Formatting.None);
    }

    /// <summary>
    /// Every failure path goes through here, so callers can rely on "success":false plus an "error"
    /// message string.
    /// </summary>
    private static string ErrorResult(string msg)
    {
        return new JObject { ["success"] = false, ["error"] = msg }.ToString(Formatting.None);
    }

    private static DrareriaInterface.Cdr.ICdrService GetSvc()
    {
        // Any exception from the locator becomes null. Each executor tests for null and reports
        // the service as unavailable instead of throwing.
        try { return CdrServiceLocator.Current; }
        catch { return null; }
    }

    // ═══════════════════════════════════════
    // 工具定义列表
    // ═══════════════════════════════════════

    internal static List<CdrToolDefinition> GetToolDefinitions()
    {
        // The list is rebuilt on each call. Arguments are positional: each executor reads exactly
        // the keys arg0, arg1 and so on that its schema declares, so renaming a schema property
        // means changing the matching Value call too. The "required" arrays are only declared to
        // the caller and are not enforced here. A missing key reads as the type's default: 0 for
        // double and int, null for string and for nullable types.
        return new List<CdrToolDefinition>
        {
            // ── 查询类 ──
            MakeTool("cdr_get_selection", "获取选中对象", "获取CorelDRAW当前选中的对象列表（名称/类型/坐标/尺寸/填充色等）", EmptyParams(), ExecuteGetSelection),
            MakeTool("cdr_get_document_info", "获取文档信息", "获取当前CorelDRAW文档的文件名、页数、页面内容尺寸、当前页索引", EmptyParams(), ExecuteGetDocumentInfo),
            MakeTool("cdr_get_selection_count", "获取选中数量", "获取当前选中的对象数量", EmptyParams(), ExecuteGetSelectionCount),
            MakeTool("cdr_get_open_documents", "获取已打开文档列表", "获取当前打开的所有CorelDRAW文档列表", EmptyParams(), ExecuteGetOpenDocuments),

            // ── 创建类 ──
            MakeTool("cdr_create_text", "创建文字到画布", "在CDR当前页创建一段矢量文字。返回true表示创建成功。", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "string", ["description"] = "文字内容" },
                    ["arg1"] = new JObject { ["type"] = "number", ["description"] = "左侧X坐标（页面坐标，单位mm）" },
                    ["arg2"] = new JObject { ["type"] = "number", ["description"] = "底部Y坐标（页面坐标，单位mm）" },
                    ["arg3"] = new JObject { ["type"] = "string", ["description"] = "字体名（如\"NotoSansSC\"）" },
                    ["arg4"] = new JObject { ["type"] = "number", ["description"] = "字号（单位pt）" }
                },
                ["required"] = new JArray("arg0", "arg1", "arg2", "arg3", "arg4")
            }, ExecuteCreateText),

            // ── 选择控制 ──
            MakeTool("cdr_move_selection", "移动选中对象", "对当前选中的对象做相对位移", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "number", ["description"] = "X 轴位移量（mm，正=右移）" },
                    ["arg1"] = new JObject { ["type"] = "number", ["description"] = "Y 轴位移量（mm，正=上移）" }
                },
                ["required"] = new JArray("arg0", "arg1")
            }, ExecuteMoveSelection),

            MakeTool("cdr_set_fill_color", "设置选中对象填充色", "将选中对象的填充色设为指定 RGB 颜色", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "number" },
                    ["arg1"] = new JObject { ["type"] = "number" },
                    ["arg2"] = new JObject { ["type"] = "number" },
                    ["arg3"] = new JObject { ["type"] = "number" }
                },
                ["required"] = new JArray("arg0", "arg1", "arg2", "arg3")
            }, ExecuteSetFillColor),

            MakeTool("cdr_resize_selection", "缩放选中对象", "将选中对象等比例缩放至指定宽高", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "number" },
                    ["arg1"] = new JObject { ["type"] = "number" }
                },
                ["required"] = new JArray("arg0", "arg1")
            }, ExecuteResizeSelection),

            MakeTool("cdr_set_text_font", "设置选中文字字体", "将选中文字的字体改为指定系统字体名", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "string" }
                },
                ["required"] = new JArray("arg0")
            }, ExecuteSetTextFont),

            MakeTool("cdr_group_selection", "组合选中对象", "将选中对象组合为一组", EmptyParams(), ExecuteGroupSelection),

            MakeTool("cdr_break_apart", "拆分选中对象", "取消组合/将复合路径分离为独立子对象", EmptyParams(), ExecuteBreakApart),

            MakeTool("cdr_convert_to_curves", "转换为曲线", "将选中对象完全转换为曲线（路径）", EmptyParams(), ExecuteConvertToCurves),

            MakeTool("cdr_duplicate_selection", "复制选中对象", "创建选中对象的副本", EmptyParams(), ExecuteDuplicateSelection),

            MakeTool("cdr_clear_selection", "取消选择", "取消当前所有选择", EmptyParams(), ExecuteClearSelection),

            MakeTool("cdr_fit_view_to_selection", "缩放至选中", "将视图缩放至显示选中对象的最大范围", EmptyParams(), ExecuteFitViewToSelection),

            // ── 导入导出类 ──
            MakeTool("cdr_import_file", "导入文件", "导入文件到当前页（SVG/AI/EPS/PDF/PNG/JPG/TIFF等）", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "string", ["description"] = "文件绝对路径" },
                    ["arg1"] = new JObject { ["type"] = "string", ["description"] = "缩放模式：fit=自适应页面, true_size=原始像素, custom=指定尺寸", ["enum"] = new JArray("fit", "true_size", "custom") },
                    ["arg2"] = new JObject { ["type"] = "number", ["description"] = "目标宽度(mm) — fit模式可填0" },
                    ["arg3"] = new JObject { ["type"] = "number", ["description"] = "目标高度(mm) — fit模式可填0" },
                    ["arg4"] = new JObject { ["type"] = "number", ["description"] = "左侧X坐标(mm)，0表示未设定位置" },
                    ["arg5"] = new JObject { ["type"] = "number", ["description"] = "底部Y坐标(mm)，0表示未设定位置" }
                },
                ["required"] = new JArray("arg0")
            }, ExecuteImportFile),

            MakeTool("cdr_export_selection", "导出选中对象为 PNG", "将当前选中对象导出为 PNG 图片", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "string", ["description"] = "导出文件绝对路径" }
                },
                ["required"] = new JArray("arg0")
            }, ExecuteExportSelection),

            MakeTool("cdr_import_svg_content", "导入SVG字符串到当前页", "将SVG字符串直接导入为矢量图形到当前CDR页", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "string", ["description"] = "SVG字符串内容" },
                    ["arg1"] = new JObject { ["type"] = "number", ["description"] = "左侧X坐标(mm)" },
                    ["arg2"] = new JObject { ["type"] = "number", ["description"] = "底部Y坐标(mm)" }
                },
                ["required"] = new JArray("arg0")
            }, ExecuteImportSvgContent),

            // ── 破损修复 ──
            MakeTool("cdr_get_broken_elements", "获取破损对象", "检测选中对象中的重叠内孔、丢失曲线等异常要素", EmptyParams(), ExecuteGetBrokenElements),

            MakeTool("cdr_fix_inner_holes", "修复内孔", "自动修复复合路径中重叠的内孔", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "string", ["description"] = "方向：both/horizontal/vertical", ["enum"] = new JArray("both", "horizontal", "vertical") }
                }
            }, ExecuteFixInnerHoles),

            // ── 组合物操作 ──
            MakeTool("cdr_smart_group", "智能组合", "智能组合成员：相同矩形=网格 / 相似图形=打散 / 其他=普通组合。默认 auto 模式可自动识别。", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "number", ["description"] = "组合偏移系数(0.1~1.0)" }
                },
                ["required"] = new JArray("arg0")
            }, ExecuteSmartGroup),

            // ── 标注 ──
            MakeTool("cdr_annotate_dimensions", "尺寸标注", "为选中对象添加宽度/高度/双边标注（ADM Dimensions中文味标准图纸标注，青绿蓝五色）", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "string", ["description"] = "标注模式: width=宽度 / height=高度 / both=双边(默认)", ["enum"] = new JArray("both", "width", "height") },
                    ["arg1"] = new JObject { ["type"] = "string", ["description"] = "单位: mm / cm / inch / px / none", ["enum"] = new JArray("mm", "cm", "inch") },
                    ["arg2"] = new JObject { ["type"] = "integer", ["description"] = "精度(0~6)小数位数" },
                    ["arg3"] = new JObject { ["type"] = "number", ["description"] = "标注外偏移距离(mm)" }
                },
                ["required"] = new JArray("arg0")
            }, ExecuteAnnotateDimensions),

            // ── 替换与批量导出 ──
            MakeTool("cdr_replace_selection", "替换选中对象", "用指定文件替换当前选中对象", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "string", ["description"] = "文件绝对路径" },
                    ["arg1"] = new JObject { ["type"] = "string", ["description"] = "替换策略", ["enum"] = new JArray("overlay_clip") }
                },
                ["required"] = new JArray("arg0")
            }, ExecuteReplaceSelection),

            MakeTool("cdr_export_selection_batch", "批量导出选中对象", "将选中对象逐个导出为图片文件", new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject
                {
                    ["arg0"] = new JObject { ["type"] = "string", ["description"] = "导出目录绝对路径" },
                    ["arg1"] = new JObject { ["type"] = "string", ["description"] = "文件扩展名" },
                    ["arg2"] = new JObject { ["type"] = "string", ["description"] = "导出格式", ["enum"] = new JArray("中文味.PNG", "中文味.JPG") },
                    ["arg3"] = new JObject { ["type"] = "string", ["description"] = "对齐方式", ["enum"] = new JArray("center", "topleft") },
                    ["arg4"] = new JObject { ["type"] = "integer", ["description"] = "分辨率(dpi)" },
                    ["arg5"] = new JObject { ["type"] = "integer", ["description"] = "最大边长(像素)" }
                },
                ["required"] = new JArray("arg0")
            }, ExecuteExportSelectionBatch),

            MakeTool("cdr_delete_placeholders", "删除占位对象", "删除当前页中的所有占位对象", EmptyParams(), ExecuteDeleteShapesByName),

            MakeTool("cdr_get_selected_bitmap_asset", "选中位图入库", "将当前选中的位图导出并导入资源库，返回资源路径", EmptyParams(), ExecuteGetSelectedBitmapAssetPath),
        };
    }

    // ═══════════════════════════════════════
    // 工具执行函数
    // ═══════════════════════════════════════

    private static string ExecuteGetSelection(JObject args)
    {
        // Every executor starts with the same guard, so a missing service gives an error result
        // before any argument is read.
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");

        try
        {
            // Asks the service for geometry in millimetres, the same unit the other tools'
            // coordinate and size parameters use.
            var shapes = svc.GetSelectedInUnit("mm");
            var arr = new JArray();
            // At most 50 shapes are serialised, but "count" still reports the full selection size.
            // For example, 120 selected objects give count 120 with 50 entries in "shapes".
            int limit = Math.Min(shapes.Count, 50);
            for (int i = 0; i < limit; i++)
            {
                var s = shapes[i];
                arr.Add(new JObject
                {
                    ["name"] = s.Name, ["type"] = s.Type, ["typeName"] = s.TypeName,
                    ["width"] = s.Width, ["height"] = s.Height,
                    ["centerX"] = s.CenterX, ["centerY"] = s.CenterY,
                    ["fillColor"] = s.FillColor, ["isGroup"] = s.IsGroup
                });
            }
            // The result is built directly rather than through SuccessResult, so the shape list
            // sits at the top level under "shapes", not under "data".
            return new JObject { ["success"] = true, ["count"] = shapes.Count, ["shapes"] = arr }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteGetDocumentInfo(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // The fields are copied straight from the service's info object; no unit conversion is
            // done here.
            var info = svc.GetDocumentInfo();
            return new JObject
            {
                ["success"] = true, ["fileName"] = info.FileName, ["pages"] = info.Pages,
                ["pageWidth"] = info.PageWidth, ["pageHeight"] = info.PageHeight,
                ["pageIndex"] = info.PageIndex
            }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteGetSelectionCount(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // Returns the number as given by the service; zero is still reported as success.
            int count = svc.GetSelectionCount();
            return new JObject { ["success"] = true, ["count"] = count }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteGetOpenDocuments(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // The service hands back the document list already serialised as a JSON string.
            string json = svc.GetOpenDocuments();
            // A null, empty or whitespace-only answer is treated as "no documents": an empty array
            // under "data" with success true.
            if (string.IsNullOrWhiteSpace(json))
                return SuccessResult(new JArray());

            // Any other text must be a JSON array. An object or malformed text makes JArray.Parse
            // throw, and the catch turns that into an error result.
            var arr = JArray.Parse(json);
            return new JObject { ["success"] = true, ["documents"] = arr }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteCreateText(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // Only the first five values come from the arguments; the last three are fixed at
            // false, 0 and 0. A missing numeric argument arrives as 0, for example a missing arg4
            // passes a size of 0.
            bool success = svc.CreateText(
                args.Value<string>("arg0"), args.Value<double>("arg1"), args.Value<double>("arg2"),
                args.Value<string>("arg3"), args.Value<double>("arg4"), false, 0, 0);
            return success ? EnsureBool() : ErrorResult("创建文字失败");
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteMoveSelection(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // Per the schema, a positive arg0 moves right and a positive arg1 moves up, both in
            // millimetres. A missing value is passed as 0.
            bool result = svc.MoveSelected(args.Value<double>("arg0"), args.Value<double>("arg1"));
            return result ? EnsureBool() : ErrorResult("移动失败");
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteSetFillColor(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // The four integers are passed in order arg0..arg3. The count from the service is
            // returned even when it is 0.
            int count = svc.SetFillColor(args.Value<int>("arg0"), args.Value<int>("arg1"),
                args.Value<int>("arg2"), args.Value<int>("arg3"));
            return new JObject { ["success"] = true, ["count"] = count }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteResizeSelection(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // Both target dimensions come from arg0 and arg1. A missing value becomes 0 and is
            // passed on unchanged.
            bool result = svc.ResizeSelected(args.Value<double>("arg0"), args.Value<double>("arg1"));
            return result ? EnsureBool() : ErrorResult("缩放失败");
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteSetTextFont(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // A missing font name is passed as null. The count of changed objects is returned with
            // success true whatever its value.
            int count = svc.SetTextFont(args.Value<string>("arg0"));
            return new JObject { ["success"] = true, ["count"] = count }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteGroupSelection(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // A false return is mapped to an error; the service's reason, if any, is not available
            // here.
            bool result = svc.GroupSelected();
            return result ? EnsureBool() : ErrorResult("组合失败");
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteBreakApart(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // The count from the service is reported as is; no value is treated as failure.
            int count = svc.BreakApart();
            return new JObject { ["success"] = true, ["count"] = count }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteConvertToCurves(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // Takes no arguments and acts on the current selection inside the service.
            bool result = svc.ConvertToCurves();
            return result ? EnsureBool() : ErrorResult("转换曲线失败");
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteDuplicateSelection(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // The number of copies made is returned; 0 still counts as success.
            int count = svc.DuplicateSelected();
            return new JObject { ["success"] = true, ["count"] = count }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteClearSelection(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // Clearing an empty selection follows the same rule: only a false return from the
            // service becomes an error.
            bool result = svc.ClearSelection();
            return result ? EnsureBool() : ErrorResult("取消选择失败");
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteFitViewToSelection(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // Only changes the view, but it uses the same bool-to-result mapping as the editing
            // tools.
            bool result = svc.FitViewToSelection();
            return result ? EnsureBool() : ErrorResult("缩放至选中失败");
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteImportFile(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            string path = args.Value<string>("arg0");
            string scaleMode = args.Value<string>("arg1");
            // The optional values are read as nullable so an absent argument can be told apart
            // from an explicit 0.
            double? width = args.Value<double?>("arg2");
            double? height = args.Value<double?>("arg3");
            double? left = args.Value<double?>("arg4");
            double? bottom = args.Value<double?>("arg5");
            bool result;
            // If any optional argument is present, the context overload is used; with only the
            // path, the plain overload is used. For example, {arg0:"a.svg"} calls
            // ImportFile(path), while {arg0:"a.svg", arg1:"fit"} builds a context with zero sizes,
            // zero position and IsPositionSet false.
            if (scaleMode != null || width.HasValue || height.HasValue || left.HasValue || bottom.HasValue)
            {
                // Absent numbers become 0 in the context. The ScaleMode string is passed through
                // without checking it against the schema's enum.
                var context = new DrareriaInterface.Cdr.Models.CdrImportContext
                {
                    ScaleMode = scaleMode,
                    Width = width ?? 0,
                    Height = height ?? 0,
                    Left = left ?? 0,
                    Bottom = bottom ?? 0,
                    IsPositionSet = left.HasValue || bottom.HasValue
                };
                result = svc.ImportFile(path, context);
            }
            else
            {
                result = svc.ImportFile(path);
            }
            return result ? EnsureBool() : ErrorResult("导入失败");
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteImportSvgContent(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");

        // Blank content is rejected here, before the try block, so no temporary file or directory
        // is created for it.
        string svgContent = args.Value<string>("arg0");
        if (string.IsNullOrWhiteSpace(svgContent))
            return ErrorResult("SVG 内容为空");

        string tempPath = null;
        try
        {
            // Imports go through a file on disk. The directory is created if needed, and a GUID
            // name keeps concurrent calls from colliding.
            string tempDir = Path.Combine(Path.GetTempPath(), "LordaFen", "ai_assets");
            Directory.CreateDirectory(tempDir);
            tempPath = Path.Combine(tempDir, "ai_svg_" + Guid.NewGuid().ToString("N") + ".svg");
            // The SVG is written as UTF-8 without a byte-order mark.
            File.WriteAllText(tempPath, svgContent, new UTF8Encoding(false));

            // Unlike the file import, no scale mode or size is set here. Only the position is
            // carried, and it counts as set when either arg1 or arg2 is present.
            var context = new DrareriaInterface.Cdr.Models.CdrImportContext
            {
                Left = args.Value<double?>("arg1") ?? 0,
                Bottom = args.Value<double?>("arg2") ?? 0,
                IsPositionSet = args.Value<double?>("arg1").HasValue || args.Value<double?>("arg2").HasValue
            };

            // Without a position, the plain overload is used, so the importer's own placement
            // applies.
            bool result = context.IsPositionSet ? svc.ImportFile(tempPath, context) : svc.ImportFile(tempPath);
            return result ? EnsureBool() : ErrorResult("导入 SVG 失败");
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
        finally
        {
            // Runs whether the import succeeded, failed or threw. tempPath stays null when the
            // failure happened before the file name was chosen.
            if (!string.IsNullOrEmpty(tempPath))
            {
                // A failed delete is ignored so that it cannot replace the import's result with a
                // different error.
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    private static string ExecuteExportSelection(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // Format, 2048 and 300 are fixed values, the same ones the batch export uses as
            // defaults; only the target path comes from the arguments.
            bool result = svc.ExportAsImage(args.Value<string>("arg0"), "中文味.PNG", 2048, 300);
            return result ? EnsureBool() : ErrorResult("导出失败");
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteGetBrokenElements(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // The number found is returned as is; 0 means nothing was detected, not a failure.
            int count = svc.BrokenElements();
            return new JObject { ["success"] = true, ["count"] = count }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteFixInnerHoles(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // A missing direction falls back to "both". Other strings are passed through without
            // checking them against the schema's enum.
            string direction = args.Value<string>("arg0") ?? "both";
            int result = svc.FixInnerHoles(direction);
            // A negative return is the only failure signal; 0 and positive values are returned
            // under "result".
            if (result < 0) return ErrorResult("修复内孔失败");
            return new JObject { ["success"] = true, ["result"] = result }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteSmartGroup(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // This is the only required argument. A missing value reads as 0, and the 0.1~1.0
            // range in the description is not checked here.
            double offset = args.Value<double>("arg0");
            int result = svc.SmartGroup(offset);
            if (result < 0) return ErrorResult("智能组合失败");
            return new JObject { ["success"] = true, ["result"] = result }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    /// <summary>尺寸标注工具 — 为选中对象添加标注线+文字</summary>
    private static string ExecuteAnnotateDimensions(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // Only arg0 is required. The defaults are mode "both", unit "mm", precision 2 and
            // offset 0, and the precision is not limited to 0~6 here.
            var req = new DrareriaInterface.Cdr.Models.DimensionRequest
            {
                Mode = args.Value<string>("arg0") ?? "both",
                Unit = args.Value<string>("arg1") ?? "mm",
                Precision = args.Value<int?>("arg2") ?? 2,
                Offset = args.Value<double?>("arg3") ?? 0,
            };
            int result = svc.AnnotateDimensions(req);
            // A negative count is taken to mean failure, which the message links to an empty
            // selection. Otherwise the count is returned as "annotations".
            if (result < 0) return ErrorResult("尺寸标注失败（请确认已选中对象）");
            return new JObject { ["success"] = true, ["annotations"] = result }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteReplaceSelection(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            string assetPath = args.Value<string>("arg0");
            // "overlay_clip" is the only strategy the schema lists, and it is also the default
            // when arg1 is absent.
            string strategy = args.Value<string>("arg1") ?? "overlay_clip";
            bool success = svc.ReplaceSelection(assetPath, strategy);
            return success ? EnsureBool() : ErrorResult("替换失败");
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteExportSelectionBatch(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // Defaults: extension "png", the fixed format string, "center" alignment, 300 and
            // 2048. The last parameter is always passed as null.
            int count = svc.ExportSelectionBatch(
                args.Value<string>("arg0"),
                args.Value<string>("arg1") ?? "png",
                args.Value<string>("arg2") ?? "中文味.PNG",
                args.Value<string>("arg3") ?? "center",
                args.Value<int?>("arg4") ?? 300,
                args.Value<int?>("arg5") ?? 2048,
                null);
            // Unlike the other count-returning tools, a count of 0 here is reported as a failure.
            return count > 0 ? new JObject { ["success"] = true, ["count"] = count }.ToString(Formatting.None) : ErrorResult("批量导出失败");
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteDeleteShapesByName(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        try
        {
            // The fixed string "placeholder_" is the only input; which shapes match it is decided
            // inside the service.
            int count = svc.DeleteShapesByName("placeholder_");
            return new JObject { ["success"] = true, ["count"] = count }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
    }

    private static string ExecuteGetSelectedBitmapAssetPath(JObject args)
    {
        var svc = GetSvc();
        if (svc == null) return ErrorResult("CDR 服务不可用");
        string tempPath = null;
        try
        {
            // Checks the selection before exporting anything: it must be non-empty, and only the
            // first selected shape is tested for being a bitmap.
            var shapes = svc.GetSelectedInUnit("mm");
            if (shapes == null || shapes.Count <= 0) return ErrorResult("请先选中一个 CDR 位图对象");
            if (!shapes[0].IsBitmap) return ErrorResult("当前选中对象不是位图");

            // The context may come back null. In that case the shape tag is skipped, and a plain
            // "true_size" context is built further down.
            var ctx = DrareriaInterface.Cdr.Models.CdrImportContext.FromSelection(shapes, "true_size");
            if (ctx != null) ctx.ShapeTag = CdrImportHelper.CreateShapeTag(svc, "DrareriaAiPilot");

            // The temporary PNG goes directly into the system temp folder with a GUID name. It is
            // assigned before the export so the finally block can remove it even if the export
            // fails.
            tempPath = Path.Combine(Path.GetTempPath(), "DrareriaAiPilot_export_" + Guid.NewGuid().ToString("N") + ".png");
            // 1024 and 300 are fixed values passed with the PNG format string; a false return
            // stops here with an error.
            if (!svc.ExportAsImage(tempPath, "中文味.PNG", 1024, 300))
                return ErrorResult("导出选中位图失败");

            // PrepareAssetImage returns null for a missing or zero-length export, and
            // ImportToResourceLibrary then returns null, which leads to the error below.
            string assetPath = ImportToResourceLibrary(PrepareAssetImage(tempPath));
            if (string.IsNullOrWhiteSpace(assetPath)) return ErrorResult("导入资源库失败");

            // The context is keyed by the library path, not the temporary file, because the
            // temporary file is deleted when this method returns.
            CdrImportContext metaCtx = ctx ?? new CdrImportContext { ScaleMode = "true_size" };
            metaCtx.SourceImagePath = assetPath;
            TaskPoller.GetInstance().TrackImportContext(assetPath, metaCtx);
            // The result of the reload call is not used here; the method goes on to build its
            // response.
            TaskPoller.GetInstance().ReloadCurrentPageAsync();
            return new JObject { ["success"] = true, ["assetPath"] = assetPath, ["scaleMode"] = "true_size" }.ToString(Formatting.None);
        }
        catch (Exception ex) { return ErrorResult(ex.Message); }
        finally
        {
            // Only the temporary export is deleted. The library copy is a separate file and stays.
            if (!string.IsNullOrEmpty(tempPath))
            {
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Checks the exported picture before it goes into the library: a missing or empty file gives
    /// null.
    /// </summary>
    private static string PrepareAssetImage(string imagePath)
    {
        // Rejects a blank path, a file that does not exist, and a file of zero bytes, so an empty
        // export never reaches the library.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath) || new FileInfo(imagePath).Length == 0)
            return null;
        return imagePath;
    }

    /// <summary>
    /// Copies the picture into the local resource library (data\ai_assets under the suite's root
    /// folder) under a new name and returns the library file's absolute path; null when there is
    /// nothing to import.
    /// </summary>
    private static string ImportToResourceLibrary(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
            return null;
        // The library folder is created on first use. The root comes from SilverRootPath at each
        // call.
        string libraryDir = Path.Combine(new SilverUtil.SilverPathUtil.SilverRootPath().RootFolderPath, "data", "ai_assets");
        Directory.CreateDirectory(libraryDir);
        // The new name keeps the source file's extension, for example ".png". A GUID makes a name
        // clash very unlikely.
        string assetPath = Path.Combine(libraryDir, "asset_" + Guid.NewGuid().ToString("N") + Path.GetExtension(imagePath));
        // The copy does not overwrite. If the target already exists, File.Copy throws and the
        // caller's catch reports it.
        File.Copy(imagePath, assetPath, false);
        return assetPath;
    }
}

