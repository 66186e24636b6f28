// The stand-in game: plays BONELAB with MelonLoader. From the game folder (the current directory,
// holding UserData/ and Mods/) it loads the mods, builds the local player, brings up the
// warehouse, loads a level and then runs the commands of the script named as its argument, or of
// standard input: each stands for something a player does or another player sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

[AttributeUsage(AttributeTargets.Method)]
sealed class CommandAttribute : Attribute
{
    public CommandAttribute(string name) { Name = name; }
    public string Name { get; }
}

static partial class Game
{
    const float FrameSeconds = 1f / 30f;
    static readonly List<MelonMod> Mods = new();
    static RigManager _rig;

    static void Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        World.MainThread = Environment.CurrentManagedThreadId;
        LoadMods();
        AssetWarehouse.Init();
        BuildPlayer();
        Hooking.RaiseLevelLoaded(new LevelInfo { title = "Blank", barcode = "Level.Blank" });
        World.EndFrame();
        var commands = (TextReader)(args.Length > 0 ? new StreamReader(args[0]) : Console.In);
        var table = typeof(Game).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(m => m.GetCustomAttribute<CommandAttribute>() != null)
            .ToDictionary(m => m.GetCustomAttribute<CommandAttribute>().Name, m => m);
        string line;
        while ((line = commands.ReadLine()) != null)
        {
            var words = Split(line);
            if (words.Count == 0 || words[0].StartsWith("#")) continue;
            if (words[0] == "quit") break;
            if (!table.TryGetValue(words[0], out var method)) { Console.WriteLine($"[Game] error: unknown command '{words[0]}'"); continue; }
            try { method.Invoke(null, new object[] { words.Skip(1).ToArray() }); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Game] error: {words[0]}: {e.InnerException?.Message}"); }
            World.EndFrame();
        }
    }

    // Words split on spaces; "a quoted string" is one word.
    static List<string> Split(string line)
    {
        var words = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false, any = false;
        foreach (char c in line.Trim())
        {
            if (c == '"') { quoted = !quoted; any = true; continue; }
            if (c == ' ' && !quoted) { if (any) words.Add(cur.ToString()); cur.Clear(); any = false; continue; }
            cur.Append(c); any = true;
        }
        if (any) words.Add(cur.ToString());
        return words;
    }

    // As MelonLoader does: every assembly beside the game that names a mod is loaded (its Harmony
    // patches applied), then each mod is initialised.
    static void LoadMods()
    {
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
        {
            Assembly asm;
            try { asm = Assembly.Load(AssemblyName.GetAssemblyName(file)); } catch { continue; }
            if (asm.GetCustomAttribute<MelonInfoAttribute>() == null) continue;
            var mod = MelonHandler.LoadMod(asm);
            if (mod == null) continue;
            Mods.Add(mod);
            Console.WriteLine($"[MelonLoader] loaded {mod.Info.Name} {mod.Info.Version}");
        }
        foreach (var mod in Mods) Guard(mod, "OnInitializeMelon", mod.OnInitializeMelon);
    }

    static void Guard(MelonMod mod, string what, Action action)
    {
        try { action(); }
        catch (Exception e) { Console.WriteLine($"[MelonLoader] {mod.Info.Name} {what} failed: {e.GetType().Name}: {e.Message}"); }
    }

    // The local player: a rig whose physics head stands at 1.7 m and carries the main camera,
    // two hands with controllers, inventory slots and a damage receiver for each body part.
    static void BuildPlayer()
    {
        _rig = MakeRig("PlayerRig", Vector3.zero);
        var head = _rig.physicsRig.m_head;
        var cam = head.gameObject.AddComponent<Camera>();
        cam.gameObject.tag = "MainCamera";
        Player.RigManager = _rig;
        Player.Head = head;
        Player.LeftHand = MakeHand("LeftHand", new Vector3(-0.25f, 1.2f, 0.35f));
        Player.RightHand = MakeHand("RightHand", new Vector3(0.25f, 1.2f, 0.35f));
        foreach (var slot in new[] { "SlotBack", "SlotSideLf", "SlotSideRt", "SlotChest" })
            Child(_rig.transform, slot, new Vector3(0f, 1.2f, -0.2f)).AddComponent<InventorySlotReceiver>();
        foreach (PlayerDamageReceiver.BodyPart part in Enum.GetValues(typeof(PlayerDamageReceiver.BodyPart)))
            Child(_rig.transform, "Damage" + part, new Vector3(0f, 1f, 0f)).AddComponent<PlayerDamageReceiver>().bodyPart = part;
    }

    static RigManager MakeRig(string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.position = at;
        var rig = go.AddComponent<RigManager>();
        rig.physicsRig = Child(go.transform, "PhysicsRig", Vector3.zero).AddComponent<PhysicsRig>();
        rig.physicsRig.m_head = Child(rig.physicsRig.transform, "Head", new Vector3(0f, 1.7f, 0f)).transform;
        return rig;
    }

    static Hand MakeHand(string name, Vector3 local)
    {
        var go = Child(_rig.transform, name, local);
        var hand = go.AddComponent<Hand>();
        hand.palmPositionTransform = Child(go.transform, "Palm", Vector3.zero).transform;
        hand.Controller = go.AddComponent<BaseController>();
        return hand;
    }

    static GameObject Child(Transform parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        return go;
    }

    static void RunFrames(float seconds)
    {
        int frames = Math.Max(1, (int)Math.Round(seconds / FrameSeconds));
        for (int i = 0; i < frames; i++)
        {
            World.Step(FrameSeconds);
            foreach (var mod in Mods) Guard(mod, "OnUpdate", mod.OnUpdate);
            World.EndFrame();
        }
    }

    static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

    static GameObject FindLive(string name)
        => World.Live.FirstOrDefault(g => g.name == name) ?? throw new ArgumentException("no object named " + name);
}
