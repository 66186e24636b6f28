using BoneLib;
using UnityEngine;

namespace Examination.Medical;

/// <summary>
/// The patient and body region that the TREAT PATIENT entries and CPR work on.
/// </summary>
internal static class MedicalTargeting
{
    internal static GameObject? SelectedPatient { get; set; }

    /// <summary>
    /// Null treats all regions.
    /// </summary>
    internal static MedicalBodyRegion? SelectedRegion { get; set; }

    /// <summary>
    /// Selects the nearest NPC or lobby player within treatment range.
    /// </summary>
    internal static bool SelectNearest(out string result)
    {
        MedicalState state = MedicalSystem.LocalProfile.State;
        if (!state.CanTreatOthers())
        {
            result = "You cannot treat others while " + state.DisplayName();
            BootAudio.Play("error");
            return false;
        }

        Vector3 at = PlayerPosition();
        GameObject? best = null;
        float bestDist = MedicalSystem.Settings.TreatmentRangeMeters;
        foreach (GameObject go in Teams.AllNpcs())
        {
            if (go == null)
            {
                continue;
            }

            float dist = Vector3.Distance(go.transform.position, at);
            if (dist <= bestDist)
            {
                bestDist = dist;
                best = go;
            }
        }

        if (best == null)
        {
            result = "No patient within " + MedicalSystem.Settings.TreatmentRangeMeters.ToString("0.#") + "m";
            BootAudio.Play("error");
            return false;
        }

        SelectedPatient = best;
        string? name = PatientDisplayName(best);
        result = "Patient selected: " + (name ?? best.name) + " (" + bestDist.ToString("0.0") + "m)";
        // A lobby player's state and vitals come from their last player info.
        if (name != null)
        {
            result += " | " + FusionSync.MedicalStateOf(best) + " | " + FusionSync.VitalsOf(best);
        }

        BootAudio.Play("select_patient");
        return true;
    }

    internal static bool IsInTreatmentRange(GameObject patient, out string reason)
    {
        float dist = Vector3.Distance(patient.transform.position, PlayerPosition());
        if (dist > MedicalSystem.Settings.TreatmentRangeMeters)
        {
            reason = (PatientDisplayName(patient) ?? patient.name) + " is out of range (" + dist.ToString("0.0") + "m)";
            return false;
        }

        reason = "In range";
        return true;
    }

    /// <summary>
    /// A lobby player's name; null for an NPC.
    /// </summary>
    internal static string? PatientDisplayName(GameObject patient) => FusionSync.PlayerNameOf(patient);

    private static Vector3 PlayerPosition()
        => Player.RigManager != null ? Player.RigManager.transform.position : Vector3.zero;
}
