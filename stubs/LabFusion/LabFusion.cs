// Stand-in for LabFusion, the multiplayer mod: players and their rigs, modules and message
// handlers, and a relay with no wire. What goes out is printed ("[Fusion] -> ..."); what a host
// sends to the server reaches its own handler, as on a real host; the stand-in game hands in what
// other players send.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref string value);
    }

    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    // Writes the fields in order as bytes, and keeps them as text for printing.
    public sealed class NetWriter : INetSerializer
    {
        private readonly MemoryStream _stream = new();
        private readonly BinaryWriter _writer;
        public NetWriter() { _writer = new BinaryWriter(_stream, Encoding.UTF8); }
        public List<string> Fields { get; } = new();
        public bool IsReader => false;
        public void SerializeValue(ref byte value) { _writer.Write(value); Fields.Add(value.ToString()); }
        public void SerializeValue(ref string value) { _writer.Write(value ?? ""); Fields.Add(value ?? ""); }
        public byte[] ToArray() { _writer.Flush(); return _stream.ToArray(); }
    }

    public sealed class NetReader : INetSerializer
    {
        private readonly BinaryReader _reader;
        public NetReader(byte[] bytes) { _reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8); }
        public bool IsReader => true;
        public void SerializeValue(ref byte value) => value = _reader.ReadByte();
        public void SerializeValue(ref string value) => value = _reader.ReadString();
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer { get; set; }
        public static bool IsHost { get; set; }
    }

    public sealed class MessageRoute
    {
        internal MessageRoute(string name) { Name = name; }
        public string Name { get; }
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToServer = new("server");
        public static readonly MessageRoute ReliableToOtherClients = new("other clients");
    }

    public sealed class ReceivedMessage
    {
        private readonly INetSerializer _reader;
        public ReceivedMessage(byte? sender, INetSerializer reader) { Sender = sender; _reader = reader; }
        public byte? Sender { get; }
        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(_reader);
            return data;
        }
    }

    public static class MessageRelay
    {
        private static readonly Dictionary<string, string> LastPrinted = new();

        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : ModuleMessageHandler where TData : INetSerializable
        {
            if (!NetworkInfo.HasServer) throw new InvalidOperationException("not in a lobby");
            var writer = new NetWriter();
            data.Serialize(writer);
            if (route == CommonMessageRoutes.ReliableToServer && NetworkInfo.IsHost)
            {
                ModuleMessageManager.Deliver(typeof(TMessage).Name, Player.PlayerIDManager.LocalSmallID, new NetReader(writer.ToArray()));
                return;
            }
            string key = route.Name + " " + typeof(TMessage).Name;
            string content = string.Join("|", writer.Fields);
            // Content equal to what was last printed for the same route and handler is dropped
            // with no line, so a repeat looks as if nothing was relayed; LabFusion's relay sends
            // every message it is given.
            if (LastPrinted.TryGetValue(key, out var last) && last == content) return;
            LastPrinted[key] = content;
            Console.WriteLine($"[Fusion] -> {route.Name}: {typeof(TMessage).Name} {content}");
        }
    }
}

namespace LabFusion.Player
{
    public sealed class PlayerID
    {
        public PlayerID(byte smallId, string platformId) { SmallID = smallId; PlatformID = platformId; }
        public byte SmallID { get; }
        public string PlatformID { get; }
    }

    public static class PlayerIDManager
    {
        private static readonly Dictionary<byte, PlayerID> Ids = new();
        public static byte LocalSmallID { get; set; }
        public static string LocalPlatformID { get; set; }
        public static PlayerID GetPlayerID(byte smallId) => Ids.TryGetValue(smallId, out var id) ? id : null;
        public static void Add(PlayerID id) => Ids[id.SmallID] = id;
        public static void Clear() => Ids.Clear();
    }
}

namespace LabFusion.Entities
{
    public sealed class RigRefs
    {
        public RigManager RigManager { get; set; }
    }

