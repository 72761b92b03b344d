/*
 * Static registry of operation adapters keyed by operation id, case-insensitively, and filled by
 * the static constructor. Public Register stores an adapter under its own OperationId, skips null
 * adapters and blank ids, and replaces any earlier entry with the same key. Catalog ids are then
 * added as aliases that point at adapters already in the map through Find, so those lines depend
 * on the registrations above them. Find returns null for blank or unknown ids.
 */
using System;
using System.Collections.Generic;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 操作项适配器注册表：按操作项 Id（忽略大小写）登记与查找适配器。
    /// </summary>
    public static class OperationAdapters
    {
        private static readonly Dictionary<string, IOperationAdapter> AdapterMap;

        static OperationAdapters()
        {
            // OrdinalIgnoreCase makes "Edit" and "edit" the same key for both Register and Find.
            AdapterMap = new Dictionary<string, IOperationAdapter>(System.StringComparer.OrdinalIgnoreCase);
            Register(new ImageEditAdapter2());
            Register(new ImageEditAdapter());
            Register(new SubmitOperation());
            Register(new SubmitImageOperation());
            Register(new OperationSubmitBuilder());
            Register(new ImageEditSubmitBuilder());
            Register(new WatermarkRemoveAdapter());
            // The catalog names its operations apart from the server names the adapters carry, so
            // each catalog id is joined to the adapter that does its job.
            Register(OperationCatalog.Erase, Find("anywhere_placeholder"));
            Register(OperationCatalog.Upscale, Find(OperationSubmitBuilder.Name));
            Register(OperationCatalog.Cutout, Find(OperationSubmitBuilder.Name));
            Register(OperationCatalog.Layer, Find(OperationSubmitBuilder.Name));
            Register(OperationCatalog.Edit, Find(OperationSubmitBuilder.Name));
            Register(OperationCatalog.WatermarkRemove, new WatermarkRemoveAdapter());
        }

        /// <summary>
        /// Unlike the public overload, this one does no null or blank checks and stores any adapter
        /// under any id.
        /// </summary>
        private static void Register(string operationId, IOperationAdapter adapter)
        {
            AdapterMap[operationId] = adapter;
        }

        public static void Register(IOperationAdapter adapter)
        {
            if (adapter == null || string.IsNullOrWhiteSpace(adapter.OperationId))
            {
                return;
            }
            // Indexer assignment replaces an earlier adapter with the same id instead of throwing.
            AdapterMap[adapter.OperationId] = adapter;
        }

        public static IOperationAdapter Find(string operationId)
        {
            if (string.IsNullOrWhiteSpace(operationId))
            {
                return null;
            }
            IOperationAdapter adapter;
            return AdapterMap.TryGetValue(operationId, out adapter) ? adapter : null;
        }
    }
}
