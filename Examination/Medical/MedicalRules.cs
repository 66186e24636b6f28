/*
 * Turns a damage packet into an injury. It scales the packet's NormalizedDamage by body region,
 * applies projectile floors for the chest and abdomen, then derives severity, injury type and
 * bleed rate from the result. MedicalProfile.ApplyDamage reaches this through CreateInjury, which
 * reads the already normalized value rather than normalizing the damage itself; the two Normalize
 * methods map raw damage onto that scale. BodyRegions fixes which regions a profile tracks and in
 * what order.
 */
using UnityEngine;

namespace Examination.Medical
{
    internal static class MedicalRules
    {
        /// <summary>
        /// This order sets the order of MedicalProfile.BodyStatuses. A region missing from this
        /// array would have no status in a profile.
        /// </summary>
        internal static readonly MedicalBodyRegion[] BodyRegions =
        {
            MedicalBodyRegion.Head,
            MedicalBodyRegion.Chest,
            MedicalBodyRegion.Abdomen,
            MedicalBodyRegion.LeftArm,
            MedicalBodyRegion.RightArm,
            MedicalBodyRegion.LeftLeg,
            MedicalBodyRegion.RightLeg
        };

        internal static float NormalizeProjectileDamage(float rawDamage)
        {
            if (rawDamage <= 0.0f)
            {
                return 0.0f;
            }

            float normalized;
            // Raw damage falls into three bands: up to 1.5 is multiplied by 28, up to 10 becomes
            // 12 + 4x, and above 10 is used as is. A 1.18 boost then applies, clamped to 10..105.
            // Examples: 0.5 gives 14 then 16.52; 5 gives 32 then 37.76; 200 gives 95, then 112.1,
            // clamped to 105.
            if (rawDamage <= 1.5f)
            {
                normalized = Mathf.Clamp(rawDamage * 28.0f, 8.0f, 45.0f);
            }
            else if (rawDamage <= 10.0f)
            {
                normalized = Mathf.Clamp(12.0f + rawDamage * 4.0f, 14.0f, 55.0f);
            }
            else
            {
                normalized = Mathf.Clamp(rawDamage, 10.0f, 95.0f);
            }

            return Mathf.Clamp(normalized * 1.18f, 10.0f, 105.0f);
        }

        internal static float NormalizeDamage(float rawDamage, bool isProjectile)
        {
            if (isProjectile)
            {
                return NormalizeProjectileDamage(rawDamage);
            }

            if (rawDamage <= 0.0f)
            {
                return 0.0f;
            }

            // Values up to 1.5 are multiplied by 18 and clamped to 4..32. Larger values are
            // clamped to 4..70. A 1.1 boost then applies, clamped to 4..75. Example: 1.0 gives 18
            // then 19.8.
            float normalized = rawDamage <= 1.5f ? Mathf.Clamp(rawDamage * 18.0f, 4.0f, 32.0f) : Mathf.Clamp(rawDamage, 4.0f, 70.0f);
            return Mathf.Clamp(normalized * 1.1f, 4.0f, 75.0f);
        }

        internal static MedicalDamagePacket CreateTrainingShot(MedicalBodyRegion region)
        {
            float raw;
            switch (region)
            {
                case MedicalBodyRegion.Head:
                    raw = 120.0f;
                    break;
                case MedicalBodyRegion.Chest:
                    raw = 38.0f;
                    break;
                case MedicalBodyRegion.Abdomen:
                    raw = 34.0f;
                    break;
                case MedicalBodyRegion.LeftArm:
                case MedicalBodyRegion.RightArm:
                    raw = 24.0f;
                    break;
                case MedicalBodyRegion.LeftLeg:
                case MedicalBodyRegion.RightLeg:
                    raw = 28.0f;
                    break;
                default:
                    raw = 25.0f;
                    break;
            }

            // Returns a fixed packet for each region, with the same value passed for both damage
            // arguments.
            return new MedicalDamagePacket(region, raw, raw, "Medical simulator", "Training", true, null);
        }

