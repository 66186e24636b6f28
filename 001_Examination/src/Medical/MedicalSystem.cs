using UnityEngine;

namespace Examination.Medical;

internal static class MedicalSystem
{
    internal static MedicalSettings Settings { get; } = new MedicalSettings();
    internal static MedicalProfile LocalProfile { get; } = new MedicalProfile("local", "Local Player");
    internal static int RealDamageCount { get; private set; }
    internal static string LocalStateName => "";
    internal static string LocalVitals => "";

    internal static bool ApplyTreatment(MedicalTreatmentType type, MedicalBodyRegion? region, out string detail)
        => LocalProfile.ApplyTreatment(type, region, Settings, Time.unscaledTime, out detail);

    internal static bool SendRemoteTreatment(MedicalTreatmentType type, MedicalBodyRegion? region, out string detail)
    {
        detail = "";
        return false;
    }

    internal static void Update() { }
}

internal static class MedicalTargeting
{
    internal static GameObject? SelectedPatient { get; set; }
    internal static MedicalBodyRegion? SelectedRegion { get; set; }
    internal static bool SelectNearest(out string result) { result = ""; return false; }
    internal static bool IsInTreatmentRange(GameObject patient, out string reason) { reason = ""; return false; }
    internal static string? PatientDisplayName(GameObject patient) => null;
}

internal sealed class MedicalTreatmentOption
{
    internal MedicalTreatmentType Treatment;
    internal string Label = "";
    internal float Duration;
    internal bool UsesRegion;
    internal bool IsInteractiveCpr;
}

internal static class MedicalSupplyInventory
{
    internal static bool TryConsume(MedicalTreatmentType type, out string result) { result = ""; return false; }
    internal static void Refund(MedicalTreatmentType type) { }
}
