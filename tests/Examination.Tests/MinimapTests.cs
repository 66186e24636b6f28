using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Examination.Tests;

public class MinimapTests
{
    const string Hud = "click Examination/ACTIVATE MAPPING HUD.\n";

    // The line of the named object in a scene print: active flag, world y and colour.
    static (bool Active, float Y, string Color) Obj(string scene, string name)
    {
        var m = Regex.Match(scene, Regex.Escape(name) + @" active=(\w+) pos=\([-\d.]+, ([-\d.]+), [-\d.]+\)(?:[^\n]*?color=(RGBA\([^)]*\)))?");
        Assert.True(m.Success, name + " not in scene");
        return (m.Groups[1].Value == "True", float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), m.Groups[3].Value);
    }

    [Fact]
    public void ActivatingTheHudPlaysTheBootSequenceAndBuildsTheMap()
    {
        var run = GameRun.Play(Hud + Hud + "wait 6\nclick Examination/Team/Join RASONIAN FORCES\nscene [Examination] Minimap\n",
            d => { foreach (var n in new[] { "power_on", "type", "activated" }) GameRun.Sound(d, n, 0.05f); });
        var o = run.Output;
        int on = o.IndexOf("play power_on"), type = o.IndexOf("play type"), act = o.IndexOf("play activated");
        Assert.True(on >= 0 && on < type && type < act, o);
        // A second press while booting is ignored; the boot lines are typed letter by letter.
        Assert.Single(Regex.Matches(o, "play power_on"));
        Assert.True(Regex.Matches(o.Substring(0, act), "play type").Count > 30);
        var scene = run.After("[Examination] Minimap active=");
        string Line(string name) => scene.Split('\n').First(l => l.TrimStart().StartsWith(name + " active=True"));
        Assert.Contains("tex=512x512", Line("Face"));
        Assert.False(Obj(scene, "BootText").Active);
        Assert.Equal("RGBA(0.850, 0.200, 0.160, 1.000)", Obj(scene, "Frame").Color);
        // The vitals strip shows the resting pulse, "74 BPM": six glyph quads.
        Assert.Contains("verts=24", Line("Bpm"));
    }

    [Fact]
    public void MarkersTakeFactionColoursTurnWithTheHeadAndHideBeyondRange()
    {
        const string show = "wait 0.1\nscene [Examination] Minimap\n";
        var run = GameRun.Play("npc Bob 0 20\nnpc Far 0 100\nset Examination/Radar Range 30\n" + Hud
            + "click Examination/Attachment/Unit-Styled\nwait 6\nscene [Examination] Minimap\nmove 0 0 180\n" + show
            + "click Examination/Team/Assign Nearest NPC: RASONIA\nset Examination/Radar Range 120\n" + show,
            d => GameRun.Write(d, "UserData/Examination/teams.json", "{\"PlayerTeam\":\"NONE\",\"Npcs\":{\"Bob\":\"MENLO\"}}"));
        var scenes = run.Output.Split("[Examination] Minimap active=").Skip(1).Select(s => "Root active=" + s).ToArray();
        Assert.Equal(3, scenes.Length);
        var (ahead, turned, assigned) = (Obj(scenes[0], "Marker Bob"), Obj(scenes[1], "Marker Bob"), Obj(scenes[2], "Marker Bob"));
        Assert.True(ahead.Active);
        Assert.Equal("RGBA(0.280, 0.720, 0.340, 1.000)", ahead.Color);
        // The unit stands facing the head: Bob ahead is above the map's centre, behind it below.
        Assert.True(ahead.Y > Obj(scenes[0], "Root").Y && turned.Y < Obj(scenes[1], "Root").Y, run.Output);
        Assert.Equal("RGBA(0.850, 0.200, 0.160, 1.000)", assigned.Color);
        Assert.False(Obj(scenes[1], "Marker Far").Active);
        Assert.True(Obj(scenes[2], "Marker Far").Active);
    }

    [Fact]
    public void NvgIsOfferedWithTheHudAndSwitchedOffWhenTheMapGoes()
    {
        const string visor = "wait 0.1\nscene [Examination] NvgVisor\n";
        var run = GameRun.Play("menu Examination\n" + Hud + "wait 1\nclick Examination/NVG Color/Red\nset Examination/NVG Enabled true\n" + visor
            + "click Examination/NVG Color/Green\n" + visor + "set Examination/Minimap false\n" + visor + "menu Examination\n",
            d => GameRun.Sound(d, "off", 0.05f));
        var o = run.Output;
        // Not offered before the HUD is powered; offered after (its entries answer).
        Assert.DoesNotContain("NVG Enabled", o.Substring(0, o.IndexOf("mapping HUD powered")));
        Assert.DoesNotContain("[Game] error", o);
        var visors = o.Split("[Examination] NvgVisor active=").Skip(1).ToArray();
        Assert.Contains("[FullbrightToggle] fullbright on", o);
        // A colour picked before the visor exists is applied when it is built, and later ones at once.
        Assert.StartsWith("RGBA(1.000, 0.380, 0.380", Obj(visors[0], "Tint").Color);
        Assert.StartsWith("RGBA(0.420, 1.000, 0.500", Obj(visors[1], "Tint").Color);
        Assert.StartsWith("False", visors[2]);
        var off = run.After("[Audio] play off");
        Assert.Contains("[FullbrightToggle] fullbright off", off);
        Assert.DoesNotContain("NVG Enabled", run.After("[bool] Minimap = False"));
    }

    [Fact]
    public void FontAtlasLightsEachGlyphsDotsInItsOwnCellTopRowFirst()
    {
        // 24 px cells with 2 px padding: a dot is 4 px wide and about 2.9 px tall.
        var tex = Minimap.BuildFontAtlas("A ", new[] { Minimap.BootRows[0], Minimap.BootRows[44] }, 24, 0f, 0f, false, 2);
        Assert.Equal(48, tex.width);
        Assert.Equal(1f, tex.GetPixel(7, 3).a);   // A, top row, second dot: lit
        Assert.Equal(0f, tex.GetPixel(3, 3).a);   // A, top row, first dot: clear
        Assert.Equal(1f, tex.GetPixel(3, 20).a);  // A, bottom row, first dot: lit
        Assert.Equal(0f, tex.GetPixel(7, 20).a);
        // A halo softens the dots' edges but stays in its own cell.
        var glow = Minimap.BuildFontAtlas("A ", new[] { Minimap.BootRows[0], Minimap.BootRows[44] }, 24, 3f, 1f, false, 2);
        Assert.InRange(glow.GetPixel(22, 11).a, 0.05f, 0.95f);
        Assert.Equal(0f, glow.GetPixel(24, 11).a);
    }
}
