/*
 * Runs an interactive CPR session on one selected patient, with all state kept static so only one
 * session exists at a time. TryStart picks the nearest patient and resets state. Update does
 * nothing unless Active. It aborts if the patient vanishes, leaves range or compressions stall,
 * and otherwise tracks hand motion and completes once enough compressions are counted. A
 * compression is a drop of both palms below a trailing baseline height followed by a rise back
 * near it, and each one is rated against an ideal interval to choose the prompt. Completion sends
 * a remote Revive treatment with no region.
 */
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace Examination.Medical;

internal enum CprPrompt
{
    PlaceHands,
    Compress,
    TooFast,
    TooSlow,
    Good,
    Lost,
}

internal static class MedicalCprSession
{
    /// <summary>
    /// Update compares the count against this to complete the session, and Remaining01 divides by
    /// it.
    /// </summary>
    internal const int RequiredCompressions = 10;

    /// <summary>
    /// Maximum distance from GetChestPosition at which a hand counts as on the chest; both hands
    /// must qualify every frame.
    /// </summary>
    private const float HandReachMeters = 0.7f;
    /// <summary>
    /// Drop below the baseline that opens a downstroke; a rise back to within 40% of it (0.022 m)
    /// closes it.
    /// </summary>
    private const float CompressionDepthMeters = 0.055f;
    /// <summary>
    /// A downstroke that closes sooner than this after the last counted compression is discarded
    /// rather than counted.
    /// </summary>
    private const float MinCompressionIntervalSeconds = 0.22f;
    /// <summary>
    /// Seconds allowed since the last counted compression, or since TryStart, before Update aborts
    /// the session.
    /// </summary>
    private const float StallSeconds = 12f;
    /// <summary>
    /// Target gap between compressions; with the tolerance below, gaps under 0.33 s rate TooFast
    /// and gaps over 0.77 s rate TooSlow.
    /// </summary>
    private const float IdealIntervalSeconds = 0.55f;
    private const float RhythmToleranceSeconds = 0.22f;

    /// <summary>
    /// Reference height that depth is measured from; it is only meaningful while _hasBaseline is
    /// true.
    /// </summary>
    private static float _handBaselineHeight;
    private static bool _hasBaseline;
    private static bool _inDownstroke;
    private static float _lastActivityAt;
    private static float _lastRhythmInterval;
    /// <summary>
    /// Read only when Compressions is above zero, so a stale value left after Reset is never used.
    /// </summary>
    private static float _lastCompressionAt;

    internal static bool Active { get; private set; }

    internal static string PatientName { get; private set; } = "";

    internal static int Compressions { get; private set; }

    /// <summary>
    /// Fraction of compressions still needed, from 1 at the start down to 0; for example, 4 of 10
    /// done gives 0.6.
    /// </summary>
    internal static float Remaining01 => 1f - Mathf.Clamp01(Compressions / (float)RequiredCompressions);

    internal static CprPrompt Prompt { get; private set; } = CprPrompt.PlaceHands;

    /// <summary>
    /// Complete sets this after its own Reset, so it stays true until the next Reset, which comes
    /// from TryStart or Abort.
    /// </summary>
    internal static bool LastCompleted { get; private set; }

    /// <summary>
    /// Returns to idle without touching the two timestamps. TryStart sets the stall clock itself,
    /// and the last-compression time is read only after a new compression.
    /// </summary>
    internal static void Reset()
    {
        Active = false;
        PatientName = "";
        Compressions = 0;
        Prompt = CprPrompt.PlaceHands;
        LastCompleted = false;
        _hasBaseline = false;
        _inDownstroke = false;
        _lastRhythmInterval = 0f;
    }

    /// <summary>
    /// On a failed selection, result holds the targeting message and no session state changes. The
    /// name falls back to the GameObject name when no display name is returned.
    /// </summary>
    internal static bool TryStart(out string result)
    {
        if (!MedicalTargeting.SelectNearest(out result))
        {
            return false;
        }

        // Reset must come before Active is set, because Reset clears Active.
        Reset();
        Active = true;
        PatientName = MedicalTargeting.PatientDisplayName(MedicalTargeting.SelectedPatient!)
            ?? MedicalTargeting.SelectedPatient!.name;
        // Starts the stall clock so the 12 s limit counts from this moment rather than from an
        // older session.
        _lastActivityAt = Time.unscaledTime;
        result = "CPR started on " + PatientName;
        Main.Instance?.LoggerInstance.Msg("Examination medical: " + result);
        return true;
    }

    /// <summary>
    /// Returns early when no session is active, so a repeated abort plays the interrupted sound at
    /// most once.
    /// </summary>
    internal static void Abort(string reason)
    {
        if (!Active)
        {
            return;
        }

        Main.Instance?.LoggerInstance.Msg("Examination medical: CPR aborted — " + reason);
        BootAudio.PlayAny("interrupted", "error");
        Reset();
    }

    /// <summary>
    /// Checks run in order: patient gone, then out of range, then compression tracking, then the
    /// stall test, then completion. Tracking comes before the stall test so a compression on this
    /// frame refreshes the clock before it is checked.
    /// </summary>
    internal static void Update()
    {
        if (!Active)
        {
            return;
        }

        GameObject? patient = MedicalTargeting.SelectedPatient;
        if (patient == null)
        {
            Abort(PatientName + " is no longer visible");
            return;
        }

        if (!MedicalTargeting.IsInTreatmentRange(patient, out string rangeReason))
        {
            Abort(rangeReason);
            return;
        }

        TrackCompressions(patient);

        if (Time.unscaledTime - _lastActivityAt > StallSeconds)
        {
            Abort("CPR stopped — compressions were not continued");
            return;
        }

        if (Compressions >= RequiredCompressions)
        {
            Complete();
        }
    }

