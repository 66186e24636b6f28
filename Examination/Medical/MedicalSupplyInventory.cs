using System.Collections.Generic;

namespace Examination.Medical;

/// <summary>
/// The local player's supplies, a count for each treatment; CPR needs none.
/// </summary>
internal static class MedicalSupplyInventory
{
    private static readonly Dictionary<MedicalTreatmentType, int> Counts = new Dictionary<MedicalTreatmentType, int>();

    /// <summary>
    /// Stocks the full kit, at start and after a respawn.
    /// </summary>
    internal static void Restock()
    {
        Counts[MedicalTreatmentType.Bandage] = 4;
        Counts[MedicalTreatmentType.Splint] = 2;
        Counts[MedicalTreatmentType.Medkit] = 2;
        Counts[MedicalTreatmentType.Morphine] = 2;
        Counts[MedicalTreatmentType.Saline] = 2;
    }

    internal static bool TryConsume(MedicalTreatmentType type, out string result)
    {
        Counts.TryGetValue(type, out int count);
        if (count <= 0)
        {
            result = "No " + type.DisplayName() + " left";
            return false;
        }

        Counts[type] = count - 1;
        result = type.DisplayName() + " taken, " + (count - 1) + " left";
        return true;
    }

    internal static void Refund(MedicalTreatmentType type)
    {
        Counts.TryGetValue(type, out int count);
        Counts[type] = count + 1;
    }

    internal static string Format()
    {
        string output = "";
        foreach (MedicalTreatmentOption option in MedicalTreatmentOption.All)
        {
            if (!option.IsInteractiveCpr)
            {
                Counts.TryGetValue(option.Treatment, out int count);
                output += (output.Length > 0 ? " | " : "") + option.Label + " " + count;
            }
        }

        return output;
    }
}
