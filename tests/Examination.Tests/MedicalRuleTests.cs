/*
 * Calls the medical rules, body status, profile, vitals and damage mapper directly. All times are
 * passed explicitly, and settings are either default or, in one case, a scaled bleed-out. Every
 * expected number therefore comes from the rules alone, not from a game run. The two helpers build
 * hits and wounds: the profile methods take packets, while body-status and merge checks take
 * wounds made at a chosen time.
 */
using Examination.Medical;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using Xunit;

namespace Examination.Tests;

// The medical rules called directly, each profile with its own settings and explicit times.
public class MedicalRuleTests
{
    /// <summary>
    /// The same damage goes into both numeric slots of the packet, with fixed source and attacker
    /// text. Leaving projectile true gives gunshot-type wounds on the torso.
    /// </summary>
    private static MedicalDamagePacket Hit(MedicalBodyRegion region, float damage, bool projectile = true)
        => new MedicalDamagePacket(region, damage, damage, "test", "tester", projectile);

    /// <summary>
    /// The time matters because body status merges or separates wounds by when they were made.
    /// </summary>
    private static MedicalInjury Wound(MedicalBodyRegion region, float damage, float now, bool projectile = true)
        => MedicalRules.CreateInjury(Hit(region, damage, projectile), now);

    [Fact]
    public void DamageIsNormalizedIntoWoundsBySeverityTypeAndRegion()
    {
        // The expected curve lifts small inputs and compresses large ones. Projectile 0.1 becomes
        // 10 and 200 becomes 105, while zero or negative input gives 0. Blunt 1 becomes 19.8 and
        // blunt 50 becomes 55.
        Assert.Equal(0f, MedicalRules.NormalizeDamage(0f, true));
        Assert.Equal(10f, MedicalRules.NormalizeDamage(0.1f, true), 3);
        Assert.Equal(16.52f, MedicalRules.NormalizeDamage(0.5f, true), 3);
        Assert.Equal(37.76f, MedicalRules.NormalizeDamage(5f, true), 3);
        Assert.Equal(105f, MedicalRules.NormalizeDamage(200f, true), 3);
        Assert.Equal(0f, MedicalRules.NormalizeDamage(-1f, false));
        Assert.Equal(19.8f, MedicalRules.NormalizeDamage(1f, false), 3);
        Assert.Equal(55f, MedicalRules.NormalizeDamage(50f, false), 3);

        // Projectile floors on the torso, with the bleed of the floored severity.
        var chest = Wound(MedicalBodyRegion.Chest, 10f, 0f);
        // A 10-point chest projectile comes out as trauma 32, Moderate, Gunshot, with 0.264/s
        // bleeding.
        Assert.Equal((32f, MedicalSeverity.Moderate, MedicalInjuryType.Gunshot), (chest.Trauma, chest.Severity, chest.Type));
        Assert.Equal(0.264f, chest.BleedRate, 3);
        // The abdomen's floor for the same hit is lower, at 24.
        Assert.Equal(24f, Wound(MedicalBodyRegion.Abdomen, 10f, 0f).Trauma, 3);
        // The training head shot gives trauma 140 and Critical but bleeds only 0.26/s, less than
        // the moderate chest wound.
        var head = MedicalRules.CreateInjury(MedicalRules.CreateTrainingShot(MedicalBodyRegion.Head), 0f);
        Assert.Equal((140f, MedicalSeverity.Critical), (head.Trauma, head.Severity));
        Assert.Equal(0.26f, head.BleedRate, 3);
        // A 10-point projectile on an arm bleeds 0.08/s, against 0.264/s for the same hit on the
        // chest.
        Assert.Equal(0.08f, Wound(MedicalBodyRegion.LeftArm, 10f, 0f).BleedRate, 3);

        // Blunt hits: fractures only on limbs at Severe, bleeding only from Severe.
        var leg = Wound(MedicalBodyRegion.RightLeg, 60f, 0f, false);
        Assert.Equal((MedicalSeverity.Severe, MedicalInjuryType.Fracture), (leg.Severity, leg.Type));
        // Blunt 60 on a leg is expected at trauma 46.8 and 0.12/s bleeding.
        Assert.Equal(46.8f, leg.Trauma, 3);
        Assert.Equal(0.12f, leg.BleedRate, 3);
        var blunt = Wound(MedicalBodyRegion.Chest, 30f, 0f, false);
        Assert.Equal((MedicalInjuryType.BluntTrauma, 0f), (blunt.Type, blunt.BleedRate));
        // Even at 60, a blunt chest hit stays BluntTrauma: fractures come only on limbs.
        Assert.Equal(MedicalInjuryType.BluntTrauma, Wound(MedicalBodyRegion.Chest, 60f, 0f, false).Type);
        // A zero-damage blunt hit still leaves trauma 1.
        Assert.Equal(1f, Wound(MedicalBodyRegion.Chest, 0f, 0f, false).Trauma);

        // Treating others stays allowed in Critical and stops at Incapacitated.
        Assert.True(MedicalState.Critical.CanTreatOthers());
        Assert.False(MedicalState.Incapacitated.CanTreatOthers());
    }