        internal static MedicalInjury CreateInjury(MedicalDamagePacket packet, float now)
        {
            // Example: normalized 30 to the chest gives 30, which a projectile hit raises to 32.
            // The same hit to the head gives 30 × 1.35 = 40.5.
            float trauma = Mathf.Clamp(packet.NormalizedDamage * GetRegionTraumaMultiplier(packet.Region), 1.0f, 140.0f);
            if (packet.IsProjectile && packet.Region == MedicalBodyRegion.Chest)
            {
                trauma = Mathf.Max(trauma, 32.0f);
            }

            if (packet.IsProjectile && packet.Region == MedicalBodyRegion.Abdomen)
            {
                trauma = Mathf.Max(trauma, 24.0f);
            }

            // Severity comes from the final trauma, and both type and bleed rate then depend on
            // it.
            MedicalSeverity severity = GetSeverity(trauma);
            MedicalInjuryType primaryType = GetPrimaryInjuryType(packet, trauma);
            float bleed = GetBleedRate(packet.Region, severity, packet.IsProjectile);
            return new MedicalInjury(packet.Region, primaryType, severity, trauma, bleed, packet.SourceName, packet.AttackerName, now);
        }

        internal static string DescribeTreatment(MedicalTreatmentType treatment)
        {
            switch (treatment)
            {
                case MedicalTreatmentType.Bandage:
                    return "stabilizes active bleeding on a region.";
                case MedicalTreatmentType.Splint:
                    return "reduces limb trauma and fracture penalties.";
                case MedicalTreatmentType.Medkit:
                    return "reduces trauma, blood loss, and light bleeding.";
                case MedicalTreatmentType.Morphine:
                    return "temporarily eases pain, movement, and handling penalties.";
                case MedicalTreatmentType.Saline:
                    return "restores blood volume but does not stop active bleeding.";
                case MedicalTreatmentType.Revive:
                    return "returns an incapacitated player to critical condition.";
                default:
                    return "applies medical care.";
            }
        }

        private static float GetRegionTraumaMultiplier(MedicalBodyRegion region)
        {
            switch (region)
            {
                case MedicalBodyRegion.Head:
                    return 1.35f;
                case MedicalBodyRegion.Chest:
                    return 1.0f;
                case MedicalBodyRegion.Abdomen:
                    return 0.9f;
                case MedicalBodyRegion.LeftArm:
                case MedicalBodyRegion.RightArm:
                    return 0.72f;
                case MedicalBodyRegion.LeftLeg:
                case MedicalBodyRegion.RightLeg:
                    return 0.78f;
                default:
                    return 1.0f;
            }
        }

        private static MedicalSeverity GetSeverity(float trauma)
        {
            // Bands are: 80 and up is Critical, 45 and up is Severe, 20 and up is Moderate, and
            // anything lower is Minor. For example, 40.5 is Moderate.
            if (trauma >= 80.0f)
            {
                return MedicalSeverity.Critical;
            }

            if (trauma >= 45.0f)
            {
                return MedicalSeverity.Severe;
            }

            if (trauma >= 20.0f)
            {
                return MedicalSeverity.Moderate;
            }

            return MedicalSeverity.Minor;
        }

        private static MedicalInjuryType GetPrimaryInjuryType(MedicalDamagePacket packet, float trauma)
        {
            if (packet.IsProjectile)
            {
                return MedicalInjuryType.Gunshot;
            }

            // A fracture needs a limb and at least 45 trauma, the same cutoff as Severe.
            // Projectiles return Gunshot before this check.
            if (packet.Region.IsLimb() && trauma >= 45.0f)
            {
                return MedicalInjuryType.Fracture;
            }

            return MedicalInjuryType.BluntTrauma;
        }

        private static float GetBleedRate(MedicalBodyRegion region, MedicalSeverity severity, bool projectile)
        {
            if (!projectile)
            {
                // Non-projectile injuries bleed 0.12/s only at Severe or Critical.
                return severity >= MedicalSeverity.Severe ? 0.12f : 0.0f;
            }

            float baseRate;
            switch (severity)
            {
                case MedicalSeverity.Critical:
                    baseRate = 0.65f;
                    break;
                case MedicalSeverity.Severe:
                    baseRate = 0.42f;
                    break;
                case MedicalSeverity.Moderate:
                    baseRate = 0.22f;
                    break;
                default:
                    baseRate = 0.08f;
                    break;
            }

            // The region factor is 0.4 for the head, 1.2 for the chest and abdomen, and 1 for
            // limbs. Example: a Severe chest gunshot bleeds 0.42 × 1.2 = 0.504/s.
            switch (region)
            {
                case MedicalBodyRegion.Head:
                    return baseRate * 0.4f;
                case MedicalBodyRegion.Chest:
                case MedicalBodyRegion.Abdomen:
                    return baseRate * 1.2f;
                default:
                    return baseRate;
            }
        }
    }
}
