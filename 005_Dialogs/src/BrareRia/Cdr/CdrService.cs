/*
 * Exposes operations on a running CDR instance by turning each call into a named command with a
 * snake_case JObject of parameters, sending it through the shared IJsonProcessor bridge, and
 * reading fields from the JObject it returns. The connection data is fixed at construction:
 * bridge, process id, host window handle, resolved binding token and pactsId. All later calls read
 * these fields and none are changed afterwards. Most methods catch failures, log them and return a
 * neutral value such as null, false, 0, -1 or an empty list. The bridge-mode and geometry commands
 * near the end instead throw InvalidOperationException with a message chosen from the response's
 * error or error_code. CreateDocument and OpenDocument are the only calls that also wait on
 * ResponseWaiter for a second reply matched by a request id.
 */
using DrareriaInterface.Cdr;
using DrareriaInterface.Cdr.Models;
using BrareRia.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LordaFen.Services;
using SilverUtil.Logging;

namespace BrareRia.Cdr
{
    /// <summary>
    /// CorelDRAW 服务实现（通过桥接进行进程内通信）
    /// </summary>
    internal sealed class CdrService : ICdrService, ICdrMarkTagExt
    {
        /// <summary>
        /// A null bridge makes the instance inert: nearly every method tests it first and returns
        /// its default without sending anything, and IsConnected reports false.
        /// </summary>
        private readonly IJsonProcessor _bridge;
        /// <summary>
        /// Appears in almost every log line. EcutNesting also resolves a process name from it when
        /// no binding token exists, and the CdrPid property exposes it to BridgeModeRegistry.
        /// </summary>
        private readonly int _cdrPid;
        /// <summary>
        /// IsConnected needs this to be non-zero as well as the bridge being present. It is
        /// otherwise only handed back by GetHostWindowHandle.
        /// </summary>
        private readonly IntPtr _hostWindowHandle;
        // 当前实例绑定的 CDR 文件路径
        private readonly string _cdrBindingToken;
        /// <summary>
        /// Defaults to 0 when the caller gives none. It is passed unchanged to CdrPathResolver and
        /// FileHelpers.Download in EcutNesting.
        /// </summary>
        private readonly int _pactsId;
        /// <summary>
        /// One value serves twice in CreateDocument and OpenDocument: once as the lifetime given to
        /// the ResponseWaiter registration, and once as the bound on the local Wait. It is internal
        /// static, so other classes in the assembly read the same 120 seconds.
        /// </summary>
        internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(120);

        /// <summary>
        /// Shared Newtonsoft settings used when deserializing shape and page models, so a JSON key
        /// such as page_index binds to a property named PageIndex. Manually read fields elsewhere
        /// use literal snake_case keys instead.
        /// </summary>
        private static readonly JsonSerializerSettings _snakeCaseSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver
            {
                NamingStrategy = new SnakeCaseNamingStrategy()
            }
        };

        /// <summary>
        /// Maps response error_code values to user-facing text for the export paths, through
        /// ExportErrorText and CdrFailureText.Describe. Nesting errors are translated separately in
        /// TranslateEcutNestingError, which repeats the E_NO_SELECTION text.
        /// </summary>
        private static readonly Dictionary<string, string> EcutNestingFailureText = new Dictionary<string, string>
        {
            { "E_DISPATCH", "CDR 桥接调度失败" },
            { "E_BLOCK", "CDR 正忙，操作被阻止" },
            { "E_NO_SELECTION", "未选择可拆分图元" },
        };

        /// <summary>
        /// Performs no validation. A null bridge or a zero window handle still builds an instance,
        /// which then reports IsConnected as false and answers every call with its default.
        /// </summary>
        public CdrService(IJsonProcessor bridge, int cdrPid, IntPtr hostWindowHandle, string cdrBindingToken = null, int pactsId = 0)
        {
            _bridge = bridge;
            _cdrPid = cdrPid;
            _hostWindowHandle = hostWindowHandle;
            // Resolution happens once here, so later changes to whatever the resolver reads do not
            // affect this instance.
            _cdrBindingToken = CdrPathResolver.Resolve(pactsId, cdrBindingToken);
            _pactsId = pactsId;
        }

#region 连接状态与元信息

        /// <summary>CDR 连接状态</summary>
        public bool IsConnected => _bridge != null && _hostWindowHandle != IntPtr.Zero;

        /// <summary>CDR 进程 ID</summary>
        public int CdrPid => _cdrPid;

        /// <summary>获取 CorelDRAW 版本号</summary>
        public string GetCdrVersion()
        {
            // Returns null in three cases: no bridge, TryProcess returning false, or any exception
            // thrown while calling or reading the response.
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                if (_bridge.TryProcess("get_cdr_version", null, out JObject response))
                {
                    JToken result = response?["result"];
                    // A string result is returned as is. Any other token is rendered with
                    // ToString, so a numeric 24 becomes "24" and an object comes back as JSON
                    // text. A missing result gives null.
                    return result?.Type == JTokenType.String ? (string)result : result?.ToString();
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with the PID and then swallowed, so the caller only sees
                // null.
                LocalLogger.Warn("CdrService", $"获取 CorelDRAW 版本失败 PID={_cdrPid}: {ex.Message}");
            }

            return null;
        }

#endregion

#region 对象和选择操作

