using System.Collections.Generic;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Services
{
    /// <summary>Supplies the promotion banners shown on the home page and in the toolbox.</summary>
    public interface IBannerService
    {
        Task<List<BannerItem>> GetBannersAsync();
    }
}
