/*
 * Keeps the catalog of features offered as tools and the list of ids the user has added, in the
 * order they were added. Each manager owns its own copies of the default items. Each item's
 * Enabled flag is kept matching the added list: SetEnabled updates both together, and
 * ApplyEnabledFlags rebuilds the flags in bulk. RefreshFromServerAsync loads the list from
 * PromptTemplateApi, and the list is sent back after each SetEnabled change. A failed refresh
 * stops those uploads until a later refresh succeeds or ClearAddedOrder runs. Controls and actions
 * for a feature come from the ViewRegistry catalog.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LordaFen.Common;
using SilverUtil.Logging;

namespace LordaFen.Utils
{
    /// <summary>
    /// Describes one feature. Every property is fixed at construction except Enabled, which
    /// FeatureManager rewrites to match its added list.
    /// </summary>
    public sealed class FeatureItem
    {
        public FeatureItem(string id, string title, string icon, int order, bool enabled = false,
            string description = null, string usageUrl = null, bool requiresLogin = false)
        {
            Id = id;
            Title = title;
            Icon = icon;
            Order = order;
            Enabled = enabled;
            Description = description;
            UsageUrl = usageUrl;
            RequiresLogin = requiresLogin;
        }

        public string Id { get; }
        public string Title { get; }
        public string Icon { get; }
        public int Order { get; }
        public bool Enabled { get; set; }
        public string Description { get; }
        public string UsageUrl { get; }
        public bool RequiresLogin { get; }
    }

    public sealed class FeatureManager
    {
        /// <summary>
        /// Only SetEnabled raises this, once per change; bulk replacements raise FeaturesLoaded
        /// instead.
        /// </summary>
        public event Action<string, bool> FeatureEnabledChanged;
        public event Action FeaturesLoaded;

        private readonly ViewRegistry _featureCatalog;
        private readonly List<FeatureItem> _all;
        /// <summary>
        /// Holds the added ids without duplicates. This order, not FeatureItem.Order, decides the
        /// order returned by GetEnabledItems.
        /// </summary>
        private readonly List<string> _addedOrder = new List<string>();
        /// <summary>
        /// Set when a server refresh returns nothing, and then blocks SaveToServerAsync. A
        /// successful refresh or ClearAddedOrder clears it.
        /// </summary>
        private bool _serverSyncFailed;

        public FeatureManager()
        {
            _featureCatalog = new ViewRegistry();
            _all = CloneDefaultFeatures();
        }

        public bool ServerSyncFailed => _serverSyncFailed;

        public IReadOnlyList<FeatureItem> All => _all;

        /// <summary>
        /// Builds a new list on each call by looking up every added id; ids with no matching item
        /// are skipped.
        /// </summary>
        public IReadOnlyList<FeatureItem> GetEnabledItems()
        {
            var list = new List<FeatureItem>();
            foreach (var id in _addedOrder)
            {
                var item = Find(id);
                if (item != null) list.Add(item);
            }
            return list;
        }

        public Func<System.Windows.Controls.UserControl> GetFactory(string featureId)
            => _featureCatalog.GetControlFactory(featureId);

        public Action GetAction(string featureId)
            => _featureCatalog.GetAction(featureId);

        /// <summary>
        /// Linear search using ordinal, case-sensitive string equality. The first match is
        /// returned, and an unknown id gives null.
        /// </summary>
        public FeatureItem Find(string id)
        {
            foreach (var f in _all)
                if (f.Id == id) return f;
            return null;
        }

        /// <summary>
        /// Does nothing for an unknown id or an unchanged state, so no event fires and nothing is
        /// saved. Enabling appends to the end. With A and B added, enabling C gives A, B, C, and
        /// then disabling A leaves B, C.
        /// </summary>
        public void SetEnabled(string id, bool enabled)
        {
            var item = Find(id);
            if (item == null || item.Enabled == enabled) return;
            item.Enabled = enabled;

            if (enabled)
            {
                if (!_addedOrder.Contains(id)) _addedOrder.Add(id);
            }
            else
            {
                _addedOrder.Remove(id);
            }

            LocalLogger.Write("FeatureManager", "SetEnabled " + id + "=" + enabled, LogLevel.Info);
            // Listeners run before the upload starts. The save task is not awaited, so its outcome
            // is not seen here.
            FeatureEnabledChanged?.Invoke(id, enabled);
            SaveToServerAsync();
        }

        /// <summary>
        /// Keeps ids in server order and drops blank ids, ids missing from the catalog and repeats:
        /// B, X, A, B with X unknown becomes B, A. A null list clears everything. The flags are
        /// then rebuilt and FeaturesLoaded fires once, with no per-item events and no upload.
        /// </summary>
        public void ReplaceAddedOrder(IReadOnlyList<string> tools)
        {
            _addedOrder.Clear();

            if (tools != null)
            {
                foreach (var id in tools)
                {
                    if (string.IsNullOrWhiteSpace(id))
                        continue;

                    if (Find(id) == null)
                    {
                        LocalLogger.Warn("FeatureManager",
                            "Ignoring unknown feature id '" + id + "' returned by server.");
                        continue;
                    }

                    if (!_addedOrder.Contains(id))
                        _addedOrder.Add(id);
                }
            }

            ApplyEnabledFlags();
            LocalLogger.Write("FeatureManager", "Applied added tools from server count=" + _addedOrder.Count, LogLevel.Info);
            FeaturesLoaded?.Invoke();
        }

        /// <summary>
        /// Turns every feature off locally and allows uploads again, without sending the empty list
        /// to the server.
        /// </summary>
        public void ClearAddedOrder()
        {
            _addedOrder.Clear();
            _serverSyncFailed = false;
            ApplyEnabledFlags();
            LocalLogger.Write("FeatureManager", "Cleared added tools (default off).", LogLevel.Info);
            FeaturesLoaded?.Invoke();
        }

        public async Task<bool> RefreshFromServerAsync()
        {
            // The await resumes on the caller's context, so ReplaceAddedOrder and the FeaturesLoaded
            // handlers run on the calling (UI) thread. A null result leaves local state untouched.
            var tools = await PromptTemplateApi.GetNamesAsync();
            if (tools == null)
            {
                _serverSyncFailed = true;
                return false;
            }
            // An empty server list still counts as success, and ReplaceAddedOrder then turns every
            // feature off.
            _serverSyncFailed = false;
            ReplaceAddedOrder(tools);
            return true;
        }

        /// <summary>
        /// Resolves to false without making any request when no user is logged in or the last
        /// refresh failed. Otherwise it submits a copy of the current order.
        /// </summary>
        public Task<bool> SaveToServerAsync()
        {
            if (!SessionStateMonitor.GetInstance().IsUserLoggedIn())
                return Task.FromResult(false);
            if (_serverSyncFailed)
                return Task.FromResult(false);
            return PromptTemplateApi.SubmitNamesAsync(SnapshotAddedOrder());
        }

        /// <summary>
        /// Rebuilds every flag from the list without raising FeatureEnabledChanged.
        /// </summary>
        private void ApplyEnabledFlags()
        {
            foreach (var f in _all)
                f.Enabled = _addedOrder.Contains(f.Id);
        }

        /// <summary>
        /// The upload gets its own copy, so later edits to the added list do not change what was
        /// handed over.
        /// </summary>
        private List<string> SnapshotAddedOrder()
            => new List<string>(_addedOrder);

        /// <summary>
        /// Creates fresh items on each call, so Enabled changes in one manager never reach another.
        /// All items start disabled, and only FrmMockupYou and FrmPrompt are marked as requiring
        /// login.
        /// </summary>
        private static List<FeatureItem> CloneDefaultFeatures()
        {
            return new List<FeatureItem>
            {
                new FeatureItem("FrmColorPicker", "拾色器", "\ue651", 1, false, "获取屏幕任意颜色", "https://docs.example/article/152699490"),
                new FeatureItem("FrmGetColorChart", "色卡工具", "\uebd3", 2, false, "生成色卡打包", "https://docs.example/article/152704860"),
                new FeatureItem("FrmTexturePainter", "纹理贴图", "\ued5e", 3, false, "局部贴图 · 正片叠底", "https://docs.example/article/153514341"),
                new FeatureItem("FrmPhotoWindow", "免抠", "\uec03", 4, false, "AI智能免抠","https://docs.example/article/152769416"),
                new FeatureItem("MovePosition", "画笔调色", "\uec25", 5, false, "样式运动路径", "https://docs.example/article/152776084"),
                new FeatureItem("SceneHelper", "POP工具", "\uea17", 6, false, "生成场景图|生成智能POP","https://docs.example/article/152978341"),
                new FeatureItem("FrmShadow", "影子效果器", "\ue66f", 7, false, "虚拟光源|路径叠加","https://docs.example/article/152978341"),
                new FeatureItem("FrmImportMockup", "导入样机", "\uec52", 8, false, "记数导入|批量导入",""),
                new FeatureItem("FrmChToEn", "图层翻译", "\ue81b", 9, false, "名称翻译",""),
                new FeatureItem("FrmPasteAsNewLayer", "剪切板功能", "\ueb08", 10, false, "智能粘贴&压缩透明图",""),
                new FeatureItem("FrmAssCutAndExport", "切图导出", "\ue686", 11, false, "高定义切图导出","https://docs.example/article/152776285"),
                new FeatureItem("FrmCoverEnhancer", "封面封底助手", "\ue64a", 12, false, "智能封面", ""),
                new FeatureItem("FrmPerspecPower", "透视拉伸", "\ue665", 14, false, "透视拉伸",""),
                new FeatureItem("FrmSplitObjects", "矢图分解", "\ue67a", 15, false, "分离子对象",""),
                new FeatureItem("FrmFontTemplate", "命名模板", "\ue640", 19, false, "图层批量命名模板", "https://docs.example/article/159499604", false),
                new FeatureItem("FrmMockupYou", "设备接口", "\ue602", 16, false, "样机设备商店", requiresLogin: true),
                new FeatureItem("FrmCommonReplace", "快捷助手", "\uec57", 17, false, "AI 快捷助手"),
                new FeatureItem("FrmPrompt", "提示词辞典", "\ueaed", 18, false, "常用AI语境", requiresLogin: true),
                new FeatureItem("MoveLayer", "图层摇篮", "\uec11", 22, false, "图层运动"),
                new FeatureItem("FrmAiImageCollection", "AI图片代管", "\uec0f", 20, false, "在线AI绘制","https://support.example/contact.aspx?lang=cn"),
                new FeatureItem("FrmFeature13", "", "", 13, false, "", ""),
                new FeatureItem("FrmFeature14", "", "", 14, false, ""),
                new FeatureItem("FrmPdfReaderChuck", "PDF宝", "\ueafc", 21, false, "PDF导出工具套件"),
                new FeatureItem("FrmPoliceThreeRules", "设计圣经", "\ue6b6", 23, false, "设计圣经AI"),
                new FeatureItem("FrmRoadMapView", "设计地图", "\ue677", 24, false, "设计地图AI"),
                new FeatureItem("FrmBaoZhong", "Pok周杰伦", "\uec72", 25, false, "Pok周杰伦"),
                new FeatureItem("Panel01", "CDR版本转换", "", 26, false, "批量转换CDR文件版本"),
                new FeatureItem("Panel02", "字体选择", "", 27, false, "搜索 · 收藏 · 应用字体"),
                new FeatureItem("Panel03", "图标搜索", "", 28, false, "在线图标搜索导入"),
                new FeatureItem("Panel04", "留位边", "", 29, false, "自动留位|手动留边"),
                new FeatureItem("Panel05", "内孔方向", "", 30, false, "修复内孔方向"),
                new FeatureItem("Panel06", "断字清理", "", 31, false, "查找断裂图元|删除字符框"),
                new FeatureItem("Panel07", "尺寸标注", "", 32, false, "标注宽高尺寸"),
                new FeatureItem("Panel08", "AI矢量生图", "", 33, false, "提示词生成矢量图"),
                new FeatureItem("Panel09", "打开高版本", "", 34, false, "打开高版本CDR文件"),
                new FeatureItem("Panel10", "文件管理", "", 35, false, "打开文件管理网站"),
                new FeatureItem("Panel11", "AI超分放大", "", 36, false, "图像超分辨率放大模型"),
                new FeatureItem("Panel13", "插件页", "", 37, false, "画圆 · 插件窗口检查更新"),
                new FeatureItem("Export", "另存到桌面", "", 38, false, "当前文档另存副本到桌面"),
                new FeatureItem("FirstCdrCheck", "撤销", "", 39, false, "撤销上一步"),
                new FeatureItem("SecondCdrCheck", "重做", "", 40, false, "重做撤销的一步"),
                new FeatureItem("NestingStatus", "位图排料", "", 41, false, "选中单个位图排料"),
                new FeatureItem("ConvertDocument", "转为X4", "", 42, false, "当前文档另存为X4版本"),
                new FeatureItem("VectorizePro", "图片矢量化", "", 43, false, "选中位图矢量化"),
                new FeatureItem("WatermarkRemove", "去水印", "", 44, false, "选中图片去水印"),
                new FeatureItem("EraseRegion", "擦除区域", "", 45, false, "擦除图片区域"),
                new FeatureItem("FirstNavigation", "版本转换窗口", "", 46, false, "打开CDR版本转换"),
                new FeatureItem("SecondNavigation", "缩略图修复", "", 47, false, "修复CDR缩略图"),
                new FeatureItem("ImageCompare", "图片对比", "", 48, false, "图片对比窗口")
            };
        }
    }
}