    [Fact]
    public void BodyStatusMergesBurstsOnlyAndDropsResolvedWounds()
    {
        var status = new MedicalBodyStatus(MedicalBodyRegion.Chest);
        status.AddInjury(Wound(MedicalBodyRegion.Chest, 40f, 1f));
        status.AddInjury(Wound(MedicalBodyRegion.Chest, 40f, 1.3f));
        // The two 40-point chest hits, 0.3 s apart, merge into one wound.
        Assert.Single(status.Injuries);
        Assert.Equal(80f, status.Trauma, 3);
        // Expected merged bleeding is 0.264 × 1.35 ≈ 0.356/s, and the merged severity rises to
        // Critical.
        Assert.Equal(0.264f * 1.35f, status.ActiveBleedRate, 3);
        Assert.Equal(MedicalSeverity.Critical, status.Injuries[0].Severity);

        status.AddInjury(Wound(MedicalBodyRegion.Chest, 20f, 1.5f, false));
        status.AddInjury(Wound(MedicalBodyRegion.Chest, 40f, 1.6f));
        // Neither the blunt hit nor the later projectile merges into the first wound. Only two of
        // the three wounds bleed, since a 20-point blunt chest hit does not.
        Assert.Equal(3, status.Injuries.Count);
        Assert.Equal(2, status.ActiveBleedingWoundCount);

        // A bandaged wound takes no more hits; bandaging drops the wounds it leaves harmless.
        var arm = new MedicalBodyStatus(MedicalBodyRegion.LeftArm);
        arm.AddInjury(Wound(MedicalBodyRegion.LeftArm, 5f, 0f, false));
        arm.AddInjury(Wound(MedicalBodyRegion.LeftArm, 100f, 5f));
        arm.ApplyTreatment(MedicalTreatmentType.Bandage, 5.1f);
        // The 5-point blunt wound is dropped by the bandage, and the bandaged gunshot stays.
        Assert.Single(arm.Injuries);
        Assert.False(arm.HasActiveBleeding);
        arm.AddInjury(Wound(MedicalBodyRegion.LeftArm, 100f, 5.2f));
        arm.AddInjury(Wound(MedicalBodyRegion.LeftArm, 100f, 9f));
        // Hits 0.1 s and 3.9 s after the bandaged wound open new wounds instead of merging, giving
        // three wounds with trauma 160 in total.
        Assert.Equal(3, arm.Injuries.Count);
        Assert.Equal(160f, arm.Trauma);

        var merged = Wound(MedicalBodyRegion.Head, 100f, 0f);
        merged.Absorb(Wound(MedicalBodyRegion.Head, 60f, 0f));
        // The two head hits absorbed into one give trauma 140.
        Assert.Equal(140f, merged.Trauma);
    }

