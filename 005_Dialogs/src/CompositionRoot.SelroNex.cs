namespace BrareRia
{
    /// <summary>
    /// The store module's services: the store service (the online client with the offline demo data
    /// behind it), the upload service and the plug-in's store lookups. Still open for the store
    /// module: the design-submit override of FailoverSelroNexService (the new-order dialog).
    /// </summary>
    internal sealed partial class CompositionRoot
    {
        partial void ComposeSelroNex()
        {
            selroNex = new FailoverSelroNexService(new SelroNexService(), new SelroNexService2(http, session));
            upload = new OssFileUploadService(http);
            selroNexQueries = new SelroNexQueries(selroNex);
            ComposeSelroNexWindow();
        }

        partial void ComposeSelroNexWindow();
    }
}
