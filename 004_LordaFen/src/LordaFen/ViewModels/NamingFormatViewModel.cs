/*
 * Edits a library of naming templates through a set of modal dialogs and shows a live preview of
 * the file name. The constructor stores a clone of the given library, loads the current template's
 * segments into Segments as tracked row view models, and saves a JSON snapshot that IsDirty
 * compares against later. Edits stay in Segments and the connector field until SyncCurrent copies
 * them back into selectedTemplate. That happens before switching templates, exporting, importing,
 * dirty checks and ToTemplate/ToLibrary. Each dialog sets dialogKind and its own panel flag, then
 * IsActionDialogOpen; ConfirmActionDialog branches on dialogKind, and closing the outer dialog
 * resets all dialog state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using LordaFen.Common;
using LordaFen.Utils.Naming;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Newtonsoft.Json;
using SilverUtil.FileNameUtil;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// 命名格式编辑视图模型：当前模板 + 模板库（下拉切换、另存、管理）。
    /// 片段增删改、拖拽排序与预览；模板的增删改查与导入导出走模板库。
    /// </summary>
    public sealed class NamingFormatViewModel : ViewModelBase
    {
        /// <summary>
        /// Template that Segments and connector mirror. SyncCurrent writes the UI state back into
        /// this object, and every switch of templates goes through it.
        /// </summary>
        private NamingTemplate selectedTemplate;
        private readonly string extension;
        /// <summary>
        /// JSON of the library taken at construction or at the last MarkClean; IsDirty compares a
        /// fresh snapshot against this string.
        /// </summary>
        private string savedSnapshot;
        private readonly NamingTemplateLibrary library;
        /// <summary>
        /// Chooses which branch ConfirmActionDialog and CanConfirmActionDialog take. Each dialog
        /// opener sets it, and ResetActionDialogState puts it back to None when the outer dialog
        /// closes.
        /// </summary>
        private DialogMode dialogKind = DialogMode.None;
        private bool isActionDialogOpen;
        private bool isNameDialogOpen;
        private bool isExportDialogOpen;
        private bool isSegmentEditorOpen;
        private bool isConfirmDialogOpen;
        /// <summary>
        /// Row that the edit or delete dialog targets; null while the editor adds a new segment.
        /// Duplicate-name checks skip this row.
        /// </summary>
        private NamingSegmentViewModel editingSegment;
        private string dialogSegmentName = string.Empty;
        /// <summary>
        /// Set only when OK is pressed with an empty segment name. An empty field then shows an
        /// error after OK, but not while the user is still typing.
        /// </summary>
        private bool dialogSegmentDuplicate;
        private ObservableCollection<string> dialogSegmentOptions;
        private string dialogOptionText = string.Empty;
        private RelayCommand addSegmentOptionCommand;
        private RelayCommand<string> requestRemoveSegmentOptionCommand;
        private RelayCommand confirmOptionDeleteCommand;
        private RelayCommand cancelOptionDeleteCommand;
        /// <summary>
        /// Option waiting for confirmation in the delete popup inside the segment editor; cleared
        /// on confirm, cancel or reset.
        /// </summary>
        private string pendingOptionDelete = string.Empty;
        private bool isOptionDeleteConfirmOpen;
        private string dialogConfirmTitle = string.Empty;
        private string dialogConfirmMessage = string.Empty;
        private string dialogConfirmOkText = string.Empty;
        private string dialogTitle = string.Empty;
        private string dialogLabel = string.Empty;
        private string dialogOkText = string.Empty;
        private bool isBuiltinFieldPickerOpen;
        private ObservableCollection<BuiltinFieldOptionViewModel> builtinFieldOptions = new ObservableCollection<BuiltinFieldOptionViewModel>();
        private RelayCommand openBuiltinFieldCommand;
        private RelayCommand<BuiltinFieldOptionViewModel> addBuiltinFieldCommand;
        private string dialogName = string.Empty;
        private string dialogError = string.Empty;
        private ObservableCollection<NamingTemplatePickRow> exportPickRows;
        private RelayCommand confirmActionDialogCommand;
        private RelayCommand cancelActionDialogCommand;
        private Func<IEnumerable<NamingTemplate>, int> exportPrompt;
        private Func<string> importPrompt;
        private RelayCommand exportTemplatesCommand;
        private RelayCommand importTemplatesCommand;
        private RelayCommand newTemplateCommand;
        private RelayCommand copyTemplateCommand;
        private RelayCommand deleteTemplateCommand;
        /// <summary>
        /// Entry point for a single template; CreateLibrary wraps it in a new library and the
        /// library constructor does the rest.
        /// </summary>
        public NamingFormatViewModel(NamingTemplate template, string extension)
            : this(CreateLibrary(template), extension)
        {
        }

        public NamingFormatViewModel(NamingTemplateLibrary library, string extension)
        {
            // A null library falls back to one that holds the default template. The field keeps
            // what Clone returns, not the passed instance, and ToLibrary later hands that stored
            // object back to the caller.
            this.library = (library ?? NamingTemplateLibrary.CreateWithDefault()).Clone();
            selectedTemplate = this.library.Current();
            if (selectedTemplate == null)
            {
                // 防御：极端情况下没有当前模板，补一个内置并入库。
                selectedTemplate = NamingTemplate.CreateDefault();
                this.library.Put(selectedTemplate);
            }
            // Extension passed to FileNameBuilder for the preview; ".cdr" is used when none is
            // given.
            this.extension = string.IsNullOrEmpty(extension) ? ".cdr" : extension;
            Segments = new ObservableCollection<NamingSegmentViewModel>();
            // Connector choices in UI form. ConnectorToModel and ConnectorFromModel translate
            // between these values and what a template stores.
            ConnectorOptions = new List<string> { NamingRules.ConnectorSpace, NamingRules.ConnectorUnderscore, NamingRules.ConnectorBracket, NamingRules.ConnectorNone };
            // Runs before the commands below exist. That is fine because LoadIntoUi only touches
            // Segments, the connector and the preview properties.
            LoadIntoUi();
            AddSegmentCommand = new RelayCommand(() => ShowEditor(null));
            OpenBuiltinFieldCommand = new RelayCommand(OpenBuiltinFieldPicker);
            AddBuiltinFieldCommand = new RelayCommand<BuiltinFieldOptionViewModel>(AddBuiltinField);
            EditSegmentCommand = new RelayCommand<NamingSegmentViewModel>(ShowEditor);
            RemoveSegmentCommand = new RelayCommand<NamingSegmentViewModel>(ShowDeleteSegmentConfirm);
            MoveUpCommand = new RelayCommand<NamingSegmentViewModel>(s => MoveSegment(s, -1));
            MoveDownCommand = new RelayCommand<NamingSegmentViewModel>(s => MoveSegment(s, 1));
            ExportTemplatesCommand = new RelayCommand(ExportTemplates);
            ImportTemplatesCommand = new RelayCommand(ImportTemplates);
            NewTemplateCommand = new RelayCommand(NewTemplate);
            CopyTemplateCommand = new RelayCommand(CopyTemplate);
            // Delete stays disabled while the library holds one template;
            // RaiseTemplateCommandStates asks the command again after the count changes.
            DeleteTemplateCommand = new RelayCommand(DeleteTemplate, CanDeleteTemplate);
            // 导出勾选行在打开导出对话框时构建；先初始化为空集合。
            ExportPickRows = new ObservableCollection<NamingTemplatePickRow>();
            DialogSegmentOptions = new ObservableCollection<string>();
            // HasDialogSegmentOptions is computed, so this handler raises it whenever options are
            // added, removed or cleared.
            DialogSegmentOptions.CollectionChanged += OnDialogSegmentOptionsChanged;
            AddSegmentOptionCommand = new RelayCommand(AddSegmentOption);
            RequestRemoveSegmentOptionCommand = new RelayCommand<string>(RequestRemoveSegmentOption);
            ConfirmOptionDeleteCommand = new RelayCommand(ConfirmOptionDelete);
            CancelOptionDeleteCommand = new RelayCommand(CancelOptionDelete);
            // Whether OK is enabled depends on dialogKind. Setters that affect validation call
            // RaiseCanExecuteChanged on this command.
            ConfirmActionDialogCommand = new RelayCommand(ConfirmActionDialog, CanConfirmActionDialog);
            CancelActionDialogCommand = new RelayCommand(CancelActionDialog);
            // The snapshot is taken after any default template was added above, so a new view
            // model starts with IsDirty false.
            savedSnapshot = Snapshot(this.library);
            OnUiStateChanged();
        }

        /// <summary>
        /// Puts a clone of the template, not the argument itself, into a new one-entry library. A
        /// null template becomes NamingTemplate.CreateDefault().
        /// </summary>
        private static NamingTemplateLibrary CreateLibrary(NamingTemplate template)
        {
            var lib = new NamingTemplateLibrary();
            lib.Put((template ?? NamingTemplate.CreateDefault()).Clone());
            return lib;
        }

        /// <summary>模板库是否相对上次保存改动过（切换模板、另存、编辑、管理都会改动）。</summary>
        public bool IsDirty
        {
            // The getter calls SyncCurrent first, so reading IsDirty also writes pending segment
            // and connector edits into selectedTemplate. Without that step, a change made only in
            // Segments would not appear in the JSON comparison.
            get
            {
                SyncCurrent();
                return Snapshot(library) != savedSnapshot;
            }
        }

        /// <summary>
        /// Makes the current state the new baseline: it syncs, re-snapshots and raises IsDirty so
        /// bindings read it again as false.
        /// </summary>
        public void MarkClean()
        {
            SyncCurrent();
            savedSnapshot = Snapshot(library);
            RaisePropertyChanged(nameof(IsDirty));
        }

        private static string Snapshot(NamingTemplateLibrary lib)
        {
            // Serialization exceptions are swallowed. An empty string comes back instead of an
            // exception escaping from IsDirty or MarkClean.
            try { return JsonConvert.SerializeObject(lib); }
            catch { return string.Empty; }
        }

        // ----- 模板切换 -----

        public ObservableCollection<NamingTemplate> Templates
        {
            // Returns the library's own collection, so adding or removing templates shows up in
            // the list without a copy.
            get { return library.Templates; }
        }

        public NamingTemplate SelectedTemplate
        {
            get { return selectedTemplate; }
            set
            {
                // Null and re-selecting the same object are ignored. Otherwise the old template
                // first receives the pending UI edits, then CurrentId and the UI move to the new
                // one. If the UI were loaded before SyncCurrent, edits to the previous template
                // would be lost.
                if (value == null || ReferenceEquals(selectedTemplate, value)) return;
                SyncCurrent();
                selectedTemplate = value;
                library.CurrentId = value.Id;
                LoadIntoUi();
            }
        }

        private void LoadIntoUi()
        {
            // Handlers come off before Clear so the discarded row view models no longer trigger
            // OnUiStateChanged.
            foreach (NamingSegmentViewModel vm in Segments)
            {
                vm.PropertyChanged -= OnSegmentPropertyChanged;
            }
            Segments.Clear();
            if (selectedTemplate.Segments != null)
            {
                foreach (NamingSegment segment in selectedTemplate.Segments)
                {
                    // Each model segment gets a new row view model. TrackSegment hooks its
                    // PropertyChanged so later edits to the row refresh the preview.
                    Segments.Add(TrackSegment(new NamingSegmentViewModel(segment)));
                }
            }
            // Assigns the backing field and so skips the Connector setter's OnUiStateChanged; the
            // call at the end refreshes everything once. For example, a template that stores an
            // empty connector shows ConnectorNone.
            connector = ConnectorToModel(selectedTemplate.Connector);
            RaisePropertyChanged(nameof(Connector));
            RaisePropertyChanged(nameof(SelectedTemplate));
            UpdateDuplicateFlags();
            OnUiStateChanged();
        }

        // ----- 对话框状态（模板工具栏） -----

        public bool IsActionDialogOpen
        {
            // Outer host for every dialog panel. Changing it from true to false runs
            // ResetActionDialogState. Setting false while it is already false returns early, so no
            // reset runs twice.
            get { return isActionDialogOpen; }
            set
            {
                if (isActionDialogOpen == value) return;
                isActionDialogOpen = value;
                RaisePropertyChanged(nameof(IsActionDialogOpen));
                if (!value) ResetActionDialogState();
            }
        }

        public bool IsNameDialogOpen
        {
            // Inner panel flags: each opener clears the other panels before it sets its own flag
            // and then IsActionDialogOpen, so the host opens with the chosen panel already
            // selected.
            get { return isNameDialogOpen; }
            private set
            {
                if (isNameDialogOpen == value) return;
                isNameDialogOpen = value;
                RaisePropertyChanged(nameof(IsNameDialogOpen));
            }
        }

        public bool IsExportDialogOpen
        {
            get { return isExportDialogOpen; }
            private set
            {
                if (isExportDialogOpen == value) return;
                isExportDialogOpen = value;
                RaisePropertyChanged(nameof(IsExportDialogOpen));
            }
        }

        public bool IsSegmentEditorOpen
        {
            get { return isSegmentEditorOpen; }
            private set
            {
                if (isSegmentEditorOpen == value) return;
                isSegmentEditorOpen = value;
                RaisePropertyChanged(nameof(IsSegmentEditorOpen));
            }
        }

        public bool IsConfirmDialogOpen
        {
            get { return isConfirmDialogOpen; }
            private set
            {
                if (isConfirmDialogOpen == value) return;
                isConfirmDialogOpen = value;
                RaisePropertyChanged(nameof(IsConfirmDialogOpen));
            }
        }

        public string DialogSegmentName
        {
            get { return dialogSegmentName; }
            set
            {
                // Every edit validates again and asks the OK command again. The null check covers
                // the time before the constructor creates the command.
                if (dialogSegmentName == value) return;
                dialogSegmentName = value;
                RaisePropertyChanged(nameof(DialogSegmentName));
                ValidateSegmentDialog();
                if (ConfirmActionDialogCommand != null) ConfirmActionDialogCommand.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<string> DialogSegmentOptions
        {
            get { return dialogSegmentOptions; }
            private set { dialogSegmentOptions = value; }
        }

        public bool HasDialogSegmentOptions
        {
            // Bound in the editor and raised from OnDialogSegmentOptionsChanged, because changes
            // to the collection do not notify this property on their own.
            get { return DialogSegmentOptions != null && DialogSegmentOptions.Count > 0; }
        }

        public string DialogOptionText
        {
            get { return dialogOptionText; }
            set
            {
                // Text box for a new option; AddSegmentOption reads it and clears it.
                if (dialogOptionText == value) return;
                dialogOptionText = value;
                RaisePropertyChanged(nameof(DialogOptionText));
            }
        }

        public RelayCommand AddSegmentOptionCommand
        {
            get { return addSegmentOptionCommand; }
            private set { addSegmentOptionCommand = value; }
        }

        public RelayCommand<string> RequestRemoveSegmentOptionCommand
        {
            get { return requestRemoveSegmentOptionCommand; }
            private set { requestRemoveSegmentOptionCommand = value; }
        }

        public RelayCommand ConfirmOptionDeleteCommand
        {
            get { return confirmOptionDeleteCommand; }
            private set { confirmOptionDeleteCommand = value; }
        }

        public RelayCommand CancelOptionDeleteCommand
        {
            get { return cancelOptionDeleteCommand; }
            private set { cancelOptionDeleteCommand = value; }
        }

        public string PendingOptionDelete
        {
            // Null reads as empty, so OptionDeleteTitle and the Length check in
            // ConfirmOptionDelete never see null.
            get { return pendingOptionDelete ?? string.Empty; }
            private set
            {
                if (pendingOptionDelete == value) return;
                pendingOptionDelete = value;
                RaisePropertyChanged(nameof(PendingOptionDelete));
                // OptionDeleteTitle is built from this value, so its change is raised as well.
                RaisePropertyChanged(nameof(OptionDeleteTitle));
            }
        }

        public string OptionDeleteTitle
        {
            get { return "删除" + PendingOptionDelete + "？"; }
        }

        public bool IsOptionDeleteConfirmOpen
        {
            get { return isOptionDeleteConfirmOpen; }
            private set
            {
                if (isOptionDeleteConfirmOpen == value) return;
                isOptionDeleteConfirmOpen = value;
                RaisePropertyChanged(nameof(IsOptionDeleteConfirmOpen));
            }
        }

        public string DialogConfirmTitle
        {
            get { return dialogConfirmTitle; }
            private set
            {
                if (dialogConfirmTitle == value) return;
                dialogConfirmTitle = value;
                RaisePropertyChanged(nameof(DialogConfirmTitle));
            }
        }

        public string DialogConfirmMessage
        {
            get { return dialogConfirmMessage; }
            private set
            {
                if (dialogConfirmMessage == value) return;
                dialogConfirmMessage = value;
                RaisePropertyChanged(nameof(DialogConfirmMessage));
            }
        }

        public string DialogConfirmOkText
        {
            get { return dialogConfirmOkText; }
            private set
            {
                if (dialogConfirmOkText == value) return;
                dialogConfirmOkText = value;
                RaisePropertyChanged(nameof(DialogConfirmOkText));
            }
        }

        public string DialogTitle
        {
            get { return dialogTitle; }
            private set
            {
                if (dialogTitle == value) return;
                dialogTitle = value;
                RaisePropertyChanged(nameof(DialogTitle));
            }
        }

        public string DialogLabel
        {
            get { return dialogLabel; }
            private set
            {
                if (dialogLabel == value) return;
                dialogLabel = value;
                RaisePropertyChanged(nameof(DialogLabel));
            }
        }

        public string DialogOkText
        {
            get { return dialogOkText; }
            private set
            {
                if (dialogOkText == value) return;
                dialogOkText = value;
                RaisePropertyChanged(nameof(DialogOkText));
            }
        }

        public bool IsBuiltinFieldPickerOpen
        {
            get { return isBuiltinFieldPickerOpen; }
            private set
            {
                // Picker panel for built-in fields. Only ResetActionDialogState sets it back to
                // false, so it stays set until the outer dialog closes.
                if (isBuiltinFieldPickerOpen == value) return;
                isBuiltinFieldPickerOpen = value;
                RaisePropertyChanged(nameof(IsBuiltinFieldPickerOpen));
            }
        }

        public ObservableCollection<BuiltinFieldOptionViewModel> BuiltinFieldOptions
        {
            get { return builtinFieldOptions; }
            private set { builtinFieldOptions = value; }
        }

        public RelayCommand OpenBuiltinFieldCommand
        {
            get { return openBuiltinFieldCommand; }
            private set { openBuiltinFieldCommand = value; }
        }

        public RelayCommand<BuiltinFieldOptionViewModel> AddBuiltinFieldCommand
        {
            get { return addBuiltinFieldCommand; }
            private set { addBuiltinFieldCommand = value; }
        }

        public string DialogName
        {
            get { return dialogName; }
            set
            {
                // Used by the new-template and save-as dialogs. Each change checks the name again
                // against existing templates and asks OK again.
                if (dialogName == value) return;
                dialogName = value;
                RaisePropertyChanged(nameof(DialogName));
                ValidateNameDialog();
                if (ConfirmActionDialogCommand != null) ConfirmActionDialogCommand.RaiseCanExecuteChanged();
            }
        }

        public string DialogError
        {
            // Null reads as empty; HasDialogError tests the raw field, so both agree.
            get { return dialogError ?? string.Empty; }
            private set
            {
                if (dialogError == value) return;
                dialogError = value;
                RaisePropertyChanged(nameof(DialogError));
                // HasDialogError is derived from this value, so it is raised together with it.
                RaisePropertyChanged(nameof(HasDialogError));
            }
        }

        public bool HasDialogError
        {
            get { return !string.IsNullOrEmpty(dialogError); }
        }
        private void ValidateNameDialog()
        {
            // Template names are checked only in AddTemplate and ReplaceTemplate modes; in other
            // modes the error is cleared. An empty name gets no message, but
            // CanConfirmActionDialog still disables OK for blank names. Whether " Default " counts
            // as taken when a template named Default exists depends on library.HasName after
            // trimming.
            if (dialogKind != DialogMode.AddTemplate && dialogKind != DialogMode.ReplaceTemplate)
            {
                DialogError = string.Empty;
                return;
            }
            string name = (dialogName ?? string.Empty).Trim();
            DialogError = name.Length > 0 && library.HasName(name) ? "同名格式已存在" : string.Empty;
        }

        private void ValidateSegmentDialog()
        {
            // Leaves DialogError alone outside segment modes. While the name is empty, an error
            // appears only if an OK attempt set dialogSegmentDuplicate. Otherwise a
            // case-insensitive match with another row raises the error.
            if (dialogKind != DialogMode.AddSegment && dialogKind != DialogMode.ReplaceSegment)
            {
                return;
            }

            string name = (dialogSegmentName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                DialogError = dialogSegmentDuplicate ? "变量名重复，请修改" : string.Empty;
                return;
            }

            // editingSegment is skipped, so keeping a row's own name, or changing only its letter
            // case, is not a duplicate. Example: with rows "Color" and "Size", editing "Color" to
            // "color" passes, while adding " size " is flagged.
            bool duplicate = HasDuplicateSegmentName(name, editingSegment);
            DialogError = duplicate ? "变量名重复，请修改" : string.Empty;
        }

        private bool HasDuplicateSegmentName(string name, NamingSegmentViewModel exceptSegment)
        {
            // Compares trimmed names with OrdinalIgnoreCase, skips null rows and the excluded row,
            // and returns at the first match.
            foreach (NamingSegmentViewModel s in Segments)
            {
                if (s != null && !ReferenceEquals(s, exceptSegment)
                    && string.Equals((s.Name ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // ----- 导出（勾选要导出的模板） -----

        public ObservableCollection<NamingTemplatePickRow> ExportPickRows
        {
            get { return exportPickRows; }
            private set { exportPickRows = value; }
        }

        public int PickedExportCount
        {
            // Counted on each read; UpdatePickDerived raises it whenever a row's property changes.
            get { return ExportPickRows == null ? 0 : ExportPickRows.Count(r => r.IsPicked); }
        }

        public string ExportPickHint
        {
            get { return PickedExportCount == 0 ? "请勾选要导出的格式" : "已选 " + PickedExportCount + " 个格式"; }
        }

        public RelayCommand ConfirmActionDialogCommand
        {
            get { return confirmActionDialogCommand; }
            private set { confirmActionDialogCommand = value; }
        }

        public RelayCommand CancelActionDialogCommand
        {
            get { return cancelActionDialogCommand; }
            private set { cancelActionDialogCommand = value; }
        }

        /// <summary>导出弹保存框：参数是要导出的模板，返回导出的模板数（&lt;=0 视为未导出）。由视图注入。</summary>
        public Func<IEnumerable<NamingTemplate>, int> ExportPrompt
        {
            get { return exportPrompt; }
            set { exportPrompt = value; }
        }

        /// <summary>导入弹选择框：返回选择的文件路径，未选择返回空。由视图注入。</summary>
        public Func<string> ImportPrompt
        {
            get { return importPrompt; }
            set { importPrompt = value; }
        }

        public RelayCommand ExportTemplatesCommand
        {
            get { return exportTemplatesCommand; }
            private set { exportTemplatesCommand = value; }
        }

        public RelayCommand ImportTemplatesCommand
        {
            get { return importTemplatesCommand; }
            private set { importTemplatesCommand = value; }
        }

        /// <summary>
        /// 导出：打开导出对话框，由用户勾选要导出的模板，
        /// 确认后把勾选的模板交给 ExportPrompt 并提示导出结果。
        /// </summary>
        private void ExportTemplates()
        {
            // Does nothing unless the view has injected ExportPrompt.
            if (ExportPrompt == null) return;
            // Writes the current edits into selectedTemplate, so the pick rows and the exported
            // templates include them.
            SyncCurrent();
            dialogKind = DialogMode.ExportTemplates;
            // Rows are rebuilt from library.Templates each time, so picks from an earlier export
            // do not carry over.
            BuildExportPickRows();
            IsNameDialogOpen = false;
            IsSegmentEditorOpen = false;
            IsConfirmDialogOpen = false;
            IsExportDialogOpen = true;
            IsActionDialogOpen = true;
        }

        /// <summary>导入：选一份 JSON 进模板库，切到库中最后一条编辑。</summary>
        private void ImportTemplates()
        {
            // Nothing is imported without an injected ImportPrompt, or when it returns null.
            if (ImportPrompt == null) return;
            string path = ImportPrompt();
            if (path == null) return;
            // Pending edits go into the current template before ImportInto changes the library and
            // the selection moves away.
            SyncCurrent();
            string error;
            // ImportInto returns how many templates it took in and reports a message through
            // error; zero or less is treated as failure.
            int count = NamingTemplateTransfer.ImportInto(library, path, out error);
            if (count <= 0)
            {
                ToastNotifier.ShowToast(
                    CdrServiceLocator.GetCurrentHostHandle(),
                    string.IsNullOrEmpty(error) ? "导入失败：没有可用的格式" : error,
                    true, 2000);
                return;
            }
            // 选中模板库末尾的一条。
            NamingTemplate first = library.Templates[library.Templates.Count - 1];
            SelectedTemplate = first;
            // The template count changed, so the list binding and the delete command's enabled
            // state are refreshed.
            RaiseTemplateCommandStates();
            OnUiStateChanged();
        }

        public RelayCommand NewTemplateCommand
        {
            get { return newTemplateCommand; }
            private set { newTemplateCommand = value; }
        }

        public RelayCommand CopyTemplateCommand
        {
            get { return copyTemplateCommand; }
            private set { copyTemplateCommand = value; }
        }

        public RelayCommand DeleteTemplateCommand
        {
            get { return deleteTemplateCommand; }
            private set { deleteTemplateCommand = value; }
        }

        private void NewTemplate()
        {
            // Opens the name dialog with a default name from library.UniqueName; the template is
            // created only when OK is confirmed.
            BeginNameDialog(
                DialogMode.AddTemplate,
                "新建格式",
                "格式名称",
                "添加",
                library.UniqueName("未命名格式", "未命名格式"));
        }

        private void CopyTemplate()
        {
            // Save-as: the dialog only collects a name, and ConfirmActionDialog later clones the
            // edited template under a new Id. The default is the current name plus a copy suffix,
            // passed through library.UniqueName.
            BeginNameDialog(
                DialogMode.ReplaceTemplate,
                "另存为新格式",
                "格式名称",
                "添加",
                library.UniqueName(selectedTemplate.Name + " 副本", "未命名格式"));
        }

        private void BeginNameDialog(DialogMode kind, string title, string label, string okText, string defaultName)
        {
            // dialogKind is set before DialogName so the setter validates in the right mode. The
            // explicit ValidateNameDialog also covers the case where the name did not change and
            // the setter returned early.
            dialogKind = kind;
            DialogTitle = title;
            DialogLabel = label;
            DialogOkText = okText;
            DialogName = defaultName ?? string.Empty;
            ValidateNameDialog();
            IsExportDialogOpen = false;
            IsSegmentEditorOpen = false;
            IsConfirmDialogOpen = false;
            IsNameDialogOpen = true;
            IsActionDialogOpen = true;
        }

        private void ShowEditor(NamingSegmentViewModel segment)
        {
            // Null means add and a row means edit. The row's options are copied into
            // DialogSegmentOptions through NormalizeOptions, so changes stay in the dialog until
            // OK writes them with SetOptions.
            editingSegment = segment;
            dialogKind = segment == null ? DialogMode.AddSegment : DialogMode.ReplaceSegment;
            DialogTitle = segment == null ? "新增变量" : "编辑变量";
            DialogLabel = "变量名";
            DialogOkText = segment == null ? "添加" : "确认编辑";

            // dialogKind is already set, so this setter's validation runs in segment mode.
            DialogSegmentName = segment == null ? string.Empty : segment.Name ?? string.Empty;
            DialogSegmentOptions.Clear();
            if (segment != null && segment.Options != null)
            {
                foreach (string option in NamingSegment.NormalizeOptions(segment.Options))
                {
                    DialogSegmentOptions.Add(option);
                }
            }
            DialogOptionText = string.Empty;
            IsOptionDeleteConfirmOpen = false;
            PendingOptionDelete = string.Empty;
            // Cleared so an empty name shows no error until the user presses OK.
            dialogSegmentDuplicate = false;
            ValidateSegmentDialog();

            IsNameDialogOpen = false;
            IsExportDialogOpen = false;
            IsConfirmDialogOpen = false;
            IsSegmentEditorOpen = true;
            IsActionDialogOpen = true;
            if (ConfirmActionDialogCommand != null) ConfirmActionDialogCommand.RaiseCanExecuteChanged();
        }

        private void ShowConfirmDialog()
        {
            // Shared by segment and template deletion. Callers set dialogKind and the three
            // confirmation texts before calling it.
            IsNameDialogOpen = false;
            IsExportDialogOpen = false;
            IsSegmentEditorOpen = false;
            IsConfirmDialogOpen = true;
            IsActionDialogOpen = true;
            if (ConfirmActionDialogCommand != null) ConfirmActionDialogCommand.RaiseCanExecuteChanged();
        }

        private void AddSegmentOption()
        {
            // Adds the trimmed text unless it is empty or matches an existing option ignoring
            // case; a duplicate only clears the box. Example: with options ["Red"], input " red "
            // adds nothing and clears the box, while "Blue" gives ["Red", "Blue"].
            string text = (DialogOptionText ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return;
            }

            foreach (string existing in DialogSegmentOptions)
            {
                if (string.Equals(existing, text, StringComparison.OrdinalIgnoreCase))
                {
                    DialogOptionText = string.Empty;
                    return;
                }
            }

            DialogSegmentOptions.Add(text);
            DialogOptionText = string.Empty;
        }

        private void RequestRemoveSegmentOption(string option)
        {
            if (string.IsNullOrEmpty(option))
            {
                return;
            }

            // Removal goes through a confirmation popup. The option is kept here until
            // ConfirmOptionDelete or CancelOptionDelete runs.
            PendingOptionDelete = option;
            IsOptionDeleteConfirmOpen = true;
        }

        private void ConfirmOptionDelete()
        {
            // Read into a local before the reset below clears PendingOptionDelete.
            string option = PendingOptionDelete;
            IsOptionDeleteConfirmOpen = false;
            PendingOptionDelete = string.Empty;
            if (option.Length == 0)
            {
                return;
            }

            // Scans from the end with an ordinal match and removes only one entry, the last exact
            // match.
            for (int i = DialogSegmentOptions.Count - 1; i >= 0; i--)
            {
                if (string.Equals(DialogSegmentOptions[i], option, StringComparison.Ordinal))
                {
                    DialogSegmentOptions.RemoveAt(i);
                    return;
                }
            }
        }

        private void CancelOptionDelete()
        {
            IsOptionDeleteConfirmOpen = false;
            PendingOptionDelete = string.Empty;
        }

        private void BuildExportPickRows()
        {
            // Detaches handlers from the old rows before clearing. It then adds one row per
            // non-null template, each hooked so that ticking a pick refreshes the count, the hint
            // and OK.
            foreach (NamingTemplatePickRow row in ExportPickRows)
            {
                row.PropertyChanged -= OnExportPickRowChanged;
            }
            ExportPickRows.Clear();
            foreach (NamingTemplate template in library.Templates)
            {
                if (template == null)
                {
                    continue;
                }
                var row = new NamingTemplatePickRow(template);
                row.PropertyChanged += OnExportPickRowChanged;
                ExportPickRows.Add(row);
            }
            UpdatePickDerived();
        }

        private void OnExportPickRowChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            UpdatePickDerived();
        }

        private void UpdatePickDerived()
        {
            RaisePropertyChanged(nameof(PickedExportCount));
            RaisePropertyChanged(nameof(ExportPickHint));
            if (ConfirmActionDialogCommand != null) ConfirmActionDialogCommand.RaiseCanExecuteChanged();
        }

        private bool CanConfirmActionDialog()
        {
            // OK rules per mode: export needs at least one pick; template naming needs a non-blank
            // name and no error; segment editing can always be confirmed, with empty names handled
            // in ConfirmActionDialog; deletes need the target still present and, for templates,
            // more than one in the library. None and AddBuiltinField never confirm.
            if (dialogKind == DialogMode.ExportTemplates)
            {
                return ExportPickRows != null && ExportPickRows.Any(r => r.IsPicked);
            }
            if (dialogKind == DialogMode.AddTemplate || dialogKind == DialogMode.ReplaceTemplate)
            {
                return !string.IsNullOrWhiteSpace(DialogName) && !HasDialogError;
            }
            if (dialogKind == DialogMode.AddSegment || dialogKind == DialogMode.ReplaceSegment)
            {
                return true;
            }
            if (dialogKind == DialogMode.DeleteSegment)
            {
                return editingSegment != null && Segments.Contains(editingSegment);
            }
            if (dialogKind == DialogMode.DeleteTemplate)
            {
                return selectedTemplate != null && library.Templates.Count > 1;
            }
            return false;
        }

        private void ConfirmActionDialog()
        {
            if (!CanConfirmActionDialog())
            {
                return;
            }

            switch (dialogKind)
            {
                case DialogMode.AddTemplate:
                    {
                        // New templates start from NamingTemplate.CreateDefault() with the trimmed
                        // dialog name. Selecting the new template syncs pending edits into the
                        // previously selected one first.
                        var created = NamingTemplate.CreateDefault();
                        created.Name = (DialogName ?? string.Empty).Trim();
                        library.Put(created);
                        SelectedTemplate = created;
                        IsActionDialogOpen = false;
                        RaiseTemplateCommandStates();
                    }
                    break;
                case DialogMode.ReplaceTemplate:
                    {
                        // ToTemplate syncs the pending edits, so the clone reflects the editor,
                        // and the clone gets a fresh Guid Id in "N" form. The setter then syncs
                        // the source again before switching, so both source and copy hold the
                        // current edits.
                        NamingTemplate copy = ToTemplate().Clone();
                        copy.Id = Guid.NewGuid().ToString("N");
                        copy.Name = (DialogName ?? string.Empty).Trim();
                        library.Put(copy);
                        SelectedTemplate = copy;
                        IsActionDialogOpen = false;
                        RaiseTemplateCommandStates();
                    }
                    break;
                case DialogMode.ExportTemplates:
                    {
                        // Picks are collected into a list before the dialog closes, because
                        // closing runs ResetActionDialogState, which clears ExportPickRows.
                        List<NamingTemplate> picked = ExportPickRows
                            .Where(r => r.IsPicked).Select(r => r.Template).ToList();
                        IsActionDialogOpen = false;
                        if (ExportPrompt == null || picked.Count == 0)
                        {
                            return;
                        }
                        // ExportPrompt returns the number of templates written; the success toast
                        // appears only for a positive count.
                        int exported = ExportPrompt(picked);
                        if (exported > 0)
                        {
                            ToastNotifier.ShowToast(
                                CdrServiceLocator.GetCurrentHostHandle(),
                                "已导出 " + exported + " 个格式",
                                false, 2000);
                        }
                    }
                    break;
                case DialogMode.AddSegment:
                {
                    // An empty name keeps the dialog open, and setting dialogSegmentDuplicate
                    // makes the error text appear.
                    string name = (DialogSegmentName ?? string.Empty).Trim();
                    if (name.Length == 0)
                    {
                        dialogSegmentDuplicate = true;
                        ValidateSegmentDialog();
                        return;
                    }

                    // Built from the trimmed name through NamingSegment.Custom; the dialog's
                    // options pass through NormalizeOptions before they are stored.
                    var segment = NamingSegment.Custom(name, string.Empty);
                    segment.Options = NamingSegment.NormalizeOptions(DialogSegmentOptions);
                    Segments.Add(TrackSegment(new NamingSegmentViewModel(segment)));
                    IsActionDialogOpen = false;
                    OnUiStateChanged();
                    break;
                }
                case DialogMode.ReplaceSegment:
                {
                    // If the row was removed in the meantime, the dialog stays open and nothing
                    // changes.
                    NamingSegmentViewModel segment = editingSegment;
                    if (segment == null || !Segments.Contains(segment))
                    {
                        return;
                    }

                    string name = (DialogSegmentName ?? string.Empty).Trim();
                    if (name.Length == 0)
                    {
                        dialogSegmentDuplicate = true;
                        ValidateSegmentDialog();
                        return;
                    }

                    // Changes go straight into the existing row, which keeps its position;
                    // OnUiStateChanged below refreshes the flags and the preview.
                    segment.Name = name;
                    segment.SetOptions(DialogSegmentOptions);

                    IsActionDialogOpen = false;
                    OnUiStateChanged();
                    break;
                }
                case DialogMode.DeleteSegment:
                {
                    NamingSegmentViewModel segment = editingSegment;
                    if (segment == null || !Segments.Contains(segment))
                    {
                        return;
                    }
                    // The handler is removed so the detached row no longer refreshes the preview.
                    segment.PropertyChanged -= OnSegmentPropertyChanged;
                    Segments.Remove(segment);
                    IsActionDialogOpen = false;
                    OnUiStateChanged();
                    break;
                }
                case DialogMode.DeleteTemplate:
                {
                    // Enforces the one-template minimum again so the library is never left empty.
                    if (selectedTemplate == null || library.Templates.Count <= 1)
                    {
                        return;
                    }
                    library.Templates.Remove(selectedTemplate);
                    // Falls back to the first remaining template when Current() returns null; the
                    // count check above ensures one is left. It is assigned to the field, not
                    // through SelectedTemplate, so SyncCurrent does not write UI edits into the
                    // removed template.
                    selectedTemplate = library.Current() ?? library.Templates[0];
                    library.CurrentId = selectedTemplate.Id;
                    IsActionDialogOpen = false;
                    LoadIntoUi();
                    RaiseTemplateCommandStates();
                    break;
                }
            }
        }

        private void CancelActionDialog()
        {
            // Closing the outer dialog is enough; its setter resets all dialog state.
            IsActionDialogOpen = false;
        }

        private void ResetActionDialogState()
        {
            // Runs whenever the outer dialog closes, by OK or by cancel. dialogKind goes back to
            // None first, so the DialogName and DialogSegmentName setters below skip mode-specific
            // validation and the explicit DialogError clear decides the result.
            dialogKind = DialogMode.None;
            editingSegment = null;
            dialogSegmentDuplicate = false;
            IsNameDialogOpen = false;
            IsExportDialogOpen = false;
            IsSegmentEditorOpen = false;
            IsConfirmDialogOpen = false;
            IsBuiltinFieldPickerOpen = false;
            DialogName = string.Empty;
            DialogSegmentName = string.Empty;
            DialogOptionText = string.Empty;
            DialogError = string.Empty;
            IsOptionDeleteConfirmOpen = false;
            PendingOptionDelete = string.Empty;
            if (DialogSegmentOptions != null)
            {
                DialogSegmentOptions.Clear();
            }
            DialogConfirmTitle = string.Empty;
            DialogConfirmMessage = string.Empty;
            DialogConfirmOkText = string.Empty;
            if (ExportPickRows != null)
            {
                // Pick-row handlers are detached before the rows are dropped, as in
                // BuildExportPickRows.
                foreach (NamingTemplatePickRow r in ExportPickRows) r.PropertyChanged -= OnExportPickRowChanged;
                ExportPickRows.Clear();
            }
            // Refreshes the count, the hint and OK after the rows are gone.
            UpdatePickDerived();
        }

        private void DeleteTemplate()
        {
            // Ignored when only one template remains. Otherwise it fills the confirmation texts
            // with the template's name; the removal happens in ConfirmActionDialog.
            if (library.Templates.Count <= 1)
            {
                return;
            }

            dialogKind = DialogMode.DeleteTemplate;
            DialogConfirmTitle = "删除" + (selectedTemplate.Name ?? "格式") + "？";
            DialogConfirmMessage = "删除后无法撤销。";
            DialogConfirmOkText = "删除";
            ShowConfirmDialog();
        }

        private bool CanDeleteTemplate()
        {
            return library.Templates.Count > 1;
        }

        private void RaiseTemplateCommandStates()
        {
            // Raises Templates so the list rebinds, and asks the delete command again, since its
            // result depends on the template count.
            RaisePropertyChanged(nameof(Templates));
            DeleteTemplateCommand.RaiseCanExecuteChanged();
        }

        public ObservableCollection<NamingSegmentViewModel> Segments
        {
            get;
            private set;
        }

        private NamingSegmentViewModel TrackSegment(NamingSegmentViewModel vm)
        {
            // Every row in Segments is hooked here so its edits refresh the preview; LoadIntoUi
            // and the delete branch detach the handler again.
            vm.PropertyChanged += OnSegmentPropertyChanged;
            return vm;
        }

        private void OnSegmentPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnUiStateChanged();
        }

        private void OnUiStateChanged()
        {
            // Single refresh point after any change to segments, order or connector. Duplicate
            // flags are set first so rows are flagged before the preview and hints are read again.
            UpdateDuplicateFlags();
            RebuildExampleParts();
            RaisePropertyChanged(nameof(ExampleName));
            RaisePropertyChanged(nameof(HasExample));
            RaisePropertyChanged(nameof(HasNoExample));
            RaisePropertyChanged(nameof(ExampleHint));
            RaisePropertyChanged(nameof(FooterHint));
            RaisePropertyChanged(nameof(HasExampleHint));
            RaisePropertyChanged(nameof(PerRunRows));
        }

        /// <summary>
        /// Connector in UI form, one of ConnectorOptions; a template stores whatever
        /// ConnectorFromModel returns.
        /// </summary>
        private string connector;

        public string Connector
        {
            get { return connector; }
            set
            {
                // A change rebuilds the preview at once; it reaches the template only at the next
                // SyncCurrent.
                if (connector == value) return;
                connector = value;
                RaisePropertyChanged(nameof(Connector));
                OnUiStateChanged();
            }
        }

        public IList<string> ConnectorOptions { get; private set; }

        private static string ConnectorToModel(string normalized)
        {
            // Normalizes a stored connector with FileNameSanitizer.NormalizeConnector and maps it
            // to a UI choice: empty becomes ConnectorNone, the file-name bracket value becomes
            // NamingRules.ConnectorBracket, and anything else passes through.
            string value = FileNameSanitizer.NormalizeConnector(normalized);
            if (value.Length == 0)
            {
                return NamingRules.ConnectorNone;
            }
            if (value == FileNameNamingRules.ConnectorBracket)
            {
                return NamingRules.ConnectorBracket;
            }
            return value;
        }

        private string ConnectorFromModel()
        {
            // Reverse of ConnectorToModel: ConnectorNone is stored as an empty string, the UI
            // bracket as FileNameNamingRules.ConnectorBracket, and other values as shown.
            if (connector == NamingRules.ConnectorNone)
            {
                return string.Empty;
            }
            if (connector == NamingRules.ConnectorBracket)
            {
                return FileNameNamingRules.ConnectorBracket;
            }
            return connector;
        }

        public string ExampleName
        {
            get
            {
                // Built on each read from a detached template and the preview sample context, so
                // reading it never changes selectedTemplate or the dirty state.
                return FileNameBuilder.Build(BuildTemplateFromUi(), SampleContext(), extension);
            }
        }

        /// <summary>有示意文件名（用于三态布局：有示意 / 无内置 / 空）。</summary>
        public bool HasExample
        {
            get { return ExampleName.Length > 0; }
        }

        public bool HasNoExample
        {
            get { return !HasExample; }
        }

        /// <summary>无示意时的提示行。</summary>
        public string ExampleHint
        {
            get
            {
                // Three states: no custom segment gives the keep-original-name hint; custom
                // segments with an empty preview give the built-in-field hint; otherwise the hint
                // is empty, which hides the hint line.
                if (Segments.Count(s => s.IsCustom) == 0)
                {
                    return "不添加变量，保留原名称";
                }
                if (ExampleName.Length == 0)
                {
                    return "选择内置变量可自动批量区分";
                }
                return string.Empty;
            }
        }

        /// <summary>是否有提示行。</summary>
        public bool HasExampleHint
        {
            get { return ExampleHint.Length > 0; }
        }

        /// <summary>内置列表底部状态栏：有提示行时用 ExampleHint，否则为内置变量数量统计。</summary>
        public string FooterHint
        {
            get
            {
                string hint = ExampleHint;
                // Uses the hint when there is one; otherwise the footer shows fixed summary text.
                return hint.Length > 0 ? hint : "内置变量共 3 项";
            }
        }

        /// <summary>当前文件名逐段（连接符 / 自定义段 / 内置动态段）用于着色。</summary>
        public ObservableCollection<NamingExamplePartViewModel> ExampleParts
        {
            get;
            private set;
        }

        private void RebuildExampleParts()
        {
            // Created on the first rebuild, during construction. Later rebuilds clear and refill
            // the same instance, so the view's binding keeps working even though this property
            // raises no change.
            if (ExampleParts == null)
            {
                ExampleParts = new ObservableCollection<NamingExamplePartViewModel>();
            }
            ExampleParts.Clear();
            IEnumerable<FileNamePart> parts = FileNameBuilder.BuildParts(BuildTemplateFromUi(), SampleContext(), extension);
            foreach (FileNamePart p in parts)
            {
                ExampleParts.Add(new NamingExamplePartViewModel
                {
                    Label = p.Label,
                    Text = p.Text,
                    IsConnector = p.IsConnector,
                });
            }
        }

        public IList<NamingSegmentViewModel> PerRunRows
        {
            // Builds a new list of custom rows on each read; OnUiStateChanged raises it so the
            // view reads it again.
            get { return Segments.Where(s => s.IsCustom).ToList(); }
        }

        public RelayCommand AddSegmentCommand { get; private set; }

        public RelayCommand<NamingSegmentViewModel> EditSegmentCommand { get; private set; }
        public RelayCommand<NamingSegmentViewModel> RemoveSegmentCommand { get; private set; }
        public RelayCommand<NamingSegmentViewModel> MoveUpCommand { get; private set; }
        public RelayCommand<NamingSegmentViewModel> MoveDownCommand { get; private set; }

        private void OpenBuiltinFieldPicker()
        {
            dialogKind = DialogMode.AddBuiltinField;
            // Options are rebuilt on every opening so each one reflects whether its built-in kind
            // is already in Segments.
            RefreshBuiltinFieldOptions();
            IsNameDialogOpen = false;
            IsExportDialogOpen = false;
            IsSegmentEditorOpen = false;
            IsConfirmDialogOpen = false;
            IsBuiltinFieldPickerOpen = true;
            IsActionDialogOpen = true;
        }

        private void RefreshBuiltinFieldOptions()
        {
            BuiltinFieldOptions.Clear();
            // Four fixed entries; BuildBuiltinFieldOption marks an entry as used when a built-in
            // row of that kind exists.
            BuiltinFieldOptions.Add(BuildBuiltinFieldOption(NamingBuiltinKind.Size, "尺寸", "按文件大小（S/M/L/XL）自动区分"));
            BuiltinFieldOptions.Add(BuildBuiltinFieldOption(NamingBuiltinKind.Sequence, "序号", "同一规格的文件，按顺序加序号（01 02 …）"));
            BuiltinFieldOptions.Add(BuildBuiltinFieldOption(NamingBuiltinKind.Product, "商品", "靠文件夹自动命名；与其余变量可同时使用"));
            BuiltinFieldOptions.Add(BuildBuiltinFieldOption(NamingBuiltinKind.Material, "材质", "按材质自动命名"));
        }

        private void AddBuiltinField(BuiltinFieldOptionViewModel option)
        {
            // Null options and options that cannot be selected are ignored.
            if (option == null || !option.CanSelect)
            {
                return;
            }
            ApplyAddBuiltinField(option.Kind);
        }

        private BuiltinFieldOptionViewModel BuildBuiltinFieldOption(NamingBuiltinKind kind, string label, string detail)
        {
            bool isUsed = Segments.Any(s => s.IsBuiltin && s.Model.Builtin == kind);
            return new BuiltinFieldOptionViewModel(kind, label, detail, isUsed);
        }

        /// <summary>添加选中的内置变量：商品、材质插在第一个尺寸/序号变量之前，其余追加到末尾。</summary>
        private void ApplyAddBuiltinField(NamingBuiltinKind kind)
        {
            // 去重：同一内置变量已存在则不再添加
            foreach (NamingSegmentViewModel existing in Segments)
            {
                // A kind that is already present sets DialogError and keeps the picker open
                // instead of adding a second row.
                if (existing != null && existing.IsBuiltin && existing.Model.Builtin == kind)
                {
                    DialogError = "该内置变量已存在";
                    return;
                }
            }

            NamingSegment segment;
            // Each kind has its own factory on NamingSegment; any other kind returns without
            // adding a row.
            switch (kind)
            {
                case NamingBuiltinKind.Size:
                    segment = NamingSegment.Size("尺寸", 1);
                    break;
                case NamingBuiltinKind.Sequence:
                    segment = NamingSegment.Sequence(3, 1);
                    break;
                case NamingBuiltinKind.Product:
                    segment = NamingSegment.Product();
                    break;
                case NamingBuiltinKind.Material:
                    segment = NamingSegment.Material();
                    break;
                default:
                    return;
            }

            // The default position is the end. Example: with rows [custom A, Size, Sequence],
            // adding Product gives [A, Product, Size, Sequence]. Adding Material next also lands
            // before Size, giving [A, Product, Material, Size, Sequence]; Size or Sequence would
            // be appended.
            int insertAt = Segments.Count;
            // 商品、材质变量插在第一个尺寸/序号变量之前。
            if (kind == NamingBuiltinKind.Product || kind == NamingBuiltinKind.Material)
            {
                for (int i = 0; i < Segments.Count; i++)
                {
                    NamingSegmentViewModel seg = Segments[i];
                    if (seg != null && seg.IsBuiltin && (seg.Model.Builtin == NamingBuiltinKind.Size || seg.Model.Builtin == NamingBuiltinKind.Sequence))
                    {
                        insertAt = i;
                        break;
                    }
                }
            }

            // The new row is tracked, closing the picker resets dialog state, and the preview
            // refreshes.
            Segments.Insert(insertAt, TrackSegment(new NamingSegmentViewModel(segment)));
            IsActionDialogOpen = false;
            OnUiStateChanged();
        }

        private void ShowDeleteSegmentConfirm(NamingSegmentViewModel segment)
        {
            // Rows whose CanDelete is false get no dialog. Example: a row "Color" with 3 options
            // gets a title naming Color and a message that mentions the 3 options; a blank name
            // falls back to a generic word.
            if (segment == null || !segment.CanDelete)
            {
                return;
            }

            editingSegment = segment;
            dialogKind = DialogMode.DeleteSegment;
            int optionCount = segment.Options == null ? 0 : segment.Options.Count;
            DialogConfirmTitle = "删除" + (string.IsNullOrWhiteSpace(segment.Name) ? "格式" : segment.Name) + "？";
            DialogConfirmMessage = optionCount > 0 ? "将清除已配置的 " + optionCount + " 个选项，删除后无法撤销。" : "删除后无法撤销。";
            DialogConfirmOkText = "删除";
            ShowConfirmDialog();
        }

        private void UpdateDuplicateFlags()
        {
            // Counts names across all rows, built-in ones included, ignoring case. It then flags
            // only custom rows whose name occurs more than once. Example: custom "color" and
            // "Color" are both flagged; a custom row named like a built-in row is flagged, the
            // built-in row is not. Blank names are never counted or flagged.
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (NamingSegmentViewModel segment in Segments)
            {
                string name = segment.Name;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                int current;
                counts.TryGetValue(name, out current);
                counts[name] = current + 1;
            }

            foreach (NamingSegmentViewModel segment in Segments)
            {
                if (!segment.IsCustom || string.IsNullOrWhiteSpace(segment.Name))
                {
                    segment.IsDuplicate = false;
                    continue;
                }

                int count;
                segment.IsDuplicate = counts.TryGetValue(segment.Name, out count) && count > 1;
            }
        }

        private void MoveSegment(NamingSegmentViewModel segment, int offset)
        {
            // Moves a row one step for the arrow buttons; rows not in Segments or already at the
            // edge stay put. Example: with 3 rows, moving index 0 up gives target -1 and is
            // ignored.
            if (segment == null)
            {
                return;
            }

            int index = Segments.IndexOf(segment);
            int target = index + offset;
            if (index < 0 || target < 0 || target >= Segments.Count)
            {
                return;
            }

            Segments.Move(index, target);
            OnUiStateChanged();
        }

        /// <summary>
        /// 将一行移动到指定插入口最终会出现的索引。
        /// </summary>
        public void MoveSegmentTo(NamingSegmentViewModel row, int insertionIndex)
        {
            // Clamps the insertion slot to 0..Count and lets ListDragSort.ResolveTarget turn the
            // slot into a final index before delegating to MoveSegment(int, int).
            if (row == null)
            {
                return;
            }
            int from = Segments.IndexOf(row);
            if (from < 0)
            {
                return;
            }
            if (insertionIndex < 0)
            {
                insertionIndex = 0;
            }
            if (insertionIndex > Segments.Count)
            {
                insertionIndex = Segments.Count;
            }
            MoveSegment(from, DrareriaShared.UI.Controls.ListDragSort.ResolveTarget(from, insertionIndex));
        }

        /// <summary>拖拽换序：把 from 处的片段移动到 to（ObservableCollection.Move）。</summary>
        public void MoveSegment(int from, int to)
        {
            // A source outside the list is ignored, and the target is clamped to 0..Count-1.
            // Example: with 3 rows, MoveSegment(0, 7) moves row 0 to index 2, and MoveSegment(1,
            // 1) does nothing.
            if (from < 0 || from >= Segments.Count)
            {
                return;
            }

            if (to < 0)
            {
                to = 0;
            }
            if (to >= Segments.Count)
            {
                to = Segments.Count - 1;
            }

            if (to == from)
            {
                return;
            }

            Segments.Move(from, to);
            OnUiStateChanged();
        }

        /// <summary>
        /// 把 UI 段与连接符写回当前模板。
        /// </summary>
        private void SyncCurrent()
        {
            if (selectedTemplate == null)
            {
                return;
            }
            // The template gets a new list holding the rows' model objects in UI order, so
            // reordering is written back as well as edits.
            selectedTemplate.Connector = ConnectorFromModel();
            selectedTemplate.Segments = Segments.Select(s => s.Model).ToList();
        }

        /// <summary>当前模板（已写回编辑内容）。</summary>
        public NamingTemplate ToTemplate()
        {
            // Callers receive the selected template itself with the current edits already written
            // in.
            SyncCurrent();
            return selectedTemplate;
        }

        public NamingTemplateLibrary ToLibrary()
        {
            // Syncs the edits and pins CurrentId to the selected template before returning the
            // stored library.
            SyncCurrent();
            if (selectedTemplate != null)
            {
                library.CurrentId = selectedTemplate.Id;
            }
            return library;
        }

        private NamingTemplate BuildTemplateFromUi()
        {
            // Detached template holding only the connector and the segments. The preview builds it
            // so that rendering never touches selectedTemplate or the library.
            return new NamingTemplate
            {
                Connector = ConnectorFromModel(),
                Segments = Segments.Select(s => s.Model).ToList(),
            };
        }

        private NamingTokenContext SampleContext()
        {
            // Fixed sample values from NamingTokenContext.PreviewSample feed both ExampleName and
            // ExampleParts.
            return NamingTokenContext.PreviewSample();
        }

        private void OnDialogSegmentOptionsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(HasDialogSegmentOptions));
        }

        /// <summary>
        /// None is the state after every reset. AddBuiltinField never confirms through OK, because
        /// the picker adds its row through AddBuiltinFieldCommand.
        /// </summary>
        private enum DialogMode
        {
            None = 0,
            AddTemplate = 1,
            ReplaceTemplate = 2,
            ExportTemplates = 3,
            AddSegment = 4,
            AddBuiltinField = 5,
            ReplaceSegment = 6,
            DeleteSegment = 7,
            DeleteTemplate = 8,
        }
    }
}