    [Fact]
    public void ProfileMovesFromBleedingToDeathAndThroughRespawn()
    {
        var s = new MedicalSettings();
        var p = new MedicalProfile("a", "A");
        p.ApplyDamage(Hit(MedicalBodyRegion.Chest, 10f), s, 0f);
        Assert.Equal(MedicalState.Injured, p.State);
        p.Update(100f, s, 100f);
        Assert.Equal(MedicalState.Injured, p.State);
        // A chest bleed of 0.264/s over 100 s gives the 26.4 blood loss; further 100 s steps reach
        // Critical and then Incapacitated.
        Assert.Equal(26.4f, p.BloodLoss, 3);
        p.Update(100f, s, 200f);
        Assert.Equal(MedicalState.Critical, p.State);
        p.Update(100f, s, 300f);
        Assert.Equal(MedicalState.Incapacitated, p.State);
        // 30 s left at 330 after going down at 300 means a 60 s incapacitated timer.
        Assert.Equal(30f, p.GetIncapacitatedRemaining(s, 330f), 3);
        // Saline lowers the blood loss but never lifts an incapacitated player.
        Assert.True(p.ApplyTreatment(MedicalTreatmentType.Saline, null, s, 310f, out _));
        Assert.Equal(MedicalState.Incapacitated, p.State);
        // A zero time step at 360 still expires the timer, so the timers run on the absolute time
        // argument.
        p.Update(0f, s, 360f);
        Assert.Equal((MedicalState.Dead, "Incapacitated timer expired"), (p.State, p.LastEvent));
        // Damage to a dead profile returns null.
        Assert.Null(p.ApplyDamage(Hit(MedicalBodyRegion.Chest, 10f), s, 361f));
        // 10 s left at 370 after dying at 360 means 20 s dead. A respawn at 370 is therefore
        // refused, and the 380 update moves the profile to Respawning.
        Assert.Equal(10f, p.GetDeadRemaining(s, 370f), 3);
        Assert.False(p.CompleteRespawn(370f, null));
        p.Update(0f, s, 380f);
        Assert.Equal(MedicalState.Respawning, p.State);
        // 1 s left at 381 means a 2 s respawn, so completing at 382 succeeds and clears trauma and
        // blood loss.
        Assert.Equal(1f, p.GetRespawningRemaining(s, 381f), 3);
        Assert.True(p.CompleteRespawn(382f, null));
        Assert.Equal((MedicalState.Alive, 0f, 0f), (p.State, p.TotalTrauma, p.BloodLoss));

        var bled = new MedicalProfile("b", "B");
        bled.ApplyDamage(Hit(MedicalBodyRegion.Chest, 10f), s, 0f);
        // One 400 s step from a 10-point chest wound ends in death by blood loss rather than by
        // the incapacitated timer.
        bled.Update(400f, s, 400f);
        Assert.Equal((MedicalState.Dead, "Blood loss"), (bled.State, bled.LastEvent));

        var chest = new MedicalProfile("c", "C");
        chest.ApplyDamage(Hit(MedicalBodyRegion.Chest, 60f), s, 0f);
        Assert.Equal(MedicalState.Critical, chest.State);
        chest.ApplyDamage(Hit(MedicalBodyRegion.Chest, 60f), s, 0.1f);
        // Two 60-point chest shots 0.1 s apart are fatal on their own, without any bleeding time.
        Assert.Equal((MedicalState.Dead, "Fatal chest trauma"), (chest.State, chest.LastEvent));

        var limbs = new MedicalProfile("d", "D");
        limbs.ApplyDamage(Hit(MedicalBodyRegion.LeftLeg, 100f, false), s, 0f);
        limbs.ApplyDamage(Hit(MedicalBodyRegion.RightLeg, 100f, false), s, 0f);
        Assert.Equal(MedicalState.Critical, limbs.State);
        limbs.ApplyDamage(Hit(MedicalBodyRegion.LeftArm, 100f, false), s, 0f);
        // Blunt 100 on both legs gives Critical, and a third broken limb gives Incapacitated.
        Assert.Equal(MedicalState.Incapacitated, limbs.State);

        var shot = new MedicalProfile("e", "E");
        shot.ApplyDamage(MedicalRules.CreateTrainingShot(MedicalBodyRegion.Head), s, 5f);
        // The training head shot kills at once, with head trauma 140.
        Assert.Equal((MedicalState.Dead, 140f), (shot.State, shot.GetTrauma(MedicalBodyRegion.Head)));
    }

    [Fact]
    public void GameDeathAndRespawnMoveOnlyFromTheRightStates()
    {
        var s = new MedicalSettings();
        var p = new MedicalProfile("f", "F");
        // The game's respawn is refused while the profile is Alive.
        Assert.False(p.ApplyExternalRespawn(1f, null));
        p.ApplyExternalDeath(2f, null);
        p.ApplyExternalDeath(10f, null);
        // The second death at 10 does not restart the timer: 2 + 20 = 22 gives the 12 s remaining
        // at time 10.
        Assert.Equal((MedicalState.Dead, 12f), (p.State, p.GetDeadRemaining(s, 10f)));
        // The game's respawn is accepted before the 20 s timer is up.
        Assert.True(p.ApplyExternalRespawn(11f, null));
        p.ApplyExternalDeath(12f, null);
        // A later game death leaves a respawning profile as it is.
        Assert.Equal(MedicalState.Respawning, p.State);
    }

