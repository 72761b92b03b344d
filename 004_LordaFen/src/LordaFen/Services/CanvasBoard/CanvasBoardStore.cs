/*
 * Reads and writes one board folder: a JSON board file plus image files stored beside it. Load
 * turns the file into a CanvasBoardFileDto, checks its schema version, then ApplyFile and
 * ReadObject build ImageObjects into a snapshot and count the entries they drop. Save rebuilds the
 * whole file from a snapshot through ToFileDto and ToDto. UpsertObject and RenameBoard re-read the
 * existing file and change one object or only the name. All three writes go through
 * WriteBoardFile, which writes a temp file first and then swaps it in. The board id and both paths
 * are fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LordaFen.Common;
using LordaFen.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SilverUtil.Logging;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// Reads and writes a single board folder under the boards root: the board file plus
    /// one image file per image object.
    /// </summary>
    public sealed class CanvasBoardStore
    {
        /// <summary>
        /// Load and UpsertObject refuse files whose version is above this instead of reading them
        /// in part.
        /// </summary>
        private const int CurrentSchemaVersion = 1;
        private readonly string boardFolderPath;
        private readonly string boardFilePath;
        /// <summary>
        /// Static, so one override applies to every parameterless construction in the process.
        /// </summary>
        private static string defaultRootOverride;
        private string boardId;

        /// <param name="rootFolderPath">the storage root.</param>
        /// <param name="boardId">folder name under the boards root; a blank value starts a brand-new
        /// board with a freshly generated id.</param>
        public CanvasBoardStore(string rootFolderPath, string boardId)
        {
            // Only the root is checked here; a blank board id is not an error and gets a freshly
            // generated one instead.
            if (string.IsNullOrWhiteSpace(rootFolderPath)) throw new ArgumentException("贴图功能的路径有问题", nameof(rootFolderPath));
            this.SetBoardId(string.IsNullOrWhiteSpace(boardId) ? NewBoardId() : boardId);
            // Folder is root/Folder/BoardsFolder/boardId. The board file sits inside it under
            // BoardFileName.
            this.boardFolderPath = Path.Combine(BoardsRootOf(rootFolderPath), this.BoardId);
            this.boardFilePath = Path.Combine(this.boardFolderPath, CanvasBoardFileFormat.BoardFileName);
        }

        /// <summary>Resolves the root through <see cref="DefaultRootOverride"/> when one is set,
        /// else the machine's own root path; starts a brand-new board.</summary>
        public CanvasBoardStore() : this(string.IsNullOrWhiteSpace(DefaultRootOverride)
            ? new SilverUtil.SilverPathUtil.SilverRootPath().RootFolderPath : DefaultRootOverride, null) { }

        public static string BoardsRootOf(string rootFolderPath) => Path.Combine(rootFolderPath, CanvasBoardPaths.Folder, CanvasBoardPaths.BoardsFolder);

        /// <summary>When non-empty, the parameterless constructor resolves its root from here
        /// instead of the machine's own root path.</summary>
        public static string DefaultRootOverride { get => defaultRootOverride; set => defaultRootOverride = value; }
        /// <summary>
        /// Read-only from outside; set once, in the constructor.
        /// </summary>
        public string BoardId { get => this.boardId; }
        private void SetBoardId(string id) => this.boardId = id;
        public string BoardFolderPath { get => this.boardFolderPath; }
        public string BoardFilePath { get => this.boardFilePath; }

        /// <summary>Where a given image object's raster lives inside the board folder.</summary>
        public string ImageFilePath(string objectId, string extension)
        {
            // A blank extension defaults to ".png", and a missing leading dot is added. For
            // example, "jpg" becomes ".jpg", giving ImageFilePrefix + objectId + ".jpg" inside the
            // board folder.
            string ext = string.IsNullOrWhiteSpace(extension) ? ".png" : extension;
            if (ext[0] != '.') ext = "." + ext;
            return Path.Combine(this.boardFolderPath, CanvasBoardPaths.ImageFilePrefix + objectId + ext);
        }

        /// <summary>Loads the board on disk. A missing board file is a normal
        /// "start empty", not an error.</summary>
        public CanvasBoardLoadResult Load()
        {
            CanvasBoardLoadResult result = new CanvasBoardLoadResult();
            try
            {
                // A missing file is not logged; the result keeps the default snapshot with no
                // objects, zoom 1 and offsets 0.
                if (!File.Exists(this.boardFilePath)) { result.Status = CanvasBoardLoadStatus.Empty; return result; }
                // Malformed JSON throws here and ends in the catch below as Failed.
                CanvasBoardFileDto dto = JsonConvert.DeserializeObject<CanvasBoardFileDto>(File.ReadAllText(this.boardFilePath, Encoding.UTF8));
                // Newtonsoft returns null for empty text or a literal null.
                if (dto == null) return Fail(result, "board.json may be empty or mismatched");
                if (dto.SchemaVersion > CurrentSchemaVersion)
                    return Fail(result, "board.json version newer than this machine (serverSchemaVersion=" + dto.SchemaVersion.ToString() + ")");
                // The name is copied before objects are read, so a later exception still leaves it
                // set.
                result.Snapshot.Name = dto.Name;
                this.ApplyFile(dto, result);
                result.Status = CanvasBoardLoadStatus.Ok;
                return result;
            }
            catch (Exception ex) { return Fail(result, ex.Message); }
        }
        /// <summary>
        /// Returns the same result object. After an exception partway through ApplyFile, the
        /// snapshot keeps the objects already added even though the status is Failed.
        /// </summary>
        private static CanvasBoardLoadResult Fail(CanvasBoardLoadResult result, string reason) { result.Status = CanvasBoardLoadStatus.Failed; result.Reason = reason; LocalLogger.Error("CanvasBoardStore", "board.json load failure; " + reason); return result; }
        private void ApplyFile(CanvasBoardFileDto file, CanvasBoardLoadResult result)
        {
            CanvasBoardViewDto view;
            CanvasBoardSnapshot snapshot = result.Snapshot;
            view = file.View;
            if (view != null)
            {
                // A zoom of 0 or less becomes 1. Offsets are copied as they are. With no view
                // block at all, the snapshot keeps 1, 0, 0.
                snapshot.Zoom = view.Zoom > 0 ? view.Zoom : 1d; snapshot.Tx = view.Tx; snapshot.Ty = view.Ty;
            }
            // A file with no objects list still loads as Ok, with an empty board.
            if (file.Objects == null) return;
            CanvasObject obj;
            foreach (CanvasObjectDto dto in file.Objects)
            {
                obj = this.ReadObject(dto, result);
                // ReadObject returns null for every entry it drops; most of those it has already
                // counted as skipped.
                if (obj != null) snapshot.Objects.Add(obj);
            }
        }
        private CanvasObject ReadObject(CanvasObjectDto dto, CanvasBoardLoadResult result)
        {
            // A null entry is dropped without adding to SkippedObjects.
            if (dto == null) return null;
            // Only the image kind is read (compared ignoring case); every other kind is logged,
            // counted and dropped.
            if (!string.Equals(dto.Kind, CanvasBoardFileFormat.KindImage, StringComparison.OrdinalIgnoreCase))
            { LocalLogger.Warn("CanvasBoardStore", "skip: item unknown type: " + dto.Kind); result.SkippedObjects++; return null; }
            if (dto.Image == null)
            { LocalLogger.Warn("CanvasBoardStore", "skipped because image block missing: " + dto.Id); result.SkippedObjects++; return null; }
            string path = ResolveImagePath(dto.Image.LocalFile); bool isPending = !string.IsNullOrWhiteSpace(dto.PendingTaskId);
            // A missing or unresolvable file drops the entry only when it has no pending task; a
            // pending entry is kept even with a null path.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            { if (!isPending) { LocalLogger.Warn("CanvasBoardStore", "Image file missing, skipped this picture: " + dto.Id + " — " + dto.Image.LocalFile); result.SkippedObjects++; return null; } }
            // Both pixel sizes must be positive to build a real image. Otherwise a pending
            // placeholder is made from the name alone, and its path is recorded as planned on the
            // next line. That also happens to an entry with an existing file but a zero pixel
            // size.
            ImageObject image = (dto.Image.PixelWidth > 0 && dto.Image.PixelHeight > 0) ? new ImageObject(dto.Name, path, dto.Image.PixelWidth, dto.Image.PixelHeight) : ImageObject.CreatePending(dto.Name);
            if (!(dto.Image.PixelWidth > 0 && dto.Image.PixelHeight > 0)) image.SetPlannedPath(path);
            // Restoring the saved id lets a later UpsertObject find and replace this same entry.
            image.RestoreId(dto.Id); image.X = dto.X; image.Y = dto.Y;
            // A saved display size is applied only when both sides are positive; otherwise the
            // ImageObject keeps the size it was built with.
            if (dto.Width > 0 && dto.Height > 0) { image.Width = dto.Width; image.Height = dto.Height; }
            image.IsLocked = dto.IsLocked; image.IsVisible = dto.IsVisible; image.ParentId = dto.ParentId; image.PendingTaskId = dto.PendingTaskId; image.PendingRole = dto.PendingRole; image.ArtifactId = dto.Image.ArtifactId;
            return image;
        }
        /// <summary>
        /// Blank gives null. A relative name is joined to the board folder, so "a.png" becomes the
        /// board folder plus a.png. A rooted path is returned unchanged.
        /// </summary>
        internal string ResolveImagePath(string localFile)
        {
            if (string.IsNullOrWhiteSpace(localFile)) return null;
            if (!Path.IsPathRooted(localFile)) return Path.Combine(this.boardFolderPath, localFile);
            return localFile;
        }

        /// <summary>Writes the whole snapshot, replacing the board file. Returns <c>true</c>
        /// when the file was written.</summary>
        public bool Save(CanvasBoardSnapshot snapshot)
        {
            // A null snapshot returns false without logging or writing.
            if (snapshot == null) return false;
            // Serialization faults land in the catch below; WriteBoardFile catches and logs its
            // own.
            try { return this.WriteBoardFile(JsonConvert.SerializeObject(this.ToFileDto(snapshot), Formatting.Indented)); }
            catch (Exception ex) { LocalLogger.Error("CanvasBoardStore", "board.json save failure；" + ex.Message); return false; }
        }

        /// <summary>
        /// Re-reads the board file, inserts or replaces the one given object, and rewrites the
        /// file without touching the view transform.
        /// <para>Returns <c>false</c> instead of creating the board when the board folder is
        /// gone, so a deleted board is not brought back with a single object.</para>
        /// </summary>
        /// <returns><c>true</c> when the board file was rewritten.</returns>
        public bool UpsertObject(CanvasObject obj)
        {
            if (obj == null) return false;
            CanvasObjectDto dto = this.ToDto(obj);
            // ToDto gives null for anything that is not an ImageObject, so such objects are never
            // upserted.
            if (dto == null) return false;
            if (!Directory.Exists(this.boardFolderPath))
            {
                LocalLogger.Warn("CanvasBoardStore", "UpsertObject skipped, board folder gone: " + this.BoardId);
                return false;
            }
            try
            {
                CanvasBoardFileDto file = null;
                if (File.Exists(this.boardFilePath))
                {
                    file = JsonConvert.DeserializeObject<CanvasBoardFileDto>(File.ReadAllText(this.boardFilePath, Encoding.UTF8));
                    // An unreadable or newer file returns false and is left as it is;
                    // deserialization exceptions go to the catch below.
                    if (file == null || file.SchemaVersion > CurrentSchemaVersion) return false;
                }
                // With the folder present but no file yet, a new file starts with a default view,
                // version 1 and no name.
                if (file == null) file = new CanvasBoardFileDto { BoardId = this.BoardId, View = new CanvasBoardViewDto(), Objects = new List<CanvasObjectDto>() };
                if (file.Objects == null) file.Objects = new List<CanvasObjectDto>();
                int found = -1;
                for (int i = 0; i < file.Objects.Count; i++)
                {
                    // Ordinal id match on the first equal entry, skipping null entries.
                    if (file.Objects[i] != null && string.Equals(file.Objects[i].Id, dto.Id, StringComparison.Ordinal))
                    { found = i; break; }
                }
                // A replaced entry keeps its position; a new one is appended, so it comes last in
                // the object list.
                if (found >= 0) file.Objects[found] = dto; else file.Objects.Add(dto);
                file.SavedAtUtc = DateTime.UtcNow.ToString("o");
                return this.WriteBoardFile(JsonConvert.SerializeObject(file, Formatting.Indented));
            }
            catch (Exception ex)
            {
                LocalLogger.Error("CanvasBoardStore", "board.json upsert failure；" + ex.Message);
                return false;
            }
        }
        private bool WriteBoardFile(string json)
        {
            try
            {
                // EnsureDirectory logs and swallows its own failure; if the folder still does not
                // exist, the write below throws into this catch.
                EnsureDirectory(this.boardFolderPath); string tempPath = this.boardFilePath + CanvasBoardPaths.TempSuffix;
                // UTF-8 without a byte-order mark.
                File.WriteAllText(tempPath, json, new UTF8Encoding(false));
                // The board file is swapped only after the temp file is fully written, so a failed
                // write leaves the previous board file in place. Replace is used over an existing
                // file, and Move when there is none.
                if (File.Exists(this.boardFilePath)) File.Replace(tempPath, this.boardFilePath, null);
                else File.Move(tempPath, this.boardFilePath);
                return true;
            }
            catch (Exception ex) { LocalLogger.Error("CanvasBoardStore", "board.json save failure；" + ex.Message); return false; }
        }

        /// <summary>
        /// Sets the board's own name in place — a direct edit of the board file's <c>name</c> field.
        /// Returns <c>false</c> when no board file exists yet.
        /// </summary>
        public bool RenameBoard(string name)
        {
            try
            {
                // A board that was never saved cannot be renamed, and no file is created for it.
                if (!File.Exists(this.boardFilePath)) return false;
                // Read as a JObject rather than the DTO, so every other key stays exactly as it
                // was. That includes savedAtUtc and schemaVersion, and the version is not checked
                // here. A null name is written as JSON null.
                JObject obj = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(this.boardFilePath, Encoding.UTF8));
                if (obj == null) return false;
                obj["name"] = name;
                return this.WriteBoardFile(obj.ToString(Formatting.Indented));
            }
            catch (Exception ex) { LocalLogger.Error("CanvasBoardStore", "board.json 改名失败；" + ex.Message); return false; }
        }

        /// <summary>
        /// Builds a complete new file each time: the current version, a fresh save time and the
        /// snapshot's view transform.
        /// </summary>
        private CanvasBoardFileDto ToFileDto(CanvasBoardSnapshot snapshot)
        {
            CanvasBoardFileDto file = new CanvasBoardFileDto
            {
                SchemaVersion = CurrentSchemaVersion,
                BoardId = this.BoardId,
                Name = snapshot.Name,
                SavedAtUtc = DateTime.UtcNow.ToString("o"),
                View = new CanvasBoardViewDto { Zoom = snapshot.Zoom, Tx = snapshot.Tx, Ty = snapshot.Ty },
                Objects = new List<CanvasObjectDto>(),
            };
            CanvasObjectDto dto;
            foreach (CanvasObject obj in snapshot.Objects)
            { if (obj.IsPersistable) { dto = this.ToDto(obj); if (dto != null) file.Objects.Add(dto); } }
            return file;
        }
        private CanvasObjectDto ToDto(CanvasObject obj)
        {
            if (obj == null) return null;

            CanvasObjectDto dto = new CanvasObjectDto
            {
                Id = obj.Id,
                Name = obj.Name,
                X = obj.X,
                Y = obj.Y,
                Width = obj.Width,
                Height = obj.Height,
                IsLocked = obj.IsLocked,
                IsVisible = obj.IsVisible,
                ParentId = obj.ParentId,
                PendingTaskId = obj.PendingTaskId,
                PendingRole = obj.PendingRole,
            };
            // Only ImageObject gets a kind and an image block; any other type is logged and left
            // out of the file.
            if (obj is ImageObject img)
            {
                dto.Kind = CanvasBoardFileFormat.KindImage;
                dto.Image = new CanvasImageDto
                {
                    ArtifactId = img.ArtifactId,
                    LocalFile = this.ToRelativePath(img.SourcePath),
                    PixelWidth = img.PixelWidth,
                    PixelHeight = img.PixelHeight,
                };
            }
            else
            {
                LocalLogger.Warn("CanvasBoardStore", "skip: not yet persistable : " + obj.GetType().Name);
                return null;
            }
            return dto;
        }
        /// <summary>
        /// A path inside the board folder is stored relative, so the board folder plus img.png
        /// becomes "img.png". Anything outside the folder, and any path that GetFullPath rejects,
        /// is returned unchanged.
        /// </summary>
        private string ToRelativePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                string fullPath = Path.GetFullPath(path); string folder = Path.GetFullPath(this.boardFolderPath);
                if (fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return fullPath.Substring(folder.Length).TrimStart('\\', '/');
            }
            catch { }
            return path;
        }

        /// <summary>Generates a fresh, path-safe board folder name.</summary>
        internal static string NewBoardId() => CanvasBoardPaths.BoardIdPrefix + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Failure is only logged, never thrown; the caller's next file operation reports it.
        /// </summary>
        private static void EnsureDirectory(string directory)
        {
            try { if (!Directory.Exists(directory)) Directory.CreateDirectory(directory); }
            catch (Exception ex) { LocalLogger.Warn("CanvasBoardStore", "CreateDirectory: " + directory + " — " + ex.Message); }
        }
    }
}
