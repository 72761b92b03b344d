using System.Threading.Tasks;
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using LordaFen.Common;

/// <summary>The toolbox's reads of the attached CorelDRAW that run off the UI thread.</summary>
internal static class CoraService
{
    internal static class CorelService
    {
        /// <summary>The active document's pages (sizes in mm); null when CorelDRAW is not connected.</summary>
        public static Task<CdrPagesInfo> LoadPagesAsync()
        {
            ICdrService svc = CdrServiceLocator.Connected;
            if (svc == null)
            {
                return Task.FromResult<CdrPagesInfo>(null);
            }
            return Task.Run(() => svc.GetPages("mm"));
        }
    }
}
