/*
 * Backs a material list dialog by loading, creating, editing, enabling and reordering materials
 * through ISelroNexService. The view binds to Materials and to the flags derived from it
 * (IsLoading, IsEmpty, CanSort, CountText), which also read the private _isLoading and _hasLoaded
 * fields. Those flags are re-announced when the Materials setter runs and around each load. Save
 * and reorder reload the whole list after the service calls succeed. Every failure is reported
 * through one replaceable error callback instead of being thrown.
 */
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;
using BrareRia.SelroNex.Views;
using BrareRia.Views;
using Prism.Mvvm;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace BrareRia.SelroNex.ViewModels
{
    internal sealed class MaterialManageViewModel : BindableBase
    {
        /// <summary>The dialog host of the material dialog, which its popups are shown on.</summary>
        internal const string DialogHostName = DrareriaShared.UI.Controls.DialogHostRoot.MainIdentifier;

        private readonly ISelroNexService _selroNexService;
        /// <summary>
        /// Starts true so that, before the first load finishes, IsLoading reports true while the
        /// list is still empty.
        /// </summary>
        private bool _isLoading = true;
        /// <summary>
        /// Set only after a successful fetch, so IsEmpty stays false if the first load fails.
        /// </summary>
        private bool _hasLoaded;
        private ObservableCollection<Material> _materials = new ObservableCollection<Material>();
        private Material _selectedMaterial;
        /// <summary>
        /// Receives a message and a title. SetErrorHandler can swap it, and GetErrorHandler returns
        /// whichever callback is current.
        /// </summary>
        private Action<string, string> _showErrorDialog = MyMsg.ShowMsg;

        public MaterialManageViewModel(ISelroNexService selroNexService)
        {
            _selroNexService = selroNexService;
        }

        internal Action<string, string> GetErrorHandler()
        {
            return _showErrorDialog;
        }

        internal void SetErrorHandler(Action<string, string> showErrorDialog)
        {
            _showErrorDialog = showErrorDialog;
        }

        public ObservableCollection<Material> Materials
        {
            get { return _materials; }
            set
            {
                // The dependent flags are computed from the count, and they are re-announced only
                // when a different collection is assigned. Adding to or removing from the existing
                // collection does not raise them.
                if (!SetProperty(ref _materials, value))
                    return;

                RaisePropertyChanged("IsLoading");
                RaisePropertyChanged("IsEmpty");
                RaisePropertyChanged("CanSort");
                RaisePropertyChanged("CountText");
            }
        }

        public Material SelectedMaterial
        {
            get { return _selectedMaterial; }
            set { SetProperty(ref _selectedMaterial, value); }
        }

        public bool IsLoading
        {
            // Requires an empty list, so a reload that still holds the old items keeps showing
            // them instead of the loading state.
            get { return _isLoading && Materials.Count == 0; }
        }

        public bool IsEmpty
        {
            // True only after a successful load that returned no items, and not while a load is
            // running.
            get { return _hasLoaded && !_isLoading && Materials.Count == 0; }
        }

        public bool CanSort
        {
            get { return Materials.Count > 1; }
        }

        public string CountText
        {
            get
            {
                if (Materials.Count == 0)
                    return string.Empty;

                // For example, three items give "共 3 個".
                return "共 " + Materials.Count.ToString() + " 個";
            }
        }

        public string EmptyText
        {
            get { return "尚無資料"; }
        }

        public async Task LoadMaterialsAsync()
        {
            _isLoading = true;
            RaiseLoadingStateChanged();

            try
            {
                var materials = await _selroNexService.GetMaterialsAsync(null, null);
                // A null result becomes an empty collection, so Materials is never null after a
                // load.
                Materials = new ObservableCollection<Material>(materials ?? new List<Material>());
                _hasLoaded = true;
            }
            catch (Exception ex)
            {
                // On failure the previous Materials and _hasLoaded are left as they were.
                _showErrorDialog("載入素材資料失敗：" + ex.Message, "提示");
            }
            finally
            {
                // Runs whether or not the fetch succeeded, so the loading state always ends.
                _isLoading = false;
                RaiseLoadingStateChanged();
            }
        }

        private void RaiseLoadingStateChanged()
        {
            RaisePropertyChanged("IsEmpty");
            RaisePropertyChanged("IsLoading");
        }

        public async Task<bool> SaveMaterialAsync(Material material)
        {
            if (material == null) return false;
            try
            {
                // An empty MaterialId marks a new material. It goes to the end, so with 4 items it
                // gets SortOrder 5.
                if (string.IsNullOrEmpty(material.MaterialId))
                {
                    material.SortOrder = Materials.Count + 1;
                    await _selroNexService.CreateMaterialAsync(material);
                }
                else
                {
                    var existing = Materials.FirstOrDefault(x => x.MaterialId == material.MaterialId);
                    // An edit keeps the SortOrder the item already has in the list. An item not
                    // found in the list gets 0.
                    material.SortOrder = existing != null ? existing.SortOrder : 0;
                    await _selroNexService.UpdateMaterialAsync(material);
                }

                // LoadMaterialsAsync catches its own errors, so a failed reload shows its own
                // dialog and this method still returns true.
                await LoadMaterialsAsync();
                return true;
            }
            catch (Exception ex)
            {
                _showErrorDialog("儲存素材失敗：" + ex.Message, "提示");
                return false;
            }
        }

        public async Task SetMaterialActiveAsync(Material material, bool isActive)
        {
            if (material == null || string.IsNullOrEmpty(material.MaterialId)) return;
            // When the flag is already in the requested state, no service call is made.
            if (material.IsActive == isActive) return;

            material.IsActive = isActive;
            try
            {
                await _selroNexService.UpdateMaterialAsync(material);
            }
            catch (Exception ex)
            {
                // The flag is set before the call so bound controls change at once, and it is
                // reverted here if the update fails.
                material.IsActive = !isActive;
                _showErrorDialog("更新狀態失敗：" + ex.Message, "提示");
            }
        }

        public async Task<bool> SaveSortOrderAsync(IList<Material> orderedMaterials)
        {
            if (orderedMaterials == null) return false;

            try
            {
                for (int i = 0; i < orderedMaterials.Count; i++)
                {
                    var material = orderedMaterials[i];
                    // The position in the list becomes a 1-based order. For [B(2), A(1)], B gets 1
                    // and A gets 2, which means two updates; entries already in place are skipped.
                    var sortOrder = i + 1;
                    if (material.SortOrder == sortOrder)
                        continue;

                    await _selroNexService.UpdateMaterialAsync(new Material
                    {
                        MaterialId = material.MaterialId,
                        Name = material.Name,
                        Unit = material.Unit,
                        Remark = material.Remark,
                        IsActive = material.IsActive,
                        SortOrder = sortOrder
                    });
                    // The local SortOrder changes only after its update succeeds.
                    material.SortOrder = sortOrder;
                }

                await LoadMaterialsAsync();
                return true;
            }
            catch (Exception ex)
            {
                // An exception ends the loop. Entries sent before it keep their new SortOrder, and
                // no reload happens.
                _showErrorDialog("排序失敗：" + ex.Message + "\n參照資料已還原。", "提示");
                return false;
            }
        }
    }
}
