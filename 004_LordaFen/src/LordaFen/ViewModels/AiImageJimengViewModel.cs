/*
 * Exposes the Jimeng channel of a shared AiImageToolViewModel to a panel view by forwarding reads,
 * writes and commands to the parent. Some names differ between the two classes: AiImageSizeOptions
 * maps to JimengAiImageSizeOptions and SelectAiImageSizeCommand maps to
 * SelectJimengAiImageSizeCommand. For that reason the change handler translates some names instead
 * of re-raising them as they are. The handler is attached in the constructor and must be detached
 * with Dispose.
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
    /// 即梦文生图 ViewModel（包装器）
    /// 所有属性/命令通过 AiImageToolViewModel 的即梦通道委托
    /// </summary>
    public class AiImageJimengViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Holds every value this wrapper shows; nothing is cached locally.
        /// </summary>
        private readonly AiImageToolViewModel _parent;

        public AiImageJimengViewModel(AiImageToolViewModel parent)
        {
            // Throws before subscribing, so a failed construction leaves no handler on any parent.
            _parent = parent ?? throw new ArgumentNullException(nameof(parent));
            _parent.PropertyChanged += OnParentPropertyChanged;
        }

        // ========================================
        // 转发到父 ViewModel
        // ========================================
        public string AiImagePrompt
        {
            get => _parent.AiImagePrompt;
            set => _parent.AiImagePrompt = value;
        }

        /// <summary>
        /// The Qwen wrapper forwards to the same parent property, so both panels share one negative
        /// prompt.
        /// </summary>
        public string AiImageNegativePrompt
        {
            get => _parent.AiImageNegativePrompt;
            set => _parent.AiImageNegativePrompt = value;
        }

        public string AiImageLastError => _parent.AiImageLastError;

        // ========================================
        // API 费用显示（转发到父 ViewModel）
        // ========================================
        public string JimengApiCostDisplay => _parent.JimengApiCostDisplay;

        // 使用 Jimeng 独立的尺寸选项集合
        public ObservableCollection<AiImageSizeOption> AiImageSizeOptions => _parent.JimengAiImageSizeOptions;
        
        // API 版本列表（转发到父 ViewModel）
        public ObservableCollection<AiImageApiVersionOption> JimengApiVersions => _parent.JimengApiVersions;
        /// <summary>
        /// Read-only; a new version is chosen through SelectJimengApiVersionCommand.
        /// </summary>
        public AiImageApiVersionOption SelectedJimengApiVersion => _parent.SelectedJimengApiVersion;
        /// <summary>
        /// The Qwen wrapper exposes this same command instance; which channel it serves is decided
        /// inside the parent.
        /// </summary>
        public RelayCommand GenerateAiImageCommand => _parent.GenerateAiImageCommand;

        // 使用即梦独立的尺寸命令
        public RelayCommand<AiImageSizeOption> SelectAiImageSizeCommand => _parent.SelectJimengAiImageSizeCommand;
        public RelayCommand<AiImageApiVersionOption> SelectJimengApiVersionCommand => _parent.SelectJimengApiVersionCommand;

        // ========================================
        // 即梦 4.5 参考图选择相关（转发到父 ViewModel）
        // ========================================
        public bool IsJimeng45Selected => _parent.IsJimeng45Selected;
        /// <summary>
        /// Lists the parent's 4.5 reference images; its count text and Has flag are re-raised by
        /// their own cases in the handler.
        /// </summary>
        public ObservableCollection<AiImageToolViewModel.NanoSelectedImageItem> Jimeng45SelectedImages => _parent.Jimeng45SelectedImages;
        public string Jimeng45SelectedImagesCountText => _parent.Jimeng45SelectedImagesCountText;
        public bool HasJimeng45SelectedImages => _parent.HasJimeng45SelectedImages;
        
        /// <summary>
        /// Assigned straight to the parent, which raises the notification that the handler forwards
        /// back here.
        /// </summary>
        public string Jimeng45SelectedResolution
        {
            get => _parent.Jimeng45SelectedResolution;
            set => _parent.Jimeng45SelectedResolution = value;
        }
        
        /// <summary>
        /// Hint text computed by the parent and forwarded read-only.
        /// </summary>
        public string Jimeng45ImagesHintText => _parent.Jimeng45ImagesHintText;

        public RelayCommand AddJimeng45UploadImagesCommand => _parent.AddJimeng45UploadImagesCommand;
        public RelayCommand AddJimeng45CdrSelectionImagesCommand => _parent.AddJimeng45CdrSelectionImagesCommand;
        public RelayCommand ClearJimeng45SelectedImagesCommand => _parent.ClearJimeng45SelectedImagesCommand;
        public RelayCommand<AiImageToolViewModel.NanoSelectedImageItem> RemoveJimeng45SelectedImageCommand => _parent.RemoveJimeng45SelectedImageCommand;

        /// <summary>
        /// 从文件路径添加即梦 4.5 图片（转发到父 ViewModel）
        /// </summary>
        public void AddJimeng45ImagesFromFilePaths(System.Collections.Generic.IEnumerable<string> filePaths)
        {
            // Forwards the paths to the parent, which adds them to Jimeng45SelectedImages.
            _parent.AddJimeng45ImagesFromFilePaths(filePaths);
        }

        public void Dispose()
        {
            // Detaches from the parent; without this call the parent's event keeps the wrapper
            // alive.
            _parent.PropertyChanged -= OnParentPropertyChanged;
        }

        private void OnParentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Names not handled below are ignored, including a null or empty PropertyName.
            switch (e.PropertyName)
            {
                case nameof(AiImageToolViewModel.AiImagePrompt):
                case nameof(AiImageToolViewModel.AiImageNegativePrompt):
                case nameof(AiImageToolViewModel.AiImageLastError):
                case nameof(AiImageToolViewModel.JimengApiCostDisplay):
                case nameof(AiImageToolViewModel.JimengApiVersions):
                case nameof(AiImageToolViewModel.IsJimeng45Selected):
                case nameof(AiImageToolViewModel.Jimeng45SelectedImages):
                case nameof(AiImageToolViewModel.Jimeng45SelectedImagesCountText):
                case nameof(AiImageToolViewModel.HasJimeng45SelectedImages):
                case nameof(AiImageToolViewModel.Jimeng45SelectedResolution):
                case nameof(AiImageToolViewModel.Jimeng45ImagesHintText):
                    RaisePropertyChanged(e.PropertyName);
                    break;
                // The parent's name is translated to this wrapper's AiImageSizeOptions so bindings
                // on the wrapper refresh.
                case nameof(AiImageToolViewModel.JimengAiImageSizeOptions):
                    RaisePropertyChanged(nameof(AiImageSizeOptions));
                    break;
                // A version change also refreshes the cost text and the 4.5 flag. That way,
                // bindings on those two update even if the parent raises only
                // SelectedJimengApiVersion.
                case nameof(AiImageToolViewModel.SelectedJimengApiVersion):
                    RaisePropertyChanged(nameof(SelectedJimengApiVersion));
                    RaisePropertyChanged(nameof(JimengApiCostDisplay));
                    RaisePropertyChanged(nameof(IsJimeng45Selected));
                    break;
            }
        }
    }
}
