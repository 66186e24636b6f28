// The stand-in game's commands for the menu, time, levels, the player, NPCs and the scene.
using System;
using System.Globalization;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2Cpp;
using Il2CppSLZ.Marrow.AI;
using UnityEngine;

static partial class Game
{
    static NPC_Tracker _tracker;

    [Command("menu")]
    static void Menu(string[] a)
    {
        var page = a.Length == 0 ? Page.Root : FindPage(string.Join(" ", a));
        PrintPage(page, "");
    }

    static void PrintPage(Page page, string indent)
    {
        foreach (var e in page.Elements)
        {
            string tip = string.IsNullOrEmpty(e.ElementTooltip) ? "" : " | " + e.ElementTooltip;
            switch (e)
            {
                case PageLinkElement l: Console.WriteLine($"{indent}[page] {e.ElementName}{tip}"); PrintPage(l.LinkedPage, indent + "  "); break;
                case FunctionElement: Console.WriteLine($"{indent}[function] {e.ElementName}{tip}"); break;
                case BoolElement b: Console.WriteLine($"{indent}[bool] {e.ElementName} = {b.Value}{tip}"); break;
                case FloatElement f: Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}[float] {1} = {2}{3}", indent, e.ElementName, f.Value, tip)); break;
                case StringElement s: Console.WriteLine($"{indent}[string] {e.ElementName} = \"{s.Value}\"{tip}"); break;
            }
        }
    }

    static Page FindPage(string path)
    {
        var page = Page.Root;
        foreach (var part in path.Split('/'))
            page = page.Elements.OfType<PageLinkElement>().FirstOrDefault(l => l.ElementName == part)?.LinkedPage
                ?? throw new ArgumentException("no page " + part + " in " + path);
        return page;
    }

    static Element FindElement(string path)
    {
        int cut = path.LastIndexOf('/');
        var page = cut < 0 ? Page.Root : FindPage(path.Substring(0, cut));
        string name = path.Substring(cut + 1);
        return page.Elements.FirstOrDefault(e => e.ElementName == name && e is not PageLinkElement)
            ?? throw new ArgumentException("no element " + path);
    }

    [Command("click")]
    static void Click(string[] a)
    {
        if (FindElement(string.Join(" ", a)) is not FunctionElement f) throw new ArgumentException("not a function: " + string.Join(" ", a));
        f.ElementClicked();
    }

    // set PATH VALUE: the path may hold spaces; the value is the last word.
    [Command("set")]
    static void Set(string[] a)
    {
        if (a.Length < 2) throw new ArgumentException("usage: set PATH VALUE");
        var e = FindElement(string.Join(" ", a.Take(a.Length - 1)));
        string v = a[^1];
        switch (e)
        {
            case BoolElement b: b.SetValue(bool.Parse(v)); break;
            case FloatElement f: f.SetValue(F(v)); break;
            case StringElement s: s.SetValue(v); break;
            default: throw new ArgumentException("not a value element: " + e.ElementName);
        }
    }

    [Command("wait")]
    static void Wait(string[] a) => RunFrames(F(a[0]));

    [Command("level")]
    static void Level(string[] a)
    {
        string title = string.Join(" ", a);
        Console.WriteLine($"[Game] level {title} loaded");
        Hooking.RaiseLevelLoaded(new LevelInfo { title = title, barcode = "Level." + title });
    }

    [Command("move")]
    static void Move(string[] a)
    {
        _rig.transform.position = new Vector3(F(a[0]), 0f, F(a[1]));
        if (a.Length > 2) _rig.transform.rotation = Quaternion.Euler(0f, F(a[2]), 0f);
    }

    [Command("npc")]
    static void Npc(string[] a)
    {
        if (!_tracker) _tracker = new GameObject("NPC_Tracker").AddComponent<NPC_Tracker>();
        var go = new GameObject(a[0]);
        go.transform.position = new Vector3(F(a[1]), 0f, F(a[2]));
        go.AddComponent<AIBrain>();
        Child(go.transform, "Head", new Vector3(0f, 1.7f, 0f));
        _tracker.Track(go);
        Console.WriteLine($"[Game] npc {a[0]} at {go.transform.position}");
    }

    [Command("scene")]
    static void Scene(string[] a)
    {
        if (a.Length == 0) { foreach (var go in World.Live.Where(g => g.transform.parent == null).ToList()) PrintObject(go, ""); return; }
        PrintObject(FindLive(string.Join(" ", a)), "");
    }

    static void PrintObject(GameObject go, string indent)
    {
        var line = $"{indent}{go.name} active={go.activeInHierarchy} pos={go.transform.position}";
        var mesh = go.GetComponent<MeshFilter>()?.mesh;
        if (mesh) line += $" verts={mesh.vertexCount}";
        var mat = go.GetComponent<Renderer>()?.material;
        if (mat) line += $" color={mat.color}";
        if (mat && mat.mainTexture) line += $" tex={mat.mainTexture.width}x{mat.mainTexture.height}";
        Console.WriteLine(line);
        for (int i = 0; i < go.transform.childCount; i++) PrintObject(go.transform.GetChild(i).gameObject, indent + "  ");
    }

    [Command("clipboard")]
    static void Clipboard(string[] a) => Console.WriteLine("[Game] clipboard: " + GUIUtility.systemCopyBuffer);
}
