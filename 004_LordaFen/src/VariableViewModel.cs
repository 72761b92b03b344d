/*
 * Bindable holder for one template variable: its key, label, description, required flag, option
 * list and the value picked for it.
 */
using System.Collections.Generic;
using LordaFen.Common.Models.DTOs;
using GalaSoft.MvvmLight;

internal sealed class VariableViewModel : ViewModelBase
{
    private string _key;
    private string _label;
    private string _description;
    private bool _required;
    private List<VariableOptionDto> _options = new List<VariableOptionDto>();
    private string _selectedValue;

    public string Key { get => _key; set => _key = value; }
    public string Label { get => _label; set => _label = value; }
    public string Description { get => _description; set => _description = value; }
    public bool Required { get => _required; set => _required = value; }
    public List<VariableOptionDto> Options { get => _options; set => _options = value; }
    /// <summary>
    /// Only SelectedValue raises PropertyChanged; changes to the other properties after binding are
    /// not pushed to the view.
    /// </summary>
    public string SelectedValue { get => _selectedValue; set { _selectedValue = value; RaisePropertyChanged("SelectedValue"); } }
}
