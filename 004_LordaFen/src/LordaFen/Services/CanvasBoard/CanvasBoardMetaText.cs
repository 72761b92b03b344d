using System;
using System.Collections.Generic;
using System.Globalization;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// Text shown under a saved board's name and in title areas, kept in one place so the
    /// copy and the format stay the same across call sites.
    /// </summary>
    public static class CanvasBoardMetaText
    {
        /// <summary>List row meta, e.g. "3 个对象 · 2026-05-12 16:00"; <c>null</c>
        /// for a null <paramref name="info"/>.</summary>
        public static string ListRow(CanvasBoardInfo info)
        {
            if (info == null) return null;
            // A board never saved leaves the time part empty, giving "3 个对象 · ".
            return string.Format(CultureInfo.InvariantCulture, "{0} 个对象 · {1}", info.ObjectCount, FormatSavedAt(info.SavedAtUtc));
        }

        /// <summary>Gallery card meta: the save time in local time, or a "not saved" text
        /// for a missing board or one without a save time.</summary>
        public static string GalleryCard(CanvasBoardInfo info)
        {
            // DateTime.MinValue marks a board with no save time.
            if (info == null || info.SavedAtUtc == DateTime.MinValue) return "未保存";
            return "保存于 " + info.SavedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>Title text: an empty board wins over selection; a single selected object
        /// shows its name and size; anything else shows the board's object count.</summary>
        public static string Title(CanvasScene scene, IReadOnlyList<CanvasObject> selected)
        {
            // Checked before the selection, so an empty board shows 空 even when a selection list
            // is passed; a null scene counts as empty.
            if (scene == null || scene.Count == 0) return "空";
            if (selected != null && selected.Count == 1)
            {
                CanvasObject o = selected[0];
                // Invariant culture keeps a dot decimal in sizes, e.g. "Photo 320×240.5".
                return string.Format(CultureInfo.InvariantCulture, "{0} {1}×{2}", o.Name, o.Width, o.Height);
            }
            return string.Format(CultureInfo.InvariantCulture, "{0} 个对象", scene.Count);
        }

        private static string FormatSavedAt(DateTime savedAtUtc)
            => savedAtUtc == DateTime.MinValue
                ? string.Empty
                : savedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}
