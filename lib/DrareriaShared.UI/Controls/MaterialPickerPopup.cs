using System;
using System.Collections.Generic;
using System.Linq;
using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Controls
{
    /// <summary>Picks one of the store's materials.</summary>
    public class MaterialPickerPopup : PickerPopup
    {
        private List<Material> _materials = new List<Material>();
        private Material _selectedMaterial;

        public event Action<Material> SelectedMaterialChanged;

        public IEnumerable<Material> Materials
        {
            get => _materials;
            set { _materials = value?.ToList() ?? new List<Material>(); SetItems(_materials); }
        }

        /// <summary>The picked material; setting it raises <see cref="SelectedMaterialChanged"/> when it changes.</summary>
        public Material SelectedMaterial
        {
            get => _selectedMaterial;
            set
            {
                if (ReferenceEquals(_selectedMaterial, value)) return;
                _selectedMaterial = value;
                SelectedMaterialChanged?.Invoke(value);
            }
        }

        /// <summary>Selects the material with this id, or none for an unknown or null id.</summary>
        public void SetSelectedMaterialById(string materialId)
        {
            SelectedMaterial = materialId == null ? null : _materials.FirstOrDefault(p => p.MaterialId == materialId);
        }

        protected override string NameOf(object item) => (item as Material)?.Name;

        protected override void OnPicked(object item) => SelectedMaterial = item as Material;
    }
}
