using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;

namespace Examination;

// Reads local pallet manifests and indexes crates by title, so a name can be resolved
// to an avatar or spawnable crate barcode. Three roots:
//   - the game's own pallets  (Data/StreamingAssets/aa/StandaloneWindows64)
//   - Mods/ under the game folder
//   - Mods/ under the persistent data path
//
// A pallet.json maps each object key to its barcode and title, and lists the crates
// by reference and type.
//
// Parsed off the main thread.
public static class PalletIndex
{
    /// <summary>
    /// _scanning stops a second Scan from starting while one runs; both flags are only read or
    /// written under _lock.
    /// </summary>
    private static bool _scanned, _scanning;
    private static readonly object _lock = new();
    /// <summary>
    /// Replaced whole by ScanInternal rather than filled in place, so a reader sees either the old
    /// map or the complete new one, never a half-built one.
    /// </summary>
    private static Dictionary<string, string> _avatars = new(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, string> _spawnables = new(StringComparer.OrdinalIgnoreCase);

    public static string GamePallets
        => Path.Combine(Directory.GetCurrentDirectory(), "BONELAB_Steam_Windows64_Data",
                        "StreamingAssets", "aa", "StandaloneWindows64");

    public static string ModsFolder
        => Path.Combine(Directory.GetCurrentDirectory(), "Mods");

    public static string ModIoFolder
        => Path.Combine(UnityEngine.Application.persistentDataPath, "Mods");

    // Starts the background scan on first call; returns immediately.
    public static void Scan()
    {
        // The check and the set of _scanning happen under one lock so two callers cannot both
        // start a scan; the task itself runs outside the lock.
        lock (_lock) { if (_scanned || _scanning) return; _scanning = true; }
        // The persistent data path may be read on the main thread only, so it is read here.
        var modIoFolder = ModIoFolder;
        Task.Run(() => ScanInternal(modIoFolder));
    }

    public static bool Ready { get { lock (_lock) return _scanned; } }

    // Strips rich-text tags and trims: "<color=#FF8800>Name</color>" -> "Name".
    public static string Plain(string text)
    {
        // A null input comes back as an empty string, an empty input as itself.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        var s = text;
        int open;
        while ((open = s.IndexOf('<')) >= 0)
        {
            int close = s.IndexOf('>', open + 1);
            // An unclosed '<' ends stripping; the rest of the text is kept as is.
            if (close < 0) break;
            // Removes from '<' through '>' inclusive, e.g. "a<b>c" with open=1, close=3 removes 3
            // characters and leaves "ac".
            s = s.Remove(open, close - open + 1);
        }
        return s.Trim();
    }

    private static void ScanInternal(string modIoFolder)
    {
        // title -> barcode, for avatar crates and for spawnable crates.
        var avatars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var spawnables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var files = new List<string>();
        // Order matters: a later root overwrites an earlier title, so Mods/ under the persistent
        // data path wins over Mods/ under the game folder, which wins over the game's own pallets.
        Collect(GamePallets, files);
        Collect(ModsFolder, files);
        Collect(modIoFolder, files);

        for (int i = 0; i < files.Count; i++)
            Parse(files[i], avatars, spawnables);

        // Published only after every file is parsed, so Ready turns true with the full index in
        // place.
        lock (_lock)
        {
            _avatars = avatars;
            _spawnables = spawnables;
            _scanned = true;
            _scanning = false;
        }
    }

    private static void Collect(string root, List<string> into)
    {
        try
        {
            if (!Directory.Exists(root)) return;
            // Only the *.pallet.json manifests are listed, across all subfolders.
            foreach (var f in Directory.GetFiles(root, "*.pallet.json", SearchOption.AllDirectories))
                into.Add(f);
        }
        catch (Exception e)
        {
            // A failing root is logged and skipped; the other roots are still scanned.
            Main.Instance?.LoggerInstance.Warning("Examination: pallet scan of " + root + " failed: " + e.Message);
        }
    }

    private static void Parse(string path, Dictionary<string, string> avatars, Dictionary<string, string> spawnables)
    {
        // A broken or unreadable manifest is logged and skipped.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (!root.TryGetProperty("objects", out var objects) || objects.ValueKind != JsonValueKind.Object) return;

            // object key -> "title\nbarcode", plus every (ref, type) crate entry.
            var titles = new Dictionary<string, string>();
            var crates = new List<(string Ref, string Type)>();

            foreach (var obj in objects.EnumerateObject())
            {
                string barcode = null, title = null;
                if (obj.Value.TryGetProperty("barcode", out var barcodeValue)) barcode = barcodeValue.GetString();
                if (obj.Value.TryGetProperty("title", out var titleValue)) title = titleValue.GetString();
                // Title and barcode are packed into one string split on the first newline later; a
                // title containing a newline would be cut at that point.
                if (!string.IsNullOrEmpty(barcode)) titles[obj.Name] = (title ?? string.Empty) + "\n" + barcode;

                if (!obj.Value.TryGetProperty("crates", out var crateArray) || crateArray.ValueKind != JsonValueKind.Array) continue;
                foreach (var crate in crateArray.EnumerateArray())
                {
                    string crateRef = null, type = null;
                    if (crate.TryGetProperty("ref", out var refValue)) crateRef = refValue.GetString();
                    if (crate.TryGetProperty("type", out var typeValue)) type = typeValue.GetString();
                    // Crates missing either a ref or a type are dropped.
                    if (!string.IsNullOrEmpty(crateRef) && !string.IsNullOrEmpty(type)) crates.Add((crateRef, type));
                }
            }

            // A later entry with the same title overwrites an earlier one.
            for (int i = 0; i < crates.Count; i++)
            {
                // A crate whose ref names no object with a barcode is skipped.
                if (!titles.TryGetValue(crates[i].Ref, out var titleAndBarcode)) continue;
                int nl = titleAndBarcode.IndexOf('\n');
                if (nl < 0) continue;
                var title = titleAndBarcode.Substring(0, nl);
                var barcode = titleAndBarcode.Substring(nl + 1);
                if (string.IsNullOrEmpty(barcode)) continue;

                // Only these two exact type strings are indexed; any other crate type is ignored.
                if (crates[i].Type == "crate-avatar#0") avatars[title] = barcode;
                else if (crates[i].Type == "crate-spawnable#0") spawnables[title] = barcode;
            }
        }
        catch (Exception e)
        {
            Main.Instance?.LoggerInstance.Warning("Examination: pallet parse of " +
                Path.GetFileName(path) + " failed: " + e.Message);
        }
    }

