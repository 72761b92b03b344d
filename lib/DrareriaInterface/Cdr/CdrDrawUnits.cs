namespace DrareriaInterface.Cdr
{
    /// <summary>
    /// Unit names that ICdrService.GetSelectedInUnit and its siblings accept.
    /// </summary>
    public static class CdrDrawUnits
    {
        /// <summary>The active document's own unit.</summary>
        public const string Document = "document";
    }
}
