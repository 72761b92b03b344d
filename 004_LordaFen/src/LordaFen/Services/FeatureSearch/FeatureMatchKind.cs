/*
 * Ranks match kinds by number, from None at 0 up to TitleExact at 100, with title above alias
 * above description.
 */
namespace LordaFen.Services.FeatureSearch;

public enum FeatureMatchKind
{
    None = 0,
    Description = 10,
    AliasPartial = 30,
    AliasPrefix = 40,
    AliasExact = 50,
    TitlePartial = 60,
    TitlePrefix = 80,
    TitleExact = 100
}
