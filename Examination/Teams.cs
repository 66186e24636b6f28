/*
 * Keeps the local player's faction and per-NPC faction and class overrides, stored as teams.json
 * in Data.Dir, and answers faction, class, colour and head lookups for NPC GameObjects. Load
 * replaces the in-memory maps from the file, while Join and the assign methods change them and
 * call Save, which rewrites the whole file. NPC overrides are keyed by GameObject name, so objects
 * that share a name share one entry. Lookups prefer these overrides and fall back to FusionSync,
 * and assignment targets the nearest NPC from AllNpcs, whose scan is cached for two seconds.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Pool;
using Il2Cpp;
using UnityEngine;
using MelonLoader;

namespace Examination
{
    public static class Teams
    {
        /// <summary>
        /// Last AllNpcs result, reused while less than two seconds of unscaled time have passed
        /// since _npcCacheAt, so pausing or slowing the game doesn't stretch the cache.
        /// </summary>
        private static List<GameObject> _npcCache;
        private static float _npcCacheAt;
        /// <summary>
        /// Handle to NPC_Tracker's non-public spawnedGoList, fetched on the first tracker scan; if
        /// the field isn't found it stays null and the lookup is tried again on the next scan.
        /// </summary>
        private static System.Reflection.FieldInfo _spawnListField;

        /// <summary>
        /// Rasonia and Menlo get the same colours as ColorOf, but with no team the accent is a pale
        /// green rather than ColorOf's grey.
        /// </summary>
        public static Color Accent => PlayerTeam == Faction.Rasonia
            ? new Color(0.85f, 0.20f, 0.16f, 1.0f)
            : PlayerTeam == Faction.Menlo
                ? new Color(0.28f, 0.72f, 0.34f, 1.0f)
                : new Color(0.62f, 1.0f, 0.7f, 1.0f);

        /// <summary>
        /// Stays None until Load reads a team from the file or Join sets one.
        /// </summary>
        public static Faction PlayerTeam { get; private set; } = Faction.None;

        // NPCs keyed by GameObject name.
        private static readonly Dictionary<string, Faction> NpcTeams = new();
        /// <summary>
        /// Class id per NPC name; ClassOfNpc checks it before asking FusionSync.
        /// </summary>
        private static readonly Dictionary<string, string> NpcClasses = new();

        public static Color ColorOf(Faction faction)
        {
            return faction switch
            {
                Faction.Rasonia => new Color(0.85f, 0.20f, 0.16f, 1.0f),
                Faction.Menlo => new Color(0.28f, 0.72f, 0.34f, 1.0f),
                _ => new Color(0.7f, 0.7f, 0.7f, 1.0f),
            };
        }

        /// <summary>
        /// These uppercase names are what Save writes, and Parse reads them back
        /// case-insensitively, so a team survives a save-and-load round trip.
        /// </summary>
        public static string Name(Faction faction) => faction switch
        {
            Faction.Rasonia => "RASONIA",
            Faction.Menlo => "MENLO",
            _ => "NONE",
        };

        /// <summary>
        /// A missing file leaves the current state as it is; a file whose JSON is the literal null
        /// also changes nothing but still logs the current counts.
        /// </summary>
        public static void Load()
        {
            try
            {
                string path = System.IO.Path.Combine(Data.Dir, "teams.json");
                if (!System.IO.File.Exists(path)) return;
                var file = System.Text.Json.JsonSerializer.Deserialize<TeamFile>(System.IO.File.ReadAllText(path));
                if (file != null)
                {
                    // Player team and NPC values are read through Parse, so any unrecognised value
                    // becomes None.
                    PlayerTeam = Parse(file.PlayerTeam);
                    // The maps are cleared before refilling so names from an earlier load don't
                    // survive a reload.
                    NpcTeams.Clear();
                    NpcClasses.Clear();
                    if (file.Npcs != null)
                        foreach (var kv in file.Npcs)
                        {
                            var f = Parse(kv.Value);
                            // Entries that parse to None or have an empty key are dropped, so
                            // "NONE" in the file means the same as having no entry.
                            if (f != Faction.None && !string.IsNullOrEmpty(kv.Key)) NpcTeams[kv.Key] = f;
                        }
                    if (file.NpcClasses != null)
                        foreach (var kv in file.NpcClasses)
                            if (!string.IsNullOrEmpty(kv.Key) && !string.IsNullOrEmpty(kv.Value))
                                NpcClasses[kv.Key] = kv.Value;
                }
                Main.Instance?.LoggerInstance.Msg("Examination teams: player=" + Name(PlayerTeam)
                    + ", " + NpcTeams.Count + " npc assignments.");
            }
            catch (Exception ex)
            {
                Main.Instance?.LoggerInstance.Warning("Examination teams load failed: " + ex.Message);
            }
        }

        private static void Save()
        {
            try
            {
                // Every save writes the full current state; a player with no team is written as
                // "NONE", which Parse maps back to None.
                var file = new TeamFile { PlayerTeam = Name(PlayerTeam), Npcs = new Dictionary<string, string>() };
                foreach (var kv in NpcTeams) file.Npcs[kv.Key] = Name(kv.Value);
                file.NpcClasses = new Dictionary<string, string>();
                foreach (var kv in NpcClasses) file.NpcClasses[kv.Key] = kv.Value;
                // The directory is created first so the first save works even when the data folder
                // doesn't exist yet.
                System.IO.Directory.CreateDirectory(Data.Dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(Data.Dir, "teams.json"),
                    System.Text.Json.JsonSerializer.Serialize(file, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Main.Instance?.LoggerInstance.Warning("Examination teams save failed: " + ex.Message);
            }
        }

        private static Faction Parse(string value)
        {
            if (string.Equals(value, "RASONIA", StringComparison.OrdinalIgnoreCase)) return Faction.Rasonia;
            if (string.Equals(value, "MENLO", StringComparison.OrdinalIgnoreCase)) return Faction.Menlo;
            return Faction.None;
        }

        // ---- join / leave ----

        public static void Join(Faction faction)
        {
            // The new team is saved before the minimap and class sections refresh, so the file is
            // already written even if a refresh throws; Leave passes None to clear the team.
            PlayerTeam = faction;
            Save();
            Minimap.ApplyTeamTheme();
            ClassSelection.RefreshSections();
            Main.Instance?.LoggerInstance.Msg("Examination: joined " + Name(faction) + ".");
        }

        public static void JoinRasonia() => Join(Faction.Rasonia);
        public static void JoinMenlo() => Join(Faction.Menlo);
        public static void Leave() => Join(Faction.None);

        // ---- npc passports ----

        public static Faction OfNpc(string npcName)
        {
            if (string.IsNullOrEmpty(npcName)) return Faction.None;
            return NpcTeams.TryGetValue(npcName, out var f) ? f : Faction.None;
        }

        /// Effective faction of a GameObject: own registry first, else Fusion.
        public static Faction FactionOfNpc(GameObject go)
        {
            if (go == null) return Faction.None;
            Faction assigned = OfNpc(go.name);
            if (assigned != Faction.None) return assigned;
            int networkFaction = FusionSync.FactionOf(go);
            // Values 1 and 2 are cast to the Faction value with the same number; anything else,
            // such as 0 or 5, gives None.
            return (networkFaction >= 1 && networkFaction <= 2) ? (Faction)networkFaction : Faction.None;
        }

        public static string NpcClassOf(string npcName)
        {
            if (string.IsNullOrEmpty(npcName)) return null;
            return NpcClasses.TryGetValue(npcName, out var c) ? c : null;
        }

        /// The class an NPC stands in as: explicit override first, else Fusion.
        public static string ClassOfNpc(GameObject go)
        {
            if (go == null) return null;
            string assigned = NpcClassOf(go.name);
            // An empty override counts as absent and falls through to FusionSync, which can itself
            // return null.
            if (!string.IsNullOrEmpty(assigned)) return assigned;
            return FusionSync.ClassOf(go);
        }

        public static void AssignNearestClass(string classId)
        {
            var npc = NearestNpc();
            if (npc == null) { Main.Instance?.LoggerInstance.Warning("Examination: no NPC nearby to assign a class."); return; }
            var def = Data.Classes.Find(c => c.Id == classId);
            if (def == null) { Main.Instance?.LoggerInstance.Warning("Examination: unknown class id " + classId + "."); return; }
            var npcTeam = OfNpc(npc.name);
            // A class is treated as a Rasonia class only when its faction string is exactly
            // "RASONIA"; every other class counts as the Menlo side.
            bool rasoniaClass = def.Faction == "RASONIA";
            // Only the name registry from OfNpc is checked here, not FusionSync: a
            // Menlo-registered NPC refuses a RASONIA class, while an NPC with no registry entry
            // accepts a class from either side.
            if (npcTeam == Faction.Rasonia && !rasoniaClass)
            { Main.Instance?.LoggerInstance.Warning("Examination: " + def.Faction + " classes are locked - that NPC is RASONIA."); return; }
            if (npcTeam == Faction.Menlo && rasoniaClass)
            { Main.Instance?.LoggerInstance.Warning("Examination: " + def.Faction + " classes are locked - that NPC is MENLO."); return; }
            // Stored by name, so every NPC with this name takes the class.
            NpcClasses[npc.name] = classId;
            Save();
            Main.Instance?.LoggerInstance.Msg("Examination: assigned class " + classId + " to " + npc.name + ".");
        }

        public static void AssignNearest(Faction faction)
        {
            var npc = NearestNpc();
            if (npc == null) { Main.Instance?.LoggerInstance.Warning("Examination: no NPC nearby to assign."); return; }
            var name = npc.name;
            // None removes the entry instead of storing it, which keeps the map in the same shape
            // Load builds.
            if (faction == Faction.None) NpcTeams.Remove(name);
            else NpcTeams[name] = faction;
            Save();
            Minimap.RefreshNpcMarkers();
            Main.Instance?.LoggerInstance.Msg("Examination: assigned " + name + " (nearest npc) -> " + Name(faction) + ".");
        }

        public static void AssignNearestRasonia() => AssignNearest(Faction.Rasonia);
        public static void AssignNearestMenlo() => AssignNearest(Faction.Menlo);
        public static void ClearNearest() => AssignNearest(Faction.None);

        /// Offline NPCs: objects carrying an AIBrain, those in NPC_Tracker's
        /// spawned list, and rigs other than the local player's. The result
        /// is cached for two seconds.
        public static List<GameObject> AllNpcs()
        {
            // Within two seconds the same list instance is handed back, so all callers share it.
            if (_npcCache != null && Time.unscaledTime - _npcCacheAt < 2f) return _npcCache;
            var found = new List<GameObject>();
            // The three scans can find the same object, and this set keeps each GameObject in the
            // list only once.
            var seen = new HashSet<GameObject>();
            try
            {
                // Each scan has its own try block, so a failure in one still lets the others add
                // their results.
                foreach (var brain in UnityEngine.Object.FindObjectsOfType<AIBrain>())
                {
                    if (brain == null) continue;
                    var go = brain.gameObject;
                    if (go != null && seen.Add(go)) found.Add(go);
                }
            }
            catch (Exception ex) { Main.Instance?.LoggerInstance.Warning("Examination: AIBrain scan failed: " + ex.Message); }
            try
            {
                var tracker = UnityEngine.Object.FindObjectOfType<NPC_Tracker>();
                if (tracker != null)
                {
                    if (_spawnListField == null)
                        _spawnListField = typeof(NPC_Tracker).GetField("spawnedGoList",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    // If the field holds something other than a List of GameObject, the cast gives
                    // null and the tracker adds nothing.
                    var spawned = _spawnListField != null
                        ? _spawnListField.GetValue(tracker) as List<GameObject> : null;
                    if (spawned != null)
                        for (int i = 0; i < spawned.Count; i++)
                        {
                            var go = spawned[i];
                            if (go != null && seen.Add(go)) found.Add(go);
                        }
                }
            }
            catch (Exception ex) { Main.Instance?.LoggerInstance.Warning("Examination: npc tracker scan failed: " + ex.Message); }
            // Rig roots cover anything AIBrain misses.
            try
            {
                foreach (var rig in UnityEngine.Object.FindObjectsOfType<RigManager>())
                {
                    // The local player's rig is skipped; if LocalPlayer.RigManager is null, every
                    // rig is included.
                    if (rig == null || rig == LocalPlayer.RigManager) continue;
                    var go = rig.gameObject;
                    if (go != null && seen.Add(go)) found.Add(go);
                }
            }
            catch (Exception ex) { Main.Instance?.LoggerInstance.Warning("Examination: rig scan failed: " + ex.Message); }
            // The cache is refreshed even when scans failed, so a short or empty result is also
            // reused for two seconds.
            _npcCache = found;
            _npcCacheAt = Time.unscaledTime;
            return found;
        }

        /// Depth-first search for a child whose name contains "head".
        private static Transform FindHeadByName(Transform root)
        {
            // The search is depth-first: each child's name is checked, then its whole subtree,
            // before the next sibling. A deep "Head" under child 0 therefore wins over a child 1
            // named "head".
            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                if (child.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0) return child;
                var nested = FindHeadByName(child);
                if (nested != null) return nested;
            }
            return null;
        }

        /// Head transform of an NPC rig for world-space pointing.
        public static Transform HeadOf(GameObject npc)
        {
            if (npc == null) return null;
            try
            {
                // GetComponentInParent also looks at the NPC object itself; any exception here
                // falls back to the name search below.
                var rig = npc.GetComponentInParent<RigManager>();
                if (rig != null && rig.physicsRig != null && rig.physicsRig.m_head != null)
                    return rig.physicsRig.m_head;
            }
            catch { }
            return FindHeadByName(npc.transform);
        }

        private static GameObject NearestNpc()
        {
            try
            {
                const float radius = 25f;
                // Without a player rig, distances are measured from the world origin.
                Vector3 at = LocalPlayer.RigManager != null
                    ? LocalPlayer.RigManager.transform.position : Vector3.zero;
                var npcs = AllNpcs();
                GameObject best = null;
                // Starting at the radius means only NPCs strictly closer than 25 units count, and
                // on a tie the one earlier in the list is kept.
                float bestDist = radius;
                for (int i = 0; i < npcs.Count; i++)
                {
                    GameObject go = npcs[i];
                    if (go == null) continue;
                    float dist = Vector3.Distance(go.transform.position, at);
                    if (dist < bestDist) { bestDist = dist; best = go; }
                }
                return best;
            }
            catch (Exception ex)
            {
                Main.Instance?.LoggerInstance.Warning("Examination: nearest npc lookup failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// The defaults fill in properties missing from the JSON, but an explicit null in the file
        /// replaces them, which is why Load null-checks both maps.
        /// </summary>
        private class TeamFile
        {
            public string PlayerTeam { get; set; } = "NONE";
            public Dictionary<string, string> Npcs { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, string> NpcClasses { get; set; } = new Dictionary<string, string>();
        }
    }
}
