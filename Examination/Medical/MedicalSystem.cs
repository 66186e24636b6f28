using System;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using UnityEngine;

namespace Examination.Medical;

/// <summary>
/// The local player's medical state: feeds it hits, the game's own death and respawn, and the
/// treatments that teammates send over the lobby.
/// </summary>
internal static class MedicalSystem
{
    internal static MedicalSettings Settings { get; } = new MedicalSettings();
    internal static MedicalProfile LocalProfile { get; } = new MedicalProfile("local", "Local Player");

    /// <summary>
    /// Real hits taken; simulator shots do not count, so they never interrupt a treatment.
    /// </summary>
    internal static int RealDamageCount { get; private set; }

    internal static string LocalStateName => LocalProfile.State.DisplayName();

    internal static float LocalBpm => MedicalVitals.GetBpm(
        LocalProfile.State, LocalProfile.BloodLoss, LocalProfile.TotalTrauma, LocalProfile.HasActiveBleeding);

    internal static string LocalVitals => MedicalVitals.FormatBpm(LocalBpm);

    /// <summary>
    /// Stocks the supplies and hooks the game's own death and resurrection.
    /// </summary>
    internal static void Init()
    {
        MedicalSupplyInventory.Restock();
        Hooking.OnPlayerDeath += () => LocalProfile.ApplyExternalDeath(Time.unscaledTime, null);
        Hooking.OnPlayerResurrected += () => LocalProfile.ApplyExternalRespawn(Time.unscaledTime, null);
    }

    internal static bool ApplyTreatment(MedicalTreatmentType type, MedicalBodyRegion? region, out string detail)
        => LocalProfile.ApplyTreatment(type, region, Settings, Time.unscaledTime, out detail);

    internal static bool SendRemoteTreatment(MedicalTreatmentType type, MedicalBodyRegion? region, out string detail)
    {
        GameObject? patient = MedicalTargeting.SelectedPatient;
        if (patient == null)
        {
            detail = "No patient selected";
            return false;
        }

        string name = MedicalTargeting.PatientDisplayName(patient) ?? patient.name;
        // Only a lobby player's rig can take a treatment: it is applied on that player's game.
        if (!FusionSync.IsPlayerRig(patient))
        {
            detail = name + " is not a lobby player";
            return false;
        }

        if (!FusionSync.BroadcastMedical(type.ToString(), region.HasValue ? region.Value.ToString() : "", patient))
        {
            detail = "The medical message could not be sent";
            return false;
        }

        detail = type.DisplayName() + " sent to " + name + (region.HasValue ? " (" + region.Value.DisplayName() + ")" : "");
        return true;
    }

    internal static void Update()
    {
        float now = Time.unscaledTime;
        LocalProfile.Update(Time.unscaledDeltaTime, Settings, now);

        // The respawn completes once its reset time has run out: the body is cleared and the
        // supplies are restocked.
        if (LocalProfile.State == MedicalState.Respawning && LocalProfile.GetRespawningRemaining(Settings, now) <= 0f
            && LocalProfile.CompleteRespawn(now, null))
        {
            MedicalSupplyInventory.Restock();
            Main.Instance?.LoggerInstance.Msg("Examination medical: respawned - body reset, supplies restocked");
        }

        MedicalTreatmentRunner.Update();
        MedicalCprSession.Update();
        ApplyRemoteTreatments(now);
    }

    /// <summary>
    /// Turns a hit on the local player's rig into a wound.
    /// </summary>
    internal static void ReceiveHit(PlayerDamageReceiver receiver, Attack attack)
    {
        if (attack == null || Player.RigManager == null || receiver.GetComponentInParent<RigManager>() != Player.RigManager)
        {
            return;
        }

        MedicalBodyRegion region = MedicalDamageMapper.MapBodyPart(receiver.bodyPart);
        bool projectile = attack.attackType == AttackType.Piercing;
        var packet = new MedicalDamagePacket(region, attack.damage, MedicalRules.NormalizeDamage(attack.damage, projectile),
            MedicalDamageMapper.FormatSource(attack, attack.attackType), MedicalDamageMapper.FormatAttacker(attack), projectile);
        RealDamageCount++;
        MedicalInjury injury = LocalProfile.ApplyDamage(packet, Settings, Time.unscaledTime);
        BootAudio.Play("injury");
        Main.Instance?.LoggerInstance.Msg("Examination medical: hit " + region.DisplayName() + " (" + packet.SourceName + ", "
            + packet.NormalizedDamage.ToString("0") + ") -> " + (injury != null ? injury.DisplayName : "no wound while " + LocalStateName));
    }

    /// <summary>
    /// Applies each treatment from the lobby whose target is this player.
    /// </summary>
    private static void ApplyRemoteTreatments(float now)
    {
        string? polled = FusionSync.PollMedical();
        if (polled == null)
        {
            return;
        }

        string localId = FusionSync.LocalPlatformId();
        foreach (string entry in polled.Split('\x01'))
        {
            // caregiver, target, treatment, region
            string[] fields = entry.Split('\x02');
            if (fields.Length < 4 || localId.Length == 0 || fields[1] != localId || !Enum.TryParse(fields[2], out MedicalTreatmentType type))
            {
                continue;
            }

            MedicalBodyRegion? region = Enum.TryParse(fields[3], out MedicalBodyRegion parsedRegion) ? parsedRegion : null;
            string caregiver = (FusionSync.TryGetRigOfPlatform(fields[0], out GameObject rig) ? FusionSync.PlayerNameOf(rig) : null) ?? fields[0];
            bool ok = LocalProfile.ApplyTreatment(type, region, Settings, now, out string detail);
            Main.Instance?.LoggerInstance.Msg("Examination medical: " + caregiver + " treated you with " + type.DisplayName()
                + " | " + (ok ? "OK" : "FAILED") + " | " + detail);
        }
    }
}

/// <summary>
/// Every hit the game deals to a body part of a player; only the local player's rig is taken.
/// </summary>
[HarmonyPatch(typeof(PlayerDamageReceiver), nameof(PlayerDamageReceiver.ReceiveAttack))]
internal static class MedicalDamagePatch
{
    private static void Postfix(PlayerDamageReceiver __instance, Attack attack)
    {
        try
        {
            MedicalSystem.ReceiveHit(__instance, attack);
        }
        catch (Exception ex)
        {
            Main.Instance?.LoggerInstance.Warning("Examination medical: hit failed: " + ex.Message);
        }
    }
}
