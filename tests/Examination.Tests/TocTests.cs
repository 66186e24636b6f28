/*
 * Runs scripted lobbies to check the TOC. Operator IDs from toc.json gate transmissions, presets
 * and OST, which go to other clients as '|'-separated Fusion messages and show on the TocHud chip
 * or the minimap's panel. Preset text types out over its voice line's length, and urgent lines
 * turn red. Received lines reach the HUD only on the MENLO side and only from a real operator.
 */
using System.Linq;
using Xunit;

namespace Examination.Tests;

public class TocTests
{
    // toc.json naming 77 the operator (padded: IDs are trimmed).
    static void Operator(string dir) => GameRun.Write(dir, "UserData/Examination/toc.json", "{\"admins\":[\" 77 \"]}");

    // The TOC's own ID check retries every 5 s from the start, so scripts wait that long in the lobby.
    const string Host77 = "lobby host 77 Op\nwait 5.1\n";

    // The HUD chip's body line of the last "scene TocHud".
    static string Body(GameRun run) => run.Output.Split('\n').Last(l => l.StartsWith("  TocBody "));

    [Fact]
    public void AnOperatorTransmitsOnTheHudChipAndPlaysOstForTheLobby()
    {
        // SHOW MY ID reports the trimmed operator ID and copies it to the clipboard.
        var run = GameRun.Play(Host77 + "click Examination/TOC/SHOW MY ID\nclipboard\n" +
            "set Examination/TOC/TRANSMIT \"Move out\"\nwait 2\nscene TocHud\n" +
            "click Examination/TOC/OST/ost_theme\nclick Examination/TOC/STOP OST\n",
            dir => { Operator(dir); GameRun.Sound(dir, "ost_theme", 1f); });
        Assert.Contains("your platform ID is [77]", run.Output);
        Assert.Contains("[Game] clipboard: 77", run.Output);
        // Messages carry the sender ID, a voice name (empty for typed text) and the text, joined
        // by '|'.
        Assert.Contains("[Fusion] -> other clients: ExamTocMessage 77||Move out", run.Output);
        Assert.Contains("TocHud active=True", run.Output);
        Assert.Contains("verts=40 ", Body(run)); // "> MOVE OUT": ten glyphs
        Assert.Contains("[Audio] play ost_theme (1.00 s)", run.Output);
        Assert.Contains("[Fusion] -> other clients: ExamOstMessage 77|ost_theme", run.Output);
        Assert.Contains("[Audio] stop ost_theme", run.Output);
        // Stopping sends the OST message with an empty track name. Carriage returns are removed so
        // the line ending can be matched.
        Assert.Contains("[Fusion] -> other clients: ExamOstMessage 77|\n", run.Output.Replace("\r", ""));
    }

    [Fact]
    public void PresetsTypeAtTheirVoicesPaceUrgentOnesTurnRedAndClearScreenEmptiesTheBox()
    {
        var run = GameRun.Play(Host77 + "click Examination/TOC/PRESET LINES/4: ENEMY SPOTTED.\nwait 1.5\nscene TocHud\n" +
            "click Examination/TOC/URGENT VOICELINES/1: IT'S AN AMBUSH! Get to cover a..\nwait 0.5\nscene TocHud\n" +
            "click Examination/TOC/CLEAR SCREEN\nwait 0.1\nscene TocHud\n",
            dir => { Operator(dir); GameRun.Sound(dir, "voiceline4", 10f); GameRun.Sound(dir, "URGENTvoiceline1", 4f); });
        Assert.Contains("[Audio] play voiceline4 (10.00 s)", run.Output);
        Assert.Contains("[Fusion] -> other clients: ExamTocMessage 77|voiceline4|ENEMY SPOTTED.", run.Output);
        // Spread over 10 s, 1.5 s in shows "> ENEM" (the default pace would have shown the line).
        Assert.Contains("verts=24 ", run.After("voice=voiceline4").Split('\n').First(l => l.StartsWith("  TocBody ")));
        // The urgent preset plays URGENTvoiceline1 but is reported, and later stopped, under
        // voiceline1.
        Assert.Contains("playing voiceline 'voiceline1' (4.0s, urgent=True)", run.Output);
        Assert.Contains("|URGENTvoiceline1|IT'S AN AMBUSH!", run.Output);
        // The chip shown after the urgent line has the red text colour.
        Assert.Contains("color=RGBA(0.880, 0.120, 0.090", run.After("voice=voiceline1").Split('\n').First(l => l.StartsWith("  TocBody ")));
        // CLEAR SCREEN also stops the urgent voice, which is still playing 0.5 s into its 4 s.
        Assert.Contains("[Audio] stop voiceline1", run.Output);
        Assert.Contains("TocBody active=False", Body(run));
        Assert.Contains("verts=0 ", Body(run));
    }

