/*
 * Each test scripts a game run made of menu clicks, waits, hits, hand and body moves, and received
 * lobby messages, then searches the printed output. run.After keeps only the text after a given
 * line, so those assertions also check the order of events. The Medical and Lobby constants hold
 * the script pieces that the tests share.
 */
using System.Text;
using Xunit;

namespace Examination.Tests;

// The medical jobs played in the stand-in game: the own body (hits, treatment, simulator, the
// game's death) and others over a lobby (select, treat, CPR, treatments received).
public class MedicalGameTests
{
    /// <summary>
    /// Prefix for every medical menu click; the entry follows it, e.g. STATUS or TREAT
    /// SELF/Bandage.
    /// </summary>
    private const string Medical = "click Examination/Medical/";
    /// <summary>
    /// Hosts as Me with ID 1000 and adds Bob as peer 1 with ID 2000, standing at 3 0. It then
    /// receives his info (faction 2, MEDIC, Injured, 90 BPM) and waits so it arrives. These IDs
    /// reappear as 1000|2000 in the medical messages below.
    /// </summary>
    private const string Lobby = "lobby host 1000 Me\npeer 1 2000 Bob 3 0\nrecv 1 ExamPlayerInfoMessage 1 2 MEDIC Injured \"90 BPM\"\nwait 2.1\n";

    [Fact]
    public void ChestHitBleedsAndTheStateFollowsTheBloodLoss()
    {
        // An 8-point piercing chest hit from Bandit is registered; the injury sound is registered
        // so its play line can appear. STATUS is read once right after the hit and again after 90
        // seconds.
        var run = GameRun.Play("hit Chest 8 Piercing Bandit\n" + Medical + "STATUS\nwait 90\n" + Medical + "STATUS\n", d => GameRun.Sound(d, "injury", 0.1f));
        Assert.Contains("hit Chest (Piercing damage via Bandit, 52) -> Severe gunshot wound", run.Output);
        Assert.Contains("[Audio] play injury", run.Output);
        // At 0.50/s, 90 seconds give the 45% blood loss expected in the later lines.
        Assert.Contains("Chest: trauma 52 | wounds 1 | bleed 0.50/s", run.Output);
        var later = run.After("Alive -> Injured");
        Assert.Contains("Injured -> Critical | Critical injuries detected | trauma 51.9 | blood 45%", later);
        Assert.Contains("Local Player | Critical | trauma 52 | blood loss 45%", later);
    }

    [Fact]
    public void SelfTreatmentAppliesAfterItsTimeAndIsInterruptedByHitsAndMoves()
    {
        // Five self-bandages in turn. The first is waited out for 3.8 s, the second is hit after
        // 0.5 s, and the third is moved away from by 1.5 m. The fourth is cancelled, and the fifth
        // finds the stock empty.
        var run = GameRun.Play(
            "hit Chest 5\n" + Medical + "TREAT SELF/Bandage\nwait 3.8\n" + Medical + "STATUS\nwait 0.3\n"
            + Medical + "TREAT SELF/Bandage\nwait 0.5\nhit LegUpperLf 3 Blunt\nwait 0.1\n"
            + Medical + "TREAT SELF/Bandage\nmove 1.5 0\nwait 0.1\n"
            + Medical + "TREAT SELF/Bandage\n" + Medical + "CANCEL\n" + Medical + "TREAT SELF/Bandage\n" + Medical + "STATUS\n");
        Assert.Contains("Bandage started on Self", run.Output);
        // A 5-point hit gives trauma 38 and 0.26/s, against 52 and 0.50/s for the 8-point hit
        // above.
        Assert.Contains("Chest: trauma 38 | wounds 1 | bleed 0.26/s", run.Output);
        // The expected stock falls from Bandage 3 after the applied bandage to 0 by the end of the
        // interrupted attempts.
        var done = run.After("supplies: Bandage 3");
        Assert.Contains("Bandage -> Self | OK | Bandage applied to all regions", done);
        Assert.Contains("treatment interrupted — Interrupted: you took damage", done);
        Assert.Contains("treatment interrupted — Interrupted: moved 1.5m", done);
        Assert.Contains("treatment interrupted — Cancelled", done);
        Assert.Contains("Examination medical: No Bandage left", done);
        Assert.Contains("supplies: Bandage 0 | Splint 2", done);
    }

    [Fact]
    public void SimulatorHeadshotKillsThenTheProfileRespawnsRestocked()
    {
        // Morphine is taken first so that its count can be traced: 1 while respawning, 2 after the
        // reset. The head shot kills, and selecting a patient is refused while dead. STATUS after
        // 19.9 s still reads Dead; 0.2 s later it reads Respawning, and 2.2 s after that Alive.
        var run = GameRun.Play(Medical + "TREAT SELF/Morphine\nwait 3.1\n" + Medical + "SIMULATOR/HEAD\n" + Medical + "SELECT PATIENT\n"
            + "wait 19.9\n" + Medical + "STATUS\nwait 0.2\n" + Medical + "STATUS\nwait 2.2\n" + Medical + "STATUS\n");
        Assert.Contains("Alive -> Dead | Headshot", run.Output);
        Assert.Contains("simulator shot to Head -> Critical gunshot wound | Dead", run.Output);
        Assert.Contains("You cannot treat others while Dead", run.Output);
        Assert.Contains("Local Player | Dead | trauma 140", run.Output);
        var respawning = run.After("Dead -> Respawning | Death timer complete");
        Assert.Contains("Local Player | Respawning", respawning);
        Assert.Contains("supplies: Bandage 4 | Splint 2 | Medkit 2 | Morphine 1", respawning);
        var reset = run.After("respawned - body reset, supplies restocked");
        Assert.Contains("Local Player | Alive | trauma 0 | blood loss 0%", reset);
        Assert.Contains("Morphine 2", reset);
    }

