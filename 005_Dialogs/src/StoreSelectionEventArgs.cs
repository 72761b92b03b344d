/*
 * Event data for a product selection: its id, name, category, source URL and a list of StoreInfo.
 * Each value sits in a private field behind a plain getter and setter pair with no checks, and all
 * are null until set.
 */
using System;
using System.Collections.Generic;
using DrareriaShared.UI.Models;

internal sealed class StoreSelectionEventArgs : EventArgs
{
    private string _productId;
    private string _productName;
    private string _category;
    private string _sourceUrl;
    private IReadOnlyList<StoreInfo> _stores;

    public string GetProductId()
    {
        return _productId;
    }

    public void SetProductId(string productId)
    {
        _productId = productId;
    }

    public string GetProductName()
    {
        return _productName;
    }

    public void SetProductName(string productName)
    {
        _productName = productName;
    }

    public string GetCategory()
    {
        return _category;
    }

    public void SetCategory(string category)
    {
        _category = category;
    }

    public string GetSourceUrl()
    {
        return _sourceUrl;
    }

    public void SetSourceUrl(string sourceUrl)
    {
        _sourceUrl = sourceUrl;
    }

    public IReadOnlyList<StoreInfo> GetStores()
    {
        return _stores;
    }

    /// <summary>
    /// Keeps the list reference as given, so later changes the caller makes to a mutable list
    /// behind it show up here.
    /// </summary>
    public void SetStores(IReadOnlyList<StoreInfo> stores)
    {
        _stores = stores;
    }
}
