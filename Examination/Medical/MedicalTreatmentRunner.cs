/*
 * Runs timed treatments on the player or on a teammate, holding at most one run in the static
 * Active property. Start checks the patient: self when null, or otherwise in range and on the
 * player's team. It also consumes a supply unless the option is interactive CPR, then stores a
 * MedicalTreatmentRun. Update cancels the run when the player took damage, moved too far or lost
 * the patient. Otherwise, once the duration elapses, it applies the treatment locally for self or
 * sends it remotely for others. Supplies are refunded, on cancel or on failed completion, only for
 * non-self, non-CPR runs.
 */
using System;
using BoneLib;
using MelonLoader;
using UnityEngine;

namespace Examination.Medical;

/// <summary>
/// Snapshot of one treatment in progress; the timing properties derive from StartedAt and the
/// unscaled clock.
/// </summary>
internal sealed class MedicalTreatmentRun
{
    /// <summary>
    /// Either the literal "self" or the patient GameObject's name; IsSelf depends on that exact
    /// string.
    /// </summary>
    internal string PatientKey;
    internal string PatientName;
    internal MedicalTreatmentOption Option;
    internal MedicalBodyRegion? Region;
    internal float StartedAt;
    internal float Duration;
    /// <summary>
    /// Damage counter captured at start; any later change cancels the run.
    /// </summary>
    internal int StartDamageCount;
    internal Vector3 StartPosition;
    /// <summary>
    /// False when no rig existed at start, which switches off the movement check.
    /// </summary>
    internal bool HasStartPosition;

    internal MedicalTreatmentType Treatment => this.Option.Treatment;

    internal bool IsSelf => this.PatientKey == "self";

    internal float Elapsed => Mathf.Max(0f, Time.unscaledTime - this.StartedAt);

    internal float Remaining => Mathf.Max(0f, this.Duration - this.Elapsed);

    /// <summary>
    /// Durations of 0.01 s or less count as finished; for example, 2 s elapsed of 8 gives 0.25.
    /// </summary>
    internal float Progress01
        => this.Duration <= 0.01f ? 1f : Mathf.Clamp01(this.Elapsed / this.Duration);
}

internal static class MedicalTreatmentRunner
{
    internal static MedicalTreatmentRun? Active { get; private set; }

    internal static bool IsRunning => Active is not null;

    /// <summary>
    /// Outcome of the latest completed run; Cancel and Reset set it false, and Start leaves it
    /// unchanged.
    /// </summary>
    internal static bool LastCompletedOk { get; private set; }

    internal static void Reset()
    {
        Active = null;
        LastCompletedOk = false;
    }

    /// <summary>
    /// Every return path overwrites result with a status or failure message.
    /// </summary>
    internal static bool Start(MedicalTreatmentOption option, GameObject? patient, out string result)
    {
        result = "Ready";

        if (option is null)
        {
            result = "No treatment selected";
            return false;
        }

        // A null patient means self-treatment, which only requires the local profile to be neither
        // Dead nor Respawning.
        bool self = patient == null;
        if (self)
        {
            MedicalState state = MedicalSystem.LocalProfile.State;
            if (state is MedicalState.Dead or MedicalState.Respawning)
            {
                result = "You cannot treat yourself in this state";
                return false;
            }
        }
        else
        {
            if (!MedicalTargeting.IsInTreatmentRange(patient!, out result))
            {
                return false;
            }

            if (Teams.FactionOfNpc(patient!) != Teams.PlayerTeam)
            {
                result = "Patient is not on your team";
                return false;
            }
        }

        // The supply is taken before the run exists, for self as well; on failure, result holds
        // the inventory message.
        if (!option.IsInteractiveCpr
            && !MedicalSupplyInventory.TryConsume(option.Treatment, out result))
        {
            return false;
        }

        // Without a rig the position is zero and HasStartPosition is false, so ShouldCancel skips
        // the movement check.
        Vector3 startPosition = Player.RigManager != null
            ? Player.RigManager.transform.position : Vector3.zero;

        string patientName;
        if (self)
        {
            patientName = "Self";
        }
        else
        {
            patientName = MedicalTargeting.PatientDisplayName(patient!) ?? patient!.name;
        }

        // A region is captured only for options that use one, and duration has a 0.25 s floor, so
        // an option of 0 s lasts 0.25 s.
        var run = new MedicalTreatmentRun
        {
            PatientKey = self ? "self" : patient!.name,
            PatientName = patientName,
            Option = option,
            Region = option.UsesRegion ? MedicalTargeting.SelectedRegion : null,
            StartedAt = Time.unscaledTime,
            Duration = Mathf.Max(0.25f, option.Duration),
            StartDamageCount = MedicalSystem.RealDamageCount,
            StartPosition = startPosition,
            HasStartPosition = Player.RigManager != null,
        };

        Active = run;
        result = option.Label + " started on " + run.PatientName;
        Main.Instance?.LoggerInstance.Msg("Examination medical: " + result);
        return true;
    }

