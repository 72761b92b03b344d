/// <summary>
/// The result the product editors close their popup with when the form is saved (kept under a
/// hidden string id, as the new-order dialog's own check names it).
/// </summary>
internal static class DialogResults
{
    internal static readonly string Save = ResourceStrings.fqv(-1226135258);
}
