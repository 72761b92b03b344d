/*
 * Exposes the Qwen channel of a shared AiImageToolViewModel to a panel view. It forwards the
 * prompt, negative prompt, error text, a Qwen-specific size list and three commands to the parent.
 * The size list is named AiImageSizeOptions here but QwenAiImageSizeOptions on the parent, so the
 * change handler translates that one name. The handler is attached in the constructor and removed
 * in Dispose.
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
    /// Qwen 生图面板 ViewModel（包装器）
    /// 所有属性/命令通过 AiImageToolViewModel 的 Qwen 通道委托
    /// </summary>
    public class AiImageQwenViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// The only store of state; every member reads or writes through it.
        /// </summary>
        private readonly AiImageToolViewModel _parent;

        public AiImageQwenViewModel(AiImageToolViewModel parent)
        {
            // Validated before subscribing, so a null parent throws ArgumentNullException without
            // attaching a handler.
            _parent = parent ?? throw new ArgumentNullException(nameof(parent));
            _parent.PropertyChanged += OnParentPropertyChanged;
        }

        // ========================================
        // 文本
        // ========================================
        public string AiImagePrompt
        {
            get => _parent.AiImagePrompt;
            set => _parent.AiImagePrompt = value;
        }

        public string AiImageNegativePrompt
        {
            get => _parent.AiImageNegativePrompt;
            set => _parent.AiImageNegativePrompt = value;
        }

        // ========================================
        // 尺寸（Qwen 专用选项集合）
        // ========================================
        public ObservableCollection<AiImageSizeOption> AiImageSizeOptions => _parent.QwenAiImageSizeOptions;

        public string AiImageLastError => _parent.AiImageLastError;

        // ========================================
        // 命令
        // ========================================
        public RelayCommand PrefillAiImageExampleCommand => _parent.PrefillAiImageExampleCommand;
        /// <summary>
        /// Maps to the parent's Qwen-specific size command under the generic name used by this
        /// panel.
        /// </summary>
        public RelayCommand<AiImageSizeOption> SelectAiImageSizeCommand => _parent.SelectQwenAiImageSizeCommand;
        /// <summary>
        /// Same command instance as the Jimeng wrapper's GenerateAiImageCommand.
        /// </summary>
        public RelayCommand GenerateAiImageCommand => _parent.GenerateAiImageCommand;

        public void Dispose()
        {
            // Undoes the subscription made in the constructor.
            _parent.PropertyChanged -= OnParentPropertyChanged;
        }

        private void OnParentPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any name not listed is ignored, so a property added to this wrapper needs a matching
            // case here to refresh.
            switch (e.PropertyName)
            {
                case nameof(AiImageToolViewModel.AiImagePrompt):
                case nameof(AiImageToolViewModel.AiImageNegativePrompt):
                case nameof(AiImageToolViewModel.AiImageLastError):
                    RaisePropertyChanged(e.PropertyName);
                    break;
                // Re-raised under this wrapper's name so a binding to AiImageSizeOptions notices
                // the change.
                case nameof(AiImageToolViewModel.QwenAiImageSizeOptions):
                    RaisePropertyChanged(nameof(AiImageSizeOptions));
                    break;
            }
        }
    }
}
