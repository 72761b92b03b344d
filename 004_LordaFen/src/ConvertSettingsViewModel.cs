/*
 * Backs the conversion output settings window. The constructor creates the commands and then
 * copies any stored settings into five bindable properties, which the window edits through
 * bindings. Apply logs, snapshots those properties into a new CdrFileCvtSettingsModel, writes it
 * through SettingsStore and closes the window. Cancel closes the window without saving. Picking a
 * folder changes only the in-memory SaveResFilePath, so that choice is kept only if Apply follows.
 */
using System.Windows;
using LordaFen.Common.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

/// <summary>
/// 转换输出设置窗口的 ViewModel
/// </summary>
internal sealed class ConvertSettingsViewModel : ViewModelBase
{
    public ConvertSettingsViewModel()
    {
        // Commands are created first so they exist even if loading settings throws or returns
        // null.
        InitCommands();
        CdrFileCvtSettingsModel settings = SettingsStore.LoadSettings();
        // When LoadSettings returns null, every property keeps its default: false for the flags
        // and null for the path.
        if (settings != null)
        {
            ResAndOriFileSameFolder = settings.ResAndOriFileSameFolder;
            SaveResFilePath = settings.SaveResFilePath;
            AutoCreateDateFolder = settings.AutoCreateDateFolder;
            CopyNotCvtFilesToResFolder = settings.CopyNotCvtFilesToResFolder;
            OverwriteFile = settings.OverwriteFile;
        }
    }

    private void InitCommands()
    {
        // In MvvmLight the false argument is keepTargetAlive, so each command holds only a weak
        // reference to this view model's methods.
        ChangeSaveResFilePathCommand = new RelayCommand(ChangeSaveResFilePath, false);
        ApplyCommand = new RelayCommand<Window>(Apply, false);
        CancelCommand = new RelayCommand<Window>(Cancel, false);
    }

    private void Cancel(Window window)
    {
        // A null window means the view passed no CommandParameter; nothing happens in that case.
        if (window == null) return;
        window.Close();
    }

    /// <summary>
    /// Order matters: the settings are saved before the window closes. A null window skips both
    /// saving and closing, and an exception from Save leaves the window open.
    /// </summary>
    private void Apply(Window window)
    {
        if (window == null) return;
        SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.Info, StringTable.Get(-533155100), StringTable.Get(-533155120), 56);
        Save(BuildSettings());
        window.Close();
    }

    private void ChangeSaveResFilePath()
    {
        // The using block disposes the WinForms dialog whether or not a folder was chosen.
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
        {
            // Any result other than OK, such as Cancel, leaves the current path unchanged.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                SaveResFilePath = dialog.SelectedPath;
            }
        }
    }

    /// <summary>
    /// Builds a fresh model from the current property values, so later edits in the window do not
    /// change an already saved snapshot.
    /// </summary>
    private CdrFileCvtSettingsModel BuildSettings()
    {
        SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.Info, StringTable.Get(-533155100), StringTable.Get(-533155120), 74);
        return new CdrFileCvtSettingsModel
        {
            ResAndOriFileSameFolder = ResAndOriFileSameFolder,
            SaveResFilePath = SaveResFilePath,
            AutoCreateDateFolder = AutoCreateDateFolder,
            CopyNotCvtFilesToResFolder = CopyNotCvtFilesToResFolder,
            OverwriteFile = OverwriteFile,
        };
    }

    /// <summary>
    /// Persists the given model as a whole, replacing what LoadSettings would return next time.
    /// </summary>
    private void Save(CdrFileCvtSettingsModel settings)
    {
        SilverInvokeCppLib.SilverLog.SilverLog.WriteSystemLog(SilverInvokeCppLib.SilverLog.SilverLogLevel.Info, StringTable.Get(-533155100), StringTable.Get(-533155120), 87);
        SettingsStore.SaveSettings(settings);
    }

    /// <summary>
    /// Like the other settings, this setter raises PropertyChanged on every assignment, even when
    /// the value is unchanged.
    /// </summary>
    private bool _resAndOriFileSameFolder;
    public bool ResAndOriFileSameFolder
    {
        get => _resAndOriFileSameFolder;
        set { _resAndOriFileSameFolder = value; RaisePropertyChanged(nameof(ResAndOriFileSameFolder)); }
    }

    private string _saveResFilePath;
    public string SaveResFilePath
    {
        get => _saveResFilePath;
        set { _saveResFilePath = value; RaisePropertyChanged(nameof(SaveResFilePath)); }
    }

    private bool _autoCreateDateFolder;
    public bool AutoCreateDateFolder
    {
        get => _autoCreateDateFolder;
        set { _autoCreateDateFolder = value; RaisePropertyChanged(nameof(AutoCreateDateFolder)); }
    }

    private bool _copyNotCvtFilesToResFolder;
    public bool CopyNotCvtFilesToResFolder
    {
        get => _copyNotCvtFilesToResFolder;
        set { _copyNotCvtFilesToResFolder = value; RaisePropertyChanged(nameof(CopyNotCvtFilesToResFolder)); }
    }

    private bool _overwriteFile;
    public bool OverwriteFile
    {
        get => _overwriteFile;
        set { _overwriteFile = value; RaisePropertyChanged(nameof(OverwriteFile)); }
    }

    /// <summary>
    /// The commands have private setters and are assigned once in InitCommands, so bindings see
    /// them from construction onward.
    /// </summary>
    public RelayCommand ChangeSaveResFilePathCommand { get; private set; }
    public RelayCommand<Window> ApplyCommand { get; private set; }
    public RelayCommand<Window> CancelCommand { get; private set; }
}
