/*
 * Lands the outcome of a generation task on the canvas image cards whose PendingTaskId matches
 * that task. ApplyAsync finds those cards. On a failed or empty outcome it only clears their
 * pending marker. Otherwise each card picks a result item by its role, checks the URL and
 * downloads the bytes, and WriteFileAsync writes them to disk and swaps the card's image. Most
 * failures come back as a LandingResult instead of an exception, and ResolveAndFetchAsync clears
 * the pending marker whenever a card does not land. Path resolution, downloading and pixel-size
 * decoding go through the three constructor delegates. File writing and thumbnail invalidation
 * happen here directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using LordaFen.Common;
using LordaFen.Utils;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// 待出结果落地的"纯逻辑引擎"（无状态）。
    /// 输入：画布对象列表 + taskId + 状态 + 结果列表；输出：对每个目标卡片的落地结果。
    /// 注入 IO 委托（resolveImagePath / fetchBytes / readPixelSize），从而可在无 WPF
    /// 渲染/无网络下单测。失败时把卡片的占位状态清除并返回 Unlocked / Failed。
    /// </summary>
    public sealed class PendingResultLanding
    {
        /// <summary>
        /// Supplies the downloaded bytes for a result URL. ResolveAndFetchAsync turns any exception
        /// it throws into a Failed result.
        /// </summary>
        public delegate Task<byte[]> FetchBytesFunc(string url);
        /// <summary>
        /// Returns false when the written file cannot be decoded. WriteFileAsync then reports
        /// Failed and leaves the card's image unchanged.
        /// </summary>
        public delegate bool TryReadPixelSizeFunc(string path, out int width, out int height);

        /// <summary>
        /// Maps a card to the file path its result is saved under. Before writing,
        /// ImageFormatPolicy.WithDetectedExtension may change the extension of that path to match
        /// the bytes.
        /// </summary>
        private readonly Func<ImageObject, string> _resolveImagePath;
        private readonly FetchBytesFunc _fetchBytes;
        private readonly TryReadPixelSizeFunc _readPixelSize;

        public PendingResultLanding(
            Func<ImageObject, string> resolveImagePath,
            FetchBytesFunc fetchBytes,
            TryReadPixelSizeFunc readPixelSize)
        {
            // All three delegates are checked here, so later calls use them without null checks.
            if (resolveImagePath == null) throw new ArgumentNullException(nameof(resolveImagePath));
            if (fetchBytes == null) throw new ArgumentNullException(nameof(fetchBytes));
            if (readPixelSize == null) throw new ArgumentNullException(nameof(readPixelSize));
            _resolveImagePath = resolveImagePath;
            _fetchBytes = fetchBytes;
            _readPixelSize = readPixelSize;
        }

        /// <summary>
        /// 当前画布上所有仍挂着 PendingTaskId 的 taskId（去重）。
        /// 纯函数（仅遍历画布对象），不触碰 WPF / IO。
        /// </summary>
        public static List<string> PendingTaskIds(IEnumerable<CanvasObject> objects)
        {
            // Keeps the order in which each id is first seen and drops duplicates. For example,
            // cards with ids A, B, A give [A, B].
            var ids = new List<string>();
            if (objects == null) return ids;
            foreach (var o in objects)
            {
                if (o is ImageObject img && !string.IsNullOrWhiteSpace(img.PendingTaskId) &&
                    !ids.Contains(img.PendingTaskId))
                    ids.Add(img.PendingTaskId);
            }
            return ids;
        }

        /// <summary>
        /// 在画布 objects 中找出该 taskId 对应的占位卡们（可能多个==多图生成）。
        /// taskId 为空白时返回空列表。
        /// </summary>
        public static List<ImageObject> FindTargets(IEnumerable<CanvasObject> objects, string taskId)
        {
            var result = new List<ImageObject>();
            // A blank taskId returns empty, so cards with a null PendingTaskId are never matched
            // as targets.
            if (objects == null || string.IsNullOrWhiteSpace(taskId)) return result;
            foreach (var o in objects)
            {
                // Ordinal comparison requires an exact, case-sensitive id match.
                if (o is ImageObject img && string.Equals(img.PendingTaskId, taskId, StringComparison.Ordinal))
                    result.Add(img);
            }
            return result;
        }

        /// <summary>
        /// 把一次任务的最终状态应用到它的占位卡上，返回每张卡的结果（顺序与目标一致）。
        /// 终态：成功→结果槽落地；失败/取消→全部 Unlocked；无目标→单个 NoTarget。
        /// </summary>
        public async Task<IReadOnlyList<LandingResult>> ApplyAsync(
            IEnumerable<CanvasObject> objects,
            string taskId,
            TaskRunState state,
            IReadOnlyList<TaskResultItem> results)
        {
            var targets = FindTargets(objects, taskId);
            // Happens when no card still carries this taskId, for example because the cards were
            // already landed or cleared.
            if (targets.Count == 0) return new[] { LandingResult.NoTarget(taskId) };

            // 失败 / 取消 / 超时：一律明确解锁并记录原因（绝不让占位永久留下）。
            // 成功但结果为空同样视为失败（防御后端 Succeeded 却无 url 的情形）。
            if (state != TaskRunState.Succeeded || results == null || results.Count == 0)
            {
                var unlocked = new List<LandingResult>(targets.Count);
                foreach (var t in targets)
                {
                    // Once the marker is cleared, PendingTaskIds no longer reports this task for
                    // the card.
                    ClearPlaceholderState(t);
                    unlocked.Add(LandingResult.Unlocked(t, "任务未成功结束（" + state + "）"));
                }
                return unlocked;
            }

            var landed = new List<LandingResult>(targets.Count);
            // Cards are processed one after another, and the returned list keeps the same index
            // order as targets.
            for (int i = 0; i < targets.Count; i++)
                landed.Add(await ResolveAndFetchAsync(targets[i], results).ConfigureAwait(false));
            return landed;
        }

        /// <summary>
        /// 单张卡的落地主体：择取结果 → 校验 url → 解析保存路径 → 拉取字节 → 写入并换图。
        /// 任何一步失败都会清除该卡的占位状态。
        /// </summary>
        private async Task<LandingResult> ResolveAndFetchAsync(
            ImageObject target, IReadOnlyList<TaskResultItem> results)
        {
            // Cards with roles background and object each pick their own item. Cards without a
            // role all take the first non-null item, so several role-less cards land the same URL.
            TaskResultItem chosenResult = ChooseResult(target, results);
            string url = chosenResult == null ? null : chosenResult.Url;

            // Covers both a role with no matching item and an item whose Url is blank.
            if (string.IsNullOrWhiteSpace(url))
            {
                ClearPlaceholderState(target);
                return LandingResult.Unlocked(target, "槽位无 result");
            }

            // 结果槽校验：url 必须是"可落地的远端结果"（http/https）。非法/本地路径视为
            // 槽位失败 → 明确解锁、绝不当图片拉取。
            if (!TaskResultPolicy.IsUsableUrl(url))
            {
                ClearPlaceholderState(target);
                return LandingResult.Failed(target, "槽位 url 非法（非 http/https）");
            }

            string cachedPath;
            try
            {
                // A resolver exception is caught here, so only this card fails and the remaining
                // cards still run.
                cachedPath = _resolveImagePath(target);
            }
            catch (Exception ePath)
            {
                ClearPlaceholderState(target);
                return LandingResult.Failed(target, "解析保存路径失败: " + ePath.Message);
            }
            if (string.IsNullOrWhiteSpace(cachedPath))
            {
                ClearPlaceholderState(target);
                return LandingResult.Failed(target, "无有效保存路径");
            }

            // 取回远端结果图字节。任何 IO/网络异常都降级为 Failed，不向调用方抛出。
            byte[] bytes;
            try
            {
                // Because of ConfigureAwait(false), the code after this await may continue on a
                // thread-pool thread, including the later ReplaceSource call.
                bytes = await _fetchBytes(url).ConfigureAwait(false);
            }
            catch (Exception eFetch)
            {
                ClearPlaceholderState(target);
                return LandingResult.Failed(target, "拉取结果图字节失败/超时: " + eFetch.Message);
            }
            if (bytes == null || bytes.Length == 0)
            {
                ClearPlaceholderState(target);
                return LandingResult.Failed(target, "拉取到的图片字节为空");
            }

            // WriteFileAsync never clears the marker itself. That happens here, so WriteAsync
            // leaves PendingTaskId untouched when it fails.
            var landedResult = await WriteFileAsync(target, bytes, cachedPath).ConfigureAwait(false);
            if (landedResult.Kind != LandingKind.Landed)
                ClearPlaceholderState(target);
            return landedResult;
        }

        /// <summary>
        /// 按占位卡的 <see cref="ImageObject.PendingRole"/>（结果槽角色）择取结果：
        ///   1) 有角色 → 取该角色（忽略大小写）的结果，找不到返回 null；
        ///   2) 无角色 → 取第一个非空结果。
        /// 纯函数（无 IO）。
        /// </summary>
        private static TaskResultItem ChooseResult(ImageObject target, IReadOnlyList<TaskResultItem> results)
        {
            // ApplyAsync has already rejected a null or empty results list before this is reached.
            string role = target == null ? null : target.PendingRole;
            if (!string.IsNullOrWhiteSpace(role))
            {
                for (int i = 0; i < results.Count; i++)
                {
                    // The match ignores case, so an item with role "Background" matches a card
                    // with role "background".
                    if (results[i] != null && string.Equals(results[i].Role, role, StringComparison.OrdinalIgnoreCase))
                        return results[i];
                }
                // A card with a role does not fall back to other items: no matching role means
                // null.
                return null;
            }
            for (int i = 0; i < results.Count; i++)
            {
                if (results[i] != null)
                    return results[i];
            }
            return null;
        }

        /// <summary>
        /// 把已有字节直接落地到目标卡：解析保存路径后写入并换图。
        /// </summary>
        public async Task<LandingResult> WriteAsync(ImageObject target, byte[] bytes)
        {
            // 规则：无目标 / 无字节 / 无保存路径 → 直接失败
            if (target == null)
                return LandingResult.Failed(null, "目标为空");
            // Unlike ResolveAndFetchAsync, the failure paths here do not touch the card's
            // PendingTaskId.
            if (bytes == null || bytes.Length == 0)
                return LandingResult.Failed(target, "字节为空");

            string cachedPath;
            try
            {
                cachedPath = _resolveImagePath(target);
            }
            catch (Exception ePath)
            {
                return LandingResult.Failed(target, "解析保存路径失败: " + ePath.Message);
            }
            if (string.IsNullOrWhiteSpace(cachedPath))
                return LandingResult.Failed(target, "无有效保存路径");

            return await WriteFileAsync(target, bytes, cachedPath).ConfigureAwait(false);
        }

        /// <summary>
        /// 单张卡就地替换主体：先按真实格式修正文件名后缀，把字节落盘（临时文件 + 先删后 Move），
        /// 随后 <see cref="ThumbnailLoader.Invalidate"/> 防止读到旧图的缩略缓存，
        /// 读出像素尺寸后经 <see cref="ImageObject.ReplaceSource"/> 换图。
        /// </summary>
        private async Task<LandingResult> WriteFileAsync(ImageObject target, byte[] bytes, string path)
        {
            // The extension may change here. Both existed and the path returned in Landed refer to
            // this adjusted path.
            path = ImageFormatPolicy.WithDetectedExtension(path, bytes);
            // Checked before writing, so Landed can tell an overwrite apart from a newly created
            // file.
            bool existed = File.Exists(path);
            try
            {
                // The disk work runs on the thread pool so the caller's thread is not blocked.
                await Task.Run(new Action(() =>
                {
                    // 规则：目标目录不存在 → 自动创建
                    string dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    // The GUID makes each temp name unique. The full bytes are written to the temp
                    // file before the old file is touched, so a failed write leaves the existing
                    // file in place.
                    string tmp = path + ".land." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllBytes(tmp, bytes);
                    // File.Move(string, string) throws if the destination exists, which is why the
                    // old file is deleted first.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                })).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return LandingResult.Failed(target, "写入/落地失败: " + ex.Message);
            }

            // 释放可能已缓存的旧图（含占位）。
            ThumbnailLoader.Invalidate(path);

            int w, h;
            // The size is read from the newly written file, after its cached thumbnail has been
            // dropped.
            if (!_readPixelSize(path, out w, out h))
                return LandingResult.Failed(target, "无法解码落地图的像素尺寸");

            // The card switches to the new file only after its pixel size has been decoded.
            target.ReplaceSource(path, w, h);
            return LandingResult.Landed(target, path, existed);
        }

        private static void ClearPlaceholderState(ImageObject target)
        {
            // Only the task marker is cleared. PendingRole keeps its value.
            target.PendingTaskId = null;
        }
    }
}
