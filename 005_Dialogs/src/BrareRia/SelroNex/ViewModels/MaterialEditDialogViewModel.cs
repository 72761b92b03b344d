/*
 * Holds the editable fields of a material dialog, copied from an existing Material or set to
 * defaults when the material is null, which marks a new one. Save is enabled only while Name has
 * non-whitespace text; it closes the shared dialog host with the OK result, and Cancel closes it
 * with null. ToMaterial builds a trimmed Material that carries the original MaterialId, which
 * stays null for a new one.
 */
using System;
using System.Collections.Generic;
using DrareriaShared.UI.Controls;
using DrareriaShared.UI.Models;
using Prism.Commands;
using Prism.Mvvm;

namespace BrareRia.SelroNex.ViewModels
{
    internal sealed class MaterialEditDialogViewModel : BindableBase
    {
        /// <summary>
        /// The first entry is the default unit whenever a material's unit or the edited Unit is
        /// blank.
        /// </summary>
        internal static readonly string[] unitChoices = { "uint", "kg", "g", "L", "ml", "pcs" };
        private readonly bool _isNew;
        private readonly string _materialId;
        private string _name;
        private string _unit;
        private string _remark;
        private bool _isActive = true;
        private readonly DelegateCommand _saveCommand;
        private readonly DelegateCommand _cancelCommand;

        public MaterialEditDialogViewModel(Material material)
        {
            _isNew = material == null;
            _materialId = material?.MaterialId;
            Name = material?.Name ?? string.Empty;
            // A null, empty or whitespace unit, for example "  ", falls back to unitChoices[0].
            Unit = string.IsNullOrWhiteSpace(material?.Unit) ? unitChoices[0] : material.Unit;
            Remark = material?.Remark ?? string.Empty;
            IsActive = material?.IsActive ?? true;
            _saveCommand = new DelegateCommand(Save, CanSave);
            _cancelCommand = new DelegateCommand(Cancel);
        }

        public bool IsNew => _isNew;
        public string MaterialId => _materialId;
        public string Title => IsNew ? "साहित्य जोडा" : "साहित्य संपादित करा";
        public IList<string> UnitOptions => unitChoices;

        public string Name
        {
            get => _name;
            set
            {
                if (!SetProperty(ref _name, value))
                {
                    return;
                }

                // The constructor sets Name before _saveCommand is assigned, so SaveCommand is
                // null then and the null-conditional call avoids a null reference.
                SaveCommand?.RaiseCanExecuteChanged();
            }
        }

        public string Unit
        {
            get => _unit;
            set => SetProperty(ref _unit, value);
        }

        public string Remark
        {
            get => _remark;
            set => SetProperty(ref _remark, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        public DelegateCommand SaveCommand => _saveCommand;
        public DelegateCommand CancelCommand => _cancelCommand;

        public Material ToMaterial()
        {
            // For example, Name " Flour " becomes "Flour", and a whitespace-only Remark becomes
            // null.
            return new Material
            {
                MaterialId = MaterialId,
                Name = (Name ?? string.Empty).Trim(),
                Unit = string.IsNullOrWhiteSpace(Unit) ? unitChoices[0] : Unit.Trim(),
                Remark = string.IsNullOrWhiteSpace(Remark) ? null : Remark.Trim(),
                IsActive = IsActive,
            };
        }

        private void Save()
        {
            // Repeats the CanSave rule in case Save is executed without CanExecute being checked
            // first.
            if (string.IsNullOrWhiteSpace(Name))
            {
                return;
            }

            DialogHostSafe.Close(ContentDialog.DialogHostId, ContentDialog.DialogOk);
        }

        private void Cancel()
        {
            DialogHostSafe.Close(ContentDialog.DialogHostId, null);
        }

        private bool CanSave()
        {
            return !string.IsNullOrWhiteSpace(Name);
        }
    }
}
