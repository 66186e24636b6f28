// Stand-in for the game's Marrow warehouse and spawning: crates read from the *.pallet.json
// manifests under the game's pallets folder and Mods/, and spawns that put an object named after
// the crate's title into the scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public Barcode(string id) { ID = id ?? ""; }
        public string ID { get; }
        public override string ToString() => ID;
    }

    public class Scannable
    {
        public string Title { get; set; } = "";
        public Barcode Barcode { get; set; }
    }

    public class Crate : Scannable { }
    public class AvatarCrate : Crate { }
    public class SpawnableCrate : Crate { }

    public class SpawnableCrateReference
    {
        public SpawnableCrateReference(string barcode) { Barcode = new Barcode(barcode); }
        public Barcode Barcode { get; }
    }

    public class AssetWarehouse
    {
        private readonly Dictionary<string, Crate> _crates = new();

        public static AssetWarehouse Instance { get; private set; }

        public event Action<Barcode> OnCrateAdded;

        public static string GamePallets => Path.Combine(Directory.GetCurrentDirectory(), "BONELAB_Steam_Windows64_Data", "StreamingAssets", "aa", "StandaloneWindows64");
        public static string ModsFolder => Path.Combine(Directory.GetCurrentDirectory(), "Mods");

        // Brings the warehouse up with the game's own pallets and those in Mods/.
        public static void Init()
        {
            Instance = new AssetWarehouse();
            Instance.LoadFolder(GamePallets);
            Instance.LoadFolder(ModsFolder);
        }

        public List<Crate> GetCrates() => _crates.Values.ToList();

        public bool TryGetCrate<T>(Barcode barcode, out T crate) where T : Crate
        {
            crate = barcode != null && _crates.TryGetValue(barcode.ID, out var c) ? c as T : null;
            return crate != null;
        }

        public void LoadPalletsFromModsFolder() => LoadFolder(ModsFolder);

        private void LoadFolder(string root)
        {
            if (!Directory.Exists(root)) return;
            foreach (var file in Directory.GetFiles(root, "*.pallet.json", SearchOption.AllDirectories))
            {
                try { LoadManifest(file); }
                catch (Exception e) { Console.WriteLine($"[Game] bad pallet manifest {Path.GetFileName(file)}: {e.Message}"); }
            }
        }

        // A manifest maps object keys to a barcode and title; a pallet object lists its crates by
        // reference and type.
        private void LoadManifest(string file)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            if (!doc.RootElement.TryGetProperty("objects", out var objects)) return;
            var added = new List<Barcode>();
            foreach (var obj in objects.EnumerateObject())
            {
                if (!obj.Value.TryGetProperty("crates", out var crates) || crates.ValueKind != JsonValueKind.Array) continue;
                foreach (var c in crates.EnumerateArray())
                {
                    string type = c.TryGetProperty("type", out var t) ? t.GetString() : null;
                    string key = c.TryGetProperty("ref", out var r) ? r.GetString() : null;
                    if (key == null || !objects.TryGetProperty(key, out var target)) continue;
                    string barcode = target.TryGetProperty("barcode", out var b) ? b.GetString() : null;
                    string title = target.TryGetProperty("title", out var ti) ? ti.GetString() : "";
                    if (string.IsNullOrEmpty(barcode) || _crates.ContainsKey(barcode)) continue;
                    Crate crate = type == "crate-avatar#0" ? new AvatarCrate() : type == "crate-spawnable#0" ? new SpawnableCrate() : null;
                    if (crate == null) continue;
                    crate.Title = title ?? "";
                    crate.Barcode = new Barcode(barcode);
                    _crates[barcode] = crate;
                    added.Add(crate.Barcode);
                }
            }
            foreach (var bc in added) OnCrateAdded?.Invoke(bc);
        }
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class SpawnPolicyData { }

    public class Spawnable
    {
        public SpawnableCrateReference crateRef;
        public SpawnPolicyData policyData;
    }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.VFX
{
    public static class SpawnEffects
    {
        /// <summary>
        /// Does nothing here; the game plays a despawn effect on the entity.
        /// </summary>
        public static void CallDespawnEffect(MarrowEntity entity) { }
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        /// <summary>
        /// Destroys the object for good, where the game's Poolee returns it to its pool for reuse.
        /// </summary>
        public void Despawn()
        {
            Console.WriteLine($"[Game] despawned {name}");
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public static class AssetSpawner
    {
        private static readonly HashSet<string> Registered = new();

        public static void Register(Spawnable spawnable)
        {
            if (spawnable?.crateRef != null) Registered.Add(spawnable.crateRef.Barcode.ID);
        }

        /// <summary>
        /// Builds a bare object named after the crate's title at once and calls spawnCallback
        /// before returning, where the game loads the crate's asset and calls back later;
        /// ignorePolicy, groupID and despawnCallback are not used here.
        /// </summary>
        public static void Spawn(Spawnable spawnable, Vector3 position, Quaternion rotation, Vector3? scale, Transform parent,
            bool ignorePolicy, int? groupID, Action<GameObject> spawnCallback, Action<GameObject> despawnCallback)
        {
            string id = spawnable?.crateRef?.Barcode.ID;
            if (id == null || !Registered.Contains(id)) throw new InvalidOperationException("spawnable not registered: " + id);
            if (AssetWarehouse.Instance == null || !AssetWarehouse.Instance.TryGetCrate<SpawnableCrate>(new Barcode(id), out var crate))
                throw new InvalidOperationException("no spawnable crate " + id);
            var go = new GameObject(crate.Title);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.transform.rotation = rotation;
            if (scale.HasValue) go.transform.localScale = scale.Value;
            go.AddComponent<Poolee>();
            go.AddComponent<MarrowEntity>();
            Console.WriteLine($"[Game] spawned {crate.Title} at {position}");
            spawnCallback?.Invoke(go);
        }
    }
}
