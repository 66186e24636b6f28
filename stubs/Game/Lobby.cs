// The stand-in game's commands for the lobby, other players and what they send, and the
// player's holsters.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using UnityEngine;

static partial class Game
{
    static readonly List<GameObject> PeerRigs = new();

    // lobby host|client|off [PLATFORMID [NAME]]: the local player is small ID 0.
    [Command("lobby")]
    static void Lobby(string[] a)
    {
        NetworkPlayerManager.Clear();
        PlayerIDManager.Clear();
        foreach (var rig in PeerRigs) UnityEngine.Object.Destroy(rig);
        PeerRigs.Clear();
        if (a[0] == "off")
        {
            NetworkInfo.HasServer = NetworkInfo.IsHost = false;
            PlayerIDManager.LocalPlatformID = null;
            Console.WriteLine("[Fusion] left the lobby");
            return;
        }
        if (a[0] != "host" && a[0] != "client") throw new ArgumentException("usage: lobby host|client|off [PLATFORMID [NAME]]");
        string platformId = a.Length > 1 ? a[1] : "1000", name = a.Length > 2 ? a[2] : "Player";
        NetworkInfo.HasServer = true;
        NetworkInfo.IsHost = a[0] == "host";
        PlayerIDManager.LocalSmallID = 0;
        PlayerIDManager.LocalPlatformID = platformId;
        AddPlayer(0, platformId, name, _rig);
        Console.WriteLine($"[Fusion] {(NetworkInfo.IsHost ? "hosting" : "joined")} a lobby as {name} ({platformId})");
    }

    // peer SMALLID PLATFORMID NAME X Z: another player in the lobby, with a rig at X Z.
    [Command("peer")]
    static void Peer(string[] a)
    {
        if (!NetworkInfo.HasServer) throw new InvalidOperationException("not in a lobby");
        var rig = MakeRig(a[2], new Vector3(F(a[3]), 0f, F(a[4])));
        PeerRigs.Add(rig.gameObject);
        AddPlayer(byte.Parse(a[0]), a[1], a[2], rig);
        Console.WriteLine($"[Fusion] {a[2]} ({a[1]}) is in the lobby as small ID {a[0]}");
    }

    static void AddPlayer(byte smallId, string platformId, string name, RigManager rig)
    {
        PlayerIDManager.Add(new PlayerID(smallId, platformId));
        var player = new NetworkPlayer { SmallID = smallId, Username = name };
        player.RigRefs.RigManager = rig;
        NetworkPlayerManager.Add(player);
    }

    // recv SMALLID HANDLER FIELD...: a message from that player to the server, read in the
    // handler's wire order.
    [Command("recv")]
    static void Recv(string[] a)
    {
        if (!NetworkInfo.HasServer) throw new InvalidOperationException("not in a lobby");
        ModuleMessageManager.Deliver(a[1], byte.Parse(a[0]), new TokenReader(a.Skip(2)));
    }

    sealed class TokenReader : INetSerializer
    {
        private readonly Queue<string> _fields;
        public TokenReader(IEnumerable<string> fields) { _fields = new Queue<string>(fields); }
        public bool IsReader => true;
        public void SerializeValue(ref byte value) => value = byte.Parse(Next());
        public void SerializeValue(ref string value) => value = Next();
        private string Next() => _fields.Count > 0 ? _fields.Dequeue() : throw new ArgumentException("too few fields");
    }

    // holster NAME: the named object goes into a free inventory slot of the player's rig.
    [Command("holster")]
    static void Holster(string[] a)
    {
        var go = FindLive(string.Join(" ", a));
        var slot = _rig.GetComponentsInChildren<InventorySlotReceiver>(true).FirstOrDefault(s => s.GetHost() == null)
            ?? throw new InvalidOperationException("no free slot");
        slot.InsertInSlot(go);
        Console.WriteLine($"[Game] {go.name} holstered in {slot.name}");
    }
}
