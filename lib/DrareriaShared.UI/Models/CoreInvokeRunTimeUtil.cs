namespace DrareriaShared.UI.Models
{
    /// <summary>
    /// The shared texts the quotation rows show by token. A token's text is the token name
    /// itself; the texts are not part of this library.
    /// </summary>
    public static class CoreInvokeRunTimeUtil
    {
        public static class Texts
        {
            /// <summary>Shown for a product or material that was not filled in.</summary>
            public const string token_HOLD7hHeb = "token_HOLD7hHeb";

            /// <summary>The quantity suffix of a quote row's info line ({0} is the quantity).</summary>
            public const string token_HOLD7k8HL = "token_HOLD7k8HL";
        }
    }
}