    /// <summary>
    /// World anchor the compression logic measures hands against.
    /// </summary>
    internal static Vector3 GetChestPosition(GameObject patient)
        => patient.transform.position + Vector3.up * 0.9f;

    private static void TrackCompressions(GameObject patient)
    {
        Vector3 chest = GetChestPosition(patient);

        bool leftNear = TryGetHand(rightHand: false, out Vector3 left)
            && Vector3.Distance(left, chest) <= HandReachMeters;
        bool rightNear = TryGetHand(rightHand: true, out Vector3 right)
            && Vector3.Distance(right, chest) <= HandReachMeters;

        // Losing either hand drops the baseline and any open downstroke, so the next contact
        // re-measures height. The prompt shows Lost only once some progress exists.
        if (!(leftNear && rightNear))
        {
            _hasBaseline = false;
            _inDownstroke = false;
            Prompt = Compressions > 0 ? CprPrompt.Lost : CprPrompt.PlaceHands;
            return;
        }

        float handHeight = (left.y + right.y) * 0.5f;

        // The first frame with both hands near only records the baseline; no depth is measured on
        // that frame.
        if (!_hasBaseline)
        {
            _handBaselineHeight = handHeight;
            _hasBaseline = true;
            Prompt = CprPrompt.Compress;
            return;
        }

        // Baseline trails the hand drift upward so pressing down does not erase progress.
        _handBaselineHeight = Mathf.Max(handHeight, _handBaselineHeight - (Time.unscaledDeltaTime * 0.05f));

        // The baseline jumps up at once to a higher hand but sinks only 0.05 m per second. Depth
        // is how far the averaged hands sit below it.
        float depth = _handBaselineHeight - handHeight;
        // Outside a downstroke only the opening threshold is tested; for example, a baseline of
        // 1.20 with hands at 1.14 gives depth 0.06, which opens one.
        if (!_inDownstroke)
        {
            if (depth >= CompressionDepthMeters)
            {
                _inDownstroke = true;
            }

            return;
        }

        // The stroke closes once the hands rise back to within 0.022 m of the baseline. The
        // baseline then resets to the current height whether or not the compression counts.
        if (depth <= CompressionDepthMeters * 0.4f)
        {
            _inDownstroke = false;
            _handBaselineHeight = handHeight;

            float now = Time.unscaledTime;
            // A too-quick stroke is dropped without updating either timestamp, so it does not
            // delay the stall abort.
            if (Compressions > 0 && now - _lastCompressionAt < MinCompressionIntervalSeconds)
            {
                return;
            }

            // The first compression has no predecessor, so it is given the ideal interval and
            // always rates Good.
            float interval = Compressions > 0 ? now - _lastCompressionAt : IdealIntervalSeconds;
            _lastRhythmInterval = interval;
            _lastCompressionAt = now;
            _lastActivityAt = now;
            Compressions++;

            // For example, a 0.30 s gap rates TooFast, 0.80 s rates TooSlow, and 0.60 s rates
            // Good.
            Prompt = interval < IdealIntervalSeconds - RhythmToleranceSeconds
                ? CprPrompt.TooFast
                : interval > IdealIntervalSeconds + RhythmToleranceSeconds
                    ? CprPrompt.TooSlow
                    : CprPrompt.Good;

            PulseHaptics();
            BootAudio.PlayRapidAny("cpr_compression");
        }
    }

    /// <summary>
    /// Copies the name and count before Reset clears them, and sets LastCompleted after Reset so it
    /// survives. The Revive result is only logged; the session has already ended either way.
    /// </summary>
    private static void Complete()
    {
        string patient = PatientName;
        int compressions = Compressions;
        Reset();
        LastCompleted = true;

        BootAudio.PlayAny("cpr_complete", "success");

        bool ok = MedicalSystem.SendRemoteTreatment(
            MedicalTreatmentType.Revive, null, out string detail);

        Main.Instance?.LoggerInstance.Msg(
            "Examination medical: CPR complete on " + patient + " — " + compressions
            + " compressions | " + (ok ? "OK" : "FAILED") + " | " + detail);
    }

    internal static string DescribePrompt()
        => Prompt switch
        {
            CprPrompt.PlaceHands => "PLACE BOTH HANDS ON THE CHEST",
            CprPrompt.Compress => "PUSH DOWN — HARD AND FAST",
            CprPrompt.TooFast => "SLOW DOWN",
            CprPrompt.TooSlow => "FASTER",
            CprPrompt.Good => "GOOD RHYTHM — KEEP GOING",
            CprPrompt.Lost => "HANDS BACK ON THE CHEST",
            _ => "",
        };

    /// <summary>
    /// Uses the palm transform when present and otherwise the hand's own transform. Any exception
    /// while reading the rig is reported as no hand.
    /// </summary>
    private static bool TryGetHand(bool rightHand, out Vector3 position)
    {
        position = Vector3.zero;
        try
        {
            Hand? hand = rightHand ? Player.RightHand : Player.LeftHand;
            if (hand == null)
            {
                return false;
            }

            Transform anchor = hand.palmPositionTransform;
            position = anchor != null ? anchor.position : hand.transform.position;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Exceptions are swallowed so a haptics failure cannot stop the audio cue that follows in
    /// TrackCompressions.
    /// </summary>
    private static void PulseHaptics()
    {
        try
        {
            BaseController? left = Player.LeftHand != null ? Player.LeftHand.Controller : null;
            if (left != null)
            {
                left.Haptic(0.6f);
            }

            BaseController? right = Player.RightHand != null ? Player.RightHand.Controller : null;
            if (right != null)
            {
                right.Haptic(0.6f);
            }
        }
        catch
        {
        }
    }
}
