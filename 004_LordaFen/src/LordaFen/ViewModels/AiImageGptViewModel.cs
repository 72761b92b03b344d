/*
 * Exposes the GPT channel of a shared AiImageToolViewModel to a panel view and keeps no state of
 * its own. Each getter reads from the parent, each setter writes to it, and each command property
 * returns the parent's own command instance. The constructor subscribes to the parent's
 * PropertyChanged, and OnParentPropertyChanged re-raises a fixed list of names, so bindings on
 * this wrapper refresh when the parent changes. Call Dispose to detach that handler, because until
 * then the parent's event holds a reference to this wrapper.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using LordaFen.Common.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// GPT 生图面板 ViewModel（包装器）
    /// 所有属性/命令通过 AiImageToolViewModel 的 GPT 通道委托
    /// </summary>
    public class AiImageGptViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// The only source of values; every member of this wrapper reads or writes through it.
        /// </summary>
        private readonly AiImageToolViewModel _parent;

        public AiImageGptViewModel(AiImageToolViewModel parent)
        {
            // The null check runs before the subscription on the next line, so a bad argument
            // throws ArgumentNullException before any handler is attached.
            _parent = parent ?? throw new ArgumentNullException(nameof(parent));
            // Paired with the unsubscribe in Dispose; without it the forwarded properties would
            // never raise change notifications.
            _parent.PropertyChanged += OnParentPropertyChanged;
        }

        // ========================================
        // 文本
        // ========================================
        public string AiImagePrompt
        {
            // The Jimeng and Qwen wrappers forward to this same parent property, so prompt text
            // typed in one panel shows in the others.
            get => _parent.AiImagePrompt;
            set => _parent.AiImagePrompt = value;
        }

        /// <summary>
        /// Read-only here; the view is refreshed by the AiImageLastError case in
        /// OnParentPropertyChanged.
        /// </summary>
        public string AiImageLastError => _parent.AiImageLastError;

        // ========================================
        // 参考图
        // ========================================
        public ObservableCollection<AiImageToolViewModel.NanoSelectedImageItem> GptSelectedImages => _parent.GptSelectedImages;
        /// <summary>
        /// Computed by the parent from GptSelectedImages; re-raised together with it when the
        /// parent announces the change.
        /// </summary>
        public string GptSelectedImagesCountText => _parent.GptSelectedImagesCountText;
        public bool HasGptSelectedImages => _parent.HasGptSelectedImages;

        // ========================================
        // 模型与尺寸
        // ========================================
        public ObservableCollection<AiImageSizeOption> GptSizeOptions => _parent.GptSizeOptions;
        public ObservableCollection<AiImageApiVersionOption> GptModelOptions => _parent.GptModelOptions;

        public AiImageApiVersionOption SelectedGptModel
        {
            get => _parent.SelectedGptModel;
            // The setter does not assign the property directly. It runs the parent's
            // SelectGptModelCommand with the value, and the getter then reports whatever the
            // parent's SelectedGptModel ends up holding.
            set => _parent.SelectGptModelCommand.Execute(value);
        }

        public string GptModelCostDisplay => _parent.GptModelCostDisplay;
        public ObservableCollection<AiImageSizeOption> GptQualityOptions => _parent.GptQualityOptions;
        /// <summary>
        /// Read-only; quality changes go through SelectGptQualityCommand.
        /// </summary>
        public AiImageSizeOption SelectedGptQuality => _parent.SelectedGptQuality;
        public string GptSelectedResolution
        {
            get => _parent.GptSelectedResolution;
            // Unlike the model, resolution and background are assigned straight to the parent's
            // properties.
            set => _parent.GptSelectedResolution = value;
        }

        public string GptSelectedBackground
        {
            get => _parent.GptSelectedBackground;
            set => _parent.GptSelectedBackground = value;
        }

        // ========================================
        // 可见性
        // ========================================
        public bool IsGptResolutionVisible => _parent.IsGptResolutionVisible;
        /// <summary>
        /// The visibility and enabled flags are computed on the parent; they refresh here only
        /// because each one is listed in OnParentPropertyChanged.
        /// </summary>
        public bool IsGptExtendedVisible => _parent.IsGptExtendedVisible;
        public bool IsGptResolutionRowEnabled => _parent.IsGptResolutionRowEnabled;
        public bool IsGptAutoRatioHintVisible => _parent.IsGptAutoRatioHintVisible;

        // ========================================
        // 命令
        // ========================================
        public RelayCommand SubmitGptTaskCommand => _parent.SubmitGptTaskCommand;
        /// <summary>
        /// Returning the parent's instances means CanExecute state and CanExecuteChanged come from
        /// the parent unchanged.
        /// </summary>
        public RelayCommand AddGptUploadImagesCommand => _parent.AddGptUploadImagesCommand;
        public RelayCommand AddGptCdrSelectionImagesCommand => _parent.AddGptCdrSelectionImagesCommand;
        public RelayCommand ClearGptSelectedImagesCommand => _parent.ClearGptSelectedImagesCommand;
        public RelayCommand<AiImageToolViewModel.NanoSelectedImageItem> RemoveGptSelectedImageCommand => _parent.RemoveGptSelectedImageCommand;
        public RelayCommand<AiImageApiVersionOption> SelectGptModelCommand => _parent.SelectGptModelCommand;
        public RelayCommand<AiImageSizeOption> SelectGptSizeCommand => _parent.SelectGptSizeCommand;
        public RelayCommand<AiImageSizeOption> SelectGptQualityCommand => _parent.SelectGptQualityCommand;

        // ========================================
        // 图片操作
        // ========================================
        public void AddGptImagesFromFilePaths(System.Collections.Generic.IEnumerable<string> filePaths)
        {
            // Passes the paths through as given; any filtering or validation is the parent's job.
            _parent.AddGptImagesFromFilePaths(filePaths);
        }

        public void Dispose()
        {
            // Removes the handler added in the constructor so the parent no longer calls into this
            // wrapper or keeps it alive.
            _parent.PropertyChanged -= OnParentPropertyChanged;
        }

        // ========================================
        // 内部：转发属性通知
        // ========================================
        private void OnParentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A name that is not listed is ignored, so a new forwarded property must also get a
            // case here or its binding will not update. A null or empty PropertyName matches no
            // case and is dropped.
            switch (e.PropertyName)
            {
                case nameof(AiImageToolViewModel.AiImagePrompt):
                case nameof(AiImageToolViewModel.GptSelectedImages):
                case nameof(AiImageToolViewModel.GptSelectedImagesCountText):
                case nameof(AiImageToolViewModel.HasGptSelectedImages):
                case nameof(AiImageToolViewModel.GptSizeOptions):
                case nameof(AiImageToolViewModel.GptModelOptions):
                case nameof(AiImageToolViewModel.SelectedGptModel):
                case nameof(AiImageToolViewModel.GptModelCostDisplay):
                case nameof(AiImageToolViewModel.GptQualityOptions):
                case nameof(AiImageToolViewModel.SelectedGptQuality):
                case nameof(AiImageToolViewModel.GptSelectedResolution):
                case nameof(AiImageToolViewModel.GptSelectedBackground):
                case nameof(AiImageToolViewModel.IsGptResolutionVisible):
                case nameof(AiImageToolViewModel.IsGptExtendedVisible):
                case nameof(AiImageToolViewModel.IsGptResolutionRowEnabled):
                case nameof(AiImageToolViewModel.IsGptAutoRatioHintVisible):
                case nameof(AiImageToolViewModel.AiImageLastError):
                    // The parent's name is re-raised unchanged because every property listed above
                    // has the same name on this wrapper.
                    RaisePropertyChanged(e.PropertyName);
                    break;
            }
        }
    }
}
