/*
 * Holds the state and commands for an AI image tool that spans several provider panels, each with
 * its own options, selected input images and submit command. The constructor builds the relay
 * commands first, then runs the option, history and provider setup calls, applies the provider
 * view, and starts the login-session monitor. Only after that does it attach change handlers to
 * the Nano, Jimeng and Gpt image collections. Each handler raises the dependent count, flag and
 * hint notifications, asks its submit command to re-check CanExecute, and clears that panel's
 * hint. Property setters raise PropertyChanged only when the value actually changes, using
 * notification names read from StringTable.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Threading;
using LordaFen.Common.Models;
using LordaFen.Services.AiImage;

namespace LordaFen.ViewModels
{
    public partial class AiImageToolViewModel : ViewModelBase
    {
        /// <summary>
        /// Every readonly command field is assigned once in the constructor and exposed through a
        /// public property whose name differs from the field, such as SubmitNanoTaskCommand for
        /// submitNanoCommand.
        /// </summary>
        private readonly RelayCommand generateCommand;
        private readonly RelayCommand clearHistoryCommand;
        private readonly RelayCommand prefillExampleCommand;
        private readonly RelayCommand<LordaFen.Common.Models.AiImageSizeOption> selectQwenSizeCommand;
        private readonly RelayCommand<LordaFen.Common.Models.AiImageSizeOption> selectJimengSizeCommand;
        private readonly RelayCommand<LordaFen.Common.Models.AiImageApiVersionOption> selectApiVersionCommand;
        private readonly RelayCommand<LordaFen.Common.Models.AiImageApiVersionOption> selectNanoModelCommand;
        private readonly RelayCommand requestLoginCommand;
        private readonly RelayCommand submitNanoCommand;
        private readonly RelayCommand addNanoUploadCommand;
        private readonly RelayCommand addNanoCdrCommand;
        private readonly RelayCommand clearNanoCommand;
        private readonly RelayCommand<NanoSelectedImageItem> removeNanoImageCommand;
        private readonly RelayCommand submitJimengCommand;
        private readonly RelayCommand addJimengUploadCommand;
        private readonly RelayCommand addJimengCdrCommand;
        private readonly RelayCommand clearJimengCommand;
        private readonly RelayCommand<NanoSelectedImageItem> removeJimengImageCommand;
        private readonly RelayCommand submitGptCommand;
        private readonly RelayCommand addGptUploadCommand;
        private readonly RelayCommand addGptCdrCommand;
        private readonly RelayCommand clearGptCommand;
        private readonly RelayCommand<NanoSelectedImageItem> removeGptImageCommand;
        private readonly RelayCommand<LordaFen.Common.Models.AiImageApiVersionOption> selectGptModelCommand;
        private readonly RelayCommand<LordaFen.Common.Models.AiImageSizeOption> selectGptSizeCommand;
        private readonly RelayCommand<LordaFen.Common.Models.AiImageSizeOption> selectGptQualityCommand;
        private readonly RelayCommand<AiImageProviderOption> selectProviderCommand;
        /// <summary>
        /// This is the dispatcher of the thread that runs the constructor, captured once and kept
        /// for the lifetime of the instance.
        /// </summary>
        private readonly Dispatcher dispatcher;
        private Action loginAction;
        /// <summary>
        /// Both prompts start as empty strings rather than null, so string operations on them need
        /// no null check before the user types anything.
        /// </summary>
        private string aiImagePrompt = string.Empty;
        private string aiImageNegativePrompt = string.Empty;
        private ObservableCollection<LordaFen.Common.Models.AiImageSizeOption> qwenSizeOptions = new ObservableCollection<LordaFen.Common.Models.AiImageSizeOption>();
        private ObservableCollection<LordaFen.Common.Models.AiImageSizeOption> jimengSizeOptions = new ObservableCollection<LordaFen.Common.Models.AiImageSizeOption>();
        private ObservableCollection<LordaFen.Common.Models.AiImageApiVersionOption> nanoModelOptions = new ObservableCollection<LordaFen.Common.Models.AiImageApiVersionOption>();
        private ObservableCollection<string> generatedImagePaths = new ObservableCollection<string>();
        private LordaFen.Common.Models.AiImageSizeOption qwenSelectedSize;
        private LordaFen.Common.Models.AiImageSizeOption jimengSelectedSize;
        private LordaFen.Common.Models.AiImageApiVersionOption selectedNanoModel;
        private ObservableCollection<AiImageProviderOption> aiImageProviders = new ObservableCollection<AiImageProviderOption>();
        private AiImageProviderOption selectedAiImageProvider;
        private object selectedProviderView;
        private ObservableCollection<LordaFen.Common.Models.AiImageApiVersionOption> jimengApiVersions = new ObservableCollection<LordaFen.Common.Models.AiImageApiVersionOption>();
        private LordaFen.Common.Models.AiImageApiVersionOption selectedJimengApiVersion;
        private bool isGenerating;
        private string lastError = string.Empty;
        /// <summary>
        /// This comes from SessionStateMonitor.GetInstance rather than being created here. The
        /// constructor subscribes OnLoginStateChanged to it and then calls Start on it.
        /// </summary>
        private readonly SessionStateMonitor authSession = SessionStateMonitor.GetInstance();
        /// <summary>
        /// Exposed directly through NanoSelectedImages, so a view can add or remove items. Every
        /// such change passes through OnNanoImagesChanged.
        /// </summary>
        private readonly ObservableCollection<NanoSelectedImageItem> nanoSelectedImages = new ObservableCollection<NanoSelectedImageItem>();
        /// <summary>
        /// Shares its table entry with jimengResolution and gptResolution. All three resolution
        /// fields start at the same default.
        /// </summary>
        private string nanoImageSize = StringTable.Get(-533169568);
        /// <summary>
        /// Shares its table entry with gptSelectedSize, gptBackground and the first aspect-ratio
        /// option.
        /// </summary>
        private string nanoAspectRatio = StringTable.Get(-533169873);
        private string lastNanoRequestKey;
        /// <summary>
        /// Starts empty. The constructor then calls ClearNanoHint to set the initial hint state.
        /// </summary>
        private string nanoImagesHint = string.Empty;
        private readonly ObservableCollection<NanoSelectedImageItem> jimengSelectedImages = new ObservableCollection<NanoSelectedImageItem>();
        private string jimengResolution = StringTable.Get(-533169568);
        private string jimengDefaultModel;
        private string jimengImagesHint = string.Empty;
        private LordaFen.Views.AiImageQwenView qwenView;
        private AiImageQwenViewModel qwenViewModel;
        private LordaFen.Views.AiImageNanoView nanoView;
        private LordaFen.Views.AiImageJimengView jimengView;
        private AiImageJimengViewModel jimengViewModel;
        private LordaFen.Views.AiImageOtherAiView otherAiView;
        private LordaFen.Views.AiImageGptView gptView;
        private AiImageGptViewModel gptViewModel;
        private readonly ObservableCollection<NanoSelectedImageItem> gptSelectedImages = new ObservableCollection<NanoSelectedImageItem>();
        private string gptSelectedSize = StringTable.Get(-533169873);
        private string gptImagesHint = string.Empty;
        private string gptDefaultModel;
        private ObservableCollection<LordaFen.Common.Models.AiImageSizeOption> gptSizeOptions = new ObservableCollection<LordaFen.Common.Models.AiImageSizeOption>();
        private ObservableCollection<LordaFen.Common.Models.AiImageApiVersionOption> gptModelOptions = new ObservableCollection<LordaFen.Common.Models.AiImageApiVersionOption>();
        private LordaFen.Common.Models.AiImageApiVersionOption selectedGptModel;
        private LordaFen.Common.Models.AiImageSizeOption selectedGptSize;
        private ObservableCollection<LordaFen.Common.Models.AiImageSizeOption> gptQualityOptions = new ObservableCollection<LordaFen.Common.Models.AiImageSizeOption>();
        private LordaFen.Common.Models.AiImageSizeOption selectedGptQuality;
        /// <summary>
        /// Keys are compared without regard to case, so model keys that differ only in letter case
        /// map to one quality entry.
        /// </summary>
        private readonly Dictionary<string, string> gptQualityByModel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string gptResolution = StringTable.Get(-533169568);
        private string gptBackground = StringTable.Get(-533169873);
        /// <summary>
        /// NanoAspectRatioOptions returns this same List instance. Because List&lt;T&gt; raises no
        /// collection-change events, changing its contents after binding does not refresh the view.
        /// </summary>
        private readonly List<string> nanoAspectRatioList = new List<string>
        {
            StringTable.Get(-533169873),
            StringTable.Get(-533169670),
            StringTable.Get(-533169735),
            StringTable.Get(-533169753),
            StringTable.Get(-533169747),
            StringTable.Get(-533169785),
            StringTable.Get(-533169722),
            StringTable.Get(-533169709),
            StringTable.Get(-533156561),
            StringTable.Get(-533156587),
            StringTable.Get(-533156605)
        };
        private readonly AiImageStorage fileStore = new AiImageStorage();
        /// <summary>
        /// These history and favorite commands are not readonly, and none of the constructor's own
        /// statements assign them. Until they are set, the public properties that expose them
        /// return null.
        /// </summary>
        private RelayCommand<AiImageHistoryEntryVm> applyHistoryEntryCommand;
        private RelayCommand<AiImageHistoryEntryVm> regenerateHistoryEntryCommand;
        private RelayCommand<AiImageHistoryEntryVm> toggleFavoriteFromHistoryCommand;
        private RelayCommand<AiImageHistoryEntryVm> saveFavoriteFromHistoryCommand;
        private RelayCommand<AiImageHistoryEntryVm> cancelFavoriteNamingFromHistoryCommand;
        private RelayCommand<AiImageHistoryEntryVm> deleteHistoryEntryCommand;
        private RelayCommand clearAllHistoryAndFavoritesCommand;
        private RelayCommand<AiImageFavoriteEntryVm> applyFavoriteCommand;
        private RelayCommand<AiImageFavoriteEntryVm> regenerateFavoriteCommand;
        private RelayCommand<AiImageFavoriteEntryVm> beginRenameFavoriteCommand;
        private RelayCommand<AiImageFavoriteEntryVm> saveRenameFavoriteCommand;
        private RelayCommand<AiImageFavoriteEntryVm> cancelRenameFavoriteCommand;
        private RelayCommand<AiImageFavoriteEntryVm> removeFavoriteCommand;
        private RelayCommand historyPrevPageCommand;
        private RelayCommand historyNextPageCommand;
        private RelayCommand favoritePrevPageCommand;
        private RelayCommand favoriteNextPageCommand;
        private RelayCommand<string> copyPromptCommand;
        private RelayCommand<string> copyNegativePromptCommand;
        private RelayCommand showFavoritesViewCommand;
        private RelayCommand showHistoryViewCommand;
        private RelayCommand openHistoryPanelCommand;
        private RelayCommand closeHistoryPanelCommand;
        private readonly ObservableCollection<AiImageHistoryEntryVm> historyEntries = new ObservableCollection<AiImageHistoryEntryVm>();
        private readonly ObservableCollection<AiImageFavoriteEntryVm> favoriteEntries = new ObservableCollection<AiImageFavoriteEntryVm>();
        private readonly ObservableCollection<AiImageProviderOption> providerOptions = new ObservableCollection<AiImageProviderOption>();
        private ICollectionView historyView;
        private ICollectionView favoriteView;
        private AiImageProviderOption selectedHistoryProviderFilter;
        private string searchText = string.Empty;
        private bool historyExpanded;
        private bool favoritesViewSelected;
        private bool historyPanelVisible;
        /// <summary>
        /// Both lookups ignore case, so a history id is matched regardless of letter case when
        /// checking or mapping its favorite.
        /// </summary>
        private readonly HashSet<string> favoritedHistoryIds = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> favoriteIdByHistoryId = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        private bool isRefreshingFavorites;
        /// <summary>
        /// Paging is one-based: currentPage starts at 1 with 20 entries per page. For example, page
        /// 3 covers entries 41 to 60.
        /// </summary>
        private int currentPage = 1;
        private int pageSize = 20;
        private bool hasMorePages;
        private int historyCount;
        /// <summary>
        /// Compares ids without regard to case, in the same way as the favorite lookups above.
        /// </summary>
        private readonly HashSet<string> historyIdFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Favorite paging uses its own one-based index and a page size of 20, separate from the
        /// history paging fields.
        /// </summary>
        private int favoritePageIndex = 1;
        private int favoritePageSize = 20;
        private bool favoriteHasNextPage;
        /// <summary>
        /// Nullable so that "no selection" is distinct from a selection at index 0.
        /// </summary>
        private int? selectedHistoryIndex;
        private RelayCommand openPromptCommunityCommand;
        private bool isInitializing;
        private int reuseExpectedCount;
        private string reuseProviderKey;
        private string reuseTemplateName;
        private RelayCommand markReuseTemplateChangedCommand;
        /// <summary>
        /// requestLoginAction is optional and defaults to null. It is passed to
        /// ConfigureLoginRequest only after requestLoginCommand exists, so that setup can rely on
        /// the command.
        /// </summary>
        public AiImageToolViewModel(Action requestLoginAction = null)
        {
            // Dispatcher.CurrentDispatcher returns the dispatcher of the calling thread and
            // creates one if that thread has none. Constructing this object off the UI thread
            // therefore captures a different dispatcher.
            dispatcher = Dispatcher.CurrentDispatcher;
            // CanGenerate decides whether the generate command is enabled. The command re-checks
            // it only when CanExecuteChanged is raised.
            generateCommand = new RelayCommand(new System.Action(RunGenerationAsync), new System.Func<bool>(CanGenerate));
            clearHistoryCommand = new RelayCommand(new System.Action(ResetAiImageState));
            prefillExampleCommand = new RelayCommand(new System.Action(PrefillExamplePrompts));
            selectQwenSizeCommand = new RelayCommand<LordaFen.Common.Models.AiImageSizeOption>(new System.Action<LordaFen.Common.Models.AiImageSizeOption>(this.SelectQwenSize));
            selectJimengSizeCommand = new RelayCommand<LordaFen.Common.Models.AiImageSizeOption>(new System.Action<LordaFen.Common.Models.AiImageSizeOption>(this.SelectJimengSize));
            selectApiVersionCommand = new RelayCommand<LordaFen.Common.Models.AiImageApiVersionOption>(new System.Action<LordaFen.Common.Models.AiImageApiVersionOption>(this.SelectJimengVersion));
            selectNanoModelCommand = new RelayCommand<LordaFen.Common.Models.AiImageApiVersionOption>(new System.Action<LordaFen.Common.Models.AiImageApiVersionOption>(this.SelectNanoModel));
            // The login request command stays disabled until HasLoginRequestedHandlers returns true.
            requestLoginCommand = new RelayCommand(new System.Action(RaiseLoginRequested), new System.Func<bool>(HasLoginRequestedHandlers));
            // Whether Nano submission is enabled depends on CanGenerateNano. OnNanoImagesChanged
            // raises this command's CanExecuteChanged, so adding or removing images re-evaluates
            // it.
            submitNanoCommand = new RelayCommand(new System.Action(GenerateNanoImages), new System.Func<bool>(this.CanGenerateNano));
            addNanoUploadCommand = new RelayCommand(new System.Action(PickNanoFiles), new System.Func<bool>(this.CanEditNanoImages));
            addNanoCdrCommand = new RelayCommand(new System.Action(ImportSelectedBitmapsToNano), new System.Func<bool>(this.CanEditNanoImages));
            clearNanoCommand = new RelayCommand(new System.Action(ClearNanoSelection), new System.Func<bool>(this.CanEditNanoImages));
            // Remove commands receive the clicked image item as their parameter. Each panel uses
            // its own predicate: CanRemoveNanoImage here, CanRemoveJimeng45Image for Jimeng and
            // CanRemoveOtherImage for Gpt.
            removeNanoImageCommand = new RelayCommand<NanoSelectedImageItem>(new System.Action<NanoSelectedImageItem>(this.RemoveNanoImage), new System.Func<NanoSelectedImageItem, bool>(CanRemoveNanoImage));
            submitJimengCommand = new RelayCommand(new System.Action(GenerateJimengImages), new System.Func<bool>(CanGenerateJimeng));
            addJimengUploadCommand = new RelayCommand(new System.Action(PickJimengFiles), new System.Func<bool>(this.CanEditJimengImages));
            addJimengCdrCommand = new RelayCommand(new System.Action(ImportSelectedBitmapsToJimeng), new System.Func<bool>(this.CanEditJimengImages));
            clearJimengCommand = new RelayCommand(new System.Action(ClearJimengSelection), new System.Func<bool>(this.CanEditJimengImages));
            removeJimengImageCommand = new RelayCommand<NanoSelectedImageItem>(new System.Action<NanoSelectedImageItem>(this.RemoveJimengImage), new System.Func<NanoSelectedImageItem, bool>(CanRemoveJimeng45Image));
            submitGptCommand = new RelayCommand(new System.Action(ExecuteGptGenerate), new System.Func<bool>(CanGenerateGpt));
            addGptUploadCommand = new RelayCommand(new System.Action(PickGptFiles), new System.Func<bool>(CanEditGptImages));
            addGptCdrCommand = new RelayCommand(new System.Action(ImportSelectedBitmapsToGpt), new System.Func<bool>(CanEditGptImages));
            clearGptCommand = new RelayCommand(new System.Action(ClearGptImages), new System.Func<bool>(CanEditGptImages));
            // The Gpt panel reuses the NanoSelectedImageItem type for its images, the same as the
            // Jimeng panel does.
            removeGptImageCommand = new RelayCommand<NanoSelectedImageItem>(new System.Action<NanoSelectedImageItem>(this.RemoveGptImage), new System.Func<NanoSelectedImageItem, bool>(CanRemoveOtherImage));
            selectGptModelCommand = new RelayCommand<LordaFen.Common.Models.AiImageApiVersionOption>(new System.Action<LordaFen.Common.Models.AiImageApiVersionOption>(this.SelectGptModel));
            selectGptSizeCommand = new RelayCommand<LordaFen.Common.Models.AiImageSizeOption>(new System.Action<LordaFen.Common.Models.AiImageSizeOption>(this.SelectGptSize));
            selectGptQualityCommand = new RelayCommand<LordaFen.Common.Models.AiImageSizeOption>(new System.Action<LordaFen.Common.Models.AiImageSizeOption>(this.SelectGptQuality));
            selectProviderCommand = new RelayCommand<AiImageProviderOption>(new System.Action<AiImageProviderOption>(this.SelectProvider));
            // Runs before the Initialize calls and after all readonly commands exist.
            ConfigureLoginRequest(requestLoginAction);
            // The Initialize calls run in a fixed order: provider options, then history, then the
            // provider list. ApplyProviderView comes last because it needs the provider setup done
            // just before it.
            InitializeNanoOptions();
            InitializeQwenOptions();
            InitializeJimengOptions();
            InitializeGptOptions();
            InitializeHistory();
            InitializeProviders();
            CreateCommands();
            InitializeOpenPromptCommunityCommand();
            ApplyProviderView();
            // The handler is attached before Start, so any login-state change raised once
            // monitoring begins reaches OnLoginStateChanged.
            authSession.AddChangedHandler(new System.EventHandler(this.OnLoginStateChanged));
            authSession.Start();
            // The collection handlers are attached only after every Initialize call. Changes made
            // to these collections during setup do not trigger them, so ClearNanoHint and the
            // matching calls are made directly to set the starting hints.
            nanoSelectedImages.CollectionChanged += new NotifyCollectionChangedEventHandler(this.OnNanoImagesChanged);
            ClearNanoHint();
            jimengSelectedImages.CollectionChanged += new NotifyCollectionChangedEventHandler(this.OnJimengImagesChanged);
            ClearJimengHint();
            gptSelectedImages.CollectionChanged += new NotifyCollectionChangedEventHandler(this.OnGptImagesChanged);
            ClearGptHint();
        }

        /// <summary>
        /// One of the three names raised here is the same table entry that the NanoImagesHintText
        /// setter raises. ClearNanoHint afterwards may raise it again, which only repeats a
        /// harmless notification.
        /// </summary>
        private void OnNanoImagesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // These notifications refresh properties computed from the collection, such as the
            // count text and HasNanoSelectedImages, which have no setters of their own.
            RaisePropertyChanged(StringTable.Get(-533156600));
            RaisePropertyChanged(StringTable.Get(-533156370));
            RaisePropertyChanged(StringTable.Get(-533156411));
            // The null-conditional call covers the case where this handler runs before the command
            // field is assigned. The constructor assigns the field before attaching the handler.
            submitNanoCommand?.RaiseCanExecuteChanged();
            ClearNanoHint();
        }

        /// <summary>
        /// Mirrors the Nano handler for the Jimeng images. One of its three names matches the entry
        /// raised by the Jimeng45ImagesHintText setter.
        /// </summary>
        private void OnJimengImagesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(StringTable.Get(-533160876));
            RaisePropertyChanged(StringTable.Get(-533160839));
            RaisePropertyChanged(StringTable.Get(-533160898));
            submitJimengCommand?.RaiseCanExecuteChanged();
            ClearJimengHint();
        }

        /// <summary>
        /// Mirrors the Nano handler for the Gpt images. One of its three names matches the entry
        /// raised by the GptImagesHintText setter.
        /// </summary>
        private void OnGptImagesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(StringTable.Get(-533161347));
            RaisePropertyChanged(StringTable.Get(-533156447));
            RaisePropertyChanged(StringTable.Get(-533161380));
            submitGptCommand?.RaiseCanExecuteChanged();
            ClearGptHint();
        }

        /// <summary>
        /// Returns whatever IntroNoticeService.ShowNoticeIfNotAccepted reports for
        /// AiFeatureKind.AiPainting, so this check can involve showing a notice rather than being a
        /// plain flag read.
        /// </summary>
        private bool HasAiPaintingFeature()
        {
            return IntroNoticeService.ShowNoticeIfNotAccepted(AiFeatureKind.AiPainting);
        }

        public ObservableCollection<NanoSelectedImageItem> NanoSelectedImages => nanoSelectedImages;

        /// <summary>
        /// The three count texts share one format entry. The text is rebuilt from the current Count
        /// on every read and is refreshed through the collection-changed notifications.
        /// </summary>
        public string NanoSelectedImagesCountText => string.Format(StringTable.Get(-533156455), nanoSelectedImages.Count);

        /// <summary>
        /// Has no setter. It changes only through the collection and is notified by
        /// OnNanoImagesChanged.
        /// </summary>
        public bool HasNanoSelectedImages => nanoSelectedImages.Count > 0;

        /// <summary>
        /// Like the other string setters here, this uses the != operator, which compares string
        /// values with case sensitivity. Assigning a value that differs only in case therefore
        /// still raises a notification.
        /// </summary>
        public string NanoSelectedResolution
        {
            get => nanoImageSize;
            set
            {
                if (nanoImageSize != value)
                {
                    nanoImageSize = value;
                    RaisePropertyChanged(StringTable.Get(-533156475));
                }
            }
        }

        /// <summary>
        /// Accepts any string. Nothing here checks the value against NanoAspectRatioOptions.
        /// </summary>
        public string NanoSelectedAspectRatio
        {
            get => nanoAspectRatio;
            set
            {
                if (nanoAspectRatio != value)
                {
                    nanoAspectRatio = value;
                    RaisePropertyChanged(StringTable.Get(-533156256));
                }
            }
        }

        /// <summary>
        /// Uses ==, which compares with case sensitivity, unlike IsJimeng45Selected below. When no
        /// model is selected, the null key makes the result false.
        /// </summary>
        public bool IsNanoBananaProSelected => SelectedNanoModel?.Key == StringTable.Get(-533160788);

        public List<string> NanoAspectRatioOptions => nanoAspectRatioList;

        /// <summary>
        /// The setter is private, so only this class can change the hint. Bindings see the change
        /// through the notification raised in the setter.
        /// </summary>
        public string NanoImagesHintText
        {
            get => nanoImagesHint;
            private set
            {
                if (nanoImagesHint != value)
                {
                    nanoImagesHint = value;
                    RaisePropertyChanged(StringTable.Get(-533156370));
                }
            }
        }

        /// <summary>
        /// The public names differ from the field names. XAML bindings must use these property
        /// names, and renaming a field does not affect them.
        /// </summary>
        public RelayCommand SubmitNanoTaskCommand => submitNanoCommand;

        public RelayCommand AddNanoUploadImagesCommand => addNanoUploadCommand;

        public RelayCommand AddNanoCdrSelectionImagesCommand => addNanoCdrCommand;

        public RelayCommand ClearNanoSelectedImagesCommand => clearNanoCommand;

        public RelayCommand<NanoSelectedImageItem> RemoveNanoSelectedImageCommand => removeNanoImageCommand;

        /// <summary>
        /// Compares without regard to case. A null SelectedJimengApiVersion gives a null key, and
        /// string.Equals then returns false.
        /// </summary>
        public bool IsJimeng45Selected => string.Equals(SelectedJimengApiVersion?.Key, StringTable.Get(-533160772), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Exposes jimengSelectedImages under a Jimeng45 name. Edits made through it fire
        /// OnJimengImagesChanged.
        /// </summary>
        public ObservableCollection<NanoSelectedImageItem> Jimeng45SelectedImages => jimengSelectedImages;

        /// <summary>
        /// Uses the same format entry as the Nano count text, filled with the Jimeng collection's
        /// count.
        /// </summary>
        public string Jimeng45SelectedImagesCountText => string.Format(StringTable.Get(-533156455), jimengSelectedImages.Count);

        public bool HasJimeng45SelectedImages => jimengSelectedImages.Count > 0;

        /// <summary>
        /// Backed by jimengResolution. It starts at the same default as the Nano and Gpt
        /// resolutions.
        /// </summary>
        public string Jimeng45SelectedResolution
        {
            get => jimengResolution;
            set
            {
                if (jimengResolution != value)
                {
                    jimengResolution = value;
                    RaisePropertyChanged(StringTable.Get(-533160930));
                }
            }
        }

        /// <summary>
        /// The private setter raises the same notification name that OnJimengImagesChanged raises.
        /// </summary>
        public string Jimeng45ImagesHintText
        {
            get => jimengImagesHint;
            private set
            {
                if (jimengImagesHint != value)
                {
                    jimengImagesHint = value;
                    RaisePropertyChanged(StringTable.Get(-533160839));
                }
            }
        }

        public RelayCommand SubmitJimeng45TaskCommand => submitJimengCommand;

        public RelayCommand AddJimeng45UploadImagesCommand => addJimengUploadCommand;

        public RelayCommand AddJimeng45CdrSelectionImagesCommand => addJimengCdrCommand;

        public RelayCommand ClearJimeng45SelectedImagesCommand => clearJimengCommand;

        public RelayCommand<NanoSelectedImageItem> RemoveJimeng45SelectedImageCommand => removeJimengImageCommand;

        /// <summary>
        /// Exposes gptSelectedImages directly. Edits made through it fire OnGptImagesChanged.
        /// </summary>
        public ObservableCollection<NanoSelectedImageItem> GptSelectedImages => gptSelectedImages;

        public string GptSelectedImagesCountText => string.Format(StringTable.Get(-533156455), gptSelectedImages.Count);

        public bool HasGptSelectedImages => gptSelectedImages.Count > 0;

        /// <summary>
        /// This property is backed by gptSelectedSize. IsGptResolutionRowEnabled and
        /// IsGptAutoRatioHintVisible are computed from that field, so any change to it must also
        /// raise their change notifications, or the resolution row and the auto-ratio hint go
        /// stale.
        /// </summary>
        public string GptSelectedSize
        {
            get => gptSelectedSize;
            set
            {
                if (gptSelectedSize != value)
                {
                    gptSelectedSize = value;
                    RaisePropertyChanged(StringTable.Get(-533156286));
                    RaisePropertyChanged(StringTable.Get(-533161109));
                    RaisePropertyChanged(StringTable.Get(-533161141));
                }
            }
        }

        /// <summary>
        /// The private setter raises the same notification name that OnGptImagesChanged raises.
        /// </summary>
        public string GptImagesHintText
        {
            get => gptImagesHint;
            private set
            {
                if (gptImagesHint != value)
                {
                    gptImagesHint = value;
                    RaisePropertyChanged(StringTable.Get(-533156447));
                }
            }
        }

        public RelayCommand SubmitGptTaskCommand => submitGptCommand;

        public RelayCommand AddGptUploadImagesCommand => addGptUploadCommand;

        public RelayCommand AddGptCdrSelectionImagesCommand => addGptCdrCommand;

        public RelayCommand ClearGptSelectedImagesCommand => clearGptCommand;

        public RelayCommand<NanoSelectedImageItem> RemoveGptSelectedImageCommand => removeGptImageCommand;

        public ObservableCollection<LordaFen.Common.Models.AiImageSizeOption> GptSizeOptions => gptSizeOptions;

        public ObservableCollection<LordaFen.Common.Models.AiImageApiVersionOption> GptModelOptions => gptModelOptions;

        /// <summary>
        /// The setter raises four notifications. GptModelCostDisplay, IsGptResolutionVisible and
        /// IsGptExtendedVisible are computed from this value and have no setters, so they depend on
        /// notifications raised from here. Adding another property computed from the model means
        /// adding its name here too.
        /// </summary>
        public LordaFen.Common.Models.AiImageApiVersionOption SelectedGptModel
        {
            get => selectedGptModel;
            set
            {
                if (selectedGptModel != value)
                {
                    selectedGptModel = value;
                    RaisePropertyChanged(StringTable.Get(-533161548));
                    RaisePropertyChanged(StringTable.Get(-533161245));
                    RaisePropertyChanged(StringTable.Get(-533161336));
                    RaisePropertyChanged(StringTable.Get(-533161415));
                }
            }
        }

        /// <summary>
        /// With no model selected, the ?. chain yields null and ?? turns it into an empty string.
        /// With a selected model, the text is its Cost converted with ToString.
        /// </summary>
        public string GptModelCostDisplay => SelectedGptModel?.Cost.ToString() ?? string.Empty;

        public ObservableCollection<LordaFen.Common.Models.AiImageSizeOption> GptQualityOptions => gptQualityOptions;

        /// <summary>
        /// Raises a single notification. This setter does not touch gptQualityByModel.
        /// </summary>
        public LordaFen.Common.Models.AiImageSizeOption SelectedGptQuality
        {
            get => selectedGptQuality;
            set
            {
                if (selectedGptQuality != value)
                {
                    selectedGptQuality = value;
                    RaisePropertyChanged(StringTable.Get(-533161255));
                }
            }
        }

        /// <summary>
        /// Backed by gptResolution. It starts at the same table entry as the Nano and Jimeng
        /// resolutions.
        /// </summary>
        public string GptSelectedResolution
        {
            get => gptResolution;
            set
            {
                if (gptResolution != value)
                {
                    gptResolution = value;
                    RaisePropertyChanged(StringTable.Get(-533161296));
                }
            }
        }

        /// <summary>
        /// Backed by gptBackground. Like the other setters, it notifies only when the value
        /// differs.
        /// </summary>
        public string GptSelectedBackground
        {
            get => gptBackground;
            set
            {
                if (gptBackground != value)
                {
                    gptBackground = value;
                    RaisePropertyChanged(StringTable.Get(-533161300));
                }
            }
        }

        /// <summary>
        /// Passes the key through even when it is null, so GptImageCatalog.IsV25ExtendedModel
        /// decides the result when no model is selected.
        /// </summary>
        public bool IsGptResolutionVisible => GptImageCatalog.IsV25ExtendedModel(SelectedGptModel?.Key);

        /// <summary>
        /// Uses exactly the same expression as IsGptResolutionVisible, so the two flags always
        /// agree.
        /// </summary>
        public bool IsGptExtendedVisible => GptImageCatalog.IsV25ExtendedModel(SelectedGptModel?.Key);

        /// <summary>
        /// Ignores case. gptSelectedSize starts at the same table entry as this comparison, so a new
        /// instance shows the row disabled and the auto-ratio hint visible until a different size
        /// is set.
        /// </summary>
        public bool IsGptResolutionRowEnabled => !string.Equals(gptSelectedSize, StringTable.Get(-533169873), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Always the inverse of IsGptResolutionRowEnabled, so exactly one of the row and the hint
        /// applies at a time.
        /// </summary>
        public bool IsGptAutoRatioHintVisible => !IsGptResolutionRowEnabled;

        public RelayCommand<LordaFen.Common.Models.AiImageApiVersionOption> SelectGptModelCommand => selectGptModelCommand;

        public RelayCommand<LordaFen.Common.Models.AiImageSizeOption> SelectGptSizeCommand => selectGptSizeCommand;

        public RelayCommand<LordaFen.Common.Models.AiImageSizeOption> SelectGptQualityCommand => selectGptQualityCommand;

        /// <summary>
        /// Replacing the whole collection raises a notification so that bindings attach to the new
        /// instance. Adding or removing paths in place is reported by ObservableCollection itself.
        /// </summary>
        public ObservableCollection<string> GeneratedImagePaths
        {
            get => generatedImagePaths;
            private set
            {
                if (generatedImagePaths != value)
                {
                    generatedImagePaths = value;
                    RaisePropertyChanged(StringTable.Get(-533156300));
                }
            }
        }

        /// <summary>
        /// The setter is private and guarded like GeneratedImagePaths. It notifies only when a
        /// different collection instance is assigned, not when items inside it change.
        /// </summary>
        public ObservableCollection<AiImageProviderOption> AiImageProviders
        {
            get => aiImageProviders;
            private set
            {
                if (aiImageProviders != value)
                {
                    aiImageProviders = value;
                    RaisePropertyChanged(StringTable.Get(-533156334));
                }
            }
        }
    }
}
