using LordaFen.Services;
using GalaSoft.MvvmLight;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// 社区模板详情：提示词、教程地址、导入与收藏状态。
    /// </summary>
    public sealed class PromptCommunityTemplateDetailVm : ViewModelBase
    {
        private readonly PromptTemplateDetailDto _dto;
        private bool _isFavorited;

        public PromptCommunityTemplateDetailVm(PromptTemplateDetailDto dto)
        {
            // A null DTO is treated as an empty one, as in the summary item.
            _dto = dto ?? new PromptTemplateDetailDto();
            _isFavorited = _dto.IsCommunityFavorited;
        }

        public string TemplateId => _dto.TemplateId ?? string.Empty;
        public string Title => _dto.Title ?? string.Empty;
        public string PromptText => _dto.PromptText;
        public string NegativePrompt => _dto.NegativePrompt;
        public string ProviderKey => _dto.ProviderKey;
        public string TutorialUrl => _dto.TutorialUrl;
        public bool CanImport => _dto.CanImport;
        public string CannotImportReason => _dto.CannotImportReason;
        public int? RequiredReferenceImageCount => _dto.RequiredReferenceImageCount;

        public bool IsFavorited
        {
            get => _isFavorited;
            set
            {
                if (_isFavorited != value)
                {
                    _isFavorited = value;
                    RaisePropertyChanged();
                }
            }
        }
    }
}
