/*
 * Shared vocabulary for the medical system: states, body regions, injury types, severities and
 * treatment types. The treatment runner and CPR session use MedicalState, MedicalBodyRegion and
 * MedicalTreatmentType.
 */
namespace Examination.Medical;

internal enum MedicalState
{
    Alive,
    Injured,
    Critical,
    Incapacitated,
    Dead,
    Respawning,
}

internal enum MedicalBodyRegion
{
    Head,
    Chest,
    Abdomen,
    LeftArm,
    RightArm,
    LeftLeg,
    RightLeg,
}

internal enum MedicalInjuryType
{
    Gunshot,
    BluntTrauma,
    Fracture,
    Bleeding,
    Shock,
}

internal enum MedicalSeverity
{
    Minor,
    Moderate,
    Severe,
    Critical,
}

internal enum MedicalTreatmentType
{
    Bandage,
    Splint,
    Medkit,
    Morphine,
    Saline,
    Revive,
}