    /// <summary>
    /// Clears the run before refunding or playing audio. A reason of exactly "Menu closed" cancels
    /// without the interrupted sound.
    /// </summary>
    internal static void Cancel(string reason)
    {
        MedicalTreatmentRun? run = Active;
        if (run is null)
        {
            return;
        }

        Active = null;
        LastCompletedOk = false;

        if (!run.IsSelf && !run.Option.IsInteractiveCpr)
        {
            MedicalSupplyInventory.Refund(run.Option.Treatment);
        }

        if (!string.Equals(reason, "Menu closed", StringComparison.Ordinal))
        {
            BootAudio.PlayAny("interrupted", "error");
        }

        Main.Instance?.LoggerInstance.Msg(
            "Examination medical: treatment interrupted — " + reason);
    }

    /// <summary>
    /// Cancellation is checked before completion, so damage taken on the final frame still cancels.
    /// Active is cleared before the treatment is applied, so a failed attempt is not retried on
    /// later frames.
    /// </summary>
    internal static void Update()
    {
        MedicalTreatmentRun? run = Active;
        if (run is null)
        {
            return;
        }

        if (ShouldCancel(run, out string reason))
        {
            Cancel(reason);
            return;
        }

        if (run.Elapsed < run.Duration)
        {
            return;
        }

        Active = null;

        bool ok;
        string detail;
        if (run.IsSelf)
        {
            ok = MedicalSystem.ApplyTreatment(run.Treatment, run.Region, out detail);
        }
        else
        {
            ok = MedicalSystem.SendRemoteTreatment(run.Treatment, run.Region, out detail);
        }

        if (!ok && !run.IsSelf && !run.Option.IsInteractiveCpr)
        {
            MedicalSupplyInventory.Refund(run.Option.Treatment);
        }

        LastCompletedOk = ok;

        if (ok)
        {
            BootAudio.PlayAny("success", "select");
        }
        else
        {
            BootAudio.Play("error");
        }

        Main.Instance?.LoggerInstance.Msg(
            "Examination medical: " + run.Option.Label + " -> " + run.PatientName
            + " | " + (ok ? "OK" : "FAILED") + " | " + detail);
    }

    /// <summary>
    /// Tests run in order: damage, movement beyond the configured distance, then, for non-self runs
    /// only, patient lost or out of range. It checks the currently selected patient, not the stored
    /// PatientKey, and reason holds the first failure found.
    /// </summary>
    private static bool ShouldCancel(MedicalTreatmentRun run, out string reason)
    {
        reason = "";

        if (run.StartDamageCount != MedicalSystem.RealDamageCount)
        {
            reason = "Interrupted: you took damage";
            return true;
        }

        if (run.HasStartPosition && Player.RigManager != null)
        {
            float moved = Vector3.Distance(run.StartPosition, Player.RigManager.transform.position);
            if (moved > MedicalSystem.Settings.TreatmentMoveCancelMeters)
            {
                reason = "Interrupted: moved " + moved.ToString("0.0") + "m";
                return true;
            }
        }

        if (run.IsSelf)
        {
            return false;
        }

        GameObject? patient = MedicalTargeting.SelectedPatient;
        if (patient == null)
        {
            reason = "Patient is no longer visible";
            return true;
        }

        if (!MedicalTargeting.IsInTreatmentRange(patient, out reason))
        {
            return true;
        }

        return false;
    }
}
