using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace Examination.Medical;

/// <summary>
/// The "Medical" page under the Examination root: status, patient and region selection, self and
/// patient treatment, CPR, cancel and the training simulator.
/// </summary>
internal static class MedicalMenu
{
    private static readonly Color Accent = new Color(0.85f, 0.22f, 0.22f, 1f);
    private static readonly Color Sub = new Color(0.9f, 0.9f, 0.9f, 1f);

    internal static void Build(Page root)
    {
        MedicalSystem.Init();
        var page = root.CreatePage("Medical", Accent, 8);

        var status = page.CreateFunction("STATUS", Sub, ShowStatus);
        status.SetTooltip("Logs your medical state, each injured region and your supplies.");

        var select = page.CreateFunction("SELECT PATIENT", Sub, () =>
        {
            if (MedicalTargeting.SelectNearest(out string result))
                Main.Instance?.LoggerInstance.Msg("Examination medical: " + result);
            else
                Main.Instance?.LoggerInstance.Warning("Examination medical: " + result);
        });
        select.SetTooltip("Selects the nearest patient within " + MedicalSystem.Settings.TreatmentRangeMeters.ToString("0.#") + "m.");

        var regions = page.CreatePage("REGION", Sub, 8);
        AddRegion(regions, "ALL", null);
        foreach (MedicalBodyRegion region in MedicalRules.BodyRegions)
            AddRegion(regions, region.DisplayName().ToUpperInvariant(), region);

        var self = page.CreatePage("TREAT SELF", Sub, 6);
        var patient = page.CreatePage("TREAT PATIENT", Sub, 7);
        foreach (MedicalTreatmentOption option in MedicalTreatmentOption.All)
        {
            if (option.IsInteractiveCpr)
                continue;
            self.CreateFunction(option.Label, Sub, () => Treat(option, null)).SetTooltip(option.Label + " " + MedicalRules.DescribeTreatment(option.Treatment));
            patient.CreateFunction(option.Label, Sub, () => TreatPatient(option)).SetTooltip(option.Label + " " + MedicalRules.DescribeTreatment(option.Treatment));
        }

        var cpr = patient.CreateFunction(MedicalTreatmentType.Revive.DisplayName(), Sub, () =>
        {
            if (MedicalCprSession.TryStart(out string result))
                BootAudio.Play("cpr_start");
            else
                Main.Instance?.LoggerInstance.Warning("Examination medical: " + result);
        });
        cpr.SetTooltip("CPR " + MedicalRules.DescribeTreatment(MedicalTreatmentType.Revive) + " Both hands on the chest, push down and up " + MedicalCprSession.RequiredCompressions + " times.");

        var cancel = page.CreateFunction("CANCEL", Sub, () =>
        {
            MedicalTreatmentRunner.Cancel("Cancelled");
            MedicalCprSession.Abort("Cancelled");
        });
        cancel.SetTooltip("Stops a running treatment and CPR.");

        var simulator = page.CreatePage("SIMULATOR", Sub, 7);
        foreach (MedicalBodyRegion region in MedicalRules.BodyRegions)
        {
            var shot = simulator.CreateFunction(region.DisplayName().ToUpperInvariant(), Sub, () => SimulatorShot(region));
            shot.SetTooltip("A training shot to the " + region.DisplayName().ToLowerInvariant() + ".");
        }
    }

    private static void ShowStatus()
    {
        float now = Time.unscaledTime;
        MedicalProfile profile = MedicalSystem.LocalProfile;
        Main.Instance?.LoggerInstance.Msg("Examination medical: " + profile.FormatStatusLine(MedicalSystem.Settings, now));
        foreach (MedicalBodyStatus status in profile.BodyStatuses)
        {
            if (status.HasInjuries)
                Main.Instance?.LoggerInstance.Msg("Examination medical: " + status.FormatDetails(now));
        }

        Main.Instance?.LoggerInstance.Msg("Examination medical: supplies: " + MedicalSupplyInventory.Format());
    }

    private static void AddRegion(Page page, string name, MedicalBodyRegion? region)
    {
        page.CreateFunction(name, Sub, () =>
        {
            MedicalTargeting.SelectedRegion = region;
            BootAudio.Play("select_region");
            Main.Instance?.LoggerInstance.Msg("Examination medical: region " + (region.HasValue ? region.Value.DisplayName() : "all regions"));
        });
    }

    private static void TreatPatient(MedicalTreatmentOption option)
    {
        // With no patient the runner would treat the player instead.
        if (MedicalTargeting.SelectedPatient == null)
        {
            BootAudio.Play("error");
            Main.Instance?.LoggerInstance.Warning("Examination medical: no patient selected - SELECT PATIENT first");
            return;
        }

        Treat(option, MedicalTargeting.SelectedPatient);
    }

    private static void Treat(MedicalTreatmentOption option, GameObject? patient)
    {
        if (MedicalTreatmentRunner.Start(option, patient, out string result))
        {
            BootAudio.PlayTreatment(option.Label);
            return;
        }

        BootAudio.Play("error");
        Main.Instance?.LoggerInstance.Warning("Examination medical: " + result);
    }

    private static void SimulatorShot(MedicalBodyRegion region)
    {
        MedicalInjury injury = MedicalSystem.LocalProfile.ApplyDamage(MedicalRules.CreateTrainingShot(region), MedicalSystem.Settings, Time.unscaledTime);
        Main.Instance?.LoggerInstance.Msg("Examination medical: simulator shot to " + region.DisplayName() + " -> "
            + (injury != null ? injury.DisplayName + " | " + MedicalSystem.LocalStateName : "no wound while " + MedicalSystem.LocalStateName));
    }
}
