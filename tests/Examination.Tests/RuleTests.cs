/*
 * Tests the pallet title lookup, the manifest parse and the HTML colour parse. PalletIndex's
 * private FindIn and Parse are reached by reflection, so renaming them or changing their
 * parameters breaks these tests at run time.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Xunit;

namespace Examination.Tests;

public class RuleTests
{
    static string Find(Dictionary<string, string> map, string match)
        => (string)typeof(PalletIndex).GetMethod("FindIn", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { map, match });

    [Fact]
    public void PalletLookupsStripTagsSkipAccessoriesAndPreferExactTitles()
    {
        // Keys ignore case and carry rich-text tags, as pallet titles can.
        var map = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["<color=#FF8800>AK Mag_30</color>"] = "mag",
            ["AK Rifle Tracer"] = "tracer",
            ["AK Rifle"] = "rifle",
            ["AK"] = "ak",
            ["<b>Medic Kit</b>"] = "kit",
        };
        // An exact title wins over longer titles containing the query: "ak" finds AK, not AK
        // Rifle.
        Assert.Equal("ak", Find(map, "ak"));
        Assert.Equal("rifle", Find(map, "Rifle"));
        // Tags are stripped from the query as well as from the keys, and a partial title still
        // matches.
        Assert.Equal("kit", Find(map, "<i>medic</i>"));
        // The magazine is an accessory and is skipped even on a match; an empty query finds
        // nothing.
        Assert.Null(Find(map, "Mag_30"));
        Assert.Null(Find(map, ""));
        Assert.Equal("Name", PalletIndex.Plain(" <color=#FF8800>Name</color> "));
        // A lone "<" with no closing ">" stays as text.
        Assert.Equal("a<b", PalletIndex.Plain("a<b"));
    }

    [Fact]
    public void ManifestsIndexAvatarAndSpawnableCratesByTitle()
    {
        var path = Path.GetTempFileName();
        // Pallet p lists four crates: a is an avatar, s is spawnable, l is a level, and x is
        // spawnable with no object entry. Only a and s should be indexed, by title.
        File.WriteAllText(path, "{\"objects\":{\"p\":{\"barcode\":\"Pack\",\"title\":\"Pack\",\"crates\":[" +
            "{\"ref\":\"a\",\"type\":\"crate-avatar#0\"},{\"ref\":\"s\",\"type\":\"crate-spawnable#0\"}," +
            "{\"ref\":\"l\",\"type\":\"crate-level#0\"},{\"ref\":\"x\",\"type\":\"crate-spawnable#0\"}]}," +
            "\"a\":{\"barcode\":\"Pack.Avatar.Soldier\",\"title\":\"Soldier\"},\"s\":{\"barcode\":\"Pack.Spawnable.Rifle\",\"title\":\"Rifle\"}," +
            "\"l\":{\"barcode\":\"Pack.Level.Yard\",\"title\":\"Yard\"}}}");
        var avatars = new Dictionary<string, string>();
        var spawnables = new Dictionary<string, string>();
        typeof(PalletIndex).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { path, avatars, spawnables });
        Assert.Equal(new Dictionary<string, string> { ["Soldier"] = "Pack.Avatar.Soldier" }, avatars);
        Assert.Equal(new Dictionary<string, string> { ["Rifle"] = "Pack.Spawnable.Rifle" }, spawnables);
    }

    [Fact]
    public void HtmlColoursParseSixOrEightHexDigits()
    {
        Assert.True(ColorShim.TryParseHtml("#FF8000", out var c));
        // #FF8000 gives red 1, green 128/255, blue 0 and a default alpha of 1.
        Assert.Equal((1f, 128 / 255f, 0f, 1f), (c.r, c.g, c.b, c.a));
        // Eight digits without '#' also parse, and the last pair sets alpha.
        Assert.True(ColorShim.TryParseHtml("00ff0080", out c));
        Assert.Equal(128 / 255f, c.a);
        Assert.False(ColorShim.TryParseHtml("GG0000", out c));
        Assert.False(ColorShim.TryParseHtml("#FFF", out c));
        // After a failed parse the out value is white.
        Assert.Equal(UnityEngine.Color.white, c);
        Assert.False(ColorShim.TryParseHtml(null, out _));
    }
}
