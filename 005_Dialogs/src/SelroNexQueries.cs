using System.Linq;
using System.Threading.Tasks;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using LordaFen.Services;
using LordaFen.ViewModels;

/// <summary>
/// The store lookups of the plug-in's order marking and design submission, over the shell's store
/// service: an order by its number, as the plug-in's order summary, and a design handed to the
/// new-order dialog.
/// </summary>
internal sealed class SelroNexQueries : IDrareriaSelroNexQueries
{
    private readonly ISelroNexService service;

    public SelroNexQueries(ISelroNexService service)
    {
        this.service = service;
    }

    public async Task<OrderSummary> GetOrderByNoAsync(string orderNo)
    {
        OrderModel order = await service.GetOrderDetailAsync(orderNo).ConfigureAwait(false);
        if (order == null)
        {
            return null;
        }

        return new OrderSummary
        {
            OrderNo = order.OrderNo,
            OrderName = order.OrderName,
            CustomerName = order.CustomerName,
            ProductSummary = order.ProductSummary,
            TotalAmount = order.TotalAmount,
            Lines = order.Lines?.Select(line => new OrderLineSummary
            {
                SeqNo = line.SeqNo,
                LineId = line.LineId,
                ProductId = line.ProductId,
                ProductName = line.ProductName,
                ProductType = line.ProductType,
                MaterialId = line.MaterialId,
                MaterialName = line.MaterialName,
                Material = line.Material,
                Width = line.Width,
                Height = line.Height,
                Unit = line.Unit,
                Quantity = line.Quantity,
                MarkGuid = line.MarkGuid
            }).ToList()
        };
    }

    /// <summary>
    /// Opens the new-order dialog with the design; true once it created an order.
    /// </summary>
    public async Task<bool> SubmitDesignOrder(DesignSubmitData data)
    {
        return await service.ShowNewOrderDialogAsync(null, null, data).ConfigureAwait(false) != null;
    }
}
