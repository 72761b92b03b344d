using System;
using System.Collections.Generic;
using System.Linq;

namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// The price of one product in one material: tiers split by <see cref="Measure"/> at
    /// <see cref="Boundaries"/> (in base units), one rule per tier.
    /// </summary>
    public class PriceBook
    {
        public string PriceBookId { get; set; }
        public string ProductId { get; set; }
        public string MaterialId { get; set; }
        public string Measure { get; set; }
        public string MeasureDisplayUnit { get; set; }
        public long MinChargeFen { get; set; }
        public List<decimal?> Boundaries { get; set; } = new List<decimal?>();
        public List<PriceRule> Rules { get; set; } = new List<PriceRule>();
        public int SchemaVersion { get; set; }
        public string Remark { get; set; }
        public DateTime UpdatedAt { get; set; }

        public PriceBook Clone()
        {
            var copy = (PriceBook)MemberwiseClone();
            copy.Boundaries = Boundaries == null ? null : new List<decimal?>(Boundaries);
            copy.Rules = Rules?.Select(r => r?.Clone()).ToList();
            return copy;
        }

        /// <summary>
        /// A book is whole when it has at least one rule and one boundary more than rules: the lower
        /// limit, the rising splits between the tiers, and null for the open top (tier i covers
        /// Boundaries[i] to Boundaries[i + 1]).
        /// </summary>
        public bool IsStructurallyValid(out string error)
        {
            error = null;
            if (Rules == null || Rules.Count == 0) { error = "至少需要一个价格档"; return false; }
            if (Rules.Any(r => r == null)) { error = "价格档不完整"; return false; }
            int boundaryCount = Boundaries?.Count ?? 0;
            if (boundaryCount != Rules.Count + 1) { error = "分档边界数量与价格档不符"; return false; }
            if (Boundaries[0] == null || Boundaries[0].Value < 0m || Boundaries[boundaryCount - 1] != null) { error = "分档边界须从下限起、以不封顶结束"; return false; }
            decimal previous = Boundaries[0].Value;
            for (int i = 1; i < boundaryCount - 1; i++)
            {
                decimal? b = Boundaries[i];
                if (b == null || b.Value <= previous) { error = "分档边界须为递增的正数"; return false; }
                previous = b.Value;
            }
            if (Rules.Any(r => r.UnitPriceFen < 0)) { error = "单价不能为负"; return false; }
            return true;
        }
    }
}
