/*
 * Models the data side of the medical system: display names and region groupings for the medical
 * enums, tunable thresholds, individual injuries, and incoming damage. MedicalDamageMapper turns a
 * hit body part into a region and an attack's collider into source and attacker text.
 * MedicalDamagePacket bundles a region, damage values and names, and replaces blank names with
 * fixed fallbacks. A MedicalInjury holds per-wound trauma and bleed rate. Treating, merging and
 * scaling an injury all rewrite those values and then recompute its severity from trauma alone.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Examination.Medical;

internal static class MedicalEnumExtensions
{
    /// <summary>
    /// Depends on the declared order of MedicalState. It is true for Critical and for any state
    /// with a lower underlying value, and false for the rest.
    /// </summary>
    internal static bool CanTreatOthers(this MedicalState state) => state <= MedicalState.Critical;

    internal static string DisplayName(this MedicalBodyRegion region)
    {
        return region switch
        {
            MedicalBodyRegion.Head => "Head",
            MedicalBodyRegion.Chest => "Chest",
            MedicalBodyRegion.Abdomen => "Abdomen",
            MedicalBodyRegion.LeftArm => "Left Arm",
            MedicalBodyRegion.RightArm => "Right Arm",
            MedicalBodyRegion.LeftLeg => "Left Leg",
            MedicalBodyRegion.RightLeg => "Right Leg",
            _ => "Unknown",
        };
    }

    internal static string DisplayName(this MedicalState state)
    {
        return state switch
        {
            MedicalState.Alive => "Alive",
            MedicalState.Injured => "Injured",
            MedicalState.Critical => "Critical",
            MedicalState.Incapacitated => "Incapacitated",
            MedicalState.Dead => "Dead",
            MedicalState.Respawning => "Respawning",
            _ => "Unknown",
        };
    }

    /// <summary>
    /// Injury names are lowercase phrases because they follow a severity word in
    /// MedicalInjury.DisplayName, as in "Severe fracture"; unmatched values read "injury".
    /// </summary>
    internal static string DisplayName(this MedicalInjuryType type)
    {
        return type switch
        {
            MedicalInjuryType.Gunshot => "gunshot wound",
            MedicalInjuryType.BluntTrauma => "trauma",
            MedicalInjuryType.Fracture => "fracture",
            MedicalInjuryType.Bleeding => "bleeding wound",
            MedicalInjuryType.Shock => "shock",
            _ => "injury",
        };
    }

    internal static string DisplayName(this MedicalSeverity severity)
    {
        return severity switch
        {
            MedicalSeverity.Minor => "Minor",
            MedicalSeverity.Moderate => "Moderate",
            MedicalSeverity.Severe => "Severe",
            MedicalSeverity.Critical => "Critical",
            _ => "Unknown",
        };
    }

    /// <summary>
    /// Revive is shown to players as "CPR"; unmatched values read "Treatment".
    /// </summary>
    internal static string DisplayName(this MedicalTreatmentType treatment)
    {
        return treatment switch
        {
            MedicalTreatmentType.Bandage => "Bandage",
            MedicalTreatmentType.Splint => "Splint",
            MedicalTreatmentType.Medkit => "Medkit",
            MedicalTreatmentType.Morphine => "Morphine",
            MedicalTreatmentType.Saline => "Saline",
            MedicalTreatmentType.Revive => "CPR",
            _ => "Treatment",
        };
    }

    internal static bool IsArm(this MedicalBodyRegion region) =>
        region is MedicalBodyRegion.LeftArm or MedicalBodyRegion.RightArm;

    internal static bool IsLeg(this MedicalBodyRegion region) =>
        region is MedicalBodyRegion.LeftLeg or MedicalBodyRegion.RightLeg;

    internal static bool IsLimb(this MedicalBodyRegion region) => region.IsArm() || region.IsLeg();

    internal static bool IsCore(this MedicalBodyRegion region) =>
        region is MedicalBodyRegion.Chest or MedicalBodyRegion.Abdomen;
}

/// <summary>
/// Only HeadshotsInstantKill is fixed. Every other value is a mutable field with a default, and the
/// blood loss and chest trauma limits each rise through critical, incapacitated and death.
/// </summary>
internal sealed class MedicalSettings
{
    internal bool HeadshotsInstantKill => true;

    internal bool AllowTreatAnyone = true;
    internal float IncapacitatedSeconds = 60f;
    internal float DeadSeconds = 20f;
    internal float RespawnResetSeconds = 2f;
    internal float TreatmentRangeMeters = 4f;
    internal float TreatmentMoveCancelMeters = 1.4f;

    internal float BloodLossCritical = 45f;
    internal float BloodLossIncapacitated = 75f;
    internal float BloodLossDeath = 100f;
    internal float BleedoutScale = 1f;

    internal float ChestCriticalTrauma = 55f;
    internal float ChestIncapacitatedTrauma = 80f;
    internal float ChestDeathTrauma = 110f;
    internal float TotalCriticalTrauma = 120f;
    internal float TotalIncapacitatedTrauma = 170f;
}

internal sealed class MedicalInjury
{
    /// <summary>
    /// Shared by every instance and pre-incremented, so the first injury created gets Id 1.
    /// </summary>
    private static int _nextId;

    internal int Id { get; }
    internal MedicalBodyRegion Region { get; }
    internal MedicalInjuryType Type { get; }
    internal MedicalSeverity Severity { get; private set; }
    internal float Trauma { get; private set; }
    internal float BleedRate { get; private set; }
    internal string SourceName { get; }
    internal string AttackerName { get; }
    internal float CreatedAt { get; }
    internal float LastTreatedAt { get; private set; }
    internal bool IsStabilized { get; private set; }

    /// <summary>
    /// Bleed rates at or below 0.01 per second count as stopped. A stabilized injury never counts
    /// as bleeding, whatever its rate.
    /// </summary>
    internal bool IsActiveBleed => BleedRate > 0.01f && !IsStabilized;
    /// <summary>
    /// An injury is resolved once trauma is at most 1 and it has no active bleed.
    /// </summary>
    internal bool IsResolved => Trauma <= 1f && !IsActiveBleed;
    internal string DisplayName => $"{Severity.DisplayName()} {Type.DisplayName()}";

    internal MedicalInjury(
        MedicalBodyRegion region,
        MedicalInjuryType type,
        MedicalSeverity severity,
        float trauma,
        float bleedRate,
        string sourceName,
        string attackerName,
        float now)
    {
        // Severity is taken from the caller here, so it can disagree with trauma until a later
        // method recomputes it.
        Id = ++_nextId;
        Region = region;
        Type = type;
        Severity = severity;
        // Negative trauma or bleed input is clamped to zero.
        Trauma = Mathf.Max(0f, trauma);
        BleedRate = Mathf.Max(0f, bleedRate);
        SourceName = string.IsNullOrWhiteSpace(sourceName) ? "Unknown" : sourceName.Trim();
        AttackerName = string.IsNullOrWhiteSpace(attackerName) ? "Unknown" : attackerName.Trim();
        CreatedAt = now;
        // -1 marks an injury that has never been treated.
        LastTreatedAt = -1f;
    }

    internal void ApplyTreatment(MedicalTreatmentType treatment, float now)
    {
        LastTreatedAt = now;
        // Only Bandage, Splint and Medkit change values here. Any other treatment type still
        // stamps LastTreatedAt and re-derives severity.
        switch (treatment)
        {
            case MedicalTreatmentType.Bandage:
                IsStabilized = true;
                BleedRate = 0f;
                // Bandage stops bleeding outright and removes a flat 5 trauma, floored at zero.
                Trauma = Mathf.Max(0f, Trauma - 5f);
                break;
            case MedicalTreatmentType.Splint:
                // A splint only helps arms and legs; for example, trauma 60 becomes 33.
                if (Region.IsLimb())
                    Trauma *= 0.55f;
                break;
            case MedicalTreatmentType.Medkit:
                IsStabilized = true;
                // For example, trauma 50 becomes 32.5 (Moderate) and bleed 2 becomes 0.5. The
                // injury is still not an active bleed because it is now stabilized.
                BleedRate *= 0.25f;
                Trauma *= 0.65f;
                break;
        }
        Severity = GetSeverityFromTrauma(Trauma);
    }

    internal void Absorb(MedicalInjury other)
    {
        if (other == null)
            return;
        // Merging trauma 30 into 50 gives 80, capped at 140. Bleed rates 2 and 1 combine to 2 + 1
        // × 0.35 = 2.35. The absorbed injury's region, type and treatment state are ignored.
        Trauma = Mathf.Min(Trauma + other.Trauma, 140f);
        BleedRate = Mathf.Max(BleedRate, other.BleedRate) + Mathf.Min(BleedRate, other.BleedRate) * 0.35f;
        Severity = GetSeverityFromTrauma(Trauma);
    }

    internal void ScaleTrauma(float factor)
    {
        // The factor is clamped to 0..1, so scaling can only reduce trauma; a factor of 2 acts as
        // 1.
        Trauma = Mathf.Max(0f, Trauma * Mathf.Clamp01(factor));
        Severity = GetSeverityFromTrauma(Trauma);
    }

    internal string FormatDetails(float now)
    {
        // Age is floored at zero if now is earlier than CreatedAt.
        var age = Mathf.Max(0f, now - CreatedAt);
        var bleed = IsActiveBleed ? $"bleeding {BleedRate:0.00}/s" : "stable";
        return $"#{Id} {DisplayName} | {Region.DisplayName()} | trauma {Trauma:0} | {bleed} | {age:0}s old";
    }

    /// <summary>
    /// Thresholds: 80 and above is Critical, 45 Severe, 20 Moderate, and anything lower is Minor.
    /// </summary>
    private static MedicalSeverity GetSeverityFromTrauma(float trauma)
    {
        if (trauma >= 80f)
            return MedicalSeverity.Critical;
        if (trauma >= 45f)
            return MedicalSeverity.Severe;
        if (trauma >= 20f)
            return MedicalSeverity.Moderate;
        return MedicalSeverity.Minor;
    }
}

internal readonly struct MedicalDamagePacket
{
    internal MedicalBodyRegion Region { get; }
    internal float RawDamage { get; }
    internal float NormalizedDamage { get; }
    internal string SourceName { get; }
    internal string AttackerName { get; }
    internal string DebugDetails { get; }
    internal bool IsProjectile { get; }
    internal bool IsHeadshot { get; }

    internal MedicalDamagePacket(
        MedicalBodyRegion region,
        float rawDamage,
        float normalizedDamage,
        string sourceName,
        string attackerName,
        bool isProjectile,
        string debugDetails = null)
    {
        Region = region;
        RawDamage = rawDamage;
        NormalizedDamage = normalizedDamage;
        SourceName = string.IsNullOrWhiteSpace(sourceName) ? "Unknown" : sourceName.Trim();
        AttackerName = string.IsNullOrWhiteSpace(attackerName) ? "Unknown" : attackerName.Trim();
        // Missing details become an empty string rather than null.
        DebugDetails = string.IsNullOrWhiteSpace(debugDetails) ? string.Empty : debugDetails.Trim();
        IsProjectile = isProjectile;
        // A headshot is inferred from the region alone, not from the damage type.
        IsHeadshot = region == MedicalBodyRegion.Head;
    }
}

internal static class MedicalDamageMapper
{
    internal static MedicalBodyRegion MapBodyPart(PlayerDamageReceiver.BodyPart bodyPart)
    {
        // Casts the body part to its integer value and groups consecutive values into regions. Any
        // value outside 0–16 falls back to Chest.
        return (int)bodyPart switch
        {
            0 or 1 => MedicalBodyRegion.Head,
            2 or 3 => MedicalBodyRegion.Chest,
            4 => MedicalBodyRegion.Abdomen,
            5 or 6 or 7 => MedicalBodyRegion.LeftArm,
            8 or 9 or 10 => MedicalBodyRegion.RightArm,
            11 or 12 or 13 => MedicalBodyRegion.LeftLeg,
            14 or 15 or 16 => MedicalBodyRegion.RightLeg,
            _ => MedicalBodyRegion.Chest,
        };
    }

    internal static string FormatSource(Attack attack, AttackType attackType)
    {
        // Appends the collider name when one is found; otherwise only the attack type is named.
        var hitColliderName = TryGetColliderName(attack);
        return string.IsNullOrWhiteSpace(hitColliderName)
            ? $"{attackType} damage"
            : $"{attackType} damage via {hitColliderName}";
    }

    internal static string FormatAttacker(Attack attack)
    {
        var colliderName = TryGetColliderName(attack);
        // TryGetColliderName can also return "Unknown" itself, for an object with a blank name.
        return string.IsNullOrWhiteSpace(colliderName) ? "Unknown" : colliderName;
    }

    internal static string TryGetColliderName(Attack attack)
    {
        try
        {
            var collider = attack?.collider;
            // Checks both the C# reference and Unity's boolean conversion, which is false for
            // destroyed objects.
            if (collider != null && collider && collider.gameObject != null && collider.gameObject)
                return CleanObjectName(collider.gameObject.name);
        }
        catch
        {
        }

        return string.Empty;
    }

    internal static string CleanObjectName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Unknown";

        value = value.Trim();
        // Strips Unity's instantiation suffix and trims again, so "Crate (Clone)" becomes "Crate".
        if (!value.EndsWith("(Clone)"))
            return value;

        return value.Substring(0, value.Length - "(Clone)".Length).Trim();
    }
}