    // The avatar crate barcode for a title.
    public static string FindAvatarBarcode(string match)
    {
        EnsureScanned();
        // May read an empty or stale map while the scan is still running; callers get null rather
        // than blocking.
        return FindIn(_avatars, match);
    }

    // The spawnable crate barcode for a title.
    public static string FindSpawnableBarcode(string match)
    {
        EnsureScanned();
        return FindIn(_spawnables, match);
    }

    // Logs every indexed title, for diagnosing a missing match.
    public static void Dump()
    {
        EnsureScanned();
        Main.Instance?.LoggerInstance.Msg("Examination pallet avatars: " + string.Join(" | ", _avatars.Keys));
        Main.Instance?.LoggerInstance.Msg("Examination pallet spawnables: " + string.Join(" | ", _spawnables.Keys));
    }

    private static void EnsureScanned()
    {
        // Starts the scan if nothing has yet; does not wait for it.
        if (!_scanned) Scan();
    }

    private static string FindIn(Dictionary<string, string> map, string match)
    {
        if (string.IsNullOrEmpty(match)) return null;
        var needle = Plain(match);

        // Exact title hit first, as given and then with tags stripped.
        if (map.TryGetValue(match, out var barcode)) return barcode;
        // Second lookup only adds something when the input carried tags.
        if (!string.IsNullOrEmpty(needle) && map.TryGetValue(needle, out barcode)) return barcode;

        // Then containment, skipping accessories such as mags, cartridges and tracers.
        foreach (var kv in map)
        {
            var title = Plain(kv.Key);
            if (string.IsNullOrEmpty(title)) continue;
            // Tests both the stripped and the raw input, so a match with tags still finds a plain
            // title.
            if (!title.Contains(needle, StringComparison.OrdinalIgnoreCase) &&
                !title.Contains(match, StringComparison.OrdinalIgnoreCase)) continue;
            // The accessory filter applies only to containment hits; an exact title match is
            // returned even for an accessory.
            if (IsAccessory(title)) continue;
            return kv.Value;
        }
        return null;
    }

    // Title-based accessory test.
    private static bool IsAccessory(string title)
    {
        return title.Contains("Mag_", StringComparison.OrdinalIgnoreCase)
            || title.Contains("Cartridge", StringComparison.OrdinalIgnoreCase)
            || title.Contains(" Case", StringComparison.OrdinalIgnoreCase)
            || title.Contains("Tracer", StringComparison.OrdinalIgnoreCase)
            || title.Contains("VFX_", StringComparison.OrdinalIgnoreCase);
    }
}
