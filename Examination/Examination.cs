/*
 * Loads WAV sound files from a "sounds" folder under Data.Dir and plays them, and applies a player
 * class as a timed sequence of kit changes. BootAudio decodes PCM WAV files itself into a
 * name-keyed clip cache, filled lazily on the first lookup, and plays clips on one-shot sources or
 * on the three long-lived voice, music and rapid sources. ClassApplier.Apply only queues phases
 * (clear, avatar swap, then one per kit item); Tick must be called repeatedly to run them one at a
 * time with delays between them. Item phases wait up to 20 seconds for PalletIndex.Ready, and a
 * generation counter makes spawn callbacks that finish after a newer Apply despawn their object
 * instead of tracking it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.VFX;
using Il2CppSLZ.Marrow.Warehouse;
using Object = UnityEngine.Object;

namespace Examination;

/// <summary>
/// Every play path goes through GetClip or GetVoice, which share the Clips cache; plain clips are
/// keyed by the requested name and urgent voice clips by "!u!" plus the name.
/// </summary>
public static class BootAudio
{
    /// <summary>
    /// Set to true before Scan runs, so a scan that fails or finds nothing is not repeated until
    /// Reset clears it.
    /// </summary>
    static bool _scanned;
    /// <summary>
    /// Created lazily by PlayRapid and reused for every rapid sound; it survives scene loads and is
    /// only destroyed by Reset.
    /// </summary>
    static AudioSource _rapidSource;
    /// <summary>
    /// Uses the default, case-sensitive string comparer, while FindFile matches file names ignoring
    /// case.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> Clips = new();

    /// <summary>
    /// Destroys the three long-lived sources and every cached clip, then clears _scanned so the
    /// next GetClip scans the folder again; an exception part-way leaves the remaining steps undone
    /// and is only logged.
    /// </summary>
    public static void Reset()
    {
        try
        {
            if (_rapidSource != null) { Object.Destroy(_rapidSource.gameObject); _rapidSource = null; }
            if (_voiceSource != null) { Object.Destroy(_voiceSource.gameObject); _voiceSource = null; }
            if (_ostSource != null) { Object.Destroy(_ostSource.gameObject); _ostSource = null; }
            // One-shot sources still playing a destroyed clip keep a reference that Unity now
            // treats as null.
            foreach (var c in Clips.Values)
                if (c != null) Object.Destroy(c);
            Clips.Clear();
            _scanned = false;
        }
        catch (Exception ex)
        {
            Main.Instance?.LoggerInstance.Warning("Examination: boot audio reset failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Each call creates its own hidden object, so overlapping sounds never cut each other off; the
    /// object is destroyed half a second after the clip ends, e.g. 2.5 s for a 2.0 s clip.
    /// </summary>
    public static void Play(string name)
    {
        try
        {
            var clip = GetClip(name);
            if (clip == null) return;
            var go = new GameObject("[Examination] BootAudio");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            go.hideFlags = HideFlags.HideAndDontSave;
            var src = go.AddComponent<AudioSource>();
            // A spatial blend of 0 plays the clip fully 2D, at the same volume wherever the
            // listener is.
            src.spatialBlend = 0f;
            src.playOnAwake = false;
            src.loop = false;
            src.clip = clip;
            src.Play();
            Object.Destroy(go, clip.length + 0.5f);
        }
        catch (Exception ex)
        {
            Main.Instance?.LoggerInstance.Warning("Examination: boot audio playback failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Starts at a random index and wraps round, e.g. a start of 2 tries type3, then type, then
    /// type2; the first clip that loads is played and nothing plays if none exists.
    /// </summary>
    public static void PlayType()
    {
        var names = new[] { "type", "type2", "type3" };
        var start = UnityEngine.Random.Range(0, names.Length);
        for (int k = 0; k < names.Length; k++)
        {
            var n = names[(start + k) % names.Length];
            if (GetClip(n) == null) continue;
            Play(n);
            return;
        }
    }

    /// <summary>
    /// Same selection as PlayType, but through the shared rapid source, so each new keystroke sound
    /// replaces the previous one.
    /// </summary>
    public static void PlayTypeRapid()
    {
        var names = new[] { "type", "type2", "type3" };
        var start = UnityEngine.Random.Range(0, names.Length);
        for (int k = 0; k < names.Length; k++)
        {
            var n = names[(start + k) % names.Length];
            if (GetClip(n) == null) continue;
            PlayRapid(n);
            return;
        }
    }

    // Plays the first available name, starting from a random one.
    public static void PlayAny(params string[] names)
    {
        // With no names there is nothing to try, so no random index is drawn.
        if (names.Length == 0) return;
        var start = UnityEngine.Random.Range(0, names.Length);
        for (int k = 0; k < names.Length; k++)
        {
            var n = names[(start + k) % names.Length];
            if (GetClip(n) == null) continue;
            Play(n);
            return;
        }
    }

    /// <summary>
    /// Maps a treatment to a clip name in lowercase, e.g. "Splint" becomes "treat_splint", one of
    /// the names Scan preloads; a null or empty name, or a missing clip, plays "select" instead.
    /// </summary>
    public static void PlayTreatment(string? treatmentName)
    {
        if (string.IsNullOrEmpty(treatmentName)) { PlayAny("select"); return; }
        var n = "treat_" + treatmentName!.ToLowerInvariant();
        var clip = GetClip(n);
        if (clip != null)
            { Main.Instance?.LoggerInstance.Msg($"Examination: treatment sound '{n}' ({clip.length:0.0}s)."); Play(n); }
        else
            { Main.Instance?.LoggerInstance.Msg($"Examination: treatment sound '{n}' missing - falling back to select."); PlayAny("select"); }
    }

    /// <summary>
    /// Returns 0 for a missing clip; as a side effect it loads and caches the clip if it was not
    /// cached yet.
    /// </summary>
    public static float LengthOf(string name)
    {
        var clip = GetClip(name);
        return clip != null ? clip.length : 0f;
    }

    // ------------------------------------------------------------------
    //  Voice lines:
    //  PlayVoice(name, urgentIntent) plays the urgent phrase (urgent<name>) when that was the
    //  intent and the file exists, otherwise the normal <name>. Playback is single-channel.
    // ------------------------------------------------------------------

    static string FindFile(string name)
    {
        // Lists every .wav in the folder on each call and returns the first whose name without
        // extension equals the request ignoring case, in GetFiles order; a missing folder or any
        // IO error gives null.
        try
        {
            var dir = Path.Combine(Data.Dir, "sounds");
            if (!Directory.Exists(dir)) return null;
            foreach (var f in Directory.GetFiles(dir, "*.wav"))
                if (string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
                    return f;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Only checks that the file exists; it neither loads nor validates it.
    /// </summary>
    public static bool HasUrgent(string name) => FindFile("urgent" + name) != null;

    // Resolves a voice line to (clip, isUrgent) without playing it. Loaded clips are cached;
    // urgent variants use a tagged cache key. Returns null when no file exists.
    public static AudioClip GetVoice(string name, bool urgentIntent, out bool urgent)
    {
        // The urgent cache is checked before anything else, whatever urgentIntent is, so a voice
        // once resolved to its urgent clip keeps returning it. Example: intent normal, only
        // "urgentvoiceline3.wav" on disk: the normal file is missing, the urgent one loads, is
        // cached under "!u!voiceline3" and urgent becomes true.
        urgent = false;
        string urgentKey = "!u!" + name; // can't occur as a plain cached filename
        if (Clips.TryGetValue(urgentKey, out var urgentClip))
        {
            if (urgentClip != null) { urgent = true; return urgentClip; }
            // A destroyed Unity object compares equal to null, so the stale entry is dropped and
            // the files are resolved again below.
            Clips.Remove(urgentKey); // clip was destroyed by a reset: re-load
        }
        if (!urgentIntent && Clips.TryGetValue(name, out var normalClip))
        {
            if (normalClip != null) return normalClip;
            Clips.Remove(name);
        }
        var urgentFile = FindFile("urgent" + name);
        var normalFile = FindFile(name);
        AudioClip clip = null;
        // With urgent intent the urgent file is tried first and the normal one second; without it
        // the order is reversed, so either variant can stand in for the other.
        if (urgentIntent)
        {
            if (urgentFile != null)
            {
                // The clip is named after the base name, not the urgent file's name.
                clip = LoadWav(name, urgentFile);
                if (clip != null) { Clips[urgentKey] = clip; urgent = true; return clip; }
            }
            if (normalFile != null)
            {
                clip = LoadWav(name, normalFile);
                if (clip != null) { Clips[name] = clip; return clip; }
            }
        }
        else
        {
            if (normalFile != null)
            {
                clip = LoadWav(name, normalFile);
                if (clip != null) { Clips[name] = clip; return clip; }
            }
            if (urgentFile != null)
            {
                clip = LoadWav(name, urgentFile);
                if (clip != null) { Clips[urgentKey] = clip; urgent = true; return clip; }
            }
        }
        return null;
    }

    /// <summary>
    /// Resolves exactly as PlayVoice does, so the length matches the clip that would play; it also
    /// loads and caches that clip.
    /// </summary>
    public static float VoiceLength(string name, bool urgentIntent, out bool urgent)
    {
        var clip = GetVoice(name, urgentIntent, out urgent);
        return clip != null ? clip.length : 0f;
    }

    // Plays a voice line: urgentIntent selects urgent<name> when present, else falls back to the
    // normal <name> clip (and vice versa). A missing clip warns and stays silent.
    public static void PlayVoice(string name, bool urgentIntent)
    {
        // On a hit the current voice is stopped before the new source is created, so only one
        // voice line plays at a time.
        var clip = GetVoice(name, urgentIntent, out var urgent);
        if (clip == null)
        {
            Main.Instance?.LoggerInstance.Warning($"Examination: voiceline '{name}' not found (urgentIntent={urgentIntent}) — dropping the file into UserData/Examination/sounds/.");
            return;
        }
        Main.Instance?.LoggerInstance.Msg($"Examination: playing voiceline '{name}' ({clip.length:0.0}s, urgent={urgent})."); StopVoice();
        try
        {
            var go = new GameObject("[Examination] VoiceLine");
            go.hideFlags = HideFlags.HideAndDontSave;
            _voiceSource = go.AddComponent<AudioSource>();
            _voiceSource.spatialBlend = 0f;
            _voiceSource.playOnAwake = false;
            _voiceSource.loop = false;
            _voiceSource.clip = clip;
            _voiceSource.Play();
            // After this delayed destroy, _voiceSource still refers to the destroyed component,
            // which Unity compares as null, so a later StopVoice skips it.
            Object.Destroy(go, clip.length + 0.5f);
        }
        catch (Exception ex)
        {
            Main.Instance?.LoggerInstance.Warning("Examination: voiceline playback failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Stops at once and destroys the source's object; if that throws, the reference is still
    /// cleared so the next voice starts fresh.
    /// </summary>
    public static void StopVoice()
    {
        try { if (_voiceSource != null) { _voiceSource.Stop(); Object.Destroy(_voiceSource.gameObject); _voiceSource = null; } }
        catch { _voiceSource = null; }
    }
    static AudioSource _voiceSource;

    /// <summary>
    /// Collects names without extension that contain "ost" anywhere, in any case (so "ost_theme"
    /// and "ghost" both match), sorted ignoring case; a missing folder or an IO error gives an
    /// empty list.
    /// </summary>
    public static List<string> ListOst()
    {
        var list = new List<string>();
        try
        {
            var dir = Path.Combine(Data.Dir, "sounds");
            if (!Directory.Exists(dir)) return list;
            foreach (var f in Directory.GetFiles(dir, "*.wav"))
            {
                var n = Path.GetFileNameWithoutExtension(f);
                if (n.IndexOf("ost", StringComparison.OrdinalIgnoreCase) >= 0) list.Add(n);
            }
            list.Sort(StringComparer.OrdinalIgnoreCase);
        }
        catch { }
        return list;
    }

    /// <summary>
    /// A missing clip returns before StopOst, so asking for an unknown track leaves the current
    /// music playing; otherwise the single music source is replaced.
    /// </summary>
    public static void PlayOst(string name)
    {
        var clip = GetClip(name);
        if (clip == null) return;
        StopOst();
        try
        {
            var go = new GameObject("[Examination] Ost");
            go.hideFlags = HideFlags.HideAndDontSave;
            _ostSource = go.AddComponent<AudioSource>();
            _ostSource.spatialBlend = 0f;
            _ostSource.playOnAwake = false;
            _ostSource.loop = false;
            _ostSource.clip = clip;
            _ostSource.Play();
            Object.Destroy(go, clip.length + 0.5f);
        }
        catch (Exception ex) { Main.Instance?.LoggerInstance.Warning("Examination: ost playback failed: " + ex.Message); }
    }

    public static void StopOst()
    {
        try { if (_ostSource != null) { _ostSource.Stop(); Object.Destroy(_ostSource.gameObject); _ostSource = null; } }
        catch { _ostSource = null; }
    }
    static AudioSource _ostSource;

    // Fire-and-forget rapidfire SFX on its own audio source, so rapid events can't cut music short.
    public static void PlayRapid(string name)
    {
        try
        {
            var clip = GetClip(name);
            if (clip == null) return;
            if (_rapidSource == null)
            {
                // DontDestroyOnLoad: the rapid source persists across scene changes.
                var go = new GameObject("[Examination] BootAudioRapid");
                go.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(go);
                _rapidSource = go.AddComponent<AudioSource>();
                _rapidSource.spatialBlend = 0f;
                _rapidSource.playOnAwake = false;
                _rapidSource.loop = false;
            }
            _rapidSource.clip = clip;
            _rapidSource.Play();
        }
        catch (Exception ex)
        {
            Main.Instance?.LoggerInstance.Warning("Examination: rapid audio playback failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Unlike PlayAny, the names are tried in the order given, with no random start.
    /// </summary>
    public static void PlayRapidAny(params string[] names)
    {
        for (int i = 0; i < names.Length; i++)
        {
            var clip = GetClip(names[i]);
            if (clip == null) continue;
            PlayRapid(names[i]);
            return;
        }
    }

    /// <summary>
    /// Lookup order: cache, then a one-time scan of the known names, then a single-file search; a
    /// name with no file returns null and repeats the folder search on each call.
    /// </summary>
    static AudioClip? GetClip(string name)
    {
        // Cached first; a clip whose cache entry was destroyed is reloaded from its file.
        if (Clips.TryGetValue(name, out var c))
        {
            if (c != null) return c;
            Clips.Remove(name); // destroyed: fall through to the per-file reload
        }
        // The first miss loads every preset name at once, so later lookups of those names are
        // cache hits.
        if (!_scanned) { _scanned = true; Scan(); }
        if (!Clips.TryGetValue(name, out c) || c == null)
        {
            // Per-file fallback for names outside the scanned list.
            var file = FindFile(name);
            if (file != null) { c = LoadWav(name, file); if (c != null) Clips[name] = c; }
        }
        return c;
    }

    /// <summary>
    /// If the folder is missing it is created and nothing is loaded; otherwise each preset name
    /// whose file exists is loaded and cached.
    /// </summary>
    static void Scan()
    {
        try
        {
            var dir = Path.Combine(Data.Dir, "sounds");
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                Main.Instance?.LoggerInstance.Msg("Examination: created sounds folder " + dir + " (drop in: off.wav, type.wav, power_on.wav, activated.wav)");
                return;
            }
            var names = new[] { "off", "type", "type2", "type3", "power_on", "activated",
                                "select", "error", "hover", "panel_off", "select_region",
                                "select_patient", "treat_bandage", "treat_splint", "treat_medkit",
                                "treat_morphine", "treat_saline",
                                "success", "interrupted", "cpr_start", "cpr_compression", "cpr_complete",
                                "injury", "nvgdie", "nvgdie2", "nvguplink", "nvgtick", "nvgcharge", "nvgcritical", "rebooting",
                                "radio_on", "radio_off", "tocappear", "tocappear2",
                                "voiceline1", "voiceline2", "voiceline3", "voiceline4", "voiceline5", "voiceline6", "voiceline7",
                                "voiceline8", "voiceline9" };
            for (int i = 0; i < names.Length; i++)
            {
                // This path is built from the exact preset name, unlike FindFile's
                // case-insensitive search.
                var path = Path.Combine(dir, names[i] + ".wav");
                if (File.Exists(path))
                {
                    var clip = LoadWav(names[i], path);
                    if (clip != null) Clips[names[i]] = clip;
                }
            }
            Main.Instance?.LoggerInstance.Msg($"Examination: boot sounds loaded ({Clips.Count} of 4).");
        }
        catch (Exception ex)
        {
            Main.Instance?.LoggerInstance.Warning("Examination: boot audio scan failed: " + ex.Message);
        }
    }

    // Minimal PCM WAV loader - 8/16/24/32-bit integer, mono/stereo (covers effects, rapidfire, ost_*, voice lines).
    static AudioClip? LoadWav(string name, string path)
    {
        // Parses the RIFF chunks, converts the interleaved integer samples to floats in [-1, 1),
        // and builds a clip held fully in memory; any exception is logged and gives null.
        try
        {
            var bytes = File.ReadAllBytes(path);
            // 44 bytes is the smallest canonical header (12-byte RIFF header, 24-byte fmt chunk,
            // 8-byte data header); "RIFF" must sit at offset 0 and "WAVE" at offset 8.
            if (bytes.Length < 44 || bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F' || bytes[8] != 'W' || bytes[9] != 'A' || bytes[10] != 'V' || bytes[11] != 'E')
            {
                Main.Instance?.LoggerInstance.Warning($"Examination: {name}.wav is not a RIFF WAV file.");
                return null;
            }
            // These defaults apply when no fmt chunk comes before the data chunk.
            int channels = 1, sampleRate = 44100, bits = 16;
            int dataOff = -1, dataLen = 0;
            int chunkOff = 12;
            while (chunkOff + 8 <= bytes.Length)
            {
                var id = new string(new[] { (char)bytes[chunkOff], (char)bytes[chunkOff + 1], (char)bytes[chunkOff + 2], (char)bytes[chunkOff + 3] });
                // Chunk sizes are stored little-endian in the four bytes after the chunk id.
                int chunkSize = bytes[chunkOff + 4] | (bytes[chunkOff + 5] << 8) | (bytes[chunkOff + 6] << 16) | (bytes[chunkOff + 7] << 24);
                if (id == "fmt " && chunkSize >= 16)
                {
                    int audioFormat = bytes[chunkOff + 8] | (bytes[chunkOff + 9] << 8);
                    channels = bytes[chunkOff + 10] | (bytes[chunkOff + 11] << 8);
                    sampleRate = bytes[chunkOff + 12] | (bytes[chunkOff + 13] << 8) | (bytes[chunkOff + 14] << 16) | (bytes[chunkOff + 15] << 24);
                    // In the fmt body, format, channels and sample rate are at offsets 0, 2 and 4
                    // and bits per sample at offset 14, which is 22 from the chunk start.
                    bits = bytes[chunkOff + 22] | (bytes[chunkOff + 23] << 8);
                    if (audioFormat != 1 && audioFormat != 65534) // 1 = PCM, 65534 = extensible wrapper
                    {
                        Main.Instance?.LoggerInstance.Warning($"Examination: {name}.wav is not PCM (compressed formats unsupported).");
                        return null;
                    }
                }
                else if (id == "data") { dataOff = chunkOff + 8; dataLen = chunkSize; break; }
                // Chunks of odd size are followed by one pad byte, e.g. a 17-byte chunk moves the
                // cursor 8 + 17 + 1 = 26 bytes on.
                chunkOff += 8 + chunkSize + (chunkSize & 1);
            }
            // Rejects files with no usable data chunk, more than two channels, or a sample width
            // the loop below cannot decode.
            if (dataOff < 0 || dataLen <= 0 || channels < 1 || channels > 2 || (bits != 8 && bits != 16 && bits != 24 && bits != 32))
            {
                Main.Instance?.LoggerInstance.Warning($"Examination: {name}.wav must be 8/16/24/32-bit PCM mono or stereo.");
                return null;
            }
            int bytesPerSample = bits / 8;
            // sampleCount counts samples across all channels: 4000 data bytes at 16-bit stereo
            // gives 2000 interleaved samples and 1000 frames per channel.
            int sampleCount = dataLen / bytesPerSample;
            // Integer division drops any trailing partial frame, e.g. 4002 bytes at 16-bit stereo
            // gives 2001 samples but 1000 frames.
            int samplesPerChannel = sampleCount / channels;
            if (samplesPerChannel <= 0) return null;
            // The loop reads bytesPerSample bytes per sample from dataOff without checking
            // bytes.Length, so a data chunk size larger than the file throws; the catch below turns
            // that into a null clip.
            var samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                int offset = dataOff + i * bytesPerSample;
                // 8-bit samples are unsigned and centred on 128, so 0 maps to -1.0 and 255 to
                // about 0.99.
                if (bits == 8) { samples[i] = (bytes[offset] - 128) / 128.0f; }
                else if (bits == 16) { short s = (short)(bytes[offset] | (bytes[offset + 1] << 8)); samples[i] = s / 32768.0f; }
                else if (bits == 24) { int s = bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16); if ((s & 0x800000) != 0) s |= unchecked((int)0xFF000000); samples[i] = s / 8388608.0f; }
                else { int s = bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24); samples[i] = s / 2147483648.0f; }
            }
            // With stream set to false the clip holds its samples in memory; SetData then fills
            // them from the start.
            var clip = AudioClip.Create(name, samplesPerChannel, channels, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
        catch (Exception ex)
        {
            Main.Instance?.LoggerInstance.Warning($"Examination: failed to load {name}.wav: " + ex.Message);
            return null;
        }
    }
}

/// <summary>
/// Apply resets and fills a queue of phases; Tick, called repeatedly, runs at most one phase per
/// call once its delay has passed.
/// </summary>
public static class ClassApplier
{
    /// <summary>
    /// Clear despawns the previous kit, Avatar swaps the player model, and Item spawns one kit
    /// entry.
    /// </summary>
    enum PhaseKind { Clear, Avatar, Item }
    /// <summary>
    /// Title is null for Clear and holds the crate title to look up for Avatar and Item.
    /// </summary>
    class Phase { public PhaseKind Kind; public string Title; }
    static readonly Queue<Phase> _phases = new();
    static readonly List<GameObject> _spawned = new(); // everything this mod put down - cleared on a class change
    static int _generation;                            // bumps per Apply so stale spawn callbacks never re-adopt
    /// <summary>
    /// Unscaled time at which the next phase may run.
    /// </summary>
    static float _nextPhaseAt;
    static float _applyAt; // when this Apply began: bounds the wait for the pallet crate index

    /// <summary>
    /// Queues Clear, then Avatar, then an item phase for each non-empty Primary, Secondary, Item1
    /// and Item2; pending phases from an earlier Apply are discarded, and the first phase runs 0.15
    /// s later.
    /// </summary>
    public static void Apply(ClassDef cls)
    {
        if (cls == null) return;
        _generation++; // in-flight spawns from an earlier class must not arrive after the clear and double an item
        _phases.Clear();
        _nextPhaseAt = Time.unscaledTime + 0.15f;
        _applyAt = Time.unscaledTime;
        _phases.Enqueue(new Phase { Kind = PhaseKind.Clear, Title = null });
        _phases.Enqueue(new Phase { Kind = PhaseKind.Avatar, Title = cls.Avatar });
        // One item phase for each kit entry that is set, in kit order.
        foreach (var item in new[] { cls.Primary, cls.Secondary, cls.Item1, cls.Item2 })
            if (!string.IsNullOrEmpty(item)) _phases.Enqueue(new Phase { Kind = PhaseKind.Item, Title = item });
        Main.Instance?.LoggerInstance.Msg("Examination: applying " + cls.Id);
    }

    /// <summary>
    /// Uses unscaled time, so phases still advance when the game's time scale is 0.
    /// </summary>
    public static void Tick()
    {
        if (_phases.Count == 0) return;
        if (Time.unscaledTime < _nextPhaseAt) return;

        // Hold item phases until the pallet's crate index is built - otherwise the first scan
        // after a class change runs before the index exists and everything comes back
        // unresolved. Bounded: give up after ~20s and scan as-is.
        var next = _phases.Peek();
        if (next.Kind == PhaseKind.Item && !PalletIndex.Ready && Time.unscaledTime - _applyAt < 20f)
        {
            _nextPhaseAt = Time.unscaledTime + 0.25f;
            return;
        }

        // The phase is removed only after the readiness wait, so a held item phase stays at the
        // head of the queue. Example with the index ready: Apply at t = 0 clears at 0.15, swaps
        // the avatar at 0.5, gives the first item at 0.85 and the second at 1.75.
        _phases.Dequeue();
        _nextPhaseAt = Time.unscaledTime + (next.Kind == PhaseKind.Item ? 0.9f : 0.35f);
        switch (next.Kind)
        {
            case PhaseKind.Clear: ClearKit(); return;
            case PhaseKind.Avatar: SwapAvatar(next.Title); return;
            case PhaseKind.Item: Give(next.Title); return;
        }
    }

    // Despawn everything the previous loadout spawned, then our holster slots.
    static void ClearKit()
    {
        // Entries already destroyed compare as null and are skipped.
        for (int i = 0; i < _spawned.Count; i++)
            if (_spawned[i] != null) DespawnObject(_spawned[i]);
        _spawned.Clear();
        ClearHolsters();
    }

    /// <summary>
    /// The Poolee and MarrowEntity are looked up on parents first, then on inactive children too;
    /// without a Poolee nothing is despawned, and the despawn effect plays only when a MarrowEntity
    /// is found.
    /// </summary>
    static void DespawnObject(GameObject go)
    {
        try
        {
            var poolee = go.GetComponentInParent<Poolee>();
            if (poolee == null) poolee = go.GetComponentInChildren<Poolee>(true);
            var marrow = go.GetComponentInParent<MarrowEntity>();
            if (marrow == null) marrow = go.GetComponentInChildren<MarrowEntity>(true);
            if (poolee != null)
            {
                if (marrow != null) SpawnEffects.CallDespawnEffect(marrow);
                poolee.Despawn();
            }
        }
        catch (Exception ex)
        {
            Main.Instance?.LoggerInstance.Warning("Examination: kit cleanup failed: " + ex.Message);
        }
    }

    static void ClearHolsters()
    {
        // Despawn whatever sits in the rig's inventory slots; each despawn is guarded.
        RigManager rm = LocalPlayer.RigManager;
        // Without a local rig there are no slots to clear.
        if (rm == null) return;
        var slots = rm.GetComponentsInChildren<InventorySlotReceiver>(true);
        for (int i = 0; i < slots.Length; i++)
        {
            InventorySlotReceiver slot = slots[i];
            // An empty slot has no host and is skipped; any exception while getting the host
            // object also skips the slot.
            IGrippable host = slot.GetHost();
            if (host == null) continue;
            GameObject go;
            try { go = host.GetHostGameObject(); } catch { continue; }
            if (go == null) continue;
            var poolee = go.GetComponentInParent<Poolee>();
            if (poolee == null) poolee = go.GetComponentInChildren<Poolee>(true);
            var marrow = go.GetComponentInParent<MarrowEntity>();
            if (marrow == null) marrow = go.GetComponentInChildren<MarrowEntity>(true);
            if (poolee == null) continue;
            try
            {
                if (marrow != null) SpawnEffects.CallDespawnEffect(marrow);
                poolee.Despawn();
            }
            catch (Exception ex)
            {
                Main.Instance?.LoggerInstance.Warning("Examination: holster clear failed: " + ex.Message);
            }
        }
    }

    // Spawn a loaded spawnable by its in-game Title and adopt it so the player can take it.
    static void Give(string title)
    {
        // The crate lookup must succeed even when the pallet index has the barcode, since the
        // crate's title is used in the log messages.
        if (string.IsNullOrEmpty(title)) return;

        var crate = Crates.FindSpawnable(title);
        if (crate == null)
        {
            Main.Instance?.LoggerInstance.Warning($"Examination: no loaded spawnable matches \"{title}\". Is the pack installed and its pallet loaded?");
            return;
        }

        // Resolve the barcode from the pallet index by title, falling back to the crate's own barcode.
        var barcode = PalletIndex.FindSpawnableBarcode(title);
        if (string.IsNullOrEmpty(barcode))
        {
            try { barcode = crate.Barcode != null ? crate.Barcode.ID : null; } catch { barcode = null; }
        }
        if (string.IsNullOrEmpty(barcode))
        {
            Main.Instance?.LoggerInstance.Warning($"Examination: no barcode for \"{title}\" - skipping.");
            return;
        }

        var head = LocalPlayer.Head;
        Vector3 fwd = head != null ? head.forward : Vector3.forward;
        // Forward is flattened to the ground plane so head pitch doesn't raise or lower the item;
        // looking straight up or down leaves a near-zero vector, replaced by world forward.
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.001f) fwd = Vector3.forward;
        fwd.Normalize();
        // Example: head at (0, 1.7, 0) facing +z gives (0, 1.58, 1.25), 1.25 m ahead and 0.12 m
        // below eye level; with no head, the rig root plus 1.2 m up stands in for it.
        Vector3 pos = (head != null ? head.position : LocalPlayer.RigManager.transform.position + Vector3.up * 1.2f) + fwd * 1.25f + Vector3.down * 0.12f;
        Quaternion rot = Quaternion.LookRotation(fwd, Vector3.up);

        // The generation is captured now so the callback can tell whether a newer Apply ran before
        // the spawn finished.
        int gen = _generation;
        Action<GameObject> track = go =>
        {
            // A class change mid-spawn bumps _generation: despawn the orphan instead of tracking it.
            if (gen != _generation || go == null) { if (go != null) DespawnObject(go); return; }
            _spawned.Add(go);
            Main.Instance?.LoggerInstance.Msg($"Examination: {crate.Title} spawned at the player.");
        };

        // On a server: spawn through the relay so every client sees the item (the class kit), not just this one.
        try
        {
            // When SpawnNetworked returns true the item is not spawned locally as well.
            if (FusionSync.SpawnNetworked(barcode, pos, rot)) { Main.Instance?.LoggerInstance.Msg($"Examination: {crate.Title} spawned (networked)."); return; }
            // AssetSpawner path: register the spawnable and spawn it via the game's own API, looked up by reflection.
            var spawnable = new Spawnable { crateRef = new SpawnableCrateReference(barcode), policyData = null };
            AssetSpawner.Register(spawnable);

            // GetMethod throws AmbiguousMatchException if more than one public Spawn exists, which
            // also leads to the fallback below.
            var spawnMethod = typeof(AssetSpawner).GetMethod("Spawn");
            if (spawnMethod != null)
            {
                spawnMethod.Invoke(null, new object[] { spawnable, pos, rot, null, null, false, null, null, null });
            }
            else
            {
                throw new MissingMethodException("AssetSpawner.Spawn");
            }
        }
        catch (Exception ex)
        {
            Main.Instance?.LoggerInstance.Warning($"Examination: AssetSpawner failed for \"{title}\" ({ex.Message}) - falling back to the warehouse spawn.");
            try
            {
                // This fallback passes track, so an item spawned here is added to _spawned and
                // despawned by the next Clear phase.
                HelperMethods.SpawnCrate(barcode, pos, rot, Vector3.one, false, track, null);
            }
            catch (Exception ex2)
            {
                Main.Instance?.LoggerInstance.Warning($"Examination: spawn failed for \"{title}\": {ex2.Message}");
            }
        }
    }

    // Set the player's avatar by avatar-crate Title via RigManager.
    static void SwapAvatar(string match)
    {
        // A null or empty avatar title leaves the current avatar unchanged.
        if (string.IsNullOrEmpty(match)) return;

        var crate = Crates.FindAvatar(match);
        if (crate == null)
        {
            Main.Instance?.LoggerInstance.Warning($"Examination: no loaded avatar matches \"{match}\". Is the Mintys Soldiers pack installed and its pallet loaded?");
            return;
        }

        try
        {
            var rig = LocalPlayer.RigManager;
            // The method is looked up by name and invoked with the crate's barcode, true and null;
            // if it is absent the swap is skipped with a warning.
            var swapMethod = typeof(RigManager).GetMethod("SwapAvatarCrate");
            if (swapMethod != null)
            {
                swapMethod.Invoke(rig, new object[] { crate.Barcode, true, null });
                Main.Instance?.LoggerInstance.Msg($"Examination: avatar swapped to {crate.Title}.");
            }
            else
            {
                Main.Instance?.LoggerInstance.Warning("Examination: SwapAvatarCrate missing - avatar swap skipped.");
            }
        }
        catch (Exception ex)
        {
            Main.Instance?.LoggerInstance.Warning("Examination: avatar swap failed: " + ex.Message);
        }
    }
}
