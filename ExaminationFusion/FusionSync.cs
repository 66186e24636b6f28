using System;
using System.Collections.Generic;
using System.Reflection;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Player;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace Examination
{
    /// <summary>
    /// LabFusion (0.9.3) team/class sync. IL2CPP wrapper; we reflect TryGetPlayer to map networked players to their rigs,
    /// send a class-id/marker-state/vitals string over reliable messages to the server, and the host relays it to the other clients.
    /// </summary>
    public static class FusionSync
    {
        /// <summary>
        /// Per-player state as last received from the network, keyed by LabFusion small ID. Only
        /// ApplyRemote writes it, so a player appears here only after one of their broadcasts has
        /// arrived.
        /// </summary>
        private struct RemoteInfo { public int Faction; public string ClassId; public string MedicalState; public string Vitals; }
        private static readonly Dictionary<byte, RemoteInfo> _players = new Dictionary<byte, RemoteInfo>();
        private static float _nextBroadcast;
        private static bool _initialized;
        // Reflected LabFusion members used to find an online player's rig. Cached so reflection is only done once.
        private static MethodInfo? _tryGetPlayer;
        private static PropertyInfo? _rigRefsProp;
        private static PropertyInfo? _rigManagerProp;
        private static PropertyInfo? _hasRigProp;
        private static PropertyInfo? _usernameProp;  // NetworkPlayer.Username (the online nickname)
        /// <summary>
        /// The TOC, OST and medical queues all share _queueLock, because message handlers and the
        /// Poll methods may run on different threads.
        /// </summary>
        private static readonly List<string> _tocQueue = new List<string>();
        private static readonly object _queueLock = new object();
        /// <summary>
        /// Entries are fields joined by \x02 and Poll joins whole entries with \x01, so the Apply
        /// methods turn either character inside a field into a space (see Field).
        /// </summary>
        private static readonly List<string> _ostQueue = new List<string>();          // "senderId\x02name"
        private static readonly List<string> _medicalQueue = new List<string>();      // "caregiverId\x02targetId\x02treatment\x02region"

        public static void Init()
        {
            if (_initialized) return;
            _initialized = true;
            // Register our LabFusion module; its registration loads the message handlers.
            try { LabFusion.SDK.Modules.ModuleManager.LoadModules(System.Reflection.Assembly.GetExecutingAssembly()); }
            catch (Exception ex) { FusionMain.Instance?.LoggerInstance.Warning("Examination: fusion module load failed: " + ex.Message); }
        }

        /// <summary>Throttled (every 0.5 s) reliable broadcast of the local team/class state.</summary>
        public static void Tick(int faction, string classId, string medicalState, string vitals)
        {
            try
            {
                if (!NetworkInfo.HasServer) return;
                if (Time.unscaledTime < _nextBroadcast) return;
                // The next send is scheduled off unscaled time, so a paused or slowed game still
                // broadcasts every half second.
                _nextBroadcast = Time.unscaledTime + 0.5f;
                BroadcastLocal(faction, classId, medicalState, vitals);
            }
            catch (Exception ex) { FusionMain.Instance?.LoggerInstance.Warning("Examination: fusion sync tick failed: " + ex.Message); }
        }

        public static int FactionOf(GameObject rig)
        {
            if (rig == null) return 0;
            try { if (!NetworkInfo.HasServer) return 0; } catch { return 0; }
            return FactionOfInternal(rig);
        }

        public static string? ClassOf(GameObject rig)
        {
            if (rig == null) return null;
            try { if (!NetworkInfo.HasServer) return null; } catch { return null; }
            return ClassOfInternal(rig);
        }

        private static void BroadcastLocal(int faction, string classId, string medicalState, string vitals)
        {
            try
            {
                // Faction is cast to byte, so values outside 0-255 wrap. Null strings are sent as
                // "" because the serializer writes every field.
                var data = new ExamPlayerInfoData { PlayerId = PlayerIDManager.LocalSmallID, Faction = (byte)faction, ClassId = classId ?? "", MedicalState = medicalState ?? "", Vitals = vitals ?? "" };
                // Sent only to the server. The host's handler stamps the real sender ID and relays
                // it to the other clients.
                MessageRelay.RelayModule<ExamPlayerInfoMessage, ExamPlayerInfoData>(data, CommonMessageRoutes.ReliableToServer);
            }
            catch (Exception ex) { FusionMain.Instance?.LoggerInstance.Warning("Examination: fusion broadcast failed: " + ex.Message); }
        }

        /// <summary>Stores a remote player's synced team/class state.</summary>
        public static void ApplyRemote(byte smallId, int faction, string classId, string medicalState, string vitals)
        {
            // A later message from the same small ID overwrites the earlier one. Entries are never
            // removed here, so a departed player's ID stays until it is reused.
            _players[smallId] = new RemoteInfo { Faction = faction, ClassId = classId ?? "", MedicalState = medicalState ?? "", Vitals = vitals ?? "" };
        }

        /// <summary>Marker medical state for a networked player's rig (any faction); "" if none/unknown.</summary>
        public static string MedicalStateOf(GameObject rig)
        {
            if (rig == null) return "";
            try { if (!NetworkInfo.HasServer) return ""; } catch { return ""; }
            // This is a linear scan with one reflected rig lookup per known player. Players
            // without a rig are skipped, and an unmatched rig yields "".
            foreach (var kv in _players) if (TryGetRig(kv.Key, out var rm) && rm != null && rm.gameObject == rig) return kv.Value.MedicalState;
            return "";
        }

        /// <summary>Latest vitals summary for a networked player's rig; "" if none/unknown.</summary>
        public static string VitalsOf(GameObject rig)
        {
            if (rig == null) return "";
            try { if (!NetworkInfo.HasServer) return ""; } catch { return ""; }
            foreach (var kv in _players) if (TryGetRig(kv.Key, out var rm) && rm != null && rm.gameObject == rig) return kv.Value.Vitals;
            return "";
        }

        /// <summary>Online nickname for a networked player's rig; null if unknown.</summary>
        public static string? PlayerNameOf(GameObject rig)
        {
            if (rig == null) return null;
            try { if (!NetworkInfo.HasServer) return null; } catch { return null; }
            foreach (var kv in _players) if (TryGetRig(kv.Key, out var rm) && rm != null && rm.gameObject == rig) return PlayerNameOfSmall(kv.Key);
            return null;
        }

        private static string? PlayerNameOfSmall(byte smallId)
        {
            try
            {
                // TryGetRig resolves and caches the reflected TryGetPlayer method.
                if (!TryGetRig(smallId, out _)) return null;
                // The second slot receives the out parameter. Invoke writes it back into the args
                // array.
                var args = new object[] { smallId, null! };
                // TryGetRig has already succeeded at this point, so _tryGetPlayer is set.
                if (!(bool)_tryGetPlayer!.Invoke(null, args) || args[1] == null) return null;
                // The Username property is resolved from the runtime type of the first player
                // found and then cached for all later calls.
                if (_usernameProp == null) _usernameProp = args[1].GetType().GetProperty("Username");
                var name = _usernameProp != null ? _usernameProp.GetValue(args[1]) : null;
                // An empty nickname is treated as unknown, the same as null.
                return name is string s && s.Length > 0 ? s : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The networked player's platform ID (via PlayerIDManager.GetPlayerID(smallId).PlatformID) for a rig. null if not found.
        /// </summary>
        public static string? RigPlatformIdOf(GameObject rig)
        {
            if (rig == null) return null;
            try { if (!NetworkInfo.HasServer) return null; } catch { return null; }
            foreach (var kv in _players)
                if (TryGetRig(kv.Key, out var rm) && rm != null && rm.gameObject == rig)
                {
                    try { return PlayerIDManager.GetPlayerID(kv.Key)?.PlatformID; } catch { return null; }
                }
            return null;
        }

        /// <summary>Finds a rig of the live networked player whose platform ID (PlayerID.PlatformID) matches; false if not found in this session.</summary>
        public static bool TryGetRigOfPlatform(string platformId, out GameObject rig)
        {
            // The out value is null whenever the method returns false.
            rig = null!;
            if (string.IsNullOrEmpty(platformId)) return false;
            try { if (!NetworkInfo.HasServer) return false; } catch { return false; }
            foreach (var kv in _players)
            {
                try
                {
                    var pid = PlayerIDManager.GetPlayerID(kv.Key);
                    // Each player's lookup has its own try, so one failing ID does not stop the
                    // search.
                    if (pid != null && pid.PlatformID == platformId && TryGetRig(kv.Key, out var rm) && rm != null)
                    {
                        rig = rm.gameObject; return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>Local player's platform ID (PlatformID) - used to tag our relayed messages so they are attributed to a player.</summary>
        public static string LocalPlatformId() { try { return PlayerIDManager.LocalPlatformID ?? ""; } catch { return ""; } }

        // ----- Team TOC relay (reliable, sent to the server which relays it to the other clients) -----
        public static bool BroadcastToc(string text, string voiceName)
        {
            try
            {
                if (!NetworkInfo.HasServer) return false;
                var data = new ExamTocData { SenderId = LocalPlatformId(), VoiceName = voiceName ?? "", Text = text ?? "" };
                MessageRelay.RelayModule<ExamTocMessage, ExamTocData>(data, CommonMessageRoutes.ReliableToServer);
                return true;
            }
            catch (Exception ex) { FusionMain.Instance?.LoggerInstance.Warning("Examination: TOC broadcast failed: " + ex.Message); return false; }
        }

        public static string? PollToc()
        {
            lock (_queueLock)
            {
                if (_tocQueue.Count == 0) return null;
                // Returns every pending line in one string separated by \x01, oldest first, and
                // empties the queue. It returns null when nothing is pending.
                var joined = string.Join("\x01", _tocQueue);
                _tocQueue.Clear();
                return joined;
            }
        }

        public static void ApplyTocRemote(string senderId, string voiceName, string text)
        {
            lock (_queueLock)
            {
                while (_tocQueue.Count >= 16) _tocQueue.RemoveAt(0);
                _tocQueue.Add(Field(senderId) + "\x02" + Field(voiceName) + "\x02" + Field(text));
            }
        }

        // ----- Team OST relay (reliable, sent to the server which relays it to the other clients) -----
        public static bool BroadcastOst(string name)
        {
            try
            {
                if (!NetworkInfo.HasServer) return false;
                var data = new ExamOstData { SenderId = LocalPlatformId(), Name = name ?? "" };
                MessageRelay.RelayModule<ExamOstMessage, ExamOstData>(data, CommonMessageRoutes.ReliableToServer);
                return true;
            }
            catch (Exception ex) { FusionMain.Instance?.LoggerInstance.Warning("Examination: OST broadcast failed: " + ex.Message); return false; }
        }

        public static string? PollOst()
        {
            // This has the same drain-and-join behaviour as PollToc, under the shared lock.
            lock (_queueLock) { if (_ostQueue.Count == 0) return null; var joined = string.Join("\x01", _ostQueue); _ostQueue.Clear(); return joined; }
        }

        public static void ApplyOstRemote(string senderId, string name)
        {
            // The cap is also 16 here, dropping the oldest entry first.
            lock (_queueLock) { while (_ostQueue.Count >= 16) _ostQueue.RemoveAt(0); _ostQueue.Add(Field(senderId) + "\x02" + Field(name)); }
        }

        // ----- Team MEDICAL relay: medical markers for players' rigs (per-player) -----
        /// <summary>Broadcasts a medical marker: "treatment" (applied to targetRig, if a networked player, else none), or "" treatment = update the caregiver's own (no target).</summary>
        public static bool BroadcastMedical(string treatment, string region, GameObject? targetRig)
        {
            try
            {
                if (!NetworkInfo.HasServer) return false;
                // This stays "" when targetRig is not a networked player's rig, so a non-player
                // target is sent as having no target.
                string targetId = "";
                if (targetRig != null)
                {
                    foreach (var kv in _players)
                        if (TryGetRig(kv.Key, out var rm) && rm != null && rm.gameObject == targetRig)
                        {
                            targetId = PlayerIDManager.GetPlayerID(kv.Key)?.PlatformID ?? "";
                            break;
                        }
                }
                var data = new ExamMedicalData { CaregiverId = LocalPlatformId(), TargetId = targetId, Treatment = treatment ?? "", Region = region ?? "" };
                MessageRelay.RelayModule<ExamMedicalMessage, ExamMedicalData>(data, CommonMessageRoutes.ReliableToServer);
                return true;
            }
            catch (Exception ex) { FusionMain.Instance?.LoggerInstance.Warning("Examination: medical broadcast failed: " + ex.Message); return false; }
        }

        public static string? PollMedical()
        {
            // This has the same drain-and-join behaviour as PollToc, under the shared lock.
            lock (_queueLock) { if (_medicalQueue.Count == 0) return null; var joined = string.Join("\x01", _medicalQueue); _medicalQueue.Clear(); return joined; }
        }

        public static void ApplyMedicalRemote(string caregiverId, string targetId, string treatment, string region)
        {
            // The cap is also 16 here. Each entry is caregiver, target, treatment and region
            // joined by \x02.
            lock (_queueLock) { while (_medicalQueue.Count >= 16) _medicalQueue.RemoveAt(0); _medicalQueue.Add(Field(caregiverId) + "\x02" + Field(targetId) + "\x02" + Field(treatment) + "\x02" + Field(region)); }
        }

        // A separator sent inside a field would split it into further fields or entries.
        private static string Field(string value) => (value ?? "").Replace('\x01', ' ').Replace('\x02', ' ');

        /// <summary>
        /// Spawn a Barcode item for the whole lobby via LabFusion's networked asset spawner (reflection - cross-version safe).
        /// Returns false when not in a networked level, on API mismatch, or on any error.
        /// </summary>
        public static bool SpawnNetworked(string barcode, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
        {
            try
            {
                // Only when the current level is networked.
                var sceneType = typeof(NetworkInfo).Assembly.GetType("LabFusion.Scene.NetworkSceneManager");
                // A missing type or property counts as not networked and returns false.
                var isNetworkedProp = sceneType?.GetProperty("IsLevelNetworked", BindingFlags.Public | BindingFlags.Static);
                if (isNetworkedProp == null || !(bool)isNetworkedProp.GetValue(null)) return false;

                var asm = typeof(NetworkInfo).Assembly;
                var spawnerType = asm.GetType("LabFusion.Marrow.Pool.LocalAssetSpawner");
                // The overload is chosen explicitly by its single string parameter, so other
                // overloads of CreateSpawnable are ignored.
                var createSpawnable = spawnerType?.GetMethod("CreateSpawnable", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
                var spawnable = createSpawnable?.Invoke(null, new object[] { barcode });
                if (spawnable == null) return false;

                var netSpawnerType = asm.GetType("LabFusion.RPC.NetworkAssetSpawner");
                var reqType = netSpawnerType?.GetNestedType("SpawnRequestInfo", BindingFlags.Public);
                // If reqType is null, GetMethod receives a null type in its array and throws, and
                // the catch below then returns false.
                var spawnMethod = netSpawnerType?.GetMethod("Spawn", BindingFlags.Public | BindingFlags.Static, null, new[] { reqType! }, null);
                if (reqType == null || spawnMethod == null) return false;

                // SpawnRequestInfo is created by reflection with its default values. Each SetField
                // below is skipped quietly when the field is absent.
                var req = Activator.CreateInstance(reqType);
                SetField(req, "Spawnable", spawnable);
                SetField(req, "Position", position);
                SetField(req, "Rotation", rotation);
                SetField(req, "SpawnEffect", true);
                var srcField = reqType.GetField("SpawnSource", BindingFlags.Public | BindingFlags.Instance);
                // SpawnSource is set only when it is an enum that defines a member named "Player".
                // Otherwise the default value is left.
                if (srcField != null && srcField.FieldType.IsEnum && Enum.IsDefined(srcField.FieldType, "Player"))
                    srcField.SetValue(req, Enum.Parse(srcField.FieldType, "Player"));

                spawnMethod.Invoke(null, new object[] { req });
                return true;
            }
            catch (Exception ex) { FusionMain.Instance?.LoggerInstance.Warning("Examination: networked spawn failed: " + ex.Message); return false; }
        }

        /// <summary>True when the provided rig belongs to a networked player.</summary>
        public static bool IsPlayerRig(GameObject rig)
        {
            if (rig == null) return false;
            try
            {
                if (!NetworkInfo.HasServer) return false;
                var rm = rig.GetComponentInParent<RigManager>();
                // Falls back to a RigManager below the object, including inactive children, for
                // when rig is a root above the RigManager.
                if (rm == null) rm = rig.GetComponentInChildren<RigManager>(true);
                // Unlike the _players lookups, this check does not require any state to have been
                // received from the player.
                return rm != null && NetworkPlayerManager.HasPlayer(rm);
            }
            catch { return false; }
        }

        private static void SetField(object instance, string name, object? value)
        {
            // Only public instance fields are matched. A property with the same name is not found
            // and is skipped.
            var field = instance.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (field != null) field.SetValue(instance, value);
        }

        private static int FactionOfInternal(GameObject rig)
        {
            foreach (var kv in _players)
                if (TryGetRig(kv.Key, out var rm) && rm != null && rm.gameObject == rig)
                    return kv.Value.Faction;
            // 0 is returned both for "no faction known" and for a rig that is not tracked.
            return 0;
        }

        private static string? ClassOfInternal(GameObject rig)
        {
            foreach (var kv in _players)
                if (TryGetRig(kv.Key, out var rm) && rm != null && rm.gameObject == rig)
                    return string.IsNullOrEmpty(kv.Value.ClassId) ? null : kv.Value.ClassId;
            return null;
        }

        /// <summary>
        /// Finds NetworkPlayerManager.TryGetPlayer(byte, out player) at runtime, checks the player's HasRig
        /// and reads RigRefs.RigManager.
        /// </summary>
        private static bool TryGetRig(byte smallId, out RigManager? rigManager)
        {
            rigManager = null;
            try
            {
                if (_tryGetPlayer == null)
                {
                    // The method is matched by name, by having two parameters and by a byte as the
                    // first parameter, so the overload taking a byte small ID is the one used.
                    foreach (var m in typeof(NetworkPlayerManager).GetMethods())
                    {
                        if (m.Name != "TryGetPlayer") continue;
                        var parameters = m.GetParameters();
                        if (parameters.Length != 2) continue;
                        // This caches the first match found. Every later call reuses it without
                        // scanning again.
                        try { if (parameters[0].ParameterType == typeof(byte)) { _tryGetPlayer = m; break; } } catch { }
                    }
                }
                if (_tryGetPlayer == null) return false;

                var args = new object[] { smallId, null! };
                if (!(bool)_tryGetPlayer.Invoke(null, args) || args[1] == null) return false;
                var player = args[1];
                var playerType = player.GetType();
                // HasRig and RigRefs are resolved together, once, from the first player's runtime
                // type. If HasRig is missing, RigRefs is never looked up.
                if (_hasRigProp == null) { _hasRigProp = playerType.GetProperty("HasRig"); _rigRefsProp = playerType.GetProperty("RigRefs"); }
                // When HasRig is absent, the check is skipped and RigRefs decides on its own.
                if (_hasRigProp != null && !(bool)_hasRigProp.GetValue(player)) return false;
                var refs = _rigRefsProp != null ? _rigRefsProp.GetValue(player) : null;
                if (refs == null) return false;
                if (_rigManagerProp == null) _rigManagerProp = refs.GetType().GetProperty("RigManager");
                var rm = _rigManagerProp != null ? _rigManagerProp.GetValue(refs) : null;
                if (rm == null) return false;
                rigManager = (RigManager)rm;
                return true;
            }
            catch (Exception ex) { FusionMain.Instance?.LoggerInstance.Warning("Examination: fusion rig lookup failed: " + ex.Message); }
            return false;
        }
    }

    public class ExamPlayerInfoData : LabFusion.Network.Serialization.INetSerializable
    {
        public byte PlayerId;
        public byte Faction;
        public string ClassId;
        public string MedicalState;
        public string Vitals;

        /// <summary>
        /// A null size leaves sizing to the serializer, because the strings have variable length.
        /// </summary>
        public int? GetSize() => null;
        public void Serialize(LabFusion.Network.Serialization.INetSerializer serializer)
        {
            // The field order here is the wire format. Sender and receiver must serialize in the
            // same order.
            serializer.SerializeValue(ref PlayerId);
            serializer.SerializeValue(ref Faction);
            serializer.SerializeValue(ref ClassId);
            serializer.SerializeValue(ref MedicalState);
            serializer.SerializeValue(ref Vitals);
        }
    }

    /// <summary>Relays a team-TOC line: who sent it (platform ID), their voice name, and the text.</summary>
    public class ExamTocData : LabFusion.Network.Serialization.INetSerializable
    {
        public string SenderId;
        public string VoiceName;
        public string Text;
        public int? GetSize() => null;
        public void Serialize(LabFusion.Network.Serialization.INetSerializer serializer)
        {
            serializer.SerializeValue(ref SenderId);
            serializer.SerializeValue(ref VoiceName);
            serializer.SerializeValue(ref Text);
        }
    }

    /// <summary>Handles an incoming TOC message: queues it for PollToc; the host relays it to the other clients.</summary>
    public class ExamTocMessage : LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
        {
            var data = received.ReadData<ExamTocData>();
            if (LabFusion.Network.NetworkInfo.IsHost)
            {
                // The host replaces the sender ID with the platform ID of the connection that
                // actually sent the message, so clients cannot claim another player's ID.
                if (received.Sender.HasValue) data.SenderId = PlayerIDManager.GetPlayerID(received.Sender.Value)?.PlatformID ?? "";
                // Relayed to the other clients only. The host itself queues the line through the
                // call below, and the sender does not receive its own line back.
                try { LabFusion.Network.MessageRelay.RelayModule<ExamTocMessage, ExamTocData>(data, LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients); }
                catch (Exception ex) { FusionMain.Instance?.LoggerInstance.Warning("Examination: TOC relay failed: " + ex.Message); }
            }
            FusionSync.ApplyTocRemote(data.SenderId, data.VoiceName, data.Text);
        }
    }

    public class ExamPlayerInfoMessage : LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
        {
            var data = received.ReadData<ExamPlayerInfoData>();
            if (LabFusion.Network.NetworkInfo.IsHost)
            {
                // The host replaces the claimed small ID with the real sender's, so state is
                // always stored under the player who sent it.
                if (received.Sender.HasValue) data.PlayerId = received.Sender.Value;
                try { LabFusion.Network.MessageRelay.RelayModule<ExamPlayerInfoMessage, ExamPlayerInfoData>(data, LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients); }
                catch (Exception ex) { FusionMain.Instance?.LoggerInstance.Warning("Examination: fusion relay failed: " + ex.Message); }
            }
            FusionSync.ApplyRemote(data.PlayerId, data.Faction, data.ClassId, data.MedicalState, data.Vitals);
        }
    }

    /// <summary>Relays a medical marker: who applied it (PlatformID), target rig's platform ID ("" = caregiver's own), treatment, and body region.</summary>
    public class ExamMedicalData : LabFusion.Network.Serialization.INetSerializable
    {
        public string CaregiverId;
        public string TargetId;          // PlatformID of the target's rig; "" = no networked target
        public string Treatment;         // "" = just update the caregiver's own state (no target)
        public string Region;
        public int? GetSize() => null;
        public void Serialize(LabFusion.Network.Serialization.INetSerializer serializer)
        {
            serializer.SerializeValue(ref CaregiverId);
            serializer.SerializeValue(ref TargetId);
            serializer.SerializeValue(ref Treatment);
            serializer.SerializeValue(ref Region);
        }
    }

    /// <summary>Handles an incoming medical marker: queues it for PollMedical; the host relays it to the other clients.</summary>
    public class ExamMedicalMessage : LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
        {
            var data = received.ReadData<ExamMedicalData>();
            if (LabFusion.Network.NetworkInfo.IsHost)
            {
                // As with TOC, the host overwrites the caregiver with the true sender. TargetId is
                // passed through unchanged.
                if (received.Sender.HasValue) data.CaregiverId = PlayerIDManager.GetPlayerID(received.Sender.Value)?.PlatformID ?? "";
                try { LabFusion.Network.MessageRelay.RelayModule<ExamMedicalMessage, ExamMedicalData>(data, LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients); }
                catch (Exception ex) { FusionMain.Instance?.LoggerInstance.Warning("Examination: medical relay failed: " + ex.Message); }
            }
            FusionSync.ApplyMedicalRemote(data.CaregiverId, data.TargetId, data.Treatment, data.Region);
        }
    }

    /// <summary>Relays a shared OST change: the sender's PlatformID and the clip name.</summary>
    public class ExamOstData : LabFusion.Network.Serialization.INetSerializable
    {
        public string SenderId;
        public string Name;
        public int? GetSize() => null;
        public void Serialize(LabFusion.Network.Serialization.INetSerializer serializer)
        {
            serializer.SerializeValue(ref SenderId);
            serializer.SerializeValue(ref Name);
        }
    }

    public class ExamOstMessage : LabFusion.SDK.Modules.ModuleMessageHandler
    {
        protected override void OnHandleMessage(LabFusion.Network.ReceivedMessage received)
        {
            var data = received.ReadData<ExamOstData>();
            if (LabFusion.Network.NetworkInfo.IsHost)
            {
                // The host overwrites the sender ID with the real sender's platform ID before
                // relaying.
                if (received.Sender.HasValue) data.SenderId = PlayerIDManager.GetPlayerID(received.Sender.Value)?.PlatformID ?? "";
                try { LabFusion.Network.MessageRelay.RelayModule<ExamOstMessage, ExamOstData>(data, LabFusion.Network.CommonMessageRoutes.ReliableToOtherClients); }
                catch (Exception ex) { FusionMain.Instance?.LoggerInstance.Warning("Examination: OST relay failed: " + ex.Message); }
            }
            FusionSync.ApplyOstRemote(data.SenderId, data.Name);
        }
    }

    /// <summary>
    /// Our LabFusion module, loaded by FusionSync.Init(). When registered it loads this assembly's message handlers.
    /// </summary>
    public class ExaminationFusionModule : LabFusion.SDK.Modules.Module
    {
        public override string Name => "Examination";
        public override string Author => "SYTEVIK";
        public override System.Version Version => new System.Version(1, 0, 0);
        public override System.ConsoleColor Color => System.ConsoleColor.Magenta;
        protected override void OnModuleRegistered()
        {
            // Handlers are loaded only here, so no Exam message is handled until the module has
            // registered.
            try { LabFusion.SDK.Modules.ModuleMessageManager.LoadHandlers(System.Reflection.Assembly.GetExecutingAssembly()); LoggerInstance?.Log("Examination team sync online.", System.ConsoleColor.White); }
            catch (Exception ex) { LoggerInstance?.LogException("registering Examination module", ex); }
        }
        protected override void OnModuleUnregistered() { }
    }
}
