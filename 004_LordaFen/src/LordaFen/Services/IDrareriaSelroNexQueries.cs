/*
 * Async SelroNex queries: look up an order by its number, and submit design order data with a bool
 * result.
 */
using System.Threading.Tasks;
using LordaFen.ViewModels;
using DrareriaShared.UI.Models;

namespace LordaFen.Services;

public interface IDrareriaSelroNexQueries
{
    Task<OrderSummary> GetOrderByNoAsync(string orderNo);

    Task<bool> SubmitDesignOrder(DesignSubmitData data);
}