    [Fact]
    public void TreatmentsActOnlyWhereTheyMayAndReviveIntoCritical()
    {
        var s = new MedicalSettings();
        var p = new MedicalProfile("g", "G");
        Assert.False(p.ApplyTreatment(MedicalTreatmentType.Revive, null, s, 0f, out var why));
        Assert.Equal("Revive only works on incapacitated players", why);
        // Saline on an unhurt profile is refused.
        Assert.False(p.ApplyTreatment(MedicalTreatmentType.Saline, null, s, 0f, out _));

        p.ApplyDamage(Hit(MedicalBodyRegion.Chest, 50f), s, 0f);
        p.ApplyDamage(Hit(MedicalBodyRegion.LeftArm, 50f), s, 1f);
        p.Update(100f, s, 100f);
        Assert.Equal(MedicalState.Critical, p.State);
        // A splint on the chest succeeds but leaves its trauma at 50.
        Assert.True(p.ApplyTreatment(MedicalTreatmentType.Splint, MedicalBodyRegion.Chest, s, 101f, out _));
        Assert.Equal(50f, p.GetTrauma(MedicalBodyRegion.Chest), 3);
        Assert.True(p.ApplyTreatment(MedicalTreatmentType.Splint, MedicalBodyRegion.LeftArm, s, 101f, out _));
        // On the arm, the splint takes trauma 36 to 36 × 0.55 = 19.8.
        Assert.Equal(36f * 0.55f, p.GetTrauma(MedicalBodyRegion.LeftArm), 3);
        float blood = p.BloodLoss;
        Assert.True(p.ApplyTreatment(MedicalTreatmentType.Medkit, MedicalBodyRegion.Chest, s, 102f, out var medkit));
        Assert.Equal("Medkit applied to Chest", medkit);
        // The Medkit lowers blood loss by 20 and chest trauma from 50 to 32.5.
        Assert.Equal(blood - 20f, p.BloodLoss, 3);
        Assert.Equal(32.5f, p.GetTrauma(MedicalBodyRegion.Chest), 3);
        Assert.True(p.ApplyTreatment(MedicalTreatmentType.Saline, null, s, 103f, out _));
        // Saline takes a further 28 off, 48 in all since the reference value.
        Assert.Equal(blood - 48f, p.BloodLoss, 3);
        Assert.True(p.ApplyTreatment(MedicalTreatmentType.Bandage, null, s, 104f, out var all));
        // A bandage with a null region covers every region and stops all bleeding.
        Assert.Equal(("Bandage applied to all regions", false), (all, p.HasActiveBleeding));

        var down = new MedicalProfile("h", "H");
        down.ApplyDamage(Hit(MedicalBodyRegion.Chest, 90f), s, 0f);
        down.Update(10f, s, 10f);
        Assert.Equal(MedicalState.Incapacitated, down.State);
        Assert.True(down.ApplyTreatment(MedicalTreatmentType.Revive, null, s, 11f, out _));
        Assert.Equal(MedicalState.Critical, down.State);
        // The revive lifts the downed profile to Critical with chest trauma 72 and no bleeding.
        Assert.Equal(72f, down.GetTrauma(MedicalBodyRegion.Chest), 3);
        Assert.False(down.HasActiveBleeding);

        // Bleeding twice as fast, past the critical blood loss before the timer runs out.
        var fast = new MedicalSettings { BleedoutScale = 2f };
        var morphine = new MedicalProfile("i", "I");
        morphine.ApplyDamage(Hit(MedicalBodyRegion.Chest, 90f), fast, 0f);
        morphine.Update(55f, fast, 55f);
        Assert.Equal(MedicalState.Incapacitated, morphine.State);
        Assert.True(morphine.ApplyTreatment(MedicalTreatmentType.Morphine, null, fast, 56f, out var revived));
        // After Morphine revives the profile into Critical, blood loss is expected at 45.
        Assert.Equal(("Morphine administered - revived into critical condition", MedicalState.Critical, 45f), (revived, morphine.State, morphine.BloodLoss));

        morphine.ApplyDamage(MedicalRules.CreateTrainingShot(MedicalBodyRegion.Head), fast, 57f);
        // Once the head shot kills the profile, even a Medkit is refused with the
        // dead-or-respawning reason.
        Assert.False(morphine.ApplyTreatment(MedicalTreatmentType.Medkit, null, fast, 58f, out var dead));
        Assert.Equal("Cannot treat a dead or respawning player", dead);
    }