    [Fact]
    public void NonOperatorsAreDeniedAndOnlyOperatorsLinesReachMenloPlayers()
    {
        // This host (50) is no operator; peer 1 is the operator 77, peer 2 is 88 claiming to be 77.
        var run = GameRun.Play("lobby host 50 Me\npeer 1 77 Op 3 3\npeer 2 88 Bob 4 4\nwait 5.1\n" +
            "set Examination/TOC/TRANSMIT \"Hello\"\nclick Examination/TOC/PRESET LINES/4: ENEMY SPOTTED.\n" +
            "click Examination/Team/Join RASONIAN FORCES\nrecv 1 ExamTocMessage x \"\" \"Hold\"\nwait 0.5\nscene TocHud\n" +
            "click Examination/Team/Join MENLONIAN FORCES\nrecv 2 ExamTocMessage 77 \"\" \"Fake\"\nrecv 2 ExamOstMessage 77 ost_theme\nwait 0.5\nscene TocHud\n" +
            "recv 1 ExamTocMessage x \"\" \"Hold\"\nrecv 1 ExamOstMessage x ost_theme\nwait 1.5\nscene TocHud\n" +
            "recv 1 ExamTocMessage x \"\" \"Hold\u0002on\"\nwait 2\nscene TocHud\n",
            dir => { Operator(dir); GameRun.Sound(dir, "ost_theme", 1f); });
        // Host 50 is not in toc.json, so both of its own sends are refused and nothing goes out
        // under its ID.
        Assert.Contains("transmit denied", run.Output);
        Assert.Contains("preset denied", run.Output);
        Assert.DoesNotContain("-> other clients: ExamTocMessage 50", run.Output);
        Assert.Contains("-> other clients: ExamTocMessage 88||Fake", run.Output); // the host names the real sender
        // Of the four HUD dumps, the first two find no chip. One line arrives while on the
        // RASONIAN side, and the other is 88's forged line after joining MENLO.
        Assert.Equal(2, run.Output.Split("no object named TocHud").Length - 1);
        var bodies = run.Output.Split('\n').Where(l => l.StartsWith("  TocBody ")).ToArray();
        // The first chip shown is peer 1's line after joining MENLO.
        Assert.Contains("verts=24 ", bodies[0]); // "> HOLD"
        Assert.Contains("verts=36 ", Body(run)); // "> HOLD ON": a field separator in the text stays in the line
        // Only peer 1's OST starts playback; 88's request plays nothing.
        Assert.Single(run.Output.Split('\n'), l => l.StartsWith("[Audio] play ost_theme"));
    }

    [Fact]
    public void TheTransmissionShowsOnThePanelOfTheMapRoot()
    {
        // Activates the mapping HUD first, then dumps the minimap root to find the TocPanel that
        // shows the transmission.
        var run = GameRun.Play(Host77 + "click Examination/ACTIVATE MAPPING HUD.\nset Examination/TOC/TRANSMIT \"Move out\"\nwait 2\nscene [Examination] Minimap\n", Operator);
        Assert.Contains("\n  TocPanel active=True", run.Output);
        // The panel's body carries the same ten glyphs as the chip.
        Assert.Contains("verts=40 ", run.After("  TocPanel active=True").Split('\n').First(l => l.Contains("TocBody ")));
    }
}
