namespace Examination.Medical;

/// <summary>
/// One treatment as the menu offers it: one option per treatment type, CPR being the interactive
/// one that counts hand compressions instead of a timer.
/// </summary>
internal sealed class MedicalTreatmentOption
{
    internal static readonly MedicalTreatmentOption[] All =
    {
        Make(MedicalTreatmentType.Bandage, 4f, true),
        Make(MedicalTreatmentType.Splint, 6f, true),
        Make(MedicalTreatmentType.Medkit, 8f, true),
        Make(MedicalTreatmentType.Morphine, 3f, false),
        Make(MedicalTreatmentType.Saline, 6f, false),
        Make(MedicalTreatmentType.Revive, 0f, false),
    };

    internal MedicalTreatmentType Treatment;
    internal string Label = "";
    internal float Duration;
    internal bool UsesRegion;
    internal bool IsInteractiveCpr;

    private static MedicalTreatmentOption Make(MedicalTreatmentType treatment, float duration, bool usesRegion)
        => new MedicalTreatmentOption
        {
            Treatment = treatment,
            Label = treatment.DisplayName(),
            Duration = duration,
            UsesRegion = usesRegion,
            IsInteractiveCpr = treatment == MedicalTreatmentType.Revive,
        };
}
