/*
 * Plain data for a purchasable product, with derived text for display. The settable properties
 * raise no change notifications even though the class derives from ViewModelBase.
 */
using GalaSoft.MvvmLight;
using System;
using System.Globalization;

internal sealed class ProductInfo : ViewModelBase
{
    public ProductInfo()
    {

    }

    public string Id { get; set; }
    public string Subject { get; set; }
    public int PriceCents { get; set; }
    public int Points { get; set; }
    public string Tag { get; set; }
    public string SaveText { get; set; }
    public string BenefitsSummary { get; set; }

    /// <summary>
    /// Each Has flag is false for null, empty or whitespace-only text.
    /// </summary>
    public bool HasTag => !String.IsNullOrWhiteSpace(Tag);
    public bool HasSaveText => !String.IsNullOrWhiteSpace(SaveText);
    public bool HasBenefits => !String.IsNullOrWhiteSpace(BenefitsSummary);
    /// <summary>
    /// Cents become yuan with at most two decimals: 1990 gives "¥ 19.9" and 2000 gives "¥ 20".
    /// </summary>
    public string DisplayPrice => string.Format(CultureInfo.InvariantCulture, "¥ {0:0.##}", PriceCents / 100.0);
    public string PointsText => string.Format(CultureInfo.InvariantCulture, "获得 {0} 积分", Points);
}
