// Stand-in for MelonLoader, the mod loader: mod base classes, the assembly attributes that name a
// mod, a logger that prints "[Mod name] ..." and the loader that the stand-in game calls.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        { SystemType = type; Name = name; Version = version; Author = author; DownloadLink = downloadLink; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string txt) => Console.WriteLine($"[{_name}] {txt}");
            public void Warning(string txt) => Console.WriteLine($"[{_name}] {txt}");
            public void Error(string txt) => Console.WriteLine($"[{_name}] {txt}");
        }
    }

    public abstract class MelonBase
    {
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnUpdate() { }
    }

    public static class MelonHandler
    {
        public static List<MelonMod> Mods { get; } = new();

        // Loads a mod as MelonLoader does: finds it by its MelonInfo attribute (the assembly must
        // also name the game with MelonGame) and applies the assembly's Harmony patches.
        // OnInitializeMelon is left to the caller, once every mod is loaded.
        public static MelonMod LoadMod(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null || assembly.GetCustomAttribute<MelonGameAttribute>() == null) return null;
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new HarmonyLib.Harmony(assembly.FullName);
            mod.HarmonyInstance.PatchAll(assembly);
            Mods.Add(mod);
            return mod;
        }
    }
}
