/// <summary>The result the product editors close their popup with when the form is saved.</summary>
internal static class DialogResults
{
    internal const string Save = "save";
}
