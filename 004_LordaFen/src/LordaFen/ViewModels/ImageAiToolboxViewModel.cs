/*
 * Hosts a tabbed toolbox made of a fixed list of tab descriptors and a content area whose object
 * depends on the selected tab's type. Setting SelectedTab, directly or through SelectTabCommand,
 * updates each tab's IsSelected flag and then chooses the content. The AiImage and ImageEnhance
 * types get a view that is created on first selection and reused afterwards, with its DataContext
 * set to a view model owned by this class. Any other type shows the tab object itself. The
 * constructor selects the first tab, so content exists from the start, and errors while building
 * content are logged and shown in a message box.
 */
using LordaFen.Common;
using LordaFen.Views;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SilverUtil.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LordaFen.ViewModels
{
    /// <summary>
    /// AI 图片工具箱页签项（用于导航与内容定位）
    /// </summary>
    public sealed class ImageAiToolboxTab : ViewModelBase
    {
        /// <summary>
        /// Written by the toolbox's SyncTabSelection whenever the selected tab changes.
        /// </summary>
        private bool _isSelected;

        public ImageAiToolboxTab(
            string key,
            string title,
            string icon,
            ImageAiToolboxTabType tabType,
            string subtitle = null,
            string description = null,
            IEnumerable<string> highlights = null,
            string actionText = null,
            string hint = null)
        {
            Key = key;
            Title = title;
            Icon = icon;
            TabType = tabType;
            Subtitle = subtitle;
            Description = description;
            // A null sequence becomes an empty list, and the given sequence is copied with ToList,
            // so later changes to the caller's source are not seen.
            Highlights = (highlights ?? Enumerable.Empty<string>()).ToList();
            ActionText = actionText;
            Hint = hint;
        }

        public string Key { get; }
        public string Title { get; }
        public string Icon { get; }
        public ImageAiToolboxTabType TabType { get; }
        public string Subtitle { get; }
        public string Description { get; }
        public IReadOnlyList<string> Highlights { get; }
        public string ActionText { get; }
        public string Hint { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged(nameof(IsSelected));
                }
            }
        }
    }

    /// <summary>
    /// AI 图片工具箱视图模型（壳 + 分页内容）
    /// </summary>
    public class ImageAiToolboxViewModel: ViewModelBase
    {
        /// <summary>
        /// Module tag passed to every LocalLogger call in this class.
        /// </summary>
        private const string MOD_NAME = "MainWindow.Image";

        private ImageAiToolboxTab selectedTab;
        private object currentTabContent;
        /// <summary>
        /// Views are created on the first selection of their tab and then kept, so switching back
        /// to a tab shows the same instance.
        /// </summary>
        private AiImageToolView aiImageToolView;
        private AiGenerateVectorView aiVectorView;
        /// <summary>
        /// View models are created once, with a null argument, and live as long as the toolbox,
        /// whether or not their views exist yet.
        /// </summary>
        private readonly AiImageToolViewModel aiImageToolModel;
        private readonly AiGenerateVectorViewModel aiVectorToolModel;
        private readonly ObservableCollection<ImageAiToolboxTab> tabItems;
        private readonly RelayCommand<ImageAiToolboxTab> selectTabCommand;

        public ImageAiToolboxViewModel()
        {
            // These must exist before SelectedTab is assigned below, because that assignment runs
            // ShowTabContent, which reads AiImageTool for the first tab.
            aiImageToolModel = new AiImageToolViewModel(null);
            aiVectorToolModel = new AiGenerateVectorViewModel(null);
            // CreateTabs is an iterator, so it runs only here; the selection logic compares tabs
            // by reference, and enumerating it again would produce new, unrelated instances.
            tabItems = new ObservableCollection<ImageAiToolboxTab>(CreateTabs());
            selectTabCommand = new RelayCommand<ImageAiToolboxTab>(SelectTab);
            // 默认选中第一页
            SelectedTab = Tabs.FirstOrDefault();
        }

        /// <summary>
        /// 原 AI 图片工具（第 1 页内容）
        /// </summary>
        public AiImageToolViewModel AiImageTool => aiImageToolModel;
        /// <summary>
        /// DataContext for the view shown on the ImageEnhance tab.
        /// </summary>
        public AiGenerateVectorViewModel AiVectorTool => aiVectorToolModel;

        /// <summary>
        /// 左侧分页列表
        /// </summary>
        public ObservableCollection<ImageAiToolboxTab> Tabs => tabItems;

        /// <summary>
        /// 右侧当前页内容（View 或页面级文案/实例）
        /// </summary>
        public object CurrentTabContent
        {
            get => currentTabContent;
            private set
            {
                // Comparing object values with != is a reference comparison, so re-assigning the
                // same view raises no notification.
                if (currentTabContent != value)
                {
                    currentTabContent = value;
                    RaisePropertyChanged(nameof(CurrentTabContent));
                }
            }
        }

        /// <summary>
        /// 当前选中的分页
        /// </summary>
        public ImageAiToolboxTab SelectedTab
        {
            get => selectedTab;
            set
            {
                // Assigning the tab that is already selected does nothing, so its content is not
                // rebuilt. Null clears every IsSelected flag and the content.
                if (!ReferenceEquals(selectedTab, value))
                {
                    selectedTab = value;
                    RaisePropertyChanged(nameof(SelectedTab));
                    SyncTabSelection();
                    ShowTabContent();
                }
            }
        }

        /// <summary>
        /// 切换分页命令
        /// </summary>
        public RelayCommand<ImageAiToolboxTab> SelectTabCommand => selectTabCommand;

        private void SelectTab(ImageAiToolboxTab tab)
        {
            // Null is ignored, so the command can switch tabs but cannot clear the selection.
            if (tab == null)
            {
                return;
            }

            SelectedTab = tab;
        }

        private void SyncTabSelection()
        {
            if (Tabs == null)
            {
                return;
            }

            foreach (var tab in Tabs)
            {
                // Exactly one tab is marked when selectedTab is in the list; if it is not, every
                // tab ends up unmarked.
                tab.IsSelected = ReferenceEquals(tab, selectedTab);
            }
        }

        private void ShowTabContent()
        {
            if (selectedTab == null)
            {
                CurrentTabContent = null;
                return;
            }

            try
            {
                LocalLogger.Write(MOD_NAME, $"切换分页：{selectedTab.TabType} ({selectedTab.Key})", LogLevel.Debug);

                switch (selectedTab.TabType)
                {
                    case ImageAiToolboxTabType.AiImage:
                        // The view is created only once; the else branch re-attaches the owned
                        // view model if the view's DataContext was replaced elsewhere.
                        if (aiImageToolView == null)
                        {
                            aiImageToolView = new AiImageToolView { DataContext = AiImageTool };
                            LocalLogger.Write(MOD_NAME, "页一内容：AiImageToolView", LogLevel.Debug);
                        }
                        else if (!ReferenceEquals(aiImageToolView.DataContext, AiImageTool))
                        {
                            aiImageToolView.DataContext = AiImageTool;
                        }

                        CurrentTabContent = aiImageToolView;
                        break;

                    case ImageAiToolboxTabType.ImageEnhance:
                        if (aiVectorView == null)
                        {
                            aiVectorView = new AiGenerateVectorView { DataContext = AiVectorTool };
                            LocalLogger.Write(MOD_NAME, "页二内容：AiGenerateVectorView", LogLevel.Debug);
                        }
                        else if (!ReferenceEquals(aiVectorView.DataContext, AiVectorTool))
                        {
                            aiVectorView.DataContext = AiVectorTool;
                        }

                        CurrentTabContent = aiVectorView;
                        break;

                    default:
                        // Types without a dedicated view, such as InspirationLibrary on the third
                        // tab, show the descriptor itself, which makes its Subtitle, Description,
                        // Highlights, ActionText and Hint available to the content area.
                        CurrentTabContent = selectedTab;
                        break;
                }
            }
            catch (Exception ex)
            {
                // SelectedTab has already changed at this point, so after an error the content can
                // still belong to the previous tab.
                LocalLogger.Error(MOD_NAME, $"刷新分页内容异常：{ex}");
                MessageBox.Show(ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Yields three tabs. The first sets only key, title, icon and type. The second's
        /// descriptive text is not shown by ShowTabContent, because its type maps to
        /// AiGenerateVectorView, and only the third falls to the default branch that displays the
        /// descriptor.
        /// </summary>
        private static IEnumerable<ImageAiToolboxTab> CreateTabs()
        {
            yield return new ImageAiToolboxTab(
                key: "aiImage",
                title: "AI 图片生成",
                icon: "mdi:image-auto-adjust",
                tabType: ImageAiToolboxTabType.AiImage);

            yield return new ImageAiToolboxTab(
                key: "imageEnhance",
                title: "图片矢量化",
                icon: "mdi:vector-polygon",
                tabType: ImageAiToolboxTabType.ImageEnhance,
                subtitle: "进一步处理与优化图像内容",
                description: "这里适合放图片增强或后处理相关能力，先作为第 2 页入口。",
                highlights: new[]
                {
                    "灰度图转矢量图",
                    "矢量图保存到本地",
                    "参考 AI 图片工具的分页结构",
                    "方便后续继续扩展其他功能"
                },
                actionText: "矢量化",
                hint: "灰度图辅助工具，建议近似黑白图使用。");

            yield return new ImageAiToolboxTab(
                key: "more",
                title: "更多能力",
                icon: "mdi:apps-box",
                tabType: ImageAiToolboxTabType.InspirationLibrary,
                subtitle: "继续向右扩展",
                description: "后续第 3 页及以后都可以按这个模型结构接入独立 ViewModel。",
                highlights: new[]
                {
                    "左侧切换页签",
                    "右侧显示独立内容区",
                    "预留模块扩展空间",
                    "也方便后续调整视觉风格"
                },
                actionText: "规划更多",
                hint: "先保留占位，后续直接接真实业务模块。");
        }
    }
}
