/*
 * Requests an access token by posting a refresh token and device id as JSON to a configured login
 * URL. It retries transient failures on a fixed back-off schedule and turns a good reply into an
 * AuthTokenSnapshot. AuthTokenClient keeps its HttpClient, URL and delay table in static fields,
 * so all instances share one client and one schedule, and the URL is resolved once when the type
 * is first used. RequestTokenAsync reports most failures by returning null and lets only timeouts
 * and network errors escape, after its last attempt. StubCdrService answers the drawing-service
 * interfaces with canned results: each method returns a constant or builds a fresh value from its
 * arguments, and nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using BrareRia.Common;
using BrareRia.Services;
using SilverUtil.Configuration;
using SilverUtil.Logging;

internal sealed class AuthTokenClient
{
    /// <summary>
    /// Single-permit semaphore, static and internal, so one lock is shared by every instance and is
    /// reachable from other code in the assembly; at most one holder at a time.
    /// </summary>
    internal static readonly SemaphoreSlim TokenLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// One HttpClient serves every call with its default timeout; a timeout surfaces as
    /// TaskCanceledException, which the retry loop below handles.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();
    /// <summary>
    /// Resolved once during type initialization, so a change to the configured value is not seen
    /// until the process restarts.
    /// </summary>
    private static readonly string LoginUrl = DrareriaEnvironment.Combine("OAuthLoginInt");
    /// <summary>
    /// Delay before the next attempt, indexed by attempt - 1; the array length also sets the retry
    /// count, so adding an entry adds one attempt.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays = new TimeSpan[]
    {
        TimeSpan.FromMilliseconds(300),
        TimeSpan.FromMilliseconds(800),
        TimeSpan.FromMilliseconds(1500)
    };

    /// <summary>
    /// Success needs all of these: an HTTP success status, a non-blank JSON body, Rc equal to
    /// 10000, Response as an object, and a non-blank AccessToken. Every other outcome is retried or
    /// ends in null.
    /// </summary>
    public async Task<AuthTokenSnapshot> RequestTokenAsync(string refreshToken, string deviceId)
    {
        // A null or whitespace refresh token returns null at once, with no request and no log
        // entry.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return null;
        }
        JObject body = new JObject { ["Guid"] = refreshToken };
        // A null device id is sent as an empty string, but the snapshot built below keeps the
        // caller's original value, which may be null.
        body["DeviceId"] = deviceId ?? string.Empty;
        // There are RetryDelays.Length + 1 attempts, so four in all. Attempt N waits
        // RetryDelays[N-1] before the next one, which adds at most 300 + 800 + 1500 = 2600 ms of
        // waiting. The last attempt never waits; it rethrows a timeout or network error and
        // returns null on any other failure.
        for (int attempt = 1; attempt <= RetryDelays.Length + 1; attempt++)
        {
            try
            {
                // Serialized compactly, e.g. {"Guid":"abc","DeviceId":"d1"}; a new StringContent
                // is built on each attempt because the using block disposes the previous one.
                using (StringContent content = new StringContent(body.ToString(Newtonsoft.Json.Formatting.None, new Newtonsoft.Json.JsonConverter[0]), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await Http.PostAsync(LoginUrl, content).ConfigureAwait(false))
                {
                    // The body is read before the status check, so error responses are consumed
                    // too, though only their status code is logged.
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // Ends the call on the final attempt or on a status ShouldRetryHttpStatus
                        // rejects, such as 404 on attempt 1; both cases log the same warning and
                        // return null.
                        if (attempt > RetryDelays.Length || !ShouldRetryHttpStatus((int)response.StatusCode))
                        {
                            LocalLogger.Warn("AuthOAuthApi", string.Format("登录接口重试后仍失败: HTTP {0}", (int)response.StatusCode), string.Empty, 0);
                            return null;
                        }
                        LocalLogger.Warn("AuthOAuthApi", string.Format("登录接口第{0}次重试: HTTP {1}", attempt, (int)response.StatusCode), string.Empty, 0);
                        // E.g. a 503 on attempt 2 waits 800 ms, then attempt 3 starts.
                        await Task.Delay(RetryDelays[attempt - 1]).ConfigureAwait(false);
                        continue;
                    }
                    // A success status with an empty or whitespace body counts as transient and is
                    // retried.
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        if (attempt > RetryDelays.Length)
                        {
                            return null;
                        }
                        LocalLogger.Warn("AuthOAuthApi", string.Format("登录接口第{0}次重试: 返回空响应", attempt), string.Empty, 0);
                        await Task.Delay(RetryDelays[attempt - 1]).ConfigureAwait(false);
                        continue;
                    }
                    try
                    {
                        JObject parsed = JObject.Parse(text);
                        // A missing or null Rc becomes 0, which is not 10000 and, not being 20001,
                        // is retried.
                        int rc = parsed.Value<int?>("Rc") ?? 0;
                        if (rc != 10000)
                        {
                            // Rc 20001 stops at once; any other non-10000 code retries until
                            // attempts run out, then reaches the non-retriable warning and null.
                            if (attempt <= RetryDelays.Length && ShouldRetryRc(rc))
                            {
                                LocalLogger.Warn("AuthOAuthApi", string.Format("登录接口第{0}次重试: Rc={1}", attempt, rc), string.Empty, 0);
                                await Task.Delay(RetryDelays[attempt - 1]).ConfigureAwait(false);
                                continue;
                            }
                            LocalLogger.Warn("AuthOAuthApi", string.Format("登录接口不可重试: Rc={0}", rc), string.Empty, 0);
                            return null;
                        }
                        JObject data = (parsed["Response"] as JObject);
                        if (data == null)
                        {
                            if (attempt > RetryDelays.Length)
                            {
                                return null;
                            }
                            LocalLogger.Warn("AuthOAuthApi", string.Format("登录接口第{0}次重试: Response为空", attempt), string.Empty, 0);
                            await Task.Delay(RetryDelays[attempt - 1]).ConfigureAwait(false);
                            continue;
                        }
                        string accessToken = (data.Value<string>("AccessToken") ?? string.Empty);
                        // If the reply has no Guid, the incoming refresh token is carried into the
                        // snapshot, so it still holds a refresh token.
                        string nextRefreshToken = (data.Value<string>("Guid") ?? refreshToken);
                        // A missing ExpiresIn becomes 0 and is passed to ComputeExpiresAtUtc
                        // unchanged.
                        int expiresIn = (data.Value<int?>("ExpiresIn") ?? 0);
                        if (string.IsNullOrWhiteSpace(accessToken))
                        {
                            if (attempt > RetryDelays.Length)
                            {
                                return null;
                            }
                            LocalLogger.Warn("AuthOAuthApi", string.Format("登录接口第{0}次重试: AccessToken为空", attempt), string.Empty, 0);
                            await Task.Delay(RetryDelays[attempt - 1]).ConfigureAwait(false);
                            continue;
                        }
                        DateTimeOffset? expiresAtUtc = AuthTokenSnapshot.ComputeExpiresAtUtc(expiresIn);
                        LocalLogger.Info("AuthOAuthApi", string.Format("登录接口请求成功(第{0}次尝试): 已返回accessToken", attempt), string.Empty, 0);
                        AuthTokenSnapshot result = new AuthTokenSnapshot
                        {
                            AccessToken = accessToken,
                            RefreshToken = nextRefreshToken,
                            DeviceId = deviceId,
                            ExpiresAtUtc = expiresAtUtc
                        };
                        return result;
                    }
                    catch
                    {
                        // The bare catch covers a body that is not valid JSON and any other
                        // exception thrown while reading the reply; it is handled like a blank
                        // body.
                        if (attempt > RetryDelays.Length)
                        {
                            return null;
                        }
                        LocalLogger.Warn("AuthOAuthApi", string.Format("登录接口第{0}次重试: 响应解析失败", attempt), string.Empty, 0);
                        // No continue is needed here, because this catch block is the last
                        // statement of the loop body.
                        await Task.Delay(RetryDelays[attempt - 1]).ConfigureAwait(false);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // With no cancellation token passed in, this is raised for example by the
                // HttpClient timeout; on the final attempt it propagates to the caller instead of
                // becoming null.
                if (attempt > RetryDelays.Length)
                {
                    throw;
                }
                LocalLogger.Warn("AuthOAuthApi", string.Format("登录接口第{0}次重试: 请求超时", attempt), string.Empty, 0);
                await Task.Delay(RetryDelays[attempt - 1]).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                // Connection-level failures arrive as HttpRequestException; each retry logs its
                // message, and the final attempt rethrows it.
                if (attempt > RetryDelays.Length)
                {
                    throw;
                }
                LocalLogger.Warn("AuthOAuthApi", string.Format("登录接口第{0}次重试: {1}", attempt, ex.Message), string.Empty, 0);
                await Task.Delay(RetryDelays[attempt - 1]).ConfigureAwait(false);
            }
        }
        // Every path on the final attempt returns or throws inside the loop, so this return only
        // meets the rule that all code paths return a value.
        return null;
    }

    /// <summary>
    /// Retryable statuses are 408, 429 and anything 500 or above: 408 gives true, 503 gives true,
    /// 401 and 404 give false.
    /// </summary>
    private static bool ShouldRetryHttpStatus(int statusCode)
    {
        if (statusCode != 408)
        {
            if (statusCode != 429)
            {
                return statusCode >= 500;
            }
            return true;
        }
        return true;
    }

    private static bool ShouldRetryRc(int rc)
    {
        // Only Rc 20001 is final; every other code, including the 0 from a missing field, counts
        // as retryable.
        return rc != 20001;
    }
}

/// <summary>
/// Holds no fields, so instances are interchangeable and no call affects another.
/// </summary>
internal sealed class StubCdrService : DrareriaInterface.Cdr.ICdrService, LordaFen.Services.ICdrMarkTagExt
{
    #region 连接与基础信息
    /// <summary>
    /// 获取CDR是否可用
    /// </summary>
    public bool IsConnected { get { return true; } }

    /// <summary>
    /// 获取CDR进程ID
    /// </summary>
    public int CdrPid { get { return -1; } }

    /// <summary>
    /// 获取CDR版本信息
    /// </summary>
    public string GetCdrVersion()
    {
        return "CorelDRAW (演示版)";
    }

    /// <summary>
    /// 获取选中图形信息
    /// </summary>
    public List<DrareriaInterface.Cdr.Models.CdrShapeInfo> GetSelectedInUnit(string unit = "mm")
    {
        // The unit argument is ignored; the same three shapes come back for any unit.
        return GetSelection();
    }

    /// <summary>
    /// 获取所有页面信息
    /// </summary>
    public DrareriaInterface.Cdr.Models.CdrPagesInfo GetPages(string unit = "mm")
    {
        // Two pages, each 297 by 420 and reporting three shapes, with page 1 current; the unit is
        // not applied.
        return new DrareriaInterface.Cdr.Models.CdrPagesInfo
        {
            CurrentPage = 1,
            Pages = 
            {
                new DrareriaInterface.Cdr.Models.CdrPageInfo { Index = 1, Name = "页面1", Width = 297, Height = 420, ShapeCount = 3 },
                new DrareriaInterface.Cdr.Models.CdrPageInfo { Index = 2, Name = "页面2", Width = 297, Height = 420, ShapeCount = 3 }
            }
        };
    }

    /// <summary>
    /// 获取指定页的图形
    /// </summary>
    public List<DrareriaInterface.Cdr.Models.CdrShapeInfo> GetPageShapes(int pageIndex, string unit = "mm")
    {
        // Any page index, including one out of range, yields the same three shapes.
        return GetSelection();
    }
    #endregion

    #region 图形交互
    /// <summary>
    /// 获取选中图形数量
    /// </summary>
    public int GetSelectionCount()
    {
        // Builds the fixed list and counts it, so the result is 3.
        return GetSelection().Count;
    }

    /// <summary>
    /// 获取活动位图的精确像素尺寸
    /// </summary>
    public DrareriaInterface.Cdr.Models.CdrBitmapPixelInfo GetBitmapPixelInfo()
    {
        // 1920 by 1080 pixels at 300 dpi on both axes, opaque.
        return new DrareriaInterface.Cdr.Models.CdrBitmapPixelInfo
        {
            PixelWidth = 1920,
            PixelHeight = 1080,
            DpiX = 300,
            DpiY = 300,
            IsTransparent = false
        };
    }

    /// <summary>
    /// 获取选中的图形
    /// </summary>
    public List<DrareriaInterface.Cdr.Models.CdrShapeInfo> GetSelection()
    {
        // A new list is built on each call, so a caller may change it without affecting later
        // calls. Extents agree with sizes: the rectangle spans 10 to 210 across (width 200, center
        // 110) and 10 to 110 up (height 100, center 60).
        return new List<DrareriaInterface.Cdr.Models.CdrShapeInfo>
        {
            new DrareriaInterface.Cdr.Models.CdrShapeInfo { Name = "矩形.1", Type = "Shape", TypeName = "矩形", LeftX = 10, RightX = 210, TopY = 110, BottomY = 10, Width = 200, Height = 100, CenterX = 110, CenterY = 60, Rotation = 0, FillColor = "Red" },
            new DrareriaInterface.Cdr.Models.CdrShapeInfo { Name = "椭圆.2", Type = "Shape", TypeName = "椭圆", LeftX = 50, RightX = 250, TopY = 250, BottomY = 150, Width = 200, Height = 100, CenterX = 150, CenterY = 200, Rotation = 15, FillColor = "Blue" },
            new DrareriaInterface.Cdr.Models.CdrShapeInfo { Name = "文本.3", Type = "ShapeRange", TypeName = "文本", LeftX = 30, RightX = 180, TopY = 350, BottomY = 320, Width = 150, Height = 30, CenterX = 105, CenterY = 335, Rotation = 0, FillColor = "Black" }
        };
    }
    #endregion

    #region 文档管理
    public DrareriaInterface.Cdr.Models.CdrDocumentInfo GetDocumentInfo()
    {
        // Built independently of GetPages; no state links the two answers.
        return new DrareriaInterface.Cdr.Models.CdrDocumentInfo { Path = @"E:\Demo\document.cdr", FileName = "document.cdr", FullFileName = @"E:\Demo\document.cdr", IsDirty = false, Pages = 3, PageWidth = 210, PageHeight = 297, PageIndex = 1, PageName = "页面1" };
    }

    public bool ImportFile(string filePath)
    {
        // Reports success without reading filePath, so a path to a missing file still returns
        // true.
        return true;
    }

    public bool ImportFile(string filePath, DrareriaInterface.Cdr.Models.CdrImportContext context)
    {
        // The import context is not read; the result is true for any arguments.
        return true;
    }

    /// <summary>
    /// 新建CDR文档
    /// </summary>
    public string CreateDocument(string settings = null)
    {
        // GUID format "N" gives 32 hex digits and the first 8 are kept, so ids are MockDoc_
        // followed by 8 hex characters and differ per call; settings is ignored.
        return "MockDoc_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    /// <summary>
    /// 打开CDR文件
    /// </summary>
    public string OpenDocument(string filePath)
    {
        // Same id scheme as CreateDocument; filePath is neither opened nor checked.
        return "MockDoc_" + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    /// <summary>
    /// 保存CDR文档
    /// </summary>
    public bool SaveDocumentAs(string filePath, string fileFormat = null, bool embedFonts = false)
    {
        // No file is written; format and font embedding are ignored.
        return true;
    }

    public bool SaveDocument()
    {
        return true;
    }
    #endregion

    #region 图形操作 (14个方法)
    /// <summary>
    /// 替换选中图形
    /// </summary>
    public bool ReplaceSelection(string filePath, string scale = "exact")
    {
        // True for any file path and scale mode.
        return true;
    }

    /// <summary>
    /// 调整视图缩放到选中图形
    /// </summary>
    public bool FitViewToSelection()
    {
        return true;
    }

    /// <summary>
    /// 为选中图形添加标记
    /// </summary>
    public string TagSelectedShape(string jobId, string pageGuid, string shapeGuid = null, List<string> shapeGuids = null)
    {
        // A non-empty shapeGuids selects the batch form; null or empty falls back to the
        // single-object form below.
        if (shapeGuids != null && shapeGuids.Count > 0)
        {
            List<string> items = new List<string>();
            for (int i = 0; i < shapeGuids.Count; i++)
            {
                // Guids are inserted unescaped, so they must hold no quote or backslash for the
                // result to parse as JSON; index and name are 1-based, so the second guid becomes
                // index 2 and MockShape2.
                items.Add("{\"index\":" + (i + 1) + ",\"shapeGuid\":\"" + shapeGuids[i] + "\",\"shapeName\":\"MockShape" + (i + 1) + "\"}");
            }
            // E.g. jobId j with guids a and b gives {"jobId":"j","totalCount":2,"results":[...]}
            // with two entries.
            return "{\"jobId\":\"" + jobId + "\",\"totalCount\":" + shapeGuids.Count + ",\"results\":[" + string.Join(",", items) + "]}";
        }
        // In the single form the pageGuid is written under the shapeGuid key, and the shapeGuid
        // argument is not used.
        return "{\"jobId\":\"" + jobId + "\",\"shapeGuid\":\"" + pageGuid + "\",\"shapeName\":\"Shape1\"}";
    }

    /// <summary>
    /// 获取选中图形的标记信息
    /// </summary>
    public string GetSelectedTags(string jobId)
    {
        // Reuses the fixed three-shape selection, so totalCount is 3.
        List<DrareriaInterface.Cdr.Models.CdrShapeInfo> shapes = GetSelection();
        List<string> items = new List<string>();
        for (int i = 0; i < shapes.Count; i++)
        {
            // shapeGuid is the 1-based position as a string, "1" to "3", and shapeName is that
            // shape's Name.
            items.Add("{\"index\":" + (i + 1) + ",\"shapeGuid\":\"" + (i + 1) + "\",\"shapeName\":\"" + shapes[i].Name + "\"}");
        }
        return "{\"jobId\":\"" + jobId + "\",\"totalCount\":" + shapes.Count + ",\"results\":[" + string.Join(",", items) + "]}";
    }

    /// <summary>
    /// 获取文档中所有标记信息
    /// </summary>
    public string GetDocumentTags(string jobId)
    {
        // An empty tag list for any jobId.
        return "{\"jobId\":\"" + jobId + "\",\"documentTags\":[]}";
    }

    /// <summary>
    /// 导出带标记的图片到指定目录
    /// </summary>
    public string ExportTaggedImages(string jobId, List<string> shapeGuids, string directory, int size = 256)
    {
        // Nothing is written to the directory, and results is empty whatever guids or size are
        // passed.
        return "{\"jobId\":\"" + jobId + "\",\"results\":[]}";
    }

    /// <summary>
    /// 批量标记图形 - 支持org_index（原始图形顺序号）
    /// </summary>
    public string TagSelectedShapes(string jobId, string pageGuid, List<string> shapeGuids, List<int> originalIndices)
    {
        List<string> items = new List<string>();
        // A null list counts as zero, giving totalCount 0 and an empty results array.
        int count = shapeGuids == null ? 0 : shapeGuids.Count;
        for (int i = 0; i < count; i++)
        {
            // Falls back to i + 1 when originalIndices is null or too short: guids a, b, c with
            // indices [7] give indices 7, 2, 3 and names MockShape7, MockShape2, MockShape3.
            int orgIdx = (originalIndices != null && i < originalIndices.Count) ? originalIndices[i] : (i + 1);
            items.Add("{\"index\":" + orgIdx + ",\"shapeGuid\":\"" + shapeGuids[i] + "\",\"shapeName\":\"MockShape" + orgIdx + "\"}");
        }
        return "{\"jobId\":\"" + jobId + "\",\"totalCount\":" + count + ",\"results\":[" + string.Join(",", items) + "]}";
    }

    /// <summary>
    /// 按标记查找对象
    /// </summary>
    public string FindTaggedShape(string jobId, string guid)
    {
        // All fields are null for any guid, meaning no shape is found.
        return "{\"pageGuid\":null,\"displayIndex\":null,\"orgIndex\":null,\"shapeGuid\":null,\"shapeName\":null}";
    }

    /// <summary>
    /// 按标记删除对象
    /// </summary>
    public int DeleteTaggedShape(string jobId, string guid)
    {
        // Reports one deletion whatever the guid.
        return 1;
    }

    /// <summary>
    /// 按GUID选中图形
    /// </summary>
    public string SelectShapesByGuid(string jobId, List<string> pageGuids, bool multi = true)
    {
        // totalCount 0: no shapes are selected for any page list.
        return "{\"totalCount\":0}";
    }

    /// <summary>
    /// 清除对象标记
    /// </summary>
    public string ClearTagsByGuid(string jobId, List<string> pageGuids = null, bool catchErr = true, string scope = "all", List<string> diccuidList = null)
    {
        // totalCount 0 whatever the scope or guid lists.
        return "{\"totalCount\":0}";
    }

    /// <summary>
    /// 激活指定页面
    /// </summary>
    public bool ActivatePage(int pageIndex)
    {
        return true;
    }

    /// <summary>
    /// 激活指定文档
    /// </summary>
    public bool ActivateDocument(string jobId)
    {
        return true;
    }

    /// <summary>
    /// 获取所有打开的文档列表
    /// </summary>
    public string GetOpenDocuments()
    {
        // An empty JSON array, so no open documents are listed.
        return "[]";
    }
    #endregion

    #region 图片导出 (5个方法)
    /// <summary>
    /// 将选中图形导出为PNG或JPG图片
    /// </summary>
    public bool ExportAsImage(string filePath, string extension = "auto", int maxSize = 2048, int dpi = 300)
    {
        // True for any path, extension, size or dpi; no image is produced.
        return true;
    }

    /// <summary>
    /// 批量导出选中对象
    /// </summary>
    public int ExportSelectionBatch(string directory, string prefix, string extension, string jobGuid, int startIndex, int maxSize, string[] itemCussArray = null)
    {
        // With no item list the count is 3; otherwise it is one per entry, e.g. a five-element
        // array returns 5.
        if (itemCussArray == null || itemCussArray.Length == 0)
        {
            return 3;
        }

        return itemCussArray.Length;
    }

    public DrareriaInterface.Cdr.Models.ExportItemOutcome ExportSelectionItem(int ordinal, string fileName, string directory, string prefix, string jobGuid, int startIndex, int maxSize)
    {
        // Success for any ordinal and paths, as in the two page-export methods below.
        return DrareriaInterface.Cdr.Models.ExportItemOutcome.Success();
    }

    public DrareriaInterface.Cdr.Models.ExportItemOutcome ExportPageWhole(int ordinal, string fileName, string directory, string prefix, string jobGuid, int pageIndex, int maxSize)
    {
        return DrareriaInterface.Cdr.Models.ExportItemOutcome.Success();
    }

    public DrareriaInterface.Cdr.Models.ExportItemOutcome ExportPageItem(int ordinal, int displayIndex, string cuid, string fileName, string directory, string jobGuid, int pageIndex, int maxSize)
    {
        return DrareriaInterface.Cdr.Models.ExportItemOutcome.Success();
    }
    #endregion

    #region 其他功能
    public int AnnotateDimensions(DrareriaInterface.Cdr.Models.DimensionRequest request)
    {
        // Reports two annotations without reading the request.
        return 2;
    }

    /// <summary>
    /// IntPtr.Zero, i.e. no window handle.
    /// </summary>
    public IntPtr GetHostWindowHandle() { return IntPtr.Zero; }

    // ==================== 原子操作接口 ====================

    public string ExecuteRawCommand(string command, string parameters = null)
    {
        // Echoes the command into a fixed success text; parameters is not included.
        return "Mock执行命令: " + command + " -> OK";
    }

    public int DeleteSelected()
    {
        // The selection-editing methods from here on return a fixed count or true, and none of
        // them alters the three shapes GetSelection reports.
        return 3;
    }

    public int DuplicateSelected()
    {
        return 3;
    }

    public bool MoveSelected(double dx, double dy)
    {
        return true;
    }

    public int SetFillColor(int r, int g, int b, int trans)
    {
        return 3;
    }

    public bool ResizeSelected(double width, double height)
    {
        return true;
    }

    public bool ClearSelection()
    {
        return true;
    }

    public bool StretchSelected(double amount)
    {
        return true;
    }

    public bool GroupSelected()
    {
        return true;
    }

    public bool ConvertToCurves()
    {
        return true;
    }

    public int BreakApart()
    {
        // BreakApart reports 5 pieces even though the selection holds three shapes, because the
        // value is a constant.
        return 5;
    }

    public int BrokenElements()
    {
        return 3;
    }

    public int WeldBridges()
    {
        return 2;
    }

    public int NudgeSelected(string direction, double distance = 3.0, double seconds = 0.25)
    {
        // Direction, distance and duration are all ignored.
        return 2;
    }

    public int FixInnerHoles(string axis)
    {
        return 2;
    }

    // ==================== 手动桥位模式 ====================

    public bool SetManualBridgeMode(bool enable, double threshold)
    {
        // Accepts any threshold; enabling or disabling changes nothing later calls can see.
        return true;
    }

    public bool StartManualBridgeGetArea(double threshold, int maxPoints)
    {
        return true;
    }

    public string MarkBridges(string model)
    {
        // An empty isTagBridge array for any model.
        return "{\"isTagBridge\":[]}";
    }

    // ==================== 单字拆分 ====================

    public string CharSplitPrepare()
    {
        // No character shapes are prepared, so charShapes is empty.
        return "{\"charShapes\":[]}";
    }

    public bool CharSplitApply(string overridesJson)
    {
        return true;
    }

    // ==================== SmartGroup ====================

    public int SmartGroup(double round)
    {
        // Returns 3 for any rounding value.
        return 3;
    }

    public int SetTextFont(string fontName)
    {
        return 1;
    }

    // ==================== 文字转图形 ====================

    public bool CreateText(string text, double type, double positiveNegative, string font, double size, bool isVertical = false, double gapHorizontal = 0.0, double gapVertical = 0.0)
    {
        // True for any text, font and spacing; no shape is created.
        return true;
    }

    public string ExportForOcr(string dirPath)
    {
        // An empty shapes array; nothing is written to dirPath.
        return "{\"shapes\":[]}";
    }

    // ==================== 图形抽离:选中→内部独立图形 ====================

    public string ContourPrepare()
    {
        // No prepared ids and a 0 by 0 canvas.
        return "{\"preparedIds\":[],\"canvasWidth\":0.0,\"canvasHeight\":0.0}";
    }

    public bool ContourApply(string overridesJson)
    {
        return true;
    }

    public string ContourTrace(string cfgJson)
    {
        // An empty pls array for any configuration.
        return "{\"pls\":[]}";
    }

    public bool BreakPngApply(string overridesJson)
    {
        return true;
    }

    public int DeleteShapesByName(string namesJson)
    {
        // Reports 3 deletions without parsing namesJson.
        return 3;
    }

    public bool Undo()
    {
        // Undo and Redo report true with no history behind them.
        return true;
    }

    public bool Redo()
    {
        return true;
    }

    /// <summary>
    /// Mock实现：返回模拟的排版结果
    /// </summary>
    public string EcutNesting(string configJson, int inflatePx = 1, int extraOuterInflatePx = 0)
    {
        // configJson is embedded raw, so it must itself be valid JSON; e.g. "{}" with the defaults
        // gives {"ok":true,"config":{},"inflate_px":1,"extra_outer_inflate_px":0}.
        return "{\"ok\":true,\"config\":" + configJson + ",\"inflate_px\":" + inflatePx + ",\"extra_outer_inflate_px\":" + extraOuterInflatePx + "}";
    }

    public bool BeginCdrBatch(string name = null, bool undoGroup = true)
    {
        // Begin and end keep no counter, so unmatched or nested calls still return true.
        return true;
    }

    public bool EndCdrBatch()
    {
        return true;
    }
    #endregion
}
