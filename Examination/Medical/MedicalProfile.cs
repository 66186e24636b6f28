/*
 * Holds one player's medical condition: a status for each body region, accumulated blood loss,
 * morphine timing, and a state machine over Alive, Injured, Critical, Incapacitated, Dead and
 * Respawning. Damage, treatments and the periodic Update change the region statuses and blood
 * loss, then call EvaluateState, which compares chest trauma, total trauma and blood loss against
 * MedicalSettings thresholds. Update moves Dead to Respawning once the death timer ends, and
 * ApplyExternalRespawn does the same on demand. CompleteRespawn or Reset returns the profile to
 * Alive. Movement and handling scalars are computed on each read from leg and arm trauma, and
 * morphine overrides both.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace Examination.Medical
{
    internal sealed class MedicalProfile
    {
        /// <summary>
        /// _body and _bodyStatuses hold the same status objects: the dictionary gives lookup by
        /// region, and the array gives iteration in BodyRegions order.
        /// </summary>
        private readonly Dictionary<MedicalBodyRegion, MedicalBodyStatus> _body = new Dictionary<MedicalBodyRegion, MedicalBodyStatus>();
        private readonly MedicalBodyStatus[] _bodyStatuses;

        internal MedicalProfile(string playerKey, string displayName)
        {
            // Blank keys and names fall back to defaults; all other values are trimmed.
            PlayerKey = string.IsNullOrWhiteSpace(playerKey) ? "local" : playerKey.Trim();
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? "Local Player" : displayName.Trim();
            _bodyStatuses = new MedicalBodyStatus[MedicalRules.BodyRegions.Length];
            for (int i = 0; i < MedicalRules.BodyRegions.Length; i++)
            {
                MedicalBodyRegion region = MedicalRules.BodyRegions[i];
                MedicalBodyStatus status = new MedicalBodyStatus(region);
                _body[region] = status;
                _bodyStatuses[i] = status;
            }

            // Reset sets the state, timers and LastEvent, so a new profile starts Alive at time 0
            // with every timer at -1.
            Reset(0.0f, "Profile created");
        }

        internal string PlayerKey { get; }

        internal string DisplayName { get; set; }

        internal MedicalState State { get; private set; }

        internal float BloodLoss { get; private set; }

        internal string LastEvent { get; private set; }

        internal float LastStateChangeTime { get; private set; }

        /// <summary>
        /// Holds -1 when not incapacitated. The timer getters treat a negative value as no running
        /// timer.
        /// </summary>
        internal float IncapacitatedStartedAt { get; private set; }

        internal float DeadStartedAt { get; private set; }

        internal float MorphineUntil { get; private set; }

        internal bool MorphineActive
        {
            // Compares MorphineUntil against Time.unscaledTime, while MorphineUntil itself is
            // built from the now argument passed to ApplyTreatment.
            get { return Time.unscaledTime < MorphineUntil; }
        }

        internal float SymptomScalar
        {
            // Symptoms are scaled down to 15% while morphine is active.
            get { return MorphineActive ? 0.15f : 1.0f; }
        }

        internal IReadOnlyList<MedicalBodyStatus> BodyStatuses
        {
            get { return _bodyStatuses; }
        }

        internal float TotalTrauma
        {
            get
            {
                float total = 0.0f;
                for (int i = 0; i < _bodyStatuses.Length; i++)
                {
                    total += _bodyStatuses[i].Trauma;
                }

                return total;
            }
        }

        internal float TotalBleedRate
        {
            get
            {
                float total = 0.0f;
                for (int i = 0; i < _bodyStatuses.Length; i++)
                {
                    total += _bodyStatuses[i].ActiveBleedRate;
                }

                return total;
            }
        }

        internal bool HasActiveBleeding
        {
            get { return TotalBleedRate > 0.01f; }
        }

        internal int ActiveBleedingWoundCount
        {
            get
            {
                int total = 0;
                for (int i = 0; i < _bodyStatuses.Length; i++)
                {
                    total += _bodyStatuses[i].ActiveBleedingWoundCount;
                }

                return total;
            }
        }

        internal float MovementScalar
        {
            get
            {
                float left = _body[MedicalBodyRegion.LeftLeg].Trauma;
                float right = _body[MedicalBodyRegion.RightLeg].Trauma;
                float worstLeg = Mathf.Max(left, right);
                // The worse leg costs 0.0065 per trauma point, and a further 0.12 applies when
                // both legs exceed 20 trauma. The result is clamped to 0.35..1. Example: left 40
                // and right 30 gives 1 - 0.26 - 0.12 = 0.62.
                float bothLegsPenalty = Mathf.Min(left, right) > 20.0f ? 0.12f : 0.0f;
                float raw = Mathf.Clamp(1.0f - worstLeg * 0.0065f - bothLegsPenalty, 0.35f, 1.0f);
                return MorphineActive ? 1.0f : raw;
            }
        }

        internal float HandlingScalar
        {
            get
            {
                float left = GetHandlingScalar(MedicalBodyRegion.LeftArm);
                float right = GetHandlingScalar(MedicalBodyRegion.RightArm);
                // The weaker arm decides the overall handling scalar.
                float raw = Mathf.Min(left, right);
                return MorphineActive ? 1.0f : raw;
            }
        }

        internal float GetTrauma(MedicalBodyRegion region)
        {
            MedicalBodyStatus status;
            return _body.TryGetValue(region, out status) ? status.Trauma : 0.0f;
        }

        internal float GetHandlingScalar(MedicalBodyRegion region)
        {
            // Regions other than arms, and any region while morphine is active, carry no handling
            // penalty.
            if (!region.IsArm() || MorphineActive)
            {
                return 1.0f;
            }

            MedicalBodyStatus status;
            if (!_body.TryGetValue(region, out status) || !status.HasInjuries)
            {
                return 1.0f;
            }

            // Any injury costs 0.14, trauma adds 0.001 per point up to 0.1, and each wound beyond
            // the first adds 0.02 up to 0.08. Example: 50 trauma across 3 wounds gives 1 - 0.14 -
            // 0.05 - 0.04 = 0.77.
            float directPenalty = 0.14f;
            float traumaPenalty = Mathf.Clamp(status.Trauma * 0.001f, 0.0f, 0.1f);
            float extraWoundPenalty = Mathf.Clamp((status.Injuries.Count - 1) * 0.02f, 0.0f, 0.08f);
            return Mathf.Clamp(1.0f - directPenalty - traumaPenalty - extraWoundPenalty, 0.65f, 1.0f);
        }

        /// <summary>
        /// Sets the fields directly rather than going through SetState, so no transition is logged.
        /// LastStateChangeTime becomes now even if the state was already Alive.
        /// </summary>
        internal void Reset(float now, string reason)
        {
            for (int i = 0; i < _bodyStatuses.Length; i++)
            {
                _bodyStatuses[i].Clear();
            }

            BloodLoss = 0.0f;
            State = MedicalState.Alive;
            LastEvent = string.IsNullOrWhiteSpace(reason) ? "Reset" : reason;
            LastStateChangeTime = now;
            IncapacitatedStartedAt = -1.0f;
            DeadStartedAt = -1.0f;
            MorphineUntil = -1.0f;
        }

        /// <summary>
        /// The order of steps matters. Dead only checks the death timer. Respawning waits for
        /// CompleteRespawn or Reset. Bleeding is added before the incapacitation timer check, and
        /// the state is evaluated last so that blood lost this tick can raise the state in the same
        /// call.
        /// </summary>
        internal void Update(float deltaTime, MedicalSettings settings, float now)
        {
            if (settings == null)
            {
                return;
            }

            if (State == MedicalState.Dead)
            {
                if (GetDeadRemaining(settings, now) <= 0.0f)
                {
                    SetState(MedicalState.Respawning, now, "Death timer complete");
                }

                return;
            }

            if (State == MedicalState.Respawning)
            {
                return;
            }

            ApplyBleeding(deltaTime, settings);

            if (State == MedicalState.Incapacitated && GetIncapacitatedRemaining(settings, now) <= 0.0f)
            {
                // An expired incapacitation timer kills the player even when blood loss is below
                // the death threshold.
                Kill(now, "Incapacitated timer expired");
                return;
            }

            EvaluateState(settings, now);
        }

        internal MedicalInjury ApplyDamage(MedicalDamagePacket packet, MedicalSettings settings, float now)
        {
            // Returns null when the damage is ignored. Otherwise it returns the new injury object,
            // which AddInjury may have merged into an earlier entry rather than storing it.
            if (settings == null || State == MedicalState.Dead || State == MedicalState.Respawning)
            {
                return null;
            }

            MedicalInjury injury = MedicalRules.CreateInjury(packet, now);
            _body[packet.Region].AddInjury(injury);
            LastEvent = injury.DisplayName + " to " + packet.Region.DisplayName();

            // A headshot kill skips EvaluateState, but the injury has already been recorded on the
            // head region.
            if (packet.IsHeadshot && settings.HeadshotsInstantKill)
            {
                Kill(now, "Headshot");
                return injury;
            }

            EvaluateState(settings, now);
            return injury;
        }

        /// <summary>
        /// Returns false with a reason in result when nothing was applied. Revive, Morphine and
        /// Saline act on the whole body and ignore region. Other treatments go to the given region,
        /// or to every region when region is null.
        /// </summary>
        internal bool ApplyTreatment(MedicalTreatmentType treatment, MedicalBodyRegion? region, MedicalSettings settings, float now, out string result)
        {
            result = "No treatment applied";
            if (settings == null)
            {
                return false;
            }

            if (treatment == MedicalTreatmentType.Revive)
            {
                if (State != MedicalState.Incapacitated)
                {
                    result = "Revive only works on incapacitated players";
                    return false;
                }

                // Revive caps blood loss at BloodLossCritical, bandages every actively bleeding
                // region, and scales trauma toward 90% of the incapacitation thresholds before
                // setting Critical.
                BloodLoss = Mathf.Min(BloodLoss, settings.BloodLossCritical);
                for (int i = 0; i < _bodyStatuses.Length; i++)
                {
                    if (_bodyStatuses[i].HasActiveBleeding)
                    {
                        _bodyStatuses[i].ApplyTreatment(MedicalTreatmentType.Bandage, now);
                    }
                }

                ReduceTraumaBelowIncapacitation(settings);
                SetState(MedicalState.Critical, now, "Revived into critical condition");
                result = "Player revived into critical condition";
                return true;
            }

            if (State == MedicalState.Dead || State == MedicalState.Respawning)
            {
                result = "Cannot treat a dead or respawning player";
                return false;
            }

            if (treatment == MedicalTreatmentType.Morphine)
            {
                // Doses stack: each dose adds 90 seconds to whichever is later, now or the current
                // end. Example: at now 100 with MorphineUntil 150, the new end is 240.
                MorphineUntil = Mathf.Max(MorphineUntil, now) + 90.0f;
                // On an incapacitated player, morphine also revives, using the same steps as
                // Revive.
                if (State == MedicalState.Incapacitated)
                {
                    BloodLoss = Mathf.Min(BloodLoss, settings.BloodLossCritical);
                    for (int i = 0; i < _bodyStatuses.Length; i++)
                    {
                        if (_bodyStatuses[i].HasActiveBleeding)
                        {
                            _bodyStatuses[i].ApplyTreatment(MedicalTreatmentType.Bandage, now);
                        }
                    }

                    ReduceTraumaBelowIncapacitation(settings);
                    SetState(MedicalState.Critical, now, "Revived with morphine");
                    result = "Morphine administered - revived into critical condition";
                }
                else
                {
                    result = "Morphine administered; pain and handling penalties eased for 90 seconds";
                }

                LastEvent = result;
                return true;
            }

            if (treatment == MedicalTreatmentType.Saline)
            {
                // Blood loss of 0.1 or less counts as stable, and no saline is used.
                if (BloodLoss <= 0.1f)
                {
                    result = "Saline is not needed; blood volume is stable";
                    return false;
                }

                // Restores at most 28 points. Example: blood loss 20 restores 20 and leaves 0,
                // while blood loss 50 leaves 22.
                float restored = Mathf.Min(28.0f, BloodLoss);
                BloodLoss = Mathf.Max(0.0f, BloodLoss - restored);
                result = "Saline infused; blood loss improved by " + restored.ToString("0") + "%";
                LastEvent = result;
                EvaluateState(settings, now);
                return true;
            }

            if (region.HasValue)
            {
                _body[region.Value].ApplyTreatment(treatment, now);
                result = treatment.DisplayName() + " applied to " + region.Value.DisplayName();
            }
            else
            {
                for (int i = 0; i < _bodyStatuses.Length; i++)
                {
                    _bodyStatuses[i].ApplyTreatment(treatment, now);
                }

                result = treatment.DisplayName() + " applied to all regions";
            }

            // A medkit also removes 20 blood loss points after its per-region effect, with a floor
            // of 0.
            if (treatment == MedicalTreatmentType.Medkit)
            {
                BloodLoss = Mathf.Max(0.0f, BloodLoss - 20.0f);
            }

            LastEvent = result;
            EvaluateState(settings, now);
            return true;
        }

        internal float GetIncapacitatedRemaining(MedicalSettings settings, float now)
        {
            if (State != MedicalState.Incapacitated || IncapacitatedStartedAt < 0.0f)
            {
                return 0.0f;
            }

            // Example: IncapacitatedSeconds 30, started at 100 and now 112 gives 30 - 12 = 18.
            return Mathf.Max(0.0f, settings.IncapacitatedSeconds - (now - IncapacitatedStartedAt));
        }

        internal float GetDeadRemaining(MedicalSettings settings, float now)
        {
            if (State != MedicalState.Dead || DeadStartedAt < 0.0f)
            {
                return 0.0f;
            }

            return Mathf.Max(0.0f, DeadStartedAt + settings.DeadSeconds - now);
        }

        internal float GetRespawningRemaining(MedicalSettings settings, float now)
        {
            if (State != MedicalState.Respawning)
            {
                return 0.0f;
            }

            // Measured from LastStateChangeTime, which SetState stamps when the profile enters
            // Respawning.
            return Mathf.Max(0.0f, settings.RespawnResetSeconds - (now - LastStateChangeTime));
        }

        internal void ApplyExternalDeath(float now, string reason)
        {
            // Deaths reported from outside are ignored while already dead or respawning, so the
            // death timer is not restarted.
            if (State != MedicalState.Dead && State != MedicalState.Respawning)
            {
                Kill(now, string.IsNullOrWhiteSpace(reason) ? "BONELAB player death" : reason);
            }
        }

        internal bool ApplyExternalRespawn(float now, string reason)
        {
            if (State != MedicalState.Dead)
            {
                return false;
            }

            SetState(MedicalState.Respawning, now, string.IsNullOrWhiteSpace(reason) ? "BONELAB respawn" : reason);
            return true;
        }

        internal bool CompleteRespawn(float now, string reason)
        {
            if (State != MedicalState.Respawning)
            {
                return false;
            }

            Reset(now, string.IsNullOrWhiteSpace(reason) ? "Respawn transaction complete" : reason);
            return true;
        }

        internal string FormatStatusLine(MedicalSettings settings, float now)
        {
            string timer = "";
            switch (State)
            {
                case MedicalState.Incapacitated:
                    timer = " | incap " + GetIncapacitatedRemaining(settings, now).ToString("0") + "s";
                    break;
                case MedicalState.Dead:
                    timer = " | dead " + GetDeadRemaining(settings, now).ToString("0") + "s";
                    break;
            }

            string morphine = MorphineActive ? " | morphine " + Mathf.Max(0.0f, MorphineUntil - now).ToString("0") + "s" : "";
            return DisplayName + " | " + State.DisplayName() + " | trauma " + TotalTrauma.ToString("0") + " | blood loss " + BloodLoss.ToString("0") + "% | move " + MovementScalar.ToString("0.00") + " | handling " + HandlingScalar.ToString("0.00") + timer + morphine;
        }

        /// <summary>
        /// Scales every region by one factor so that chest and total trauma fall to 90% of their
        /// incapacitation thresholds. Example: chest threshold 100 and chest trauma 120 give a
        /// factor of 90/120 = 0.75. Trauma is re-measured after each pass, and the loop stops once
        /// no reduction is needed or after six passes.
        /// </summary>
        private void ReduceTraumaBelowIncapacitation(MedicalSettings settings)
        {
            for (int attempt = 0; attempt < 6; attempt++)
            {
                float chest = _body[MedicalBodyRegion.Chest].Trauma;
                float total = TotalTrauma;
                float factor = 1.0f;
                if (chest > 0.0f)
                {
                    factor = Mathf.Min(factor, settings.ChestIncapacitatedTrauma * 0.9f / chest);
                }

                if (total > 0.0f)
                {
                    factor = Mathf.Min(factor, settings.TotalIncapacitatedTrauma * 0.9f / total);
                }

                if (factor >= 1.0f)
                {
                    return;
                }

                for (int i = 0; i < _bodyStatuses.Length; i++)
                {
                    _bodyStatuses[i].ScaleTrauma(factor);
                }
            }
        }

        private void ApplyBleeding(float deltaTime, MedicalSettings settings)
        {
            if (deltaTime <= 0.0f || !HasActiveBleeding)
            {
                return;
            }

            // Blood loss grows by the total bleed rate times BleedoutScale for each second, capped
            // at 120. Example: 0.5/s at scale 2 over a 0.1s tick adds 0.1.
            BloodLoss = Mathf.Clamp(BloodLoss + TotalBleedRate * settings.BleedoutScale * deltaTime, 0.0f, 120.0f);
        }

        private void EvaluateState(MedicalSettings settings, float now)
        {
            if (State == MedicalState.Dead || State == MedicalState.Respawning)
            {
                return;
            }

            float chest = _body[MedicalBodyRegion.Chest].Trauma;
            // The death checks run before the Incapacitated early return, so an incapacitated
            // player can still die from chest trauma or blood loss.
            if (chest >= settings.ChestDeathTrauma || BloodLoss >= settings.BloodLossDeath)
            {
                Kill(now, chest >= settings.ChestDeathTrauma ? "Fatal chest trauma" : "Blood loss");
                return;
            }

            // Beyond the death checks, Incapacitated is not changed here. Revive, morphine or the
            // timer in Update move the player out of it.
            if (State == MedicalState.Incapacitated)
            {
                return;
            }

            bool incapacitated = chest >= settings.ChestIncapacitatedTrauma || BloodLoss >= settings.BloodLossIncapacitated || TotalTrauma >= settings.TotalIncapacitatedTrauma;
            bool critical = chest >= settings.ChestCriticalTrauma || BloodLoss >= settings.BloodLossCritical || TotalTrauma >= settings.TotalCriticalTrauma;

            // Thresholds are tested from most to least serious, and the first match wins. The
            // state can also move down, for example from Critical to Injured after treatment.
            if (incapacitated)
            {
                SetState(MedicalState.Incapacitated, now, "Medical threshold reached");
            }
            else if (critical)
            {
                SetState(MedicalState.Critical, now, "Critical injuries detected");
            }
            else if (TotalTrauma > 0.1f || BloodLoss > 0.1f)
            {
                SetState(MedicalState.Injured, now, "Injuries detected");
            }
            else
            {
                SetState(MedicalState.Alive, now, "Stable");
            }
        }

        private void Kill(float now, string reason)
        {
            SetState(MedicalState.Dead, now, reason);
            // Stamped after SetState, because SetState only clears DeadStartedAt and never sets
            // it.
            DeadStartedAt = now;
            IncapacitatedStartedAt = -1.0f;
        }

        private void SetState(MedicalState newState, float now, string reason)
        {
            // Entering the same state again only updates LastEvent and keeps the timers. As a
            // result, repeated evaluations do not restart the incapacitation clock.
            if (State == newState)
            {
                LastEvent = reason;
                return;
            }

            MedicalState previous = State;
            State = newState;
            LastStateChangeTime = now;
            LastEvent = reason;

            if (newState == MedicalState.Incapacitated)
            {
                IncapacitatedStartedAt = now;
            }
            else
            {
                IncapacitatedStartedAt = -1.0f;
            }

            if (newState != MedicalState.Dead)
            {
                DeadStartedAt = -1.0f;
            }

            // Each real transition is logged with the current totals when Main.Instance is set.
            Main.Instance?.LoggerInstance.Msg("Examination medical: " + DisplayName + " | " + previous.DisplayName() + " -> " + newState.DisplayName() + " | " + reason + " | trauma " + TotalTrauma.ToString("0.#") + " | blood " + BloodLoss.ToString("0.#") + "% | bleed " + TotalBleedRate.ToString("0.###") + "/s");
        }
    }
}
