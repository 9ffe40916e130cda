using System;
using System.IO;

namespace PokeTrainer
{
    internal static class OldCopies
    {
        // r2modman installs to a fresh folder per update, so stale copies pile up and writers
        // can grab the wrong file - keep only the copy that just loaded
        public static void Clean(string self)
        {
            try
            {
                // Trailing separators are trimmed so TopFolder's Substring starts exactly at the
                // separator after the root.
                string root = Path.GetFullPath(BepInEx.Paths.PluginPath).TrimEnd('\\', '/');
                self = Path.GetFullPath(self);
                var selfInfo = new FileInfo(self);
                string keep = TopFolder(root, self);
                foreach (var dll in Directory.GetFiles(root, "PokeTrainer.dll", SearchOption.AllDirectories))
                {
                    var full = Path.GetFullPath(dll);
                    // The copy that just loaded is never touched.
                    if (string.Equals(full, self, StringComparison.OrdinalIgnoreCase)) continue;
                    if (full.IndexOf("Vantrell", StringComparison.OrdinalIgnoreCase) >= 0) continue;  // other mods' copies aren't ours to touch
                    var info = new FileInfo(full);
                    // A newer file is left alone even though it is a duplicate.
                    if (info.LastWriteTimeUtc > selfInfo.LastWriteTimeUtc) { Plugin.Log.LogWarning("A newer Pokemon Master copy is at " + full + " - leaving it."); continue; }
                    string top = TopFolder(root, full);
                    // A copy in the loaded copy's top folder, or directly in the plugins root,
                    // loses only the file. Any other copy loses its whole top folder.
                    bool ours = top == null || string.Equals(top, keep, StringComparison.OrdinalIgnoreCase);
                    try
                    {
                        // One failed delete is logged and the scan moves on to the next file.
                        if (ours) File.Delete(full); else Directory.Delete(top, true);
                        Plugin.Log.LogInfo("Removed old Pokemon Master copy: " + (ours ? full : top));
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Couldn't remove old copy " + full + ": " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Old-copy cleanup skipped: " + e.Message); }
        }

        // First path segment under root ("X" for X/..., null if the dll sits in the root itself)
        static string TopFolder(string root, string file)
        {
            // Assumes file lies under root. For root/Foo/bar/PokeTrainer.dll the result is
            // root/Foo.
            string rest = file.Substring(root.Length).TrimStart('\\', '/');
            int i = rest.IndexOfAny(new[] { '\\', '/' });
            return i < 0 ? null : Path.Combine(root, rest.Substring(0, i));
        }
    }
}
