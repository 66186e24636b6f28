/*
 * Opens the Examination menu in a scripted run and checks that both mods load, the menu gets its
 * Class Selection page and mapping HUD function, and UserData/Examination is seeded with toc,
 * presets and urgent presets files plus a sounds folder.
 */
using System.IO;
using Xunit;

namespace Examination.Tests;

public class StartTests
{
    [Fact]
    public void StartBuildsTheMenuAndSeedsTheUserFiles()
    {
        var run = GameRun.Play("menu Examination\n");
        Assert.Contains("[MelonLoader] loaded Examination", run.Output);
        Assert.Contains("[MelonLoader] loaded ExaminationFusion", run.Output);
        Assert.Contains("[page] Class Selection", run.Output);
        Assert.Contains("[function] ACTIVATE MAPPING HUD.", run.Output);
        Assert.Contains("\"admins\"", run.Read("UserData/Examination/toc.json"));
        Assert.Contains("ENEMY SPOTTED.", run.Read("UserData/Examination/presets.json"));
        Assert.Contains("AMBUSH!", run.Read("UserData/Examination/urgent_presets.json"));
        Assert.True(Directory.Exists(Path.Combine(run.Dir, "UserData/Examination/sounds")));
    }
}
