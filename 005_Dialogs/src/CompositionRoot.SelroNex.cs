namespace BrareRia
{
    /// <summary>
    /// The store module's part of the composition: its services, the fields of the toolbox services
    /// it owns (selroNex, upload, selroNexQueries), the store page of the menu
    /// (ResourceStrings.Get(-1226049049)) and the navigation actions navigateToSelroNex*,
    /// openSelroNexInvitations and navigateToOrderDetail.
    /// </summary>
    internal sealed partial class CompositionRoot
    {
        partial void ComposeSelroNex()
        {
        }
    }
}