    [Fact]
    public void VitalsFollowTheState()
    {
        // Respawning shows "-- BPM". Incapacitated, Critical and Injured give 21, 99, 107 and 101
        // for the argument sets shown. Alive formats as the resting "74 BPM".
        Assert.Equal("-- BPM", MedicalVitals.FormatBpm(MedicalVitals.GetBpm(MedicalState.Respawning, 0f, 0f, false)));
        Assert.Equal(21f, MedicalVitals.GetBpm(MedicalState.Incapacitated, 50f, 0f, false), 3);
        Assert.Equal(99f, MedicalVitals.GetBpm(MedicalState.Critical, 80f, 140f, false), 3);
        Assert.Equal(107f, MedicalVitals.GetBpm(MedicalState.Injured, 0f, 45f, true), 3);
        Assert.Equal(101f, MedicalVitals.GetBpm(MedicalState.Injured, 30f, 10f, false), 3);
        Assert.Equal("74 BPM", MedicalVitals.FormatBpm(MedicalVitals.GetBpm(MedicalState.Alive, 50f, 50f, true)));
        // 0 and 131 get the same colour, 50 and 80 differ, and 50 and 110 match.
        Assert.Equal(MedicalVitals.BpmColor(0f), MedicalVitals.BpmColor(131f));
        Assert.NotEqual(MedicalVitals.BpmColor(50f), MedicalVitals.BpmColor(80f));
        Assert.Equal(MedicalVitals.BpmColor(50f), MedicalVitals.BpmColor(110f));
    }

    [Fact]
    public void BodyPartsMapToRegionsAndHitsNameTheirSource()
    {
        // Neck maps to Head, upper spine to Chest and pelvis to Abdomen; hand, foot and upper-limb
        // parts map to their side's arm or leg.
        Assert.Equal(MedicalBodyRegion.Head, MedicalDamageMapper.MapBodyPart(PlayerDamageReceiver.BodyPart.Neck));
        Assert.Equal(MedicalBodyRegion.Chest, MedicalDamageMapper.MapBodyPart(PlayerDamageReceiver.BodyPart.UpperSpine));
        Assert.Equal(MedicalBodyRegion.Abdomen, MedicalDamageMapper.MapBodyPart(PlayerDamageReceiver.BodyPart.Pelvis));
        Assert.Equal(MedicalBodyRegion.LeftArm, MedicalDamageMapper.MapBodyPart(PlayerDamageReceiver.BodyPart.HandLf));
        Assert.Equal(MedicalBodyRegion.RightArm, MedicalDamageMapper.MapBodyPart(PlayerDamageReceiver.BodyPart.ArmUpperRt));
        Assert.Equal(MedicalBodyRegion.LeftLeg, MedicalDamageMapper.MapBodyPart(PlayerDamageReceiver.BodyPart.FootLf));
        Assert.Equal(MedicalBodyRegion.RightLeg, MedicalDamageMapper.MapBodyPart(PlayerDamageReceiver.BodyPart.LegUpperRt));
        // An enum value outside the named parts falls back to Chest.
        Assert.Equal(MedicalBodyRegion.Chest, MedicalDamageMapper.MapBodyPart((PlayerDamageReceiver.BodyPart)40));

        var attack = new Attack { damage = 3f, attackType = AttackType.Blunt };
        // Without a collider, the source is just the attack type and the attacker is Unknown.
        Assert.Equal(("Blunt damage", "Unknown"), (MedicalDamageMapper.FormatSource(attack, attack.attackType), MedicalDamageMapper.FormatAttacker(attack)));
        attack.collider = new GameObject(" Bandit (Clone) ").AddComponent<Collider>();
        // The collider object's name " Bandit (Clone) " is expected to come out trimmed and
        // without "(Clone)".
        Assert.Equal(("Blunt damage via Bandit", "Bandit"), (MedicalDamageMapper.FormatSource(attack, attack.attackType), MedicalDamageMapper.FormatAttacker(attack)));
        // A blank name gives Unknown.
        Assert.Equal("Unknown", MedicalDamageMapper.CleanObjectName(" "));
    }
}
