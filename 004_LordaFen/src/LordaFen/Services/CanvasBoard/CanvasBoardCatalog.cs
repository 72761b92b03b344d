using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using SilverUtil.Logging;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// The boards under the storage root: one folder per board, each read through a
    /// <see cref="CanvasBoardStore"/>. Lists, creates, opens, renames and deletes them.
    /// </summary>
    public sealed class CanvasBoardCatalog
    {
        private readonly string rootFolderPath;

        /// <summary>The same root as the parameterless <see cref="CanvasBoardStore"/>.</summary>
        public CanvasBoardCatalog()
            : this(string.IsNullOrWhiteSpace(CanvasBoardStore.DefaultRootOverride)
                ? new SilverUtil.SilverPathUtil.SilverRootPath().RootFolderPath : CanvasBoardStore.DefaultRootOverride) { }

        public CanvasBoardCatalog(string rootFolderPath)
        {
            if (string.IsNullOrWhiteSpace(rootFolderPath)) throw new ArgumentException("rootFolderPath");
            this.rootFolderPath = rootFolderPath;
        }

        private string BoardsRoot => CanvasBoardStore.BoardsRootOf(this.rootFolderPath);

        /// <summary>Starts a new board under a fresh id and writes its (empty) board file.</summary>
        public CanvasBoardInfo CreateNew(string name)
        {
            CanvasBoardStore store = new CanvasBoardStore(this.rootFolderPath, null);
            CanvasBoardSnapshot snapshot = new CanvasBoardSnapshot();
            snapshot.Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            if (!store.Save(snapshot)) throw new IOException("board.json save failure: " + store.BoardFilePath);
            return this.Find(store.BoardId);
        }

        public bool Exists(string boardId)
        {
            return !string.IsNullOrWhiteSpace(boardId) && Directory.Exists(Path.Combine(this.BoardsRoot, boardId));
        }

        public CanvasBoardStore Open(string boardId)
        {
            return new CanvasBoardStore(this.rootFolderPath, boardId);
        }

        /// <summary>Every board folder, the most recently saved first.</summary>
        public List<CanvasBoardInfo> List()
        {
            List<CanvasBoardInfo> boards = new List<CanvasBoardInfo>();
            if (!Directory.Exists(this.BoardsRoot)) return boards;
            foreach (string folder in Directory.GetDirectories(this.BoardsRoot))
            {
                CanvasBoardInfo info = this.Find(Path.GetFileName(folder));
                if (info != null) boards.Add(info);
            }
            return boards.OrderByDescending(b => b.SavedAtUtc).ToList();
        }

        /// <summary>The summary of one board; <c>null</c> when its folder does not exist.</summary>
        public CanvasBoardInfo Find(string boardId)
        {
            if (!this.Exists(boardId)) return null;
            CanvasBoardStore store = this.Open(boardId);
            CanvasBoardInfo info = new CanvasBoardInfo { BoardId = boardId, FolderPath = store.BoardFolderPath };
            try
            {
                if (!File.Exists(store.BoardFilePath)) return info;
                CanvasBoardFileDto file = JsonConvert.DeserializeObject<CanvasBoardFileDto>(File.ReadAllText(store.BoardFilePath, Encoding.UTF8));
                if (file == null) return info;
                info.Name = file.Name;
                DateTime saved;
                if (DateTime.TryParse(file.SavedAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out saved))
                    info.SavedAtUtc = DateTime.SpecifyKind(saved, DateTimeKind.Utc);
                if (file.Objects == null) return info;
                foreach (CanvasObjectDto dto in file.Objects)
                {
                    if (dto == null || dto.Image == null) continue;
                    info.ObjectCount++;
                    string path = store.ResolveImagePath(dto.Image.LocalFile);
                    // The cover is the first image whose file is still there.
                    if (info.CoverPath == null && path != null && File.Exists(path)) info.CoverPath = path;
                }
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CanvasBoardCatalog", "board.json read failure: " + boardId + " — " + ex.Message);
            }
            return info;
        }

        /// <summary>Renames through the canvas window when it has this board open, else in the
        /// board file.</summary>
        public bool Rename(string boardId, string name)
        {
            if (!this.Exists(boardId)) return false;
            Func<string, string, bool> renameOpen = CanvasBoardEditingSession.RenameOpenBoard;
            if (CanvasBoardEditingSession.IsOpen(boardId) && renameOpen != null) return renameOpen(boardId, name);
            return this.Open(boardId).RenameBoard(name);
        }

        /// <summary>Closes the board in the canvas window when it is open there, then deletes its
        /// folder.</summary>
        public bool Delete(string boardId)
        {
            if (!this.Exists(boardId)) return false;
            Func<string, bool> closeOpen = CanvasBoardEditingSession.CloseOpenBoard;
            if (CanvasBoardEditingSession.IsOpen(boardId) && closeOpen != null) closeOpen(boardId);
            try
            {
                Directory.Delete(Path.Combine(this.BoardsRoot, boardId), true);
            }
            catch (Exception ex)
            {
                LocalLogger.Warn("CanvasBoardCatalog", "board delete failure: " + boardId + " — " + ex.Message);
                return false;
            }
            CanvasBoardEditingSession.Clear(boardId);
            Action deleted = CanvasBoardEditingSession.BoardDeleted;
            if (deleted != null) deleted();
            return true;
        }
    }
}
