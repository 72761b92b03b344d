/*
 * Holds rename templates and a library of them that round-trips through JSON with Newtonsoft.Json.
 * A template is a named list of segments joined by a connector. The library keeps an observable
 * list of templates plus a CurrentId that selects the active one. Export copies the picked
 * templates into a fresh library and serializes it. Import first validates the file with TryParse,
 * then clones each template into the target library with a new Id and a name made unique against
 * the names already there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace LordaFen.Utils.Naming
{
    /// <summary>重命名模板：片段按顺序拼接，片段之间用连接符。</summary>
    public sealed class NamingTemplate
    {
        public NamingTemplate()
        {
            // A fresh 32-character hex GUID (format "N", no dashes) gives each template its own
            // Id, which Put and Current use for matching.
            Id = Guid.NewGuid().ToString("N");
            Name = string.Empty;
            // Underscore is the default connector for every template built through this
            // constructor, including the default template.
            Connector = "_";
            Segments = new List<NamingSegment>();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>连接符（空 = 直接拼接，"()" = 后续片段加括号）。</summary>
        public string Connector { get; set; }
        public List<NamingSegment> Segments { get; set; }
        /// <summary>内置模板不导出。</summary>
        public bool IsBuiltin { get; set; }

        /// <summary>默认模板：不加变量，保留原名称。</summary>
        public static NamingTemplate CreateDefault()
        {
            return new NamingTemplate { Name = "默认格式" };
        }

        public static NamingTemplate CreateNew(string name)
        {
            return new NamingTemplate { Name = name ?? string.Empty };
        }

        /// <summary>深拷贝（片段逐个复制，Id 不变）。</summary>
        public NamingTemplate Clone()
        {
            // Id is kept so the copy still matches the original in Put and Current; ImportInto
            // overwrites it when it needs a new identity. Null segments are dropped, so the copy
            // can have fewer entries than the source.
            var c = new NamingTemplate { Id = Id, Name = Name, Connector = Connector, IsBuiltin = IsBuiltin };
            if (Segments != null)
            {
                foreach (var s in Segments)
                {
                    if (s != null) c.Segments.Add(s.Clone());
                }
            }
            return c;
        }
    }

    /// <summary>重命名模板库（可导入/导出 JSON 文件）。</summary>
    public sealed class NamingTemplateLibrary
    {
        public NamingTemplateLibrary()
        {
            Version = 1;
            CurrentId = string.Empty;
            Templates = new ObservableCollection<NamingTemplate>();
        }

        /// <summary>订单标记导出使用的“自定义”模板 Id。</summary>
        public const string CustomTemplateId = "custom";

        public int Version { get; set; }
        public string CurrentId { get; set; }
        public ObservableCollection<NamingTemplate> Templates { get; set; }

        public static NamingTemplateLibrary CreateWithDefault()
        {
            var d = NamingTemplate.CreateDefault();
            var lib = new NamingTemplateLibrary();
            lib.Templates.Add(d);
            lib.CurrentId = d.Id;
            return lib;
        }

        public NamingTemplateLibrary Clone()
        {
            // Templates are cloned one by one so that editing the copy leaves this library
            // untouched; CurrentId is copied as is and null entries are skipped.
            var c = new NamingTemplateLibrary { Version = Version, CurrentId = CurrentId };
            if (Templates != null)
            {
                for (int i = 0; i < Templates.Count; i++)
                {
                    if (Templates[i] != null) c.Templates.Add(Templates[i].Clone());
                }
            }
            return c;
        }

        /// <summary>
        /// Returns the template whose Id equals CurrentId. An empty CurrentId or no match falls
        /// back to the first entry, and null comes back when the list is missing or empty or that
        /// first entry is null.
        /// </summary>
        public NamingTemplate Current()
        {
            if (Templates == null || Templates.Count == 0) return null;
            if (!string.IsNullOrEmpty(CurrentId))
            {
                for (int i = 0; i < Templates.Count; i++)
                {
                    if (Templates[i] != null && Templates[i].Id == CurrentId) return Templates[i];
                }
            }
            return Templates[0];
        }

        public bool HasName(string name)
        {
            // Both sides are trimmed and compared ordinally ignoring case, so " Report" and
            // "report" count as the same name; a blank name never matches.
            name = (name ?? string.Empty).Trim();
            if (name.Length == 0 || Templates == null) return false;
            for (int i = 0; i < Templates.Count; i++)
            {
                var t = Templates[i];
                if (t != null && string.Equals((t.Name ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public string UniqueName(string baseName, string fallback = "新模板")
        {
            // Blank input is replaced by fallback before any check. Example: with "Plan" already
            // present, the loop returns "Plan 2" plus the import suffix; if that is also taken it
            // tries 3, and so on up to 999.
            string b = string.IsNullOrWhiteSpace(baseName) ? fallback : baseName.Trim();
            if (!HasName(b)) return b;
            for (int n = 2; n < 1000; n++)
            {
                string cand = b + " " + n + "（导入）";
                if (!HasName(cand)) return cand;
            }
            // Once every numbered candidate is taken, four hex characters from a new GUID replace
            // the number, and this name is returned without a HasName check.
            return b + " " + Guid.NewGuid().ToString("N").Substring(0, 4) + "（导入）";
        }

        /// <summary>新增或替换（按 Id），并设为当前模板。</summary>
        public void Put(NamingTemplate t)
        {
            if (t == null) return;
            // A null list, possible after a setter call, is replaced so the Add below works.
            if (Templates == null) Templates = new ObservableCollection<NamingTemplate>();
            for (int i = 0; i < Templates.Count; i++)
            {
                if (Templates[i] != null && Templates[i].Id == t.Id)
                {
                    // Replacing in place keeps the template's position, and ObservableCollection
                    // reports it as a single replace rather than a remove plus an add.
                    Templates[i] = t;
                    CurrentId = t.Id;
                    return;
                }
            }
            Templates.Add(t);
            CurrentId = t.Id;
        }

        public string ToJson()
        {
            try
            {
                // Serializes the public properties, including Version and CurrentId, with
                // indentation; any serialization exception yields an empty string instead of
                // propagating.
                return JsonConvert.SerializeObject(this, Formatting.Indented);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>从 JSON 文本校验解析（供“导入”前先验证文件合法性）；解析失败/非模板文件返回 false。</summary>
        public static bool TryParse(string json, out NamingTemplateLibrary library)
        {
            library = null;
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                var lib = JsonConvert.DeserializeObject<NamingTemplateLibrary>(json);
                // A file that parses but holds no templates is treated as invalid, and library
                // stays null on every false return.
                if (lib == null || lib.Templates == null || lib.Templates.Count == 0) return false;
                library = lib;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static NamingTemplateLibrary FromJson(string json)
        {
            // Unlike TryParse, every failure here (blank text, bad JSON, no templates) is replaced
            // by a new library holding only the default template, so callers always get a library
            // back.
            if (string.IsNullOrWhiteSpace(json)) return CreateWithDefault();
            try
            {
                var lib = JsonConvert.DeserializeObject<NamingTemplateLibrary>(json);
                if (lib == null || lib.Templates == null || lib.Templates.Count == 0)
                    return CreateWithDefault();
                return lib;
            }
            catch
            {
                return CreateWithDefault();
            }
        }
    }

    /// <summary>重命名模板库的导出写入 / 导入合并（纯逻辑，供“导出/导入”文件服务调用；不依赖 UI）。</summary>
    public static class NamingTemplateTransfer
    {
        /// <summary>返回要写入用户选中文件的 JSON；picked 为空时返回空模板库的 JSON。</summary>
        public static string ToFileJson(IEnumerable<NamingTemplate> picked)
        {
            var lib = new NamingTemplateLibrary();
            if (picked != null)
            {
                foreach (var t in picked)
                    if (t != null) lib.Templates.Add(t.Clone());
            }
            // The first exported template becomes current in the file. With nothing picked the
            // JSON holds an empty list, which TryParse later rejects.
            if (lib.Templates.Count > 0) lib.CurrentId = lib.Templates[0].Id;
            return lib.ToJson();
        }

        /// <summary>把 JSON 中的模板合并进 target（每条赋新 Id、按需重命名）；返回导入条数，失败返回 0 并填 error。</summary>
        public static int ImportInto(NamingTemplateLibrary target, string json, out string error)
        {
            error = null;
            if (target == null) { error = "未打开模板库"; return 0; }
            NamingTemplateLibrary src;
            if (!NamingTemplateLibrary.TryParse(json, out src))
            {
                error = "所选文件不是有效的模板库。";
                return 0;
            }
            int n = 0;
            foreach (var t in src.Templates)
            {
                if (t == null) continue;
                // Each import gets a new Id so it can never replace an existing template through
                // Put. Because names are checked against the target as it grows, two same-named
                // templates in one file also end up distinct.
                var clone = t.Clone();
                clone.Id = Guid.NewGuid().ToString("N");
                clone.Name = target.UniqueName(t.Name, "导入模板");
                target.Templates.Add(clone);
                n++;
            }
            // Reached when the file's list held only null entries; import never changes the
            // target's CurrentId.
            if (n == 0) error = "未找到可导入的模板。";
            return n;
        }
    }
}
