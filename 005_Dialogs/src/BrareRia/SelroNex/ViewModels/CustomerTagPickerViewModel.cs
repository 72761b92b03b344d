/*
 * Loads the current user and the customer tag list from the service and turns the active tags into
 * selectable items ordered by DisplayOrder, split into special and normal lists. Each item's
 * PropertyChanged event drives a rebuilt selected list for the summary band. The view switches
 * between a simple layout and a complex layout by item count. SelectedTagIds merges the user's
 * picks with the caller's initial ids that are also in _loadedTagIds. IsLoading starts true, so
 * CanSave stays false until LoadAsync finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Mvvm;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

namespace BrareRia.SelroNex.ViewModels
{
    /// <summary>
    /// 客項標籤選擇器（雙模：簡易 chip 列／複雜 卡片格 + 摘要列）。
    /// </summary>
    internal sealed class CustomerTagPickerViewModel : BindableBase
    {
        private readonly ISelroNexService _selroNexService;
        /// <summary>呼叫端帶入的初始標籤。</summary>
        private readonly HashSet<string> _initialSelectedTagIds;
        /// <summary>
        /// 已停用而不列為選項的標籤；呼叫端原有者會保留於 SelectedTagIds。
        /// </summary>
        private readonly HashSet<string> _loadedTagIds = new HashSet<string>();
        private bool _hasLoadedFromServer;
        private bool _isLoading = true;
        private string _loadError;
        private readonly ObservableCollection<TagItem> _choices = new ObservableCollection<TagItem>();
        private readonly ObservableCollection<TagItem> _normalChoices = new ObservableCollection<TagItem>();
        private readonly ObservableCollection<TagItem> _specialChoices = new ObservableCollection<TagItem>();
        private readonly ObservableCollection<TagItem> _selectedChoices = new ObservableCollection<TagItem>();
        private readonly DelegateCommand<TagItem> _removeTagCommand;
        private bool _isSimpleMode;
        private bool _canManageTags;
        public CustomerTagPickerViewModel(ISelroNexService selroNexService, IEnumerable<string> initialSelectedTagIds)
        {
            _selroNexService = selroNexService;
            // A null argument becomes an empty set, and duplicate ids collapse into one.
            _initialSelectedTagIds = new HashSet<string>(initialSelectedTagIds ?? Enumerable.Empty<string>());
            _removeTagCommand = new DelegateCommand<TagItem>(RemoveTag);
        }

        public ObservableCollection<TagItem> Choices => _choices;
        public ObservableCollection<TagItem> NormalChoices => _normalChoices;
        public ObservableCollection<TagItem> SpecialChoices => _specialChoices;
        public ObservableCollection<TagItem> SelectedChoices => _selectedChoices;
        public DelegateCommand<TagItem> RemoveTagCommand => _removeTagCommand;
        public bool IsSimpleMode { get => _isSimpleMode; private set => _isSimpleMode = value; }
        public bool IsComplexMode => !IsSimpleMode;
        public bool ShowSimpleCount => IsSimpleMode && !IsEmpty;
        /// <summary>
        /// This is true in complex mode when there is no error and either a load has succeeded once
        /// or no load is running.
        /// </summary>
        public bool ShowSummaryBand => IsComplexMode && !HasLoadError && (_hasLoadedFromServer || !IsLoading);
        public bool HasSpecialChoices => _specialChoices.Count > 0;
        public bool HasSelection => _selectedChoices.Count > 0;
        public string SelectedCountText => _selectedChoices.Count == 0 ? "未選標籤" : $"已選 {_selectedChoices.Count} 個";
        public bool CanManageTags { get => _canManageTags; private set => _canManageTags = value; }
        public bool IsLoading => _isLoading;
        /// <summary>
        /// This is true only after a successful load that produced zero active tags, so an error or
        /// the first pending load never shows the empty state.
        /// </summary>
        public bool IsEmpty => _hasLoadedFromServer && !_isLoading && !HasLoadError && _choices.Count == 0;
        public string LoadError => _loadError;
        public bool HasLoadError => !string.IsNullOrEmpty(_loadError);
        public bool CanSave => !IsLoading && !HasLoadError;

        /// <summary>
        /// The result is the selected active tags in display order, plus any initial id that is in
        /// _loadedTagIds. For example, initial {A, X} where X is inactive and the user cleared A
        /// gives [X]. An initial id that the server no longer returns is dropped.
        /// </summary>
        public List<string> SelectedTagIds
        {
            get
            {
                var selected = _choices.Where(choice => choice.IsSelected).Select(choice => choice.TagId).ToList();
                foreach (string tagId in _initialSelectedTagIds)
                {
                    if (_loadedTagIds.Contains(tagId) && !selected.Contains(tagId))
                    {
                        selected.Add(tagId);
                    }
                }
                return selected;
            }
        }

        /// <summary>
        /// 載入在伺服器可用的標籤清單。
        /// </summary>
        public async Task LoadAsync()
        {
            _isLoading = true;
            _loadError = null;
            RaisePropertyChanged(nameof(IsLoading));
            RaisePropertyChanged(nameof(CanSave));
            RaisePropertyChanged(nameof(HasLoadError));
            RaisePropertyChanged(nameof(LoadError));

            try
            {
                var currentUser = await _selroNexService.GetCurrentUserAsync();
                // A null user yields false for both permissions. TagManageAssign decides whether
                // special tags can be toggled, and TagManage only feeds CanManageTags.
                bool hasTagManagePermission = currentUser?.HasPermission(SelroNexPermissions.TagManageAssign) == true;
                // The private setter raises no notification, so the next line raises it by hand.
                // IsSimpleMode is handled the same way below.
                CanManageTags = currentUser?.HasPermission(SelroNexPermissions.TagManage) == true;
                RaisePropertyChanged(nameof(CanManageTags));
                var loadedTags = await _selroNexService.GetCustomerTagsAsync() ?? new List<CustomerTag>();
                var orderedTags = loadedTags.Where(tag => tag.IsActive).OrderBy(tag => tag.DisplayOrder).ToList();

                _loadedTagIds.Clear();
                foreach (CustomerTag tag in loadedTags.Where(tag => !tag.IsActive))
                {
                    _loadedTagIds.Add(tag.TagId);
                }

                // 先取得舊選取集合，再清空集合。
                var seededSelection = _hasLoadedFromServer
                    ? new HashSet<string>(_choices.Where(choice => choice.IsSelected).Select(choice => choice.TagId))
                    : new HashSet<string>(_initialSelectedTagIds);

                _choices.Clear();
                _normalChoices.Clear();
                _specialChoices.Clear();
                foreach (CustomerTag tag in orderedTags)
                {
                    // A special tag is locked unless the user has TagManageAssign. A non-special
                    // tag can always be toggled.
                    var choice = new TagItem { Tag = tag, IsSelected = seededSelection.Contains(tag.TagId), CanToggle = !tag.IsSpecial || hasTagManagePermission };
                    choice.PropertyChanged += OnChoicePropertyChanged;
                    _choices.Add(choice);
                    if (tag.IsSpecial)
                    {
                        _specialChoices.Add(choice);
                    }
                    else
                    {
                        _normalChoices.Add(choice);
                    }
                }

                // With 20 active tags the view is simple, and with 21 it is complex. Special
                // badges appear only in simple mode, where special tags are not shown in a
                // separate group.
                _isSimpleMode = _choices.Count <= 20;
                foreach (var choice in _choices)
                {
                    choice.ShowSpecialBadge = _isSimpleMode && choice.IsSpecial;
                }

                RaisePropertyChanged(nameof(HasSpecialChoices));
                RaisePropertyChanged(nameof(IsSimpleMode));
                RaisePropertyChanged(nameof(ShowSummaryBand));
                RaisePropertyChanged(nameof(ShowSimpleCount));
                RaisePropertyChanged(nameof(IsComplexMode));

                // The choices are rebuilt without going through IsSelected changes, so the
                // selected list has to be refreshed explicitly here.
                RefreshSelectedChoices();
                _hasLoadedFromServer = true;
            }
            catch (Exception)
            {
                // The fixed message replaces the exception details. _hasLoadedFromServer keeps its
                // previous value, so an earlier successful load still counts for the summary band.
                _loadError = "標籤載入失敗";
                RaisePropertyChanged(nameof(HasLoadError));
                RaisePropertyChanged(nameof(LoadError));
                RaisePropertyChanged(nameof(CanSave));
            }
            finally
            {
                // This runs on success and on failure, so the loading flag is always cleared and
                // the derived flags are re-evaluated.
                _isLoading = false;
                RaisePropertyChanged(nameof(IsLoading));
                RaisePropertyChanged(nameof(CanSave));
                RaisePropertyChanged(nameof(IsEmpty));
                RaisePropertyChanged(nameof(ShowSummaryBand));
                RaisePropertyChanged(nameof(ShowSimpleCount));
            }
        }

        private void RemoveTag(TagItem choice)
        {
            // This guard keeps locked special tags from being removed from the summary band
            // without the assign permission.
            if (choice == null || !choice.CanToggle)
            {
                return;
            }

            // When the item reports this change, OnChoicePropertyChanged rebuilds SelectedChoices.
            choice.IsSelected = false;
        }

        private void OnChoicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only selection changes matter here, and changes to other item properties are
            // ignored.
            if (e.PropertyName == nameof(TagItem.IsSelected))
            {
                RefreshSelectedChoices();
            }
        }

        private void RefreshSelectedChoices()
        {
            // The list is rebuilt from _choices, so selected tags appear in display order rather
            // than in the order they were clicked.
            _selectedChoices.Clear();
            foreach (TagItem choice in _choices.Where(choice => choice.IsSelected))
            {
                _selectedChoices.Add(choice);
            }

            RaisePropertyChanged(nameof(HasSelection));
            RaisePropertyChanged(nameof(SelectedCountText));
        }
    }
}
