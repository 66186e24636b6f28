/*
 * Checks the floating class tags. A scripted run writes classes.json and teams.json, assigns NPC
 * and player classes, and prints the scene to count ClassNametag objects before and after a level
 * change. A reflection test builds one tag with private Nametags members, clears it, and checks
 * that its mesh and material are destroyed.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Examination.Tests;

public class NametagTests
{
    [Fact]
    public void TagsFloatOverClassedNpcsAndTheLockedPlayerButNotForUnknownClassesOrEmptyTags()
    {
        // With the player at the origin, Medic goes to Bob at 3 0. After moving to 100 0, Grunt
        // goes to Carl at 103 0. Dan keeps the class "ghost" from teams.json. Loading level Other
        // later lets the player pick Grunt.
        var run = GameRun.Play(
            "npc Bob 3 0\nnpc Dan 40 40\nnpc Carl 103 0\nclick \"Examination/Team/Assign NPC Class/Medic\"\nmove 100 0\nwait 2.1\n"
            + "click \"Examination/Team/Assign NPC Class/Grunt\"\nclick \"Examination/Class Selection/RASONIAN FORCES/Medic\"\nwait 13\nscene\n"
            + "level Other\nclick \"Examination/Class Selection/RASONIAN FORCES/Grunt\"\nwait 1\nscene\n",
            d =>
            {
                GameRun.Write(d, "UserData/Examination/classes.json",
                    "[{\"Id\":\"medic\",\"Faction\":\"RASONIA\",\"Name\":\"Medic\",\"Tag\":\"MED\"},{\"Id\":\"grunt\",\"Faction\":\"RASONIA\",\"Name\":\"Grunt\",\"Tag\":\"\"}]");
                // Dan's class is not among the classes.
                GameRun.Write(d, "UserData/Examination/teams.json", "{\"PlayerTeam\":\"NONE\",\"NpcClasses\":{\"Dan\":\"ghost\"}}");
            });
        var locked = run.After("assigned class grunt to Carl");
        var unlocked = run.After("[Game] level Other loaded");
        // verts=20 fits the five glyphs of "[MED]" at four vertices each.
        Assert.Contains("ClassNametag active=True pos=(3.00, 2.20, 0.00) verts=20", locked);     // Bob's [MED]
        Assert.Contains("ClassNametag active=True pos=(100.00, 2.20, 0.00) verts=20", locked);   // the player's own
        // Only Bob's and the player's tags exist before the level change; Carl's empty Grunt tag
        // and Dan's unknown class get none.
        Assert.Equal(2, Regex.Matches(locked.Substring(0, locked.Length - unlocked.Length), "ClassNametag").Count);
        // Unlocked by the level, the player picks a class with an empty tag: no plate over them.
        Assert.Single(Regex.Matches(unlocked, "ClassNametag"));
    }

    [Fact]
    public void ClearedTagsTakeTheirMeshAndMaterialWithThem()
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        // BuildTag, Tags and ClearTags are private statics reached by name, so renaming any of
        // them makes this test fail at run time.
        var tag = (Transform)typeof(Nametags).GetMethod("BuildTag", Private).Invoke(null, new object[] { "[MED]", Color.red });
        ((List<Transform>)typeof(Nametags).GetField("Tags", Private).GetValue(null)).Add(tag);
        var mesh = tag.GetComponent<MeshFilter>().mesh;
        var material = tag.GetComponent<MeshRenderer>().material;
        typeof(Nametags).GetMethod("ClearTags", Private).Invoke(null, null);
        // The destroys are checked after the frame ends, so that work queued by ClearTags has
        // taken effect.
        World.EndFrame();
        Assert.False(mesh);
        Assert.False(material);
    }
}
