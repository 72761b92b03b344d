namespace DrareriaShared.UI.Models
{
    public static class WellKnown
    {
        /// <summary>The function codes the store list checks.</summary>
        public static class FuncCodes
        {
            public const string FinancialView = SelroNexPermission.SubmissionFinancialView;
        }
    }
}
