using System.Collections.Generic;
using System.Linq;

namespace DrareriaShared.UI.Models
{
    public static class QuoteSubmitPolicy
    {
        /// <summary>Null when no line uses an inactive product or material; else the message naming them.</summary>
        public static string DescribeInactive(IEnumerable<DesignSubmitLine> lines)
        {
            if (lines == null) return null;
            var names = new List<string>();
            foreach (DesignSubmitLine line in lines.Where(l => l != null))
            {
                if (line.ProductState == QuoteLinkState.Inactive) names.Add(line.ProductName);
                if (line.MaterialState == QuoteLinkState.Inactive) names.Add(line.MaterialName);
            }
            // A line with both product and material inactive adds two names. Blank names are
            // dropped and repeats are kept once, in first-seen order.
            names = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
            if (names.Count == 0) return null;
            return "以下商品或材料已停用，请更换后再提交：" + string.Join("、", names);
        }
    }
}
