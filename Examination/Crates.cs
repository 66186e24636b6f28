using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Warehouse;
using BoneLib;
using MelonLoader;

namespace Examination
{
    // Resolve avatar / spawnable crates off the live warehouse. FindAvatar /
    // FindSpawnable do a cache lookup, then the pallet index, then a title
    // sweep, then log.
    public static class Crates
    {
        private static bool _subscribed;
        private static bool _scanned;

        // title -> crate
        private static readonly Dictionary<string, AvatarCrate> _avatars = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, SpawnableCrate> _spawnables = new(StringComparer.OrdinalIgnoreCase);

        // Cache keyed by the exact match string passed in.
        private static readonly Dictionary<string, AvatarCrate> _avatarCache = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, SpawnableCrate> _spawnCache = new(StringComparer.OrdinalIgnoreCase);

        // Subscribes OnCrateAdded once the warehouse is up; Tick retries until then.
        public static void Ensure()
        {
            if (_subscribed || AssetWarehouse.Instance == null) return;
            AssetWarehouse.Instance.OnCrateAdded += OnCrateAdded;
            _subscribed = true;
        }

        // Caches a crate by its title.
        private static void OnCrateAdded(Barcode barcode)
        {
            try
            {
                var warehouse = AssetWarehouse.Instance;
                // A barcode may resolve as an avatar, a spawnable, both or neither; each type is
                // checked on its own.
                if (warehouse.TryGetCrate<AvatarCrate>(barcode, out var avatar) && avatar != null)
                    _avatars[Title(avatar)] = avatar;
                if (warehouse.TryGetCrate<SpawnableCrate>(barcode, out var spawn) && spawn != null)
                    _spawnables[Title(spawn)] = spawn;
            }
            catch { /* warehouse mid-shutdown or a malformed barcode */ }
        }

        // Caches the crates the warehouse already holds, once it is up.
        private static void ScanOnce()
        {
            if (_scanned || AssetWarehouse.Instance == null) return;
            _scanned = true;
            foreach (var crate in AssetWarehouse.Instance.GetCrates()) OnCrateAdded(crate.Barcode);
        }

        /// <summary>
        /// Order is cache, pallet index, one rescan of the index, then a title sweep; only a hit is
        /// cached, so a miss is retried in full on every call.
        /// </summary>
        public static AvatarCrate FindAvatar(string match)
        {
            // Cache first.
            if (_avatarCache.TryGetValue(match ?? string.Empty, out var cached) && cached != null) return cached;
            ScanOnce();

            // Then the pallet index.
            var barcode = PalletIndex.FindAvatarBarcode(match);
            if (barcode != null)
            {
                var crate = TryGetAvatar(barcode);
                // A null match would throw here because the dictionary rejects null keys; only the
                // first lookup maps null to the empty string.
                if (crate != null) { _avatarCache[match] = crate; return crate; }
            }

            // Re-walk the index once before the title sweep.
            PalletIndex.Scan();
            barcode = PalletIndex.FindAvatarBarcode(match);
            if (barcode != null)
            {
                var crate = TryGetAvatar(barcode);
                if (crate != null) { _avatarCache[match] = crate; return crate; }
            }

            // Last-ditch: sweep the cache populated by OnCrateAdded.
            var hit = FindIn(_avatars, match);
            if (hit == null)
                Main.Instance?.LoggerInstance.Warning(
                    $"Examination: no avatar matches \"{match}\" on disk or in memory. Is the pack installed? (Pallet index: {PalletIndex.FindAvatarBarcode(match)})");
            else
                _avatarCache[match] = hit;
            return hit;
        }

