using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using SilverUtil.FileNameUtil;

namespace LordaFen.Utils.Naming
{
    /// <summary>
    /// 按模板与求值上下文拼出文件名：启用的片段依次求值，空值跳过，片段之间插连接符。
    /// </summary>
    public static class FileNameBuilder
    {
        /// <summary>尺寸单位（规范封闭集，首项为默认）。</summary>
        public static readonly IList<string> UnitOptions = new ReadOnlyCollection<string>(new[] { "mm", "cm", "m" });

        /// <summary>单位规范化：忽略大小写与空白，不认识的单位 → mm。</summary>
        public static string NormalizeUnit(string unit)
        {
            string u = (unit ?? string.Empty).Trim().ToLowerInvariant();
            // Example: " CM " gives "cm", and "in" or null gives "mm".
            return UnitOptions.Contains(u) ? u : UnitOptions[0];
        }

        /// <summary>
        /// 文件名（含扩展名）；没有任何片段取到值时返回空串。originalName 可为扩展名（".png"）或
        /// 原文件名，结果沿用它的扩展名。
        /// </summary>
        public static string Build(NamingTemplate template, NamingTokenContext context, string originalName)
        {
            var stem = new StringBuilder();
            bool hasValue = false;
            foreach (FileNamePart part in BuildParts(template, context, null))
            {
                stem.Append(part.Text);
                // Only value parts set this, so output made of connectors alone still counts as
                // empty.
                hasValue |= !part.IsConnector;
            }
            if (!hasValue) return string.Empty;
            // The joined stem is sanitized once more. If nothing survives, the result is empty
            // rather than a bare extension.
            string name = FileNameSanitizer.Sanitize(stem.ToString(), FileNameCharPolicy.KeepUnicode);
            if (name.Length == 0) return string.Empty;
            // Only the extension of originalName is used. "photo.jpg" gives ".jpg", and a name
            // without a dot gives none.
            return name + ExtensionOf(originalName);
        }

        /// <summary>逐段结果（值段与连接符段）；extension 非空时追加为末尾的连接符段。</summary>
        public static IEnumerable<FileNamePart> BuildParts(NamingTemplate template, NamingTokenContext context, string extension)
        {
            var parts = new List<FileNamePart>();
            if (template == null || template.Segments == null) return parts;
            var ctx = context ?? new NamingTokenContext();
            string connector = FileNameSanitizer.NormalizeConnector(template.Connector);
            // In bracket mode every value after the first is wrapped, as in A(B)(C).
            bool bracket = connector == FileNameNamingRules.ConnectorBracket;
            int values = 0;
            foreach (NamingSegment seg in template.Segments)
            {
                if (seg == null || !seg.Enabled) continue;
                string text = FileNameSanitizer.Sanitize(Evaluate(seg, ctx), FileNameCharPolicy.KeepUnicode);
                // A skipped segment adds no connector either, so a missing value never leaves a
                // doubled or trailing connector.
                if (text.Length == 0) continue;
                string label = seg.Kind == NamingSegmentKind.Custom ? (seg.Name ?? string.Empty) : seg.DisplayName;
                if (values > 0 && bracket)
                {
                    parts.Add(new FileNamePart { Label = string.Empty, Text = "(", IsConnector = true });
                    parts.Add(new FileNamePart { Label = label, Text = text });
                    parts.Add(new FileNamePart { Label = string.Empty, Text = ")", IsConnector = true });
                }
                else
                {
                    if (values > 0 && connector.Length > 0)
                        parts.Add(new FileNamePart { Label = string.Empty, Text = connector, IsConnector = true });
                    parts.Add(new FileNamePart { Label = label, Text = text });
                }
                values++;
            }
            // Build passes null here and adds the extension itself after sanitizing.
            string ext = ExtensionOf(extension);
            if (values > 0 && ext.Length > 0)
                parts.Add(new FileNamePart { Label = string.Empty, Text = ext, IsConnector = true });
            return parts;
        }

        private static string Evaluate(NamingSegment seg, NamingTokenContext ctx)
        {
            string perRun = null;
            // Per-run values are keyed by segment Id.
            bool hasPerRun = seg.Id != null && ctx.PerRunValues != null && ctx.PerRunValues.TryGetValue(seg.Id, out perRun);
            if (seg.Kind == NamingSegmentKind.Custom)
                return seg.PerRun && hasPerRun ? perRun : seg.Value;

            switch (seg.Builtin)
            {
                case NamingBuiltinKind.Size:
                    if (!ctx.SizeKnown || ctx.SizeWidthMm <= 0 || ctx.SizeHeightMm <= 0)
                        return ctx.PreviewMode ? seg.DisplayName : string.Empty;
                    string unit = NormalizeUnit(seg.Unit);
                    // Sizes are held in mm. Example: 210 x 297 mm in cm with 1 decimal gives
                    // 21.0x29.7cm.
                    double div = unit == "m" ? 1000d : unit == "cm" ? 10d : 1d;
                    string fmt = "F" + Math.Max(0, Math.Min(seg.Decimals, 2)).ToString(CultureInfo.InvariantCulture);
                    return (ctx.SizeWidthMm / div).ToString(fmt, CultureInfo.InvariantCulture) + "x"
                        + (ctx.SizeHeightMm / div).ToString(fmt, CultureInfo.InvariantCulture) + unit;
                case NamingBuiltinKind.Sequence:
                    if (!ctx.SequenceKnown)
                        return ctx.PreviewMode ? seg.DisplayName : string.Empty;
                    // Example: start 1, Index 1 and 3 digits give 001, and Index 5 gives 005. A
                    // negative start counts as 0, and fewer than 1 digit counts as 1.
                    int n = Math.Max(0, seg.SequenceStart) + ctx.Index - 1;
                    return n.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, seg.SequenceDigits), '0');
                case NamingBuiltinKind.Product:
                case NamingBuiltinKind.Material:
                    string v = hasPerRun ? perRun : seg.Value;
                    return string.IsNullOrWhiteSpace(v) && ctx.PreviewMode ? seg.DisplayName : v;
                default:
                    return string.Empty;
            }
        }

        private static string ExtensionOf(string nameOrExtension)
        {
            if (string.IsNullOrEmpty(nameOrExtension)) return string.Empty;
            // Path.GetExtension can throw ArgumentException for characters that are invalid in a
            // path. That case counts as no extension.
            try
            {
                return Path.GetExtension(nameOrExtension) ?? string.Empty;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }
    }
}