    [Fact]
    public void TheGamesOwnDeathAndResurrectionReachTheProfile()
    {
        // The first resurrect comes while alive and must change nothing. The death then comes from
        // the game, and the second resurrect is what starts respawning.
        var run = GameRun.Play("resurrect\ndie\nwait 5\nresurrect\nwait 2.1\n" + Medical + "STATUS\n");
        Assert.Contains("Alive -> Dead | BONELAB player death", run.Output);
        // The game's death goes straight to Dead; the earlier resurrect never moved an alive
        // profile to Respawning.
        Assert.DoesNotContain("Alive -> Respawning", run.Output);
        Assert.Contains("Dead -> Respawning | BONELAB respawn", run.After("[Game] the player died"));
        Assert.Contains("Local Player | Alive", run.After("respawned - body reset"));
    }

    [Fact]
    public void APeerIsSelectedTreatedAndTreatsBack()
    {
        // Order matters. Treating before selecting is refused, and treating before joining Bob's
        // faction is refused as off-team. The chest bandage then goes through. The splint is
        // interrupted by a 1.3 m step that leaves Bob 4.3 m away, and the retry is refused for
        // range. Finally Bob's two treatments arrive after a local chest hit.
        var run = GameRun.Play(Lobby + Medical + "TREAT PATIENT/Bandage\n" + Medical + "SELECT PATIENT\n"
            + Medical + "TREAT PATIENT/Bandage\nclick Examination/Team/Join MENLONIAN FORCES\n"
            + Medical + "REGION/CHEST\n" + Medical + "TREAT PATIENT/Bandage\nwait 4.1\n"
            + Medical + "TREAT PATIENT/Splint\nmove -1.3 0\nwait 0.1\n" + Medical + "TREAT PATIENT/Splint\n" + Medical + "STATUS\n"
            + "hit Chest 5\nrecv 1 ExamMedicalMessage 2000 1000 Bandage Chest\nrecv 1 ExamMedicalMessage 2000 9999 Medkit \"\"\nwait 0.1\n" + Medical + "STATUS\n",
            d => GameRun.Sound(d, "select_patient", 0.1f));
        Assert.Contains("no patient selected - SELECT PATIENT first", run.Output);
        Assert.Contains("Patient selected: Bob (3.0m) | Injured | 90 BPM", run.Output);
        Assert.Contains("[Audio] play select_patient", run.Output);
        Assert.Contains("Examination medical: Patient is not on your team", run.Output);
        Assert.Contains("[Fusion] -> other clients: ExamMedicalMessage 1000|2000|Bandage|Chest", run.Output);
        Assert.Contains("Bandage -> Bob | OK | Bandage sent to Bob (Chest)", run.Output);
        Assert.Contains("treatment interrupted — Bob is out of range (4.3m)", run.Output);
        Assert.Contains("Examination medical: Bob is out of range (4.3m)", run.Output);
        // Only the bandage sent to Bob is expected to be spent; Splint stays at 2.
        Assert.Contains("supplies: Bandage 3 | Splint 2", run.Output);
        Assert.Contains("Bob treated you with Bandage | OK | Bandage applied to Chest", run.Output);
        // The Medkit message targets 9999, not this player's ID 1000, so it must have no effect.
        Assert.DoesNotContain("treated you with Medkit", run.Output);
        // Bob's chest bandage takes the 5-point wound from trauma 38 to 33 and leaves it not
        // bleeding.
        Assert.Contains("Chest: trauma 33 | wounds 1 | #1 Moderate gunshot wound | Chest | trauma 33 | stable", run.Output);
    }

    [Fact]
    public void CprOnAPeersChestTenTimesSendsARevive()
    {
        // Hands start at height 1 on either side of Bob at x 3. Each loop lowers both hands by 0.1
        // and raises them again, with 0.3 s waits, so the ten loops give the ten compressions
        // expected below.
        var script = new StringBuilder(Lobby + Medical + "TREAT PATIENT/CPR\nhand left 2.9 1 0\nhand right 3.1 1 0\nwait 0.1\n");
        for (int i = 0; i < 10; i++)
            script.Append("hand left 2.9 0.9 0\nhand right 3.1 0.9 0\nwait 0.3\nhand left 2.9 1 0\nhand right 3.1 1 0\nwait 0.3\n");
        var run = GameRun.Play(script.ToString());
        Assert.Contains("CPR started on Bob", run.Output);
        // A revive carries an empty region field.
        Assert.Contains("[Fusion] -> other clients: ExamMedicalMessage 1000|2000|Revive|", run.Output);
        Assert.Contains("CPR complete on Bob — 10 compressions | OK | CPR sent to Bob", run.Output);
    }
}