        public static SpawnableCrate FindSpawnable(string match)
        {
            if (_spawnCache.TryGetValue(match ?? string.Empty, out var cached) && cached != null) return cached;
            ScanOnce();

            // Same lookup order as FindAvatar, but without the index result in the warning.
            var barcode = PalletIndex.FindSpawnableBarcode(match);
            if (barcode != null)
            {
                var crate = TryGetSpawnable(barcode);
                if (crate != null) { _spawnCache[match] = crate; return crate; }
            }

            PalletIndex.Scan();
            barcode = PalletIndex.FindSpawnableBarcode(match);
            if (barcode != null)
            {
                var crate = TryGetSpawnable(barcode);
                if (crate != null) { _spawnCache[match] = crate; return crate; }
            }

            var hit = FindIn(_spawnables, match);
            if (hit == null)
                Main.Instance?.LoggerInstance.Warning(
                    $"Examination: no spawnable matches \"{match}\" on disk or in memory. Is the pack installed?");
            else
                _spawnCache[match] = hit;
            return hit;
        }

        // Console helper: rescans and dumps the pallet index.
        public static void DumpLoaded()
        {
            PalletIndex.Scan();
            PalletIndex.Dump();
        }

        // Fetches an avatar crate straight off the warehouse by barcode string.
        private static AvatarCrate? TryGetAvatar(string barcode)
        {
            try
            {
                if (AssetWarehouse.Instance.TryGetCrate<AvatarCrate>(new Barcode(barcode), out var crate) && crate != null)
                    return crate;
            }
            catch { /* warehouse not up yet */ }
            // A thrown exception and a plain miss both return null, so callers cannot tell them
            // apart.
            return null;
        }

        private static SpawnableCrate? TryGetSpawnable(string barcode)
        {
            try
            {
                if (AssetWarehouse.Instance.TryGetCrate<SpawnableCrate>(new Barcode(barcode), out var crate) && crate != null)
                    return crate;
            }
            catch { /* warehouse not up yet */ }
            return null;
        }

        // One-shot ask for the warehouse to re-read the Mods folder. Burned once.
        private static bool _hotLoadTried;

        private static void HotLoadPallets()
        {
            // The flag is set before the load is tried, so a failure is never retried.
            if (_hotLoadTried) return;
            _hotLoadTried = true;
            try
            {
                AssetWarehouse.Instance.LoadPalletsFromModsFolder();
                Main.Instance?.LoggerInstance.Msg(
                    "Examination: hot-loaded pallets from the Mods folder.");
            }
            catch (Exception ex)
            {
                Main.Instance?.LoggerInstance.Warning(
                    $"Examination: hot pallet load failed: {ex.Message}");
            }
        }

        // Per-frame idle work. Once the warehouse is up and no level is loading,
        // subscribes to it and fires the one-shot pallet hot load.
        public static void Tick()
        {
            // Once the hot load has been tried, this returns at once and costs nothing per frame.
            if (_hotLoadTried) return;
            try
            {
                if (AssetWarehouse.Instance == null || HelperMethods.IsLoading())
                    return;

                Ensure();
                HotLoadPallets();
            }
            catch { /* warehouse not up yet */ }
        }

        // Exact -> normalized exact -> substring, case-insensitive.
        private static T? FindIn<T>(Dictionary<string, T> map, string match) where T : class
        {
            if (string.IsNullOrEmpty(match)) return null;

            if (map.TryGetValue(match, out var hit)) return hit;

            // Strip both sides before the loose comparisons below.
            string needle = PalletIndex.Plain(match);
            // The normalized lookup only hits if a stored key already equals the normalized
            // string.
            if (!string.IsNullOrEmpty(needle) && map.TryGetValue(needle, out hit)) return hit;

            foreach (var kv in map)
            {
                string key = PalletIndex.Plain(kv.Key);
                if (string.IsNullOrEmpty(key)) continue;
                // The first match wins in dictionary order; a short needle such as "a" can match
                // many titles.
                if (key.Contains(needle, StringComparison.OrdinalIgnoreCase) ||
                    key.Contains(match, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            }
            return null;
        }

        private static string Title(Crate crate)
        {
            // Unreadable titles become empty strings, which are skipped by the substring sweep.
            try { return crate.Title ?? string.Empty; }
            catch { return string.Empty; }
        }
    }
}
