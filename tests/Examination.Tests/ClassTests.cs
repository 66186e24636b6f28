using System.Linq;
using Xunit;

namespace Examination.Tests;

public class ClassTests
{
    // A pallet in Mods/ with an avatar, a rifle, a pistol and a magazine, and one MENLO class.
    internal static void Kit(string dir)
    {
        GameRun.Write(dir, "Mods/Kit/kit.pallet.json", "{\"objects\":{\"p\":{\"barcode\":\"Kit\",\"title\":\"Kit\",\"crates\":[" +
            "{\"ref\":\"a\",\"type\":\"crate-avatar#0\"},{\"ref\":\"r\",\"type\":\"crate-spawnable#0\"}," +
            "{\"ref\":\"s\",\"type\":\"crate-spawnable#0\"},{\"ref\":\"m\",\"type\":\"crate-spawnable#0\"}]}," +
            "\"a\":{\"barcode\":\"Kit.Avatar.Soldier\",\"title\":\"Menlo Soldier\"},\"r\":{\"barcode\":\"Kit.Spawnable.Rifle\",\"title\":\"AK Rifle\"}," +
            "\"s\":{\"barcode\":\"Kit.Spawnable.Pistol\",\"title\":\"Pistol\"},\"m\":{\"barcode\":\"Kit.Spawnable.Mag\",\"title\":\"AK Mag_30\"}}}");
        GameRun.Write(dir, "UserData/Examination/classes.json", "[{\"Id\":\"rifleman\",\"Faction\":\"MENLO\",\"Name\":\"Rifleman\"," +
            "\"Avatar\":\"Soldier\",\"Primary\":\"AK Rifle\",\"Secondary\":\"Pistol\",\"Item1\":\"Mag_30\",\"Item2\":\"Flare\"}]");
    }

    internal const string Pick = "click Examination/Class Selection/MENLONIAN FORCES/Rifleman\n";

    [Fact]
    public void APickSwapsTheAvatarSpawnsTheKitAndLocksUntilTheNextLevel()
    {
        var run = GameRun.Play(Pick + "wait 4\n" + Pick + "holster AK Rifle\nholster Pistol\nlevel Two\n" + Pick + "wait 1\n", Kit);
        // Cuts the log at the first lock message, so the checks below see only what the first pick
        // did. If that message is missing, IndexOf gives -1 and Substring throws, which fails the
        // test.
        var first = run.Output.Substring(0, run.Output.IndexOf("class locked as rifleman"));
        Assert.Contains("[Game] PlayerRig now wears avatar Menlo Soldier", first);
        // The kit in its order; the pallet index skips a magazine named in part, the warehouse's
        // title sweep finds it; a missing item is skipped with a warning.
        Assert.Equal(new[] { "AK Rifle", "Pistol", "AK Mag_30" }, first.Split('\n')
            .Where(l => l.StartsWith("[Game] spawned ")).Select(l => l.Substring(15, l.IndexOf(" at ") - 15)));
        Assert.Contains("no loaded spawnable matches \"Flare\"", first);
        // Checks only the text after the level-change line. After gives an empty string when that
        // line never appears, so the Contains checks below then fail.
        var next = run.After("[Game] level Two loaded");
        Assert.Contains("applying rifleman", next);
        Assert.Contains("[Game] despawned AK Rifle", next);
        Assert.Contains("[Game] despawned Pistol", next);
    }

    [Fact]
    public void AClassOfTheOtherFactionIsRefused()
    {
        var team = typeof(Teams).GetProperty("PlayerTeam");
        var locked = typeof(ClassSelection).GetProperty("LockedClass");
        var pick = typeof(ClassSelection).GetMethod("PickClass", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        // PlayerTeam is set through reflection. The finally block resets it and LockedClass, both
        // static, so that later tests start with no team and no locked class.
        team.SetValue(null, Faction.Menlo);
        try
        {
            pick.Invoke(null, new object[] { new ClassDef { Id = "scout", Faction = "RASONIA" } });
            Assert.Null(ClassSelection.LockedClass);
            pick.Invoke(null, new object[] { new ClassDef { Id = "medic", Faction = "MENLO" } });
            Assert.Equal("medic", ClassSelection.LockedClass);
        }
        finally { team.SetValue(null, Faction.None); locked.SetValue(null, null); }
    }
}
