using DrareriaShared.UI.Services;

namespace BrareRia
{
    /// <summary>The store module's view of the program: the store the user works in.</summary>
    public partial class App
    {
        /// <summary>The current store's id (the one the store calls act on); null before one is chosen.</summary>
        public static string CurrentOrgId => Http.CurrentStoreId;
    }
}
