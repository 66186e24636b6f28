/*
 * Runs scripted games with a two-class classes.json to check two things: joining and leaving a
 * team is saved and filters the Class Selection menu, and NPCs within 25 m get a faction and a
 * class of that faction.
 */
using Xunit;

namespace Examination.Tests;

public class TeamTests
{
    /// <summary>
    /// One class per faction, so each side has a class the other side must not see.
    /// </summary>
    const string Classes = "[{\"Id\":\"rifleman\",\"Faction\":\"RASONIA\",\"Name\":\"Rifleman\",\"Tag\":\"RF\"}," +
                           "{\"Id\":\"medic\",\"Faction\":\"MENLO\",\"Name\":\"Medic\",\"Tag\":\"MD\"}]";

    [Fact]
    public void JoiningATeamIsSavedAndHidesTheOtherFactionsClasses()
    {
        var run = GameRun.Play("click Examination/Team/Join RASONIAN FORCES\nmenu Examination/Class Selection\n" +
            "click Examination/Team/Leave Team\nmenu Examination/Class Selection\n",
            dir => GameRun.Write(dir, "UserData/Examination/classes.json", Classes));
        // The text between joining RASONIA and leaving is the menu shown while on that side.
        var joined = run.After("joined RASONIA.");
        Assert.Contains("[page] RASONIAN FORCES", joined.Substring(0, joined.IndexOf("joined NONE.")));
        Assert.DoesNotContain("MENLONIAN FORCES", joined.Substring(0, joined.IndexOf("joined NONE.")));
        Assert.Contains("[page] MENLONIAN FORCES", run.After("joined NONE."));
        Assert.Contains("\"PlayerTeam\": \"NONE\"", run.Read("UserData/Examination/teams.json"));
    }

    [Fact]
    public void TheNearestNpcWithin25MetresGetsAFactionAndAClassOfItsFaction()
    {
        // Far stands at 30 m, outside the 25 m range, so the first assign finds no one. Later,
        // Ivan at 3 m is nearer than Olga at 6 m.
        var run = GameRun.Play("npc Far 30 0\nwait 2.1\nclick Examination/Team/Assign Nearest NPC: MENLO\n" +
            "npc Ivan 3 0\nnpc Olga 6 0\nwait 2.1\nclick Examination/Team/Assign Nearest NPC: RASONIA\n" +
            "click Examination/Team/Assign NPC Class/Medic\nclick Examination/Team/Assign NPC Class/Rifleman\n",
            dir => GameRun.Write(dir, "UserData/Examination/classes.json", Classes));
        Assert.Contains("no NPC nearby to assign.", run.Output);
        Assert.Contains("assigned Ivan (nearest npc) -> RASONIA.", run.Output);
        // Medic belongs to MENLO, so it is refused for a RASONIA NPC, and then Rifleman is
        // accepted.
        Assert.Contains("MENLO classes are locked - that NPC is RASONIA.", run.Output);
        Assert.Contains("assigned class rifleman to Ivan.", run.Output);
        var saved = run.Read("UserData/Examination/teams.json");
        Assert.Contains("\"Ivan\": \"RASONIA\"", saved);
        Assert.Contains("\"Ivan\": \"rifleman\"", saved);
        // Olga was never assigned, so nothing about her is saved.
        Assert.DoesNotContain("Olga", saved);
    }

    [Fact]
    public void ClearingTheNearestNpcForgetsItsFaction()
    {
        var run = GameRun.Play("npc Ivan 3 0\nwait 2.1\nclick Examination/Team/Assign Nearest NPC: MENLO\n" +
            "click Examination/Team/Clear Nearest NPC\n");
        // Clearing is reported as an assignment to NONE, and the saved file drops Ivan entirely.
        Assert.Contains("assigned Ivan (nearest npc) -> NONE.", run.Output);
        Assert.DoesNotContain("Ivan", run.Read("UserData/Examination/teams.json"));
    }
}
