/*
 * Keeps the injuries on one body region, along with cached totals for trauma, active bleed rate
 * and bleeding wound count. AddInjury, ScaleTrauma and ApplyTreatment each end in Recalculate,
 * which drops resolved injuries and rebuilds those totals from the remaining list. A new injury of
 * the same type that arrives within 0.35 seconds of the newest unstabilized entry is merged into
 * that entry instead of being listed separately.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Examination.Medical
{
    internal sealed class MedicalBodyStatus
    {
        /// <summary>
        /// Kept in arrival order, because AddInjury only compares a new injury against the last
        /// entry.
        /// </summary>
        private readonly List<MedicalInjury> _injuries = new List<MedicalInjury>();

        internal MedicalBodyStatus(MedicalBodyRegion region)
        {
            Region = region;
        }

        internal MedicalBodyRegion Region { get; }

        /// <summary>
        /// Cached sum of the remaining injuries' trauma, clamped to 0..160 by Recalculate.
        /// </summary>
        internal float Trauma { get; private set; }

        internal IReadOnlyList<MedicalInjury> Injuries
        {
            get { return _injuries; }
        }

        internal float ActiveBleedRate { get; private set; }

        internal int ActiveBleedingWoundCount { get; private set; }

        internal bool HasInjuries
        {
            get { return _injuries.Count > 0; }
        }

        internal bool HasActiveBleeding
        {
            // The 0.01 threshold treats tiny residual rates as no bleeding; for example, 0.005/s
            // counts as not bleeding.
            get { return ActiveBleedRate > 0.01f; }
        }

        internal void AddInjury(MedicalInjury injury)
        {
            if (injury == null)
            {
                return;
            }

            MedicalInjury last = _injuries.Count > 0 ? _injuries[_injuries.Count - 1] : null;
            // Example: a gunshot at time 10.0 followed by another gunshot at 10.3 becomes one
            // entry, while a second gunshot at 10.4 becomes its own entry.
            if (last != null && last.Type == injury.Type && !last.IsStabilized && injury.CreatedAt - last.CreatedAt <= 0.35f)
            {
                last.Absorb(injury);
            }
            else
            {
                _injuries.Add(injury);
            }

            // Runs after either branch so the cached totals include the new or merged trauma.
            Recalculate();
        }

        internal void ScaleTrauma(float factor)
        {
            for (int i = 0; i < _injuries.Count; i++)
            {
                _injuries[i].ScaleTrauma(factor);
            }

            Recalculate();
        }

        internal void ApplyTreatment(MedicalTreatmentType treatment, float now)
        {
            for (int i = 0; i < _injuries.Count; i++)
            {
                _injuries[i].ApplyTreatment(treatment, now);
            }

            Recalculate();
        }

        internal void Clear()
        {
            _injuries.Clear();
            // The cached values are zeroed directly, since the list is already empty.
            Trauma = 0.0f;
            ActiveBleedRate = 0.0f;
            ActiveBleedingWoundCount = 0;
        }

        internal string FormatSummary()
        {
            if (!HasInjuries)
            {
                return Region.DisplayName() + ": clear";
            }

            string bleed = HasActiveBleeding ? " | bleed " + ActiveBleedRate.ToString("0.00") + "/s" : "";
            return Region.DisplayName() + ": trauma " + Trauma.ToString("0") + " | wounds " + _injuries.Count.ToString() + bleed;
        }

        internal string FormatDetails(float now)
        {
            if (!HasInjuries)
            {
                return FormatSummary();
            }

            string output = FormatSummary();
            for (int i = 0; i < _injuries.Count; i++)
            {
                output += " | " + _injuries[i].FormatDetails(now);
            }

            return output;
        }

        private void Recalculate()
        {
            // Iterates backwards so that RemoveAt does not shift the indices that are still to be
            // visited.
            for (int i = _injuries.Count - 1; i >= 0; i--)
            {
                if (_injuries[i].IsResolved)
                {
                    _injuries.RemoveAt(i);
                }
            }

            float trauma = 0.0f;
            float bleed = 0.0f;
            int bleedingWounds = 0;
            for (int i = 0; i < _injuries.Count; i++)
            {
                MedicalInjury injury = _injuries[i];
                trauma += injury.Trauma;
                if (injury.IsActiveBleed)
                {
                    bleed += injury.BleedRate;
                    bleedingWounds++;
                }
            }

            // Example: injuries of 100 and 90 sum to 190 and are stored as 160. The bleed rate and
            // wound count are not clamped.
            Trauma = Mathf.Clamp(trauma, 0.0f, 160.0f);
            ActiveBleedRate = bleed;
            ActiveBleedingWoundCount = bleedingWounds;
        }
    }
}
