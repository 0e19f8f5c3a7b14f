/*
 * Turns file paths into associated-icon bitmaps and caches each result, including null for a
 * missing file, with keys compared ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace SwiftTune
{
    /// <summary>从路径里取关联的图标，有缓存。</summary>
    static class IconCache
    {
        static Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);

        public static Bitmap Get(string path)
        {
            if (path == null || path.Length == 0) return null;
            try
            {
                Bitmap b;
                if (cache.TryGetValue(path, out b)) return b;
                // A missing file is cached as null, so later calls skip the disk check; after an
                // exception nothing is cached and the next call tries again.
                if (!File.Exists(path)) { cache[path] = null; return null; }
                using (Icon ic = Icon.ExtractAssociatedIcon(path))
                    b = ic == null ? null : ic.ToBitmap();
                cache[path] = b;
                return b;
            }
            catch { return null; }
        }
    }
}
