using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DrareriaInterface.Cdr.Models;
using GalaSoft.MvvmLight;
using LordaFen.Common.Models;

namespace LordaFen.ViewModels
{
    public partial class AiImageToolViewModel : ViewModelBase
    {
        /// <summary>The CorelDRAW service a pending request was started with.</summary>
        private sealed class CdrServiceHolder
        {
            public DrareriaInterface.Cdr.ICdrService Service;
        }

        /// <summary>
        /// 参考图列表中的一张图：来源文件、从 CorelDRAW 导出时的导入上下文。
        /// </summary>
        public sealed class NanoSelectedImageItem : ViewModelBase
        {
            private NanoSelectedImageItem(string path, CdrImportContext importContext)
            {
                OriginalPath = path;
                SourcePath = path;
                FileName = Path.GetFileName(path);
                ImportContext = importContext;
            }

            public static NanoSelectedImageItem FromFile(string path, CdrImportContext importContext)
            {
                return new NanoSelectedImageItem(path, importContext);
            }

            /// <summary>The file the user picked or CorelDRAW exported.</summary>
            public string OriginalPath { get; private set; }

            /// <summary>The file sent with the request and shown as the thumbnail.</summary>
            public string SourcePath { get; private set; }

            public string FileName { get; private set; }

            /// <summary>Where the shape came from in CorelDRAW; null for a picked file.</summary>
            public CdrImportContext ImportContext { get; private set; }

            public AiImageInputAssetRef ToRequestInputAsset()
            {
                return new AiImageInputAssetRef
                {
                    Type = AiImageInputAssetType.ReferenceImage,
                    Path = OriginalPath,
                    DisplayName = FileName,
                    Role = "reference"
                };
            }
        }

        /// <summary>
        /// 历史记录卡片（本地历史文件中的一条）；与 <see cref="AiImageFavoriteEntryVm"/> 同构。
        /// </summary>
        public sealed partial class AiImageHistoryEntryVm : ViewModelBase
        {
            private readonly AiImageHistoryEntryDto dto;
            private string missingSummary = string.Empty;

            public AiImageHistoryEntryVm(AiImageHistoryEntryDto dto)
            {
                this.dto = dto ?? new AiImageHistoryEntryDto();
            }

            public AiImageHistoryEntryDto Dto => dto;

            public string Id => dto.Id;

            public DateTime CreatedAt => dto.CreatedAt;

            public string ProviderKey => dto.Snapshot?.ProviderKey ?? string.Empty;

            public string ProviderName => dto.Snapshot?.ProviderName ?? string.Empty;

            public string ProviderDisplayName => AiImageToolViewModel.ProviderKeyToDisplayName(ProviderKey);

            public string ModelKey => dto.Snapshot?.ModelKey ?? string.Empty;

            public string ModelName => dto.Snapshot?.ModelName ?? string.Empty;

            public string Prompt => dto.Snapshot?.Prompt ?? string.Empty;

            public string NegativePrompt => dto.Snapshot?.NegativePrompt ?? string.Empty;

            public string DisplayName => BuildHistoryEntryTitle(this);

            /// <summary>Names of the reference files that are gone; empty when all exist.</summary>
            public string MissingSummary => missingSummary;

            /// <summary>Only entries whose reference files all still exist can be generated again.</summary>
            public bool CanRegenerate => missingSummary.Length == 0;

            public void RefreshMissingStatus()
            {
                var missing = (dto.Snapshot?.InputAssets ?? new List<AiImageInputAssetRef>())
                    .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Path) && !File.Exists(a.Path))
                    .Select(a => string.IsNullOrWhiteSpace(a.DisplayName) ? Path.GetFileName(a.Path) : a.DisplayName)
                    .ToList();
                missingSummary = missing.Count == 0 ? string.Empty : "原图缺失：" + string.Join("、", missing);
                RaisePropertyChanged(nameof(MissingSummary));
                RaisePropertyChanged(nameof(CanRegenerate));
            }

            public AiImageHistoryEntryDto ToDto()
            {
                return dto;
            }
        }
    }
}