        /// <summary>获取当前选中图元信息</summary>
        public List<CdrShapeInfo> GetSelection()
        {
            // Callers get an empty list rather than null when there is no bridge, the call fails,
            // shapes is absent or null, or parsing throws.
            if (_bridge == null)
            {
                return new List<CdrShapeInfo>();
            }

            try
            {
                if (_bridge.TryProcess("get_selection", null, out JObject response))
                {
                    // Only the shapes array under result is used. The empty and "null" string
                    // checks send a missing or JSON-null value to the empty-list fallback instead
                    // of the deserializer.
                    string resultJson = response?["result"]?["shapes"]?.ToString();
                    if (!string.IsNullOrEmpty(resultJson) && resultJson != "null")
                    {
                        // The snake_case settings bind keys such as pixel_width style names onto
                        // the CdrShapeInfo properties.
                        return JsonConvert.DeserializeObject<List<CdrShapeInfo>>(resultJson, _snakeCaseSettings);
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"GetSelection 调用失败 PID={_cdrPid}: {ex.Message}");
            }

            return new List<CdrShapeInfo>();
        }

        /// <summary>获取当前选中图元信息（统一单位）</summary>
        public List<CdrShapeInfo> GetSelectedInUnit(string unit = "mm")
        {
            // Works like GetSelection but sends a unit, "mm" by default. The host is expected to
            // report coordinates in that unit. The value is not checked here.
            if (_bridge == null)
            {
                return new List<CdrShapeInfo>();
            }

            try
            {
                JObject param = new JObject
                {
                    ["unit"] = unit
                };
                if (_bridge.TryProcess("get_selected_in_unit", param, out JObject response))
                {
                    // Read from the same result.shapes path as GetSelection, so both share the
                    // same empty-list fallbacks.
                    string resultJson = response?["result"]?["shapes"]?.ToString();
                    if (!string.IsNullOrEmpty(resultJson) && resultJson != "null")
                    {
                        return JsonConvert.DeserializeObject<List<CdrShapeInfo>>(resultJson, _snakeCaseSettings);
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"GetSelectedInUnit 调用失败 PID={_cdrPid}: {ex.Message}");
            }
            return new List<CdrShapeInfo>();
        }

        /// <summary>获取页面信息</summary>
        public CdrPagesInfo GetPages(string unit = "mm")
        {
            // Returns a new empty CdrPagesInfo rather than null on every failure path, so callers
            // can read its members directly.
            if (_bridge == null)
            {
                return new CdrPagesInfo();
            }

            try
            {
                JObject param = new JObject
                {
                    ["unit"] = unit
                };
                if (_bridge.TryProcess("get_pages", param, out JObject response))
                {
                    JToken result = response?["result"];
                    if (result != null)
                    {
                        // The whole result object is deserialized. The ?? covers a deserialization
                        // that yields null, for example when result is JSON null.
                        return JsonConvert.DeserializeObject<CdrPagesInfo>(result.ToString(), _snakeCaseSettings) ?? new CdrPagesInfo();
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"GetPages 调用失败 PID={_cdrPid}: {ex.Message}");
            }
            return new CdrPagesInfo();
        }

        /// <summary>获取指定页面上所有图元</summary>
        public List<CdrShapeInfo> GetPageShapes(int pageIndex, string unit = "mm")
        {
            if (_bridge == null)
            {
                return new List<CdrShapeInfo>();
            }

            try
            {
                // page_index is sent exactly as given. Whether it counts from 0 or 1 is decided by
                // the host, not here.
                JObject param = new JObject
                {
                    ["page_index"] = pageIndex,
                    ["unit"] = unit
                };
                if (_bridge.TryProcess("get_page_shapes", param, out JObject response))
                {
                    string resultJson = response?["result"]?["shapes"]?.ToString();
                    if (!string.IsNullOrEmpty(resultJson) && resultJson != "null")
                    {
                        return JsonConvert.DeserializeObject<List<CdrShapeInfo>>(resultJson, _snakeCaseSettings);
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"GetPageShapes 调用失败 PID={_cdrPid}: {ex.Message}");
            }

            return new List<CdrShapeInfo>();
        }

        /// <summary>获取选中图元数量</summary>
        public int GetSelectionCount()
        {
            if (_bridge == null)
            {
                return 0;
            }

            // Counts by fetching and deserializing the full selection. Any failure therefore reads
            // as 0 selected, because GetSelection falls back to an empty list.
            return GetSelection().Count;
        }

#endregion

#region 位图操作

        /// <summary>获取位图像素信息</summary>
        public CdrBitmapPixelInfo GetBitmapPixelInfo()
        {
            // Returns null when the bridge is absent, the call fails, or pixel_width or
            // pixel_height is missing.
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                if (_bridge.TryProcess("get_bitmap_pixel_info", null, out JObject response))
                {
                    JToken result = response?["result"];
                    // Only the two pixel sizes are required. DPI values default to 0 and
                    // is_transparent to false when absent. A non-numeric value makes a cast throw,
                    // which is caught and yields null.
                    if (result != null && result["pixel_width"] != null && result["pixel_height"] != null)
                    {
                        return new CdrBitmapPixelInfo
                        {
                            PixelWidth = (int)result["pixel_width"],
                            PixelHeight = (int)result["pixel_height"],
                            DpiX = result["dpi_x"] != null ? (int)result["dpi_x"] : 0,
                            DpiY = result["dpi_y"] != null ? (int)result["dpi_y"] : 0,
                            IsTransparent = result["is_transparent"] != null && (bool)result["is_transparent"]
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"GetBitmapPixelInfo 调用失败 PID={_cdrPid}: {ex.Message}");
            }
            return null;
        }

#endregion

#region 文档操作

        /// <summary>获取当前激活文档信息</summary>
        public CdrDocumentInfo GetDocumentInfo()
        {
            // Returns an empty CdrDocumentInfo instead of null on any failure.
            if (_bridge == null)
            {
                return new CdrDocumentInfo();
            }

            try
            {
                if (_bridge.TryProcess("get_document_info", null, out JObject response))
                {
                    JToken result = response?["result"];
                    if (result != null)
                    {
                        // Each field accepts two possible key names and the first one present
                        // wins. For example, {"page_count":3,"width":210} gives Pages=3 and
                        // PageWidth=210. Path and PageName may stay null, while the name fields
                        // fall back to an empty string. IsDirty stays null when dirty is absent,
                        // so it has three states.
                        return new CdrDocumentInfo
                        {
                            Path = (string)result["path"] ?? (string)result["file_path"],
                            FileName = (string)result["file_name"] ?? string.Empty,
                            FullFileName = (string)result["full_file_name"] ?? string.Empty,
                            DocId = (string)result["doc_id"] ?? string.Empty,
                            Pages = result["pages"] != null ? (int)result["pages"] : (result["page_count"] != null ? (int)result["page_count"] : 0),
                            PageWidth = result["page_width"] != null ? (double)result["page_width"] : (result["width"] != null ? (double)result["width"] : 0),
                            PageHeight = result["page_height"] != null ? (double)result["page_height"] : (result["height"] != null ? (double)result["height"] : 0),
                            PageIndex = result["page_index"] != null ? (int)result["page_index"] : (result["active_page"] != null ? (int)result["active_page"] : 0),
                            PageName = (string)result["page_name"],
                            IsDirty = result["dirty"] != null ? (bool?)result["dirty"] : null
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"GetDocumentInfo 调用失败 PID={_cdrPid}: {ex.Message}");
            }

            return new CdrDocumentInfo();
        }

        /// <summary>导入并选中指定文件</summary>
        public bool ImportFile(string filePath)
        {
            // Success means only that TryProcess returned true. The response body is discarded,
            // and a bare catch turns any exception into false.
            if (_bridge == null)
            {
                return false;
            }

            try
            {
                JObject param = new JObject { ["file_path"] = filePath };
                return _bridge.TryProcess("import_file", param, out _);
            }
            catch { return false; }
        }

        /// <summary>导入文件；传入 context 时按字段传 size/缩放模式/position</summary>
        public bool ImportFile(string filePath, CdrImportContext context)
        {
            if (_bridge == null)
            {
                return false;
            }

            // A null context delegates to the one-argument overload, so both paths send the same
            // minimal parameters.
            if (context == null)
            {
                return ImportFile(filePath);
            }

            try
            {
                JObject param = new JObject { ["file_path"] = filePath };
                // Each optional group is added only when set. A request with no size, scale mode
                // or position therefore matches the plain overload.
                if (context.HasSize)
                {
                    param["width"] = context.Width;
                    param["height"] = context.Height;
                }

                if (!string.IsNullOrEmpty(context.ScaleMode))
                {
                    param["scale_mode"] = context.ScaleMode;
                }

                if (context.IsPositionSet)
                {
                    param["left"] = context.Left;
                    param["bottom"] = context.Bottom;
                    // position_origin is nested under IsPositionSet, so an origin without a
                    // position is never sent.
                    if (!string.IsNullOrEmpty(context.PositionOrigin))
                    {
                        param["position_origin"] = context.PositionOrigin;
                    }
                }

                return _bridge.TryProcess("import_file", param, out _);
            }
            catch { return false; }
        }

        /// <summary>创建新文档，返回 doc_id</summary>
        public string CreateDocument(string templatePath = null)
        {
            // Returns the new doc_id, or null on no bridge, a refused send, a timeout, a missing
            // result or any exception.
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                Guid guid = Guid.NewGuid();
                // "N" formatting gives 32 hex digits with no dashes, and the first 8 become the
                // request id, for example "3f2a9c1b". The same id goes into the parameters and
                // into the waiter, so the reply can be matched to this request.
                string requestId = guid.ToString("N").Substring(0, 8);
                JObject param = new JObject { ["request_id"] = requestId };
                if (!string.IsNullOrEmpty(templatePath))
                {
                    param["template_path"] = templatePath;
                }

                // The waiter is registered before create_document is sent, so a reply that arrives
                // during TryProcess already has a listener. The immediate ack is not used for the
                // result.
                Task<JObject> waitTask = ResponseWaiter.WaitForResponse(requestId, RequestTimeout);
                if (!_bridge.TryProcess("create_document", param, out JObject ack))
                {
                    return null;
                }

                // Wait returning false on timeout falls through to null. A faulted wait task
                // throws here and is swallowed by the empty catch.
                if (waitTask.Wait(RequestTimeout))
                {
                    JObject response = waitTask.Result;
                    if (response != null)
                    {
                        // doc_id is read from the awaited response, not from the ack returned by
                        // TryProcess.
                        return (string)response["result"]?["doc_id"];
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>打开指定文件作为新文档（非导入到当前文档）。返回 doc_id。</summary>
        public string OpenDocument(string filePath)
        {
            // Uses the same request-id and waiter sequence as CreateDocument, but sends
            // open_document with file_path, which opens the file as its own document.
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                Guid guid = Guid.NewGuid();
                string requestId = guid.ToString("N").Substring(0, 8);
                JObject param = new JObject { ["request_id"] = requestId, ["file_path"] = filePath };

                // The waiter must exist before open_document is sent, for the same reason as in
                // CreateDocument.
                Task<JObject> waitTask = ResponseWaiter.WaitForResponse(requestId, RequestTimeout);
                if (!_bridge.TryProcess("open_document", param, out JObject ack))
                {
                    return null;
                }

                if (waitTask.Wait(RequestTimeout))
                {
                    JObject response = waitTask.Result;
                    if (response != null)
                    {
                        return (string)response["result"]?["doc_id"];
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>保存当前文档</summary>
        public bool SaveDocument()
        {
            if (_bridge == null)
            {
                return false;
            }

            try
            {
                // The result is only whether the bridge accepted save_document. Exceptions are
                // logged and turned into false.
                return _bridge.TryProcess("save_document", null, out _);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"SaveDocument 调用失败 PID={_cdrPid}: {ex.Message}");
                return false;
            }
        }

        /// <summary>另存当前文档</summary>
        public bool SaveDocumentAs(string filePath, string format = null, bool embedFonts = false)
        {
            // Sends format only when non-empty and embed_fonts only when true, so the defaults
            // leave both decisions to the host.
            if (_bridge == null)
            {
                return false;
            }

            try
            {
                JObject param = new JObject { ["file_path"] = filePath };
                if (!string.IsNullOrEmpty(format))
                {
                    param["format"] = format;
                }
                if (embedFonts)
                {
                    param["embed_fonts"] = true;
                }

                return _bridge.TryProcess("save_document_as", param, out _);
            }
            catch { return false; }
        }

#endregion

#region 当前选中与其他对象操作

        /// <summary>精确替换当前选中图元为文本</summary>
        public bool ReplaceSelection(string text, string alignRef = "exact")
        {
            // align_ref defaults to "exact". The text and alignment are passed through unchecked,
            // and any failure yields false.
            if (_bridge == null)
            {
                return false;
            }

            try
            {
                JObject param = new JObject { ["text"] = text, ["align_ref"] = alignRef };
                return _bridge.TryProcess("replace_selection", param, out _);
            }
            catch { return false; }
        }

        /// <summary>将视野缩放到选中图元</summary>
        public bool FitViewToSelection()
        {
            // Sends no parameters. It works on whatever the host currently has selected.
            if (_bridge == null)
            {
                return false;
            }

            try
            {
                return _bridge.TryProcess("fit_view_to_selection", null, out _);
            }
            catch { return false; }
        }

#endregion

#region 标记管理

        /// <summary>给选中图元加 ShapeTag（JSON 结构化标记 + 可选 payload）</summary>
        public string TagSelectedShape(string kind, string id, string detailsJson = null, List<string> tags = null)
        {
            // Returns the entire response as JSON text, not just result, or null on no bridge, a
            // refused call or any exception.
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                JObject param = new JObject
                {
                    ["kind"] = kind,
                    ["id"] = id ?? string.Empty
                };
                // tags is added only when the list has entries, so an empty list and null behave
                // the same.
                if (tags != null && tags.Count > 0)
                {
                    JArray arr = new JArray();
                    foreach (string t in tags)
                    {
                        arr.Add(t);
                    }
                    param["tags"] = arr;
                }
                // details must parse as a JSON object. Malformed text or a JSON array is dropped
                // silently and the tag is still sent without details.
                if (!string.IsNullOrEmpty(detailsJson))
                {
                    try
                    {
                        param["details"] = JObject.Parse(detailsJson);
                    }
                    catch { }
                }
                if (_bridge.TryProcess("tag_selected_shape", param, out JObject response))
                {
                    return response?.ToString();
                }
            }
            catch { }

            return null;
        }

        /// <summary>获取选中图元的 tags</summary>
        public string GetSelectedTags(string tagId)
        {
            // The TryProcess result is ignored and any response is returned. A failed call can
            // therefore still give the caller the host's error payload, and null means no response
            // at all.
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                // A null tagId is sent as an empty string.
                JObject param = new JObject { ["tag_id"] = tagId ?? "" };
                _bridge.TryProcess("get_selected_tags", param, out JObject response);
                return response?.ToString();
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"GetSelectedTags 调用失败 PID={_cdrPid}: {ex.Message}");
                return null;
            }
        }

        /// <summary>获取当前文档内全部 tags</summary>
        public string GetDocumentTags(string tagId)
        {
            // Handles responses like GetSelectedTags: it returns whatever response text exists,
            // whether or not TryProcess succeeded.
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                JObject param = new JObject { ["tag_id"] = tagId ?? "" };
                _bridge.TryProcess("get_document_tags", param, out JObject response);
                return response?.ToString();
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"GetDocumentTags 调用失败 PID={_cdrPid}: {ex.Message}");
                return null;
            }
        }

        /// <summary>按 tagId 过滤，隐藏无关图元，导出图片到 outputDir</summary>
        public string ExportTaggedImages(string tagId, List<string> hideKinds, string outputDir, int jpgQuality = 256)
        {
            // Returns the response text whether or not TryProcess succeeded, or null on no bridge
            // or an exception.
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                JObject param = new JObject
                {
                    ["tag_id"] = tagId ?? "",
                    ["output_dir"] = outputDir,
                    ["jpg_quality"] = jpgQuality
                };
                // Unlike tags elsewhere, hide_kinds is sent even when the list is empty. Only null
                // omits it.
                if (hideKinds != null)
                {
                    param["hide_kinds"] = JArray.FromObject(hideKinds);
                }
                _bridge.TryProcess("export_tagged_images", param, out JObject response);
                return response?.ToString();
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"ExportTaggedImages 调用失败 PID={_cdrPid}: {ex.Message}");
                return null;
            }
        }

        /// <summary>给 shapeGuidList 指定的图元加 ShapeTag；未指定时作用于当前选区</summary>
        public string TagSelectedShapes(string kind, string details, List<string> tags, List<int> shapeGuidList)
        {
            // Sends the same tag_selected_shape command as TagSelectedShape, with id always empty.
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                JObject param = new JObject
                {
                    ["kind"] = kind ?? "",
                    ["id"] = string.Empty
                };
                if (tags != null && tags.Count > 0)
                {
                    param["tags"] = JArray.FromObject(tags);
                }
                // shape_guid_list is omitted when null or empty. The host then applies the tag to
                // the current selection, as the summary states.
                if (shapeGuidList != null && shapeGuidList.Count > 0)
                {
                    param["shape_guid_list"] = JArray.FromObject(shapeGuidList);
                }

                // Invalid details JSON is dropped silently, as in TagSelectedShape.
                if (!string.IsNullOrEmpty(details))
                {
                    try
                    {
                        param["details"] = JObject.Parse(details);
                    }
                    catch { }
                }
                // The TryProcess result is ignored and the response text is returned even on
                // failure, unlike TagSelectedShape which returns null in that case.
                _bridge.TryProcess("tag_selected_shape", param, out JObject response);
                return response?.ToString();
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"TagSelectedShapes 调用失败 PID={_cdrPid}: {ex.Message}");
                return null;
            }
        }

        /// <summary>按 tag 与 kind 查找 tagged shape</summary>
        public string FindTaggedShape(string tagId, string kind)
        {
            // Returns response text only when TryProcess succeeds. Otherwise, and on any
            // exception, it returns null.
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                JObject param = new JObject { ["tag_id"] = tagId, ["kind"] = kind };
                if (_bridge.TryProcess("find_tagged_shape", param, out JObject response))
                {
                    return response?.ToString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>删除匹配的 tagged shape，返回删除数量</summary>
        public int DeleteTaggedShape(string tagId, string kind)
        {
            // Returns 0 on no bridge, failure, a missing deleted field or an exception, so 0
            // cannot tell "nothing matched" apart from "call failed".
            if (_bridge == null)
            {
                return 0;
            }

            try
            {
                JObject param = new JObject { ["tag_id"] = tagId, ["kind"] = kind };
                if (_bridge.TryProcess("delete_tagged_shape", param, out JObject response))
                {
                    return response?["result"]?["deleted"] != null ? (int)response["result"]["deleted"] : 0;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>按 guid 选中图元（可组合）</summary>
        public string SelectShapesByGuid(string guid, List<string> guids, bool removeFromSelection = true)
        {
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                // guids is always sent as an array, empty when the list is null. guid is sent
                // separately, even when null.
                JArray guidArr = new JArray();
                if (guids != null)
                {
                    foreach (string g in guids)
                    {
                        guidArr.Add(g);
                    }
                }

                JObject param = new JObject
                {
                    ["guid"] = guid,
                    ["guids"] = guidArr,
                    ["remove_from_selection"] = removeFromSelection
                };
                // remove_from_selection defaults to true and is passed through. The response text
                // is returned only when TryProcess succeeds.
                if (_bridge.TryProcess("select_shapes_by_guid", param, out JObject response))
                {
                    return response?.ToString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>按 tag 名清除 shape 标记（"all" 或命名标签）</summary>
        public string ClearTagsByGuid(string guid, List<string> guids = null, bool removeFromSelection = true, string tagName = "all", List<string> scopeKinds = null)
        {
            // tag_name defaults to "all". As in SelectShapesByGuid, guid and an always-present
            // guids array are sent.
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                JArray guidArr = new JArray();
                if (guids != null)
                {
                    foreach (string g in guids)
                    {
                        guidArr.Add(g);
                    }
                }

                JObject param = new JObject
                {
                    ["guid"] = guid,
                    ["guids"] = guidArr,
                    ["remove_from_selection"] = removeFromSelection,
                    ["tag_name"] = tagName
                };
                // scope_kinds is sent only when the list has entries. Otherwise the key is absent.
                if (scopeKinds != null && scopeKinds.Count > 0)
                {
                    JArray scope = new JArray();
                    foreach (string k in scopeKinds) scope.Add(k);
                    param["scope_kinds"] = scope;
                }
                if (_bridge.TryProcess("clear_tags_by_guid", param, out JObject response))
                {
                    return response?.ToString();
                }
            }
            catch { }
            return null;
        }

#endregion

#region 页面 / 文档导航与导出

        /// <summary>激活/切换到指定页面</summary>
        public bool ActivatePage(int pageIndex)
        {
            // page_index is forwarded unchecked, and any failure yields false.
            if (_bridge == null)
            {
                return false;
            }

            try
            {
                JObject param = new JObject { ["page_index"] = pageIndex };
                return _bridge.TryProcess("activate_page", param, out _);
            }
            catch { return false; }
        }

        /// <summary>按 doc_id 激活文档</summary>
        public bool ActivateDocument(string docId)
        {
            // Activates a document by the doc_id that CreateDocument, OpenDocument or
            // GetDocumentInfo report.
            if (_bridge == null)
            {
                return false;
            }

            try
            {
                JObject param = new JObject { ["doc_id"] = docId };
                return _bridge.TryProcess("activate_document", param, out _);
            }
            catch { return false; }
        }

        /// <summary>枚举 CDR 当前已打开的全部文档</summary>
        public string GetOpenDocuments()
        {
            // Returns the full response text only on success. Otherwise it returns null.
            if (_bridge == null)
            {
                return null;
            }

            try
            {
                if (_bridge.TryProcess("get_open_documents", null, out JObject response))
                {
                    return response?.ToString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>快速导出为图像；format 缺省按文件扩展名推断</summary>
        public bool ExportAsImage(string filePath, string format = "auto", int quality = 2048, int resolution = 300)
        {
            // format defaults to "auto", and quality and resolution are forwarded unchanged. The
            // result reflects only whether the bridge accepted the command.
            if (_bridge == null)
            {
                return false;
            }

            try
            {
                JObject param = new JObject
                {
                    ["file_path"] = filePath,
                    ["format"] = format,
                    ["quality"] = quality,
                    ["resolution"] = resolution
                };
                return _bridge.TryProcess("export_as_image", param, out _);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"ExportAsImage 调用失败 PID={_cdrPid}: {ex.Message}");
                return false;
            }
        }

        // 选中项批量导出。返回 session_id；任何错误返回 -1
        public int ExportSelectionBatch(string itemsJson, string targetDir, string prefix, string format, int quality, int resolution, string[] extraFormats = null)
        {
            // Returns -1 for no bridge, a refused call, a missing session_id or an exception.
            // Otherwise it returns the session id reported by the host.
            if (_bridge == null)
            {
                return -1;
            }

            try
            {
                JObject param = new JObject
                {
                    ["items_json"] = itemsJson,
                    ["target_dir"] = targetDir,
                    ["prefix"] = prefix,
                    ["format"] = format,
                    ["quality"] = quality,
                    ["resolution"] = resolution
                };
                if (extraFormats != null && extraFormats.Length > 0)
                {
                    // The cast makes the array bind to the params constructor, so each format
                    // becomes its own element, for example ["png","pdf"].
                    param["extra_formats"] = new JArray((object[])extraFormats);
                }
                if (_bridge.TryProcess("export_selection_batch", param, out JObject response))
                {
                    return response?["result"]?["session_id"] != null ? (int)response["result"]["session_id"] : -1;
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"ExportSelectionBatch 调用失败 PID={_cdrPid}: {ex.Message}");
            }
            return -1;
        }

        // 单 item 选区导出，同步返回该 item 的导出结果
        public DrareriaInterface.Cdr.Models.ExportItemOutcome ExportSelectionItem(
            int index, string targetDir, string format, string prefix,
            string background, int quality, int resolution)
        {
            // A missing bridge is reported as Abort with a message rather than as a Fail outcome.
            if (_bridge == null)
            {
                return DrareriaInterface.Cdr.Models.ExportItemOutcome.Abort("桥接未连接");
            }

            try
            {
                JObject param = new JObject
                {
                    ["index"] = index,
                    ["target_dir"] = targetDir,
                    ["prefix"] = prefix,
                    ["format"] = format,
                    ["quality"] = quality,
                    ["resolution"] = resolution
                };
                // A refused call skips this block and reaches the final Abort ("no response").
                if (_bridge.TryProcess("export_selection_item", param, out JObject response))
                {
                    JToken r = response?["result"];
                    if (r == null)
                    {
                        // A response without result is treated as bridge-level trouble: Abort with
                        // text from ExportErrorText.
                        return DrareriaInterface.Cdr.Models.ExportItemOutcome.Abort(ExportErrorText(response));
                    }
                    // Only an explicit ok of true counts as success. A missing ok or an ok of
                    // false becomes Fail, using error_message when the host gave one.
                    if (r["ok"] != null && (bool)r["ok"])
                    {
                        return DrareriaInterface.Cdr.Models.ExportItemOutcome.Success();
                    }
                    return DrareriaInterface.Cdr.Models.ExportItemOutcome.Fail(r["error_message"] != null ? r["error_message"].ToString() : "该 item 导出失败");
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"ExportSelectionItem 调用失败 PID={_cdrPid}: {ex.Message}");
                // An exception aborts the item with its message, after it has been logged.
                return DrareriaInterface.Cdr.Models.ExportItemOutcome.Abort(ex.Message);
            }
            return DrareriaInterface.Cdr.Models.ExportItemOutcome.Abort("桥接调用失败（无响应）");
        }

        // 单页整页导出
        public DrareriaInterface.Cdr.Models.ExportItemOutcome ExportPageWhole(
            int pageIndex, string targetDir, string format, string prefix,
            string background, int quality, int resolution)
        {
            // Passes -1 as the index, so ExportByCommand leaves index out and the whole page is
            // exported.
            return ExportByCommand("export_page_whole", pageIndex, -1,
                targetDir, prefix, format, quality, resolution);
        }

        // 单页子集导出
        public DrareriaInterface.Cdr.Models.ExportItemOutcome ExportPageItem(
            int pageIndex, int index, string targetDir, string format, string prefix,
            string background, int quality, int resolution)
        {
            // Passes both page and item index. An index below 0 would be dropped by
            // ExportByCommand, turning this into a whole-page request.
            return ExportByCommand("export_page_item", pageIndex, index,
                targetDir, prefix, format, quality, resolution);
        }

        // 统一：发送同步导出指令，回传 ExportItemOutcome；index 小于 0 时不传
        private DrareriaInterface.Cdr.Models.ExportItemOutcome ExportByCommand(
            string command, int pageIndex, int index,
            string targetDir, string prefix, string format, int quality, int resolution)
        {
            // Shared by the page export commands. Outcomes follow the same three-way split as
            // ExportSelectionItem: Abort for bridge trouble, Fail for ok not true, Success for ok
            // true.
            if (_bridge == null)
            {
                return DrareriaInterface.Cdr.Models.ExportItemOutcome.Abort("桥接未连接");
            }

            try
            {
                JObject param = new JObject
                {
                    ["page_index"] = pageIndex,
                    ["target_dir"] = targetDir,
                    ["prefix"] = prefix,
                    ["format"] = format,
                    ["quality"] = quality,
                    ["resolution"] = resolution
                };
                // The check is index >= 0, so index 0 is sent while -1 is omitted.
                if (index >= 0)
                {
                    param["index"] = index;
                }
                if (!_bridge.TryProcess(command, param, out JObject response))
                {
                    // Unlike ExportSelectionItem, a refused call returns Abort here directly.
                    return DrareriaInterface.Cdr.Models.ExportItemOutcome.Abort("桥接调用失败（无响应）");
                }
                JToken r = response?["result"];
                if (r == null)
                {
                    return DrareriaInterface.Cdr.Models.ExportItemOutcome.Abort(ExportErrorText(response));
                }
                if (r["ok"] != null && (bool)r["ok"])
                {
                    return DrareriaInterface.Cdr.Models.ExportItemOutcome.Success();
                }
                return DrareriaInterface.Cdr.Models.ExportItemOutcome.Fail(r["error_message"] != null ? r["error_message"].ToString() : "导出失败");
            }
            catch (Exception ex)
            {
                // The command name is included in the log, so the two export commands can be told
                // apart.
                LocalLogger.Warn("CdrService", $"{command} 调用失败 PID={_cdrPid}: {ex.Message}");
                return DrareriaInterface.Cdr.Models.ExportItemOutcome.Abort(ex.Message);
            }
        }

        /// <summary>
        /// Logs the error code and up to 200 characters of the error text. It then asks
        /// CdrFailureText.Describe for user text, passing the code, the export table and a fallback
        /// message.
        /// </summary>
        private string ExportErrorText(JObject response)
        {
            string error = response?["error"]?.ToString();
            LocalLogger.Warn("CdrService", $"导出失败 PID={_cdrPid} ErrorCode={response?["error_code"]?.ToString() ?? "无"} Response={Excerpt(error, 200)}");
            return CdrFailureText.Describe(response?["error_code"]?.ToString(), EcutNestingFailureText, "CDR 服务内部错误");
        }

#endregion

#region DimensionControl 自动标注

        public int AnnotateDimensions(DimensionRequest req)
        {
            // Returns -1 when there is no bridge. A null req throws inside the try, is logged and
            // also returns -1.
            if (_bridge == null) return -1;
            try
            {
                // Every request field is sent under a snake_case key with no checks here. Ranges
                // and allowed values are left to the host.
                JObject param = new JObject
                {
                    ["mode"] = req.Mode,
                    ["target"] = req.Target,
                    ["width"] = req.Width,
                    ["height"] = req.Height,
                    ["width_pos"] = req.WidthPos,
                    ["height_pos"] = req.HeightPos,
                    ["offset"] = req.Offset,
                    ["unit"] = req.Unit,
                    ["precision"] = req.Precision,
                    ["text_size"] = req.TextSize,
                    ["outline_width"] = req.OutlineWidth,
                    ["min_gap"] = req.MinGap,
                    ["show_units"] = req.ShowUnits,
                    ["color"] = req.Color,
                };
                if (_bridge.TryProcess("cdr_dimension_annotate", param, out JObject response))
                {
                    // On success it returns the host's order_id, or -1 when that field is missing.
                    return response?["result"]?["order_id"] != null ? (int)response["result"]["order_id"] : -1;
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"AnnotateDimensions 失败 PID={_cdrPid}: {ex.Message}");
            }
            return -1;
        }

#endregion

#region Undo / Redo

        /// <summary>撤销</summary>
        public bool Undo()
        {
            // Sends a single undo to the host. Whether it covers a whole batch depends on
            // BeginCdrBatch having been used with undoGroup.
            if (_bridge == null)
            {
                return false;
            }

            try
            {
                return _bridge.TryProcess("undo", null, out _);
            }
            catch { return false; }
        }

        /// <summary>重做</summary>
        public bool Redo()
        {
            if (_bridge == null)
            {
                return false;
            }

            try
            {
                return _bridge.TryProcess("redo", null, out _);
            }
            catch { return false; }
        }

#endregion

    #region FuPlateUse 服务步骤

        /// <summary>
        /// Has four outcomes: indented response text on success; null when there is no bridge, no
        /// dxf, no response or an exception; a JSON string with ok false when validation fails; or
        /// InvalidOperationException with translated text when the host returns a failure response.
        /// </summary>
        public string EcutNesting(string dxfPath, int taskType = 1, int dilateFinal = 0)
        {
            if (_bridge == null) return null;
            string failure = null;
            try
            {
                // Resource extraction and the machine-code file come before anything else, so they
                // are prepared before a dxf is fetched or the command is sent.
                ResourceExtractor.ExtractResource();
                MachineIdentity.EnsureMachineCodeFile();
                // The bound token is preferred. Only when it is null is the path resolved again
                // from the process name of _cdrPid.
                string cdrPath = _cdrBindingToken ?? CdrPathResolver.Resolve(_pactsId, ProcessNameResolver.GetProcessName(_cdrPid));
                if (string.IsNullOrWhiteSpace(dxfPath))
                {
                    // A blank dxfPath is not an error: the file is downloaded using pactsId and
                    // the resolved path, and a null download ends the call with null.
                    dxfPath = FileHelpers.Download(_pactsId, cdrPath);
                    if (dxfPath == null)
                    {
                        LocalLogger.Warn("CdrService", $"[EcutNesting-Service] 获取 dxf 文件失败 PID={_cdrPid} PactsId={_pactsId} CdrPath={cdrPath ?? "<null>"}");
                        return null;
                    }
                }
                LocalLogger.Debug("CdrService", $"[EcutNesting-Service] 取参数完成 PID={_cdrPid} DxfPath={dxfPath}");
                // Validation checks the dxf against cdrPath. A failure returns a JSON error string
                // instead of null, so callers can show a reason.
                if (!CdrPathResolver.IsValidDxf(dxfPath, cdrPath))
                {
                    LocalLogger.Warn("CdrService", $"[EcutNesting-Service] 请求参数无效 PID={_cdrPid} Path={dxfPath}");
                    return "{\"ok\":false,\"error\":\"dxf 文件校验失败\"}";
                }

                JObject param = new JObject
                {
                    ["dxf_path"] = dxfPath,
                    ["task_type"] = taskType,
                    ["dilate_final"] = dilateFinal
                };
                if (_bridge.TryProcess("cdr_ecut_nesting", param, out JObject response))
                {
                    return response?.ToString(Formatting.Indented);
                }
                // A refused call with a response body records translated text for the throw below.
                // A refused call without a body is only logged.
                if (response != null)
                {
                    failure = TranslateEcutNestingError(response);
                }
                else
                {
                    LocalLogger.Warn("CdrService", $"[EcutNesting-Service] 提交 cdr_ecut_nesting 无响应 PID={_cdrPid}");
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"[EcutNesting-Service] 提交 cdr_ecut_nesting 异常 PID={_cdrPid} Message={ex.Message}");
                return null;
            }
            // The throw sits outside the try. Inside it, the catch would have turned it into a
            // null return.
            if (failure != null)
            {
                throw new InvalidOperationException(failure);
            }
            return null;
        }

        /// <summary>
        /// Logs the code and an excerpt of the error, then maps three known codes to text. Any
        /// other code, including a missing one, gets the generic internal-error text.
        /// </summary>
        private string TranslateEcutNestingError(JObject response)
        {
            string errorCode = response?["error_code"]?.ToString();
            string error = response?["error"]?.ToString();
            LocalLogger.Warn("CdrService", $"cdr_ecut_nesting 失败 PID={_cdrPid} ErrorCode={errorCode ?? "无"} Response={Excerpt(error, 200)}");
            switch (errorCode)
            {
                case "E_ECUTNESTING_COMPOSE_OVERFLOW": return "粘刀板摆放面积溢出";
                case "E_ECUTNESTING_PLATE_TOO_LARGE": return "板材尺寸大于缸体直径";
                case "E_NO_SELECTION": return "未选择可拆分图元";
                default: return "CDR 服务内部错误";
            }
        }

        /// <summary>
        /// Shortens text for logs. For example, a 250-character string with maxLength 200 becomes
        /// its first 200 characters plus "...", 203 in all. Null or empty gives an empty string.
        /// </summary>
        private static string Excerpt(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            if (text.Length > maxLength)
            {
                return text.Substring(0, maxLength) + "...";
            }
            return text;
        }

        /// <summary>
        /// Opens a host-side batch. A null label is sent as an empty string, and undoGroup asks for
        /// the batch to be grouped for undo. No local state records an open batch, so callers must
        /// pair this with EndCdrBatch themselves.
        /// </summary>
        public bool BeginCdrBatch(string label = null, bool undoGroup = true)
        {
            if (_bridge == null) return false;
            try
            {
                JObject parameters = new JObject
                {
                    ["label"] = label ?? "",
                    ["undo_group"] = undoGroup
                };
                return _bridge.TryProcess("begin_batch", parameters, out _);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"BeginCdrBatch 失败 PID={_cdrPid}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Closes the batch opened by BeginCdrBatch. Failures are logged and reported as false.
        /// </summary>
        public bool EndCdrBatch()
        {
            if (_bridge == null) return false;
            try
            {
                return _bridge.TryProcess("end_batch", null, out _);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"EndCdrBatch 失败 PID={_cdrPid}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns the handle stored at construction, even when the bridge is null.
        /// </summary>
        public IntPtr GetHostWindowHandle()
        {
            return _hostWindowHandle;
        }

    #endregion

        /// <summary>
        /// Sends any command name with optional JSON parameters and always answers with JSON text,
        /// including the small ok:false strings for errors.
        /// </summary>
        public string ExecuteRawCommand(string command, string parametersJson = null)
        {
            if (_bridge == null) return $"{{\"ok\":false,\"error\":\"桥接未连接\"}}";
            try
            {
                JObject param = null;
                if (!string.IsNullOrEmpty(parametersJson))
                {
                    // Parameters that fail to parse are not an error: the command is sent with
                    // null parameters.
                    try { param = JObject.Parse(parametersJson); }
                    catch { /* keep null */ }
                }
                if (_bridge.TryProcess(command, param, out JObject response))
                {
                    // A successful call without a response body returns "{}".
                    return response?.ToString(Formatting.Indented) ?? "{}";
                }
                return $"{{\"ok\":false,\"error\":\"TryProcess 返回 false\"}}";
            }
            catch (Exception ex)
            {
                return $"{{\"ok\":false,\"error\":\"{ex.Message}\"}}";
            }
        }

        /// <summary>删除当前选中图元。返回删除数量；失败时返回 0。</summary>
        public int DeleteSelected()
        {
            // Returns the host's deleted count. Every failure also gives 0 and only exceptions are
            // logged.
            if (_bridge == null) return 0;
            try
            {
                if (_bridge.TryProcess("delete_selected", null, out JObject response))
                    return response?["result"]?["deleted"] != null ? (int)response["result"]["deleted"] : 0;
            }
            catch (Exception ex) { LocalLogger.Warn("CdrService", "DeleteSelected 失败: " + ex.Message); }
            return 0;
        }

        /// <summary>复制当前选中图元。返回新增数量；失败时返回 0。</summary>
        public int DuplicateSelected()
        {
            // Reads duplicated from the result. A failed call and a successful call with no copies
            // both return 0.
            if (_bridge == null) return 0;
            try
            {
                if (_bridge.TryProcess("duplicate_selected", null, out JObject response))
                    return response?["result"]?["duplicated"] != null ? (int)response["result"]["duplicated"] : 0;
            }
            catch (Exception ex) { LocalLogger.Warn("CdrService", "DuplicateSelected 失败: " + ex.Message); }
            return 0;
        }

        /// <summary>按指定增量移动当前选中图元。</summary>
        public bool MoveSelected(double dx, double dy)
        {
            // dx and dy are forwarded unchanged. Their unit is whatever the host uses for
            // move_selected.
            if (_bridge == null) return false;
            try
            {
                JObject param = new JObject { ["dx"] = dx, ["dy"] = dy };
                return _bridge.TryProcess("move_selected", param, out _);
            }
            catch (Exception ex) { LocalLogger.Warn("CdrService", "MoveSelected 失败: " + ex.Message); }
            return false;
        }

        /// <summary>修改当前选中图元填充色为 CMYK。返回受影响数量；失败时返回 0。</summary>
        public int SetFillColor(int c, int m, int y, int k)
        {
            // The CMYK values are sent unchecked, and the updated count comes back from the host.
            // 0 also covers failure.
            if (_bridge == null) return 0;
            try
            {
                JObject param = new JObject { ["c"] = c, ["m"] = m, ["y"] = y, ["k"] = k };
                if (_bridge.TryProcess("set_fill_color", param, out JObject response))
                    return response?["result"]?["updated"] != null ? (int)response["result"]["updated"] : 0;
            }
            catch (Exception ex) { LocalLogger.Warn("CdrService", "SetFillColor 失败: " + ex.Message); }
            return 0;
        }

        /// <summary>清空当前选区。</summary>
        public bool ClearSelection()
        {
            // Sends clear_selection with no parameters. Any exception yields false.
            if (_bridge == null) return false;
            try { return _bridge.TryProcess("clear_selection", null, out _); }
            catch { return false; }
        }

        /// <summary>按比例拉伸当前选中图元尺寸。</summary>
        public bool StretchSelected(double factor)
        {
            // factor is forwarded unchanged. Interpreting it, for example 2.0 for double size, is
            // left to the host.
            if (_bridge == null) return false;
            try
            {
                JObject param = new JObject { ["factor"] = factor };
                return _bridge.TryProcess("stretch_selected", param, out _);
            }
            catch { return false; }
        }

        /// <summary>
        /// Groups the current selection on the host side. The result is only whether the bridge
        /// accepted the call.
        /// </summary>
        public bool GroupSelected()
        {
            if (_bridge == null) return false;
            try
            {
                return _bridge.TryProcess("group_selected", null, out _);
            }
            catch { return false; }
        }

        /// <summary>
        /// Acts on the current selection with no parameters. Any exception yields false.
        /// </summary>
        public bool ConvertToCurves()
        {
            if (_bridge == null) return false;
            try
            {
                return _bridge.TryProcess("convert_to_curves", null, out _);
            }
            catch { return false; }
        }

        // 按 shape Name 删除匹配项；失败返回 0
        public int DeleteShapesByName(string name)
        {
            // Deletes by shape name and returns the deleted count. Failures are not logged and
            // also give 0.
            if (_bridge == null) return 0;
            try
            {
                JObject param = new JObject { ["name"] = name };
                if (_bridge.TryProcess("delete_shapes_by_name", param, out JObject response))
                    return response?["result"]?["deleted"] != null ? (int)response["result"]["deleted"] : 0;
            }
            catch { }
            return 0;
        }

        /// <summary>打散当前选中物件。返回打散后选中元素数；失败 0。</summary>
        public int BreakApart()
        {
            // The returned number is the selected count after the split, not the number of pieces
            // created.
            if (_bridge == null) return 0;
            try
            {
                if (_bridge.TryProcess("break_apart", null, out JObject response))
                    return response?["result"]?["selected"] != null ? (int)response["result"]["selected"] : 0;
            }
            catch { }
            return 0;
        }

        /// <summary>统计当前选区断裂图元数量。失败抛 InvalidOperationException。</summary>
        public int BrokenElements()
        {
            // The TryProcess call is outside any try, so bridge exceptions reach the caller. Only
            // reading the count is guarded, and a malformed count gives 0.
            if (_bridge == null) return 0;
            if (_bridge.TryProcess("broken_elements", null, out JObject response))
            {
                try
                {
                    return response?["result"]?["broken"] != null ? (int)response["result"]["broken"] : 0;
                }
                catch { return 0; }
            }
            // On failure the host's own error text wins. Only when it is blank are known codes
            // mapped, and anything else gets the generic abort message.
            string serverError = response?["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(serverError)) throw new InvalidOperationException(serverError);
            string errCode = response?["error_code"]?.ToString();
            if (errCode == "E_BLOCK") throw new InvalidOperationException("统计断裂图元被阻止");
            if (errCode == "E_DISPATCH") throw new InvalidOperationException("CDR 桥接调度失败");
            throw new InvalidOperationException("纳米BridgeCDR服务中止");
        }

        /// <summary>
        /// Follows the same failure order as BrokenElements, with E_NO_SELECTION added as a known
        /// code.
        /// </summary>
        public int WeldBridges()
        {
            if (_bridge == null) return 0;
            if (_bridge.TryProcess("weld_bridges", null, out JObject response))
            {
                try
                {
                    return response?["result"]?["welded"] != null ? (int)response["result"]["welded"] : 0;
                }
                catch { return 0; }
            }
            string serverError = response?["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(serverError)) throw new InvalidOperationException(serverError);
            string errCode = response?["error_code"]?.ToString();
            if (errCode == "E_BLOCK") throw new InvalidOperationException("焊接连接点被阻止");
            if (errCode == "E_DISPATCH") throw new InvalidOperationException("CDR 桥接调度失败");
            if (errCode == "E_NO_SELECTION") throw new InvalidOperationException("未选择可焊接图元");
            throw new InvalidOperationException("纳米BridgeCDR服务中止");
        }

        /// <summary>
        /// step and eps default to 3.0 and 0.25 and are forwarded unchanged. matched is the count
        /// returned on success.
        /// </summary>
        public int NudgeSelected(string direction, double step = 3.0, double eps = 0.25)
        {
            if (_bridge == null) return 0;
            JObject param = new JObject
            {
                ["direction"] = direction,
                ["step"] = step,
                ["eps"] = eps
            };
            if (_bridge.TryProcess("nudge_selected", param, out JObject response))
            {
                try
                {
                    return response?["result"]?["matched"] != null ? (int)response["result"]["matched"] : 0;
                }
                catch { return 0; }
            }
            // E_NO_MATCH is specific to this command: nothing qualified to move. It is checked
            // before the dispatch and selection codes.
            string serverError = response?["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(serverError)) throw new InvalidOperationException(serverError);
            string errCode = response?["error_code"]?.ToString();
            if (errCode == "E_BLOCK") throw new InvalidOperationException("微移图元被阻止");
            if (errCode == "E_NO_MATCH") throw new InvalidOperationException("未找到可微移的图元");
            if (errCode == "E_DISPATCH") throw new InvalidOperationException("CDR 桥接调度失败");
            if (errCode == "E_NO_SELECTION") throw new InvalidOperationException("未选择可微移图元");
            throw new InvalidOperationException("纳米BridgeCDR服务中止");
        }

        public bool SetManualBridgeMode(bool enabled, double boundsMargin)
        {
            // Unlike most methods, a missing bridge throws here instead of returning a default.
            if (_bridge == null) throw new InvalidOperationException("桥接未连接");
            JObject param = new JObject
            {
                ["enabled"] = enabled,
                ["bounds_margin"] = boundsMargin
            };
            _bridge.TryProcess("set_manual_bridge_mode", param, out JObject response);
            // The TryProcess return value is ignored. Success requires ok to be a JSON boolean
            // true, so a string "true" or a missing ok goes to the error path.
            bool ok = response?["ok"]?.Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)response["ok"];
            // The registry is updated only after the host confirms, so the local record follows
            // the host's state.
            if (ok) { BridgeModeRegistry.SetManualMode(CdrPid, enabled); return true; }
            string serverError = response?["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(serverError)) throw new InvalidOperationException(serverError);
            string errCode = response?["error_code"]?.ToString();
            if (errCode == "E_PARAM_FAIL") throw new InvalidOperationException("手动连接模式参数无效");
            if (errCode == "E_DISPATCH") throw new InvalidOperationException("CDR 桥接调度失败");
            if (errCode == "E_NO_SELECTION") throw new InvalidOperationException("未选择可连接图元");
            throw new InvalidOperationException("纳米BridgeCDR服务中止");
        }

        public bool StartManualBridgeGetArea(double boundsMargin, int cdrPid)
        {
            // The cdrPid argument is sent as given and may differ from this instance's _cdrPid.
            if (_bridge == null) throw new InvalidOperationException("桥接未连接");
            JObject param = new JObject
            {
                ["bounds_margin"] = boundsMargin,
                ["cdr_pid"] = cdrPid
            };
            _bridge.TryProcess("start_manual_bridge_get_area", param, out JObject response);
            bool ok = response?["ok"]?.Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)response["ok"];
            if (ok) return true;
            string serverError = response?["error"]?.ToString();
            // There is no code mapping here: any failure throws the server error text or the
            // generic abort message.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(serverError) ? "纳米BridgeCDR服务中止" : serverError);
        }

        public string MarkBridges(string rejectedJson)
        {
            if (_bridge == null) throw new InvalidOperationException("桥接未连接");
            JObject parsedRejected;
            // Blank or unparseable input becomes an empty object, which is then sent as the entire
            // parameter set.
            try { parsedRejected = string.IsNullOrWhiteSpace(rejectedJson) ? new JObject() : JObject.Parse(rejectedJson); }
            catch { parsedRejected = new JObject(); }
            JObject param = parsedRejected;
            _bridge.TryProcess("mark_bridges", param, out JObject response);
            bool ok = response?["ok"]?.Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)response["ok"];
            // On success it returns the result JSON, or "{}" when ok is true but result is
            // missing.
            if (ok) return response["result"]?.ToString() ?? "{}";
            string serverError = response?["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(serverError)) throw new InvalidOperationException(serverError);
            string errCode = response?["error_code"]?.ToString();
            if (errCode == "E_BLOCK") throw new InvalidOperationException("标记连接点被阻止");
            if (errCode == "E_DISPATCH") throw new InvalidOperationException("CDR 桥接调度失败");
            if (errCode == "E_NO_SELECTION") throw new InvalidOperationException("未选择可标记图元");
            throw new InvalidOperationException("纳米BridgeCDR服务中止");
        }

        public int FixInnerHoles(string fileId)
        {
            // -1 marks both a missing bridge and a success without a filled field. Refused calls
            // throw instead.
            if (_bridge == null) return -1;
            JObject param = new JObject { ["file_id"] = fileId ?? "" };
            if (_bridge.TryProcess("fix_inner_holes", param, out JObject response))
            {
                try { return response?["result"]?["filled"] != null ? (int)response["result"]["filled"] : -1; }
                catch { return -1; }
            }
            string serverError = response?["error"]?.ToString();
            if (!string.IsNullOrWhiteSpace(serverError)) throw new InvalidOperationException(serverError);
            string errCode = response?["error_code"]?.ToString();
            if (errCode == "E_BLOCK") throw new InvalidOperationException("修复内孔被阻止");
            if (errCode == "E_DISPATCH") throw new InvalidOperationException("CDR 桥接调度失败");
            throw new InvalidOperationException("纳米BridgeCDR服务中止");
        }

        public string CharSplitPrepare()
        {
            // Returns the response text only when the call succeeds. Otherwise, and on any
            // exception, it returns null.
            if (_bridge == null) return null;
            try
            {
                if (_bridge.TryProcess("char_split_prepare", null, out JObject response))
                {
                    return response?.ToString();
                }
            }
            catch { }
            return null;
        }

        public bool CharSplitApply(string parametersJson)
        {
            if (_bridge == null) return false;
            try
            {
                // A null or malformed string throws here, inside the try, so the call ends as
                // false without the command being sent.
                JObject param = JObject.Parse(parametersJson);
                return _bridge.TryProcess("char_split_apply", param, out _);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"CharSplitApply 调用失败 PID={_cdrPid}: {ex.Message}");
                return false;
            }
        }

        public int SmartGroup(double distanceMm)
        {
            // -1 means no bridge, a refused call or an exception. A successful call without groups
            // gives 0, so the two cases stay distinct.
            if (_bridge == null) return -1;
            try
            {
                JObject param = new JObject { ["distance_mm"] = distanceMm };
                if (_bridge.TryProcess("smart_group", param, out JObject response))
                {
                    return response?["result"]?["groups"] != null ? (int)response["result"]["groups"] : 0;
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"SmartGroup 调用失败 PID={_cdrPid}: {ex.Message}");
            }
            return -1;
        }

        public int SetTextFont(string fontName)
        {
            // Uses the same return convention as SmartGroup: -1 for failure and 0 when updated is
            // missing after success.
            if (_bridge == null) return -1;
            try
            {
                JObject param = new JObject { ["font_name"] = fontName };
                if (_bridge.TryProcess("set_text_font", param, out JObject response))
                {
                    return response?["result"]?["updated"] != null ? (int)response["result"]["updated"] : 0;
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"SetTextFont 调用失败 PID={_cdrPid}: {ex.Message}");
            }
            return -1;
        }

        public bool CreateText(string text, double left, double bottom, string fontName, double charHeight, bool bold = false, double justify = 0, double rotation = 0)
        {
            if (_bridge == null) return false;
            try
            {
                // All text settings are sent unchecked. bold, justify and rotation default to
                // false, 0 and 0.
                JObject param = new JObject
                {
                    ["text"] = text,
                    ["left"] = left,
                    ["bottom"] = bottom,
                    ["font_name"] = fontName,
                    ["char_height"] = charHeight,
                    ["bold"] = bold,
                    ["justify"] = justify,
                    ["rotation"] = rotation
                };
                // Only acceptance matters here: the response body is not read.
                bool ok = _bridge.TryProcess("create_text", param, out JObject response);
                return ok;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"CreateText 调用失败 PID={_cdrPid}: {ex.Message}");
                return false;
            }
        }

        public string ExportForOcr(string filePath)
        {
            if (_bridge == null) return null;
            try
            {
                // Returns the response text only on success. Failures log exceptions and give
                // null.
                JObject param = new JObject { ["file_path"] = filePath };
                if (_bridge.TryProcess("export_for_ocr", param, out JObject response))
                    return response?.ToString();
            }
            catch (Exception ex) { LocalLogger.Warn("CdrService", $"ExportForOcr 调用失败 PID={_cdrPid}: {ex.Message}"); }
            return null;
        }

        public string ContourPrepare()
        {
            if (_bridge == null) return null;
            try
            {
                // The TryProcess result is ignored, so whatever response exists is returned even
                // on failure.
                _bridge.TryProcess("contour_prepare", null, out JObject response);
                return response?.ToString();
            }
            catch { return null; }
        }

        public bool ContourApply(string parametersJson)
        {
            if (_bridge == null) return false;
            try
            {
                // The parameter string must be a JSON object. Anything else throws, is logged, and
                // yields false.
                JObject param = JObject.Parse(parametersJson);
                return _bridge.TryProcess("contour_apply", param, out _);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"ContourApply 调用失败 PID={_cdrPid}: {ex.Message}");
                return false;
            }
        }

        public string ContourTrace(string parametersJson)
        {
            if (_bridge == null) return null;
            try
            {
                JObject param = JObject.Parse(parametersJson);
                // Like ContourPrepare, it returns any response body whether or not TryProcess
                // succeeded.
                _bridge.TryProcess("contour_trace", param, out JObject response);
                return response?.ToString();
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"ContourTrace 调用失败 PID={_cdrPid}: {ex.Message}");
                return null;
            }
        }

        public bool BreakPngApply(string parametersJson)
        {
            if (_bridge == null) return false;
            try
            {
                // Handles input like ContourApply: unparseable parameters are logged and return
                // false without sending.
                JObject param = JObject.Parse(parametersJson);
                return _bridge.TryProcess("break_png_apply", param, out _);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", $"BreakPngApply 调用失败 PID={_cdrPid}: {ex.Message}");
                return false;
            }
        }

        public bool ResizeSelected(double width, double height)
        {
            if (_bridge == null) return false;
            try
            {
                // width and height are forwarded unchanged in the host's unit. The response is not
                // read.
                JObject param = new JObject { ["width"] = width, ["height"] = height };
                bool ok = _bridge.TryProcess("resize_selected", param, out JObject response);
                return ok;
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CdrService", "ResizeSelected 调用失败: " + ex.Message);
                return false;
            }
        }
    }
}
