using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LordaFen.Utils.Naming
{
    /// <summary>
    /// 模板的一段：自定义段（名称 + 值 / 候选值）或内置段（尺寸、序号、商品、材质）。
    /// </summary>
    public sealed class NamingSegment
    {
        public NamingSegment()
        {
            // Each new segment gets a fresh Id, which is the key for per-run values. An Id read
            // back from JSON replaces it through the public setter.
            Id = Guid.NewGuid().ToString("N");
            Enabled = true;
            // The defaults are mm and a sequence starting at 1 with 3 digits, so the first name
            // reads 001.
            Unit = "mm";
            SequenceDigits = 3;
            SequenceStart = 1;
            Options = new List<string>();
        }

        public string Id { get; set; }
        public NamingSegmentKind Kind { get; set; }
        public NamingBuiltinKind Builtin { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public bool Enabled { get; set; }
        /// <summary>每次输出都重新询问取值。</summary>
        public bool PerRun { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Not clamped here. FileNameBuilder limits it to 0..2 when formatting.
        /// </summary>
        public int Decimals { get; set; }
        public int SequenceDigits { get; set; }
        public int SequenceStart { get; set; }
        public List<string> Options { get; set; }

        /// <summary>内置段的显示名；自定义段为 Name。</summary>
        [JsonIgnore]
        public string DisplayName
        {
            get
            {
                // Not saved to JSON and recomputed from Kind and Builtin. An unknown built-in kind
                // falls back to Name.
                if (Kind == NamingSegmentKind.Custom) return Name ?? string.Empty;
                switch (Builtin)
                {
                    case NamingBuiltinKind.Size: return "尺寸";
                    case NamingBuiltinKind.Sequence: return "序号";
                    case NamingBuiltinKind.Product: return "商品";
                    case NamingBuiltinKind.Material: return "材质";
                    default: return Name ?? string.Empty;
                }
            }
        }

        public static NamingSegment Custom(string name, string value)
        {
            return new NamingSegment { Kind = NamingSegmentKind.Custom, Name = name ?? string.Empty, Value = value ?? string.Empty };
        }

        public static NamingSegment Product()
        {
            return CreateBuiltin(NamingBuiltinKind.Product);
        }

        public static NamingSegment Material()
        {
            return CreateBuiltin(NamingBuiltinKind.Material);
        }

        public static NamingSegment Size(string unit, int decimals)
        {
            var s = CreateBuiltin(NamingBuiltinKind.Size);
            s.Unit = FileNameBuilder.NormalizeUnit(unit);
            s.Decimals = decimals;
            return s;
        }

        /// <summary>
        /// Digits and start are stored as given. FileNameBuilder treats digits below 1 as 1 and a
        /// negative start as 0.
        /// </summary>
        public static NamingSegment Sequence(int digits, int start)
        {
            var s = CreateBuiltin(NamingBuiltinKind.Sequence);
            s.SequenceDigits = digits;
            s.SequenceStart = start;
            return s;
        }

        private static NamingSegment CreateBuiltin(NamingBuiltinKind kind)
        {
            return new NamingSegment { Kind = NamingSegmentKind.Builtin, Builtin = kind, Name = string.Empty, Value = string.Empty };
        }

        /// <summary>候选值规范化：去空白、去空项、忽略大小写去重，保持原顺序。</summary>
        public static List<string> NormalizeOptions(IEnumerable<string> options)
        {
            var list = new List<string>();
            if (options == null) return list;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in options)
            {
                string t = (o ?? string.Empty).Trim();
                // Example: [" A", "a", "", "B"] gives ["A", "B"], keeping the first spelling.
                if (t.Length > 0 && seen.Add(t)) list.Add(t);
            }
            return list;
        }

        public NamingSegment Clone()
        {
            // The copy keeps the same Id, so it shares per-run values with its source. Options
            // gets its own list, so edits to it do not reach the source.
            var c = (NamingSegment)MemberwiseClone();
            c.Options = Options == null ? null : new List<string>(Options);
            return c;
        }
    }
}