    public sealed class NetworkPlayer
    {
        public byte SmallID { get; set; }
        public string Username { get; set; } = "";
        public RigRefs RigRefs { get; } = new();
        public bool HasRig => RigRefs.RigManager;
    }

    public static class NetworkPlayerManager
    {
        private static readonly Dictionary<byte, NetworkPlayer> Players = new();
        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player) => Players.TryGetValue(smallId, out player);
        public static bool HasPlayer(RigManager rig) => rig && Players.Values.Any(p => p.RigRefs.RigManager == rig);
        public static void Add(NetworkPlayer player) => Players[player.SmallID] = player;
        public static void Clear() => Players.Clear();
    }
}

namespace LabFusion.SDK.Modules
{
    public sealed class ModuleLogger
    {
        private readonly string _name;
        internal ModuleLogger(string name) { _name = name; }
        public void Log(string message, ConsoleColor color = ConsoleColor.White) => Console.WriteLine($"[Fusion] [{_name}] {message}");
        public void LogException(string task, Exception e) => Console.WriteLine($"[Fusion] [{_name}] failed {task}: {e.Message}");
    }

    public abstract class Module
    {
        public abstract string Name { get; }
        public abstract string Author { get; }
        public abstract Version Version { get; }
        public virtual ConsoleColor Color => ConsoleColor.White;
        public ModuleLogger LoggerInstance { get; private set; }
        protected virtual void OnModuleRegistered() { }
        protected virtual void OnModuleUnregistered() { }

        internal void Register()
        {
            LoggerInstance = new ModuleLogger(Name);
            Console.WriteLine($"[Fusion] registered module {Name} {Version} by {Author}");
            OnModuleRegistered();
        }
    }

    public static class ModuleManager
    {
        public static void LoadModules(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes().Where(t => typeof(Module).IsAssignableFrom(t) && !t.IsAbstract))
                ((Module)Activator.CreateInstance(t)).Register();
        }
    }

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(LabFusion.Network.ReceivedMessage received);
        internal void Handle(LabFusion.Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager
    {
        private static readonly Dictionary<string, ModuleMessageHandler> Handlers = new();

        public static void LoadHandlers(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes().Where(t => typeof(ModuleMessageHandler).IsAssignableFrom(t) && !t.IsAbstract))
            {
                Handlers[t.Name] = (ModuleMessageHandler)Activator.CreateInstance(t);
                Console.WriteLine($"[Fusion] loaded handler {t.Name}");
            }
        }

        // A message that reached this game: its handler reads it from the reader.
        public static void Deliver(string handler, byte sender, INetSerializer reader)
        {
            if (!Handlers.TryGetValue(handler, out var h)) throw new InvalidOperationException("no handler " + handler);
            h.Handle(new LabFusion.Network.ReceivedMessage(sender, reader));
        }
    }
}

namespace LabFusion.Scene
{
    public static class NetworkSceneManager
    {
        public static bool IsLevelNetworked => LabFusion.Network.NetworkInfo.HasServer;
    }
}

namespace LabFusion.Marrow.Pool
{
    public static class LocalAssetSpawner
    {
        public static Spawnable CreateSpawnable(string barcode) => new() { crateRef = new SpawnableCrateReference(barcode) };
    }
}

namespace LabFusion.RPC
{
    public enum SpawnSource { Player, Server }

    public static class NetworkAssetSpawner
    {
        public class SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            public bool SpawnEffect;
            public SpawnSource SpawnSource;
        }

        // Spawns for the whole lobby: here, locally, with a line telling that it went to the lobby.
        public static void Spawn(SpawnRequestInfo info)
        {
            // SpawnEffect and SpawnSource are never read, so no spawn effect plays even when
            // SpawnEffect is true, where LabFusion's spawner plays one.
            AssetSpawner.Register(info.Spawnable);
            AssetSpawner.Spawn(info.Spawnable, info.Position, info.Rotation, null, null, false, null, null, null);
            Console.WriteLine($"[Fusion] spawn of {info.Spawnable.crateRef.Barcode.ID} sent to the lobby");
        }
    }
}
