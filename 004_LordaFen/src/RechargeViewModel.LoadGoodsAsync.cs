/*
 * Fetches the package list through the proxy, replaces GoodsItems with it and preselects a
 * package. _isLoading blocks overlapping loads, and the page message reports loading, an empty
 * list or an error.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LordaFen.ViewModels;

internal sealed partial class RechargeViewModel
{
    #region Load Goods

    /// <summary>
    /// When showLoadingMessage is false, as in RefreshGoodsSilently, the current page message stays
    /// in place during the load. If the request throws, the old list is left as it was.
    /// </summary>
    private async Task LoadGoodsAsync(bool showLoadingMessage)
    {
        if (_isLoading)
        {
            return;
        }

        _isLoading = true;
        NotifyCommandStateChanged();
        if (showLoadingMessage)
        {
            SetPageMessage(LoadingGoodsMessage, RechargeMessageTone.Normal);
        }

        try
        {
            var goodsResponse = await SendRechargeProxyRequestAsync(RechargeGetGoodsMethod, GoodsListUrl, null).ConfigureAwait(true);
            var loadResult = ParseGoodsPayload(goodsResponse);

            // GoodsItems and _goodsItems are the same collection, so bound views see the clear and
            // each added item.
            GoodsItems.Clear();
            foreach (var item in loadResult.Items)
            {
                _goodsItems.Add(item);
            }

            RaisePropertyChanged(() => GoodsItems);
            // The selection becomes null when the list is empty, which makes CanCreateOrder false.
            SelectedGoods = ResolveDefaultGoods(loadResult.GetSelectedGoodsId());

            if (GoodsItems.Count == 0)
            {
                var goodsLoadEmptyMessage = "充值已开启。当前商品列表暂无可用数据，请检查服务端商品表、商品数量和套餐列是否一致。";
                SetPageMessage(
                    goodsLoadEmptyMessage,
                    RechargeMessageTone.Attention);
                return;
            }

            SetPageMessage(StringTable.Get(-533103241), RechargeMessageTone.Normal);
        }
        catch (Exception ex)
        {
            SetPageMessage(ex.Message, RechargeMessageTone.Danger);
        }
        finally
        {
            _isLoading = false;
            NotifyCommandStateChanged();
        }
    }

    /// <summary>
    /// The server's default id is matched ignoring case. A blank or unmatched id falls back to the
    /// first item, and an empty list gives null.
    /// </summary>
    private ProductInfo ResolveDefaultGoods(string defaultGoodsId)
    {
        if (!string.IsNullOrWhiteSpace(defaultGoodsId))
        {
            var matchedGoods = GoodsItems.FirstOrDefault(item => string.Equals(item.Id, defaultGoodsId, StringComparison.OrdinalIgnoreCase));
            if (matchedGoods != null)
            {
                return matchedGoods;
            }
        }

        return GoodsItems.FirstOrDefault();
    }

    #endregion
}
