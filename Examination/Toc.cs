/*
 * Keeps one TOC transmission on screen at a time and shares it over Fusion. Menu callbacks check
 * IsAdmin, show the line locally through AddLine, then hand it to FusionSync. On other clients,
 * PollIncoming and PollOst accept only entries whose sender is in the toc.json operator list.
 * AddLine resets one set of static message fields, which DriveTyping then moves through Typing,
 * Done and Fading, and RebuildBody turns the revealed text into glyph quads cut from a 64-cell
 * font atlas. The frame is built twice, once under Minimap.Root and once as a floating HUD chip,
 * and every colour, fade, text and animation change is written to both copies. Update drives
 * config watching, polling, typing, lazy construction and animation, and BuildMenu must run before
 * the preset and OST pages can be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using BonePage = BoneLib.BoneMenu.Page;

namespace Examination;

/// <summary>
/// TOC message system. Operators (Fusion IDs listed in UserData/Examination/toc.json)
/// can type a transmission from the BoneMenu "TOC" page, or hit one of up to 9
/// preset-line buttons. Every MENLO player with the mod, and every operator, sees
/// it on a floating panel with a pulsing border. Messages are typewritten letter
/// by letter, with a typed sound and a pause after punctuation. They are then held
/// for two seconds and faded out.
///
/// Presets come from UserData/Examination/presets.json and urgent_presets.json,
/// which are seeded on first run. Preset lines play voicelineN or URGENTvoicelineN
/// alongside the text. Urgent lines switch the panel to a red palette, and the
/// body text shakes and glitches. Operators can also start or stop an ost*.wav
/// track for the whole lobby.
/// </summary>
public static class Toc
{
    /// <summary>
    /// Shape of toc.json. JsonOpts reads case-insensitively, so the lower-case "admins" and "note"
    /// keys that the seed file writes bind to these properties.
    /// </summary>
    private class TocConfig
    {
        public List<string> Admins { get; set; } = new List<string>();
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// One entry of presets.json or urgent_presets.json. Seeding writes with default options, so
    /// the key is written as "Text", and JsonOpts reads it back regardless of case.
    /// </summary>
    private class PresetLine
    {
        public string Text { get; set; } = "";
    }

    /// <summary>
    /// Trimmed, de-duplicated operator IDs from toc.json. IsAdmin checks the local ID against this
    /// list, and HandleRemote and PollOst check every incoming sender against it.
    /// </summary>
    private static readonly List<string> _admins = new List<string>();
    /// <summary>
    /// Used only for reading. The seeding code serializes with its own indented options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Cached local platform ID. An empty string means it has not been resolved yet.
    /// </summary>
    private static string _myId = "";
    private static bool _myIdChecked;
    /// <summary>
    /// Unscaled time before which MyId won't query again. It starts at 0, so the very first call
    /// always queries.
    /// </summary>
    private static float _nextMyIdRetry;

    /// <summary>
    /// _page is the root TOC page. The preset and urgent pages are removed and recreated on reload,
    /// while the OST page is kept and only emptied and refilled.
    /// </summary>
    private static BonePage _page;
    private static BonePage _presetPage;
    private static BonePage _urgentPage;
    private static BonePage _ostPage;
    /// <summary>
    /// Starts at MinValue, so the first WatchConfig pass after start-up always sees a change and
    /// reloads toc.json once.
    /// </summary>
    private static DateTime _tocLastWrite = DateTime.MinValue;
    /// <summary>
    /// Unscaled time of the next toc.json check, 2 s apart.
    /// </summary>
    private static float _nextTocWatch;
    /// <summary>
    /// At most 9 entries each, kept in file order. Empty entries stay as placeholders, so list
    /// index + 1 is the voice number.
    /// </summary>
    private static readonly List<string> _presets = new List<string>();
    private static readonly List<string> _urgentPresets = new List<string>();

    /// <summary>
    /// Length of the upper-cased message, used as the typing target.
    /// </summary>
    private static int _msgTotal;
    /// <summary>
    /// Number of characters revealed so far, from 0 up to _msgTotal.
    /// </summary>
    private static int _msgShown;
    /// <summary>
    /// Unscaled time when the next character is due. DriveTyping advances it from its own previous
    /// value.
    /// </summary>
    private static float _nextCharAt;
    /// <summary>
    /// AddLine moves Idle to Typing, DriveTyping moves Typing to Done, then Fading, then Idle.
    /// ClearScreen jumps straight to Idle.
    /// </summary>
    private enum MsgState { Idle, Typing, Done, Fading }
    private static MsgState _state = MsgState.Idle;
    /// <summary>
    /// Message being typed, already sanitized and upper-cased.
    /// </summary>
    private static string _msgText = "";
    /// <summary>
    /// -1 differs from any real count, so the first DriveTyping pass after AddLine always rebuilds
    /// the body.
    /// </summary>
    private static int _msgShownPrev = -1;
    /// <summary>
    /// Unscaled time at which Done or Fading began. Both the hold and the fade are measured from
    /// it.
    /// </summary>
    private static float _stateAt;
    /// <summary>
    /// Master alpha from 0 to 1. ApplyFade multiplies every material's base alpha by it.
    /// </summary>
    private static float _fadeA = 1f;
    // Per-line tempo: a voiced line re-paces these values so that the typing
    // spreads across the voice. Unvoiced lines keep the defaults.
    private static float _charPeriod = CharPeriod;
    /// <summary>
    /// Unvoiced defaults: each character takes 0.15 s × a random factor in 0.8 to 1.35, so 0.12 to
    /// about 0.20 s. Each punctuation mark adds 0.28 s. For example, a 100-character line with 3
    /// commas takes roughly 17 s plus 0.84 s of pauses.
    /// </summary>
    private static float _punctPause = 0.28f;
    private static float _jitterMin = 0.8f;
    private static float _jitterMax = 1.35f;
    /// <summary>
    /// Chooses the red palette in ApplyStyle and the shake and glitch branch in UpdateAnim. Set
    /// only by AddLine and cleared by ClearScreen.
    /// </summary>
    private static bool _urgent;
    /// <summary>
    /// Default seconds per character before jitter.
    /// </summary>
    private const float CharPeriod = 0.15f;
    private const float HoldAfter = 2f;
    private const float FadeTime = 0.7f;
    /// <summary>
    /// Characters per wrapped line. With the 14.6 advance at body scale 0.36, each character is
    /// 5.256 units wide, so 26 of them span about 136.7 units. Starting at x = -74, that ends near
    /// 62.7, inside the inner border at 77.8.
    /// </summary>
    private const int WrapW = 26;
    /// <summary>
    /// Visible body lines. With a 16-unit spacing at scale 0.36, they sit 5.76 units apart.
    /// </summary>
    private const int MaxLines = 2;

    /// <summary>
    /// Normal palette. The alpha in each colour must match the factor ApplyFade uses for that
    /// material, because ApplyFade overwrites alpha on every call.
    /// </summary>
    private static readonly Color TocBodyText = new Color(0.92f, 0.92f, 0.92f, 1f);
    private static readonly Color TocChrome = new Color(0.04f, 0.05f, 0.045f, 1f);
    private static readonly Color TocHeadText = new Color(0.50f, 0.52f, 0.50f, 1f);
    private static readonly Color TocScrew = new Color(0.45f, 0.47f, 0.45f, 1f);
    private static readonly Color TocDeco = new Color(0.40f, 0.42f, 0.40f, 0.30f);
    private static readonly Color TocPulse = new Color(0.55f, 0.57f, 0.55f, 0.85f);
    /// <summary>
    /// Urgent palette. ApplyStyle swaps these in for the RGB of the normal colours, and alpha stays
    /// under the fade.
    /// </summary>
    private static readonly Color UrgentChrome = new Color(0.50f, 0.04f, 0.03f, 1f);
    private static readonly Color UrgentText = new Color(0.88f, 0.12f, 0.09f, 1f);
    private static readonly Color UrgentScrew = new Color(0.55f, 0.10f, 0.07f, 1f);
    private static readonly Color UrgentPulse = new Color(1.0f, 0.25f, 0.20f, 0.85f);
    private static readonly Color UrgentScan = new Color(1f, 0.2f, 0.15f, 0.09f);
    private static readonly Color UrgentDeco = new Color(0.30f, 0.04f, 0.03f, 0.30f);

    /// <summary>
    /// Calling MyId here also triggers the throttled ID retry, so repeated IsAdmin checks
    /// eventually pick up the ID once Fusion provides it.
    /// </summary>
    public static bool IsAdmin
    {
        get
        {
            MyId();
            // An empty or unresolved ID is never an operator, even if toc.json lists "" in admins.
            return !string.IsNullOrEmpty(_myId) && _admins.Contains(_myId);
        }
    }

    /// <summary>
    /// Returns the cached ID, which may still be "". A null from FusionSync is stored as "".
    /// </summary>
    private static string MyId()
    {
        // The ID lookup is retried at most every 5 s until a non-empty ID arrives. After that it
        // is cached until LoadConfig or ShowMyId clears _myIdChecked.
        if ((!_myIdChecked || string.IsNullOrEmpty(_myId)) && Time.unscaledTime >= _nextMyIdRetry)
        {
            // The retry window is set before the query, so a failed lookup waits the full 5 s. For
            // example, an empty result at t = 12 s means the next query comes at t = 17 s.
            // Clearing _myIdChecked doesn't skip this wait.
            _nextMyIdRetry = Time.unscaledTime + 5f;
            _myId = FusionSync.LocalPlatformId() ?? "";
            _myIdChecked = !string.IsNullOrEmpty(_myId);
        }
        return _myId;
    }

    /// <summary>
    /// The row order must match TocOrder character for character: 51 boot glyphs, then the 13 tail
    /// glyphs J through =.
    /// </summary>
    private static readonly string[][] TocRows = BuildTocRows();

    /// <summary>
    /// Joins the boot glyph rows and the 13 tail rows into one table. Its length must equal
    /// TocOrder.Length, which is 51 + 13 = 64, because BuildLines maps each character to its atlas
    /// cell by its position in TocOrder.
    /// </summary>
    private static string[][] BuildTocRows()
    {
        var bootRows = Minimap.BootRows;
        var tail = new string[][]
        {
            new[] { "00111", "00001", "00001", "00001", "10001", "10001", "01110" }, // J
            new[] { "01110", "10001", "10001", "10001", "10101", "10010", "01101" }, // Q
            new[] { "11111", "00001", "00010", "00100", "01000", "10000", "11111" }, // Z
            new[] { "00100", "00100", "00100", "00000", "00000", "00000", "00000" }, // '
            new[] { "01010", "01010", "01010", "00000", "00000", "00000", "00000" }, // "
            new[] { "01110", "10001", "00001", "00010", "00100", "00000", "00100" }, // ?
            new[] { "00000", "00100", "00100", "00000", "00100", "00100", "01000" }, // ;
            new[] { "01100", "10010", "10100", "01000", "10010", "10010", "01101" }, // &
            new[] { "00010", "00100", "01000", "01000", "01000", "00100", "00010" }, // (
            new[] { "01000", "00100", "00010", "00010", "00010", "00100", "01000" }, // )
            new[] { "00000", "10101", "01110", "11111", "01110", "10101", "00000" }, // *
            new[] { "00000", "00100", "00100", "11111", "00100", "00100", "00000" }, // +
            new[] { "00000", "00000", "11111", "00000", "11111", "00000", "00000" }, // =
        };
        // Boot rows first, then tail rows, so index i here lines up with character i of TocOrder.
        var all = new string[bootRows.Length + tail.Length][];
        for (var i = 0; i < bootRows.Length; i++) all[i] = bootRows[i];
        for (var i = 0; i < tail.Length; i++) all[bootRows.Length + i] = tail[i];
        return all;
    }

    /// <summary>
    /// Font atlas shared by every header, body and label material. Built on first use.
    /// </summary>
    private static Texture2D _atlas;

    // Glyph order of the atlas: the first 51 glyphs come from Minimap.BootRows,
    // and the rest are the tail rows in BuildTocRows.
    private const string TocOrder = "ABCDEFGHIKLMNOPRSTUVWXY0123456789[]-/>:%!,._ ╔═╗║╚╝JQZ'\"?;&()*+=";

    /// <summary>
    /// Builds the atlas lazily and caches it. The check uses Unity's overloaded null, so a texture
    /// that Unity has destroyed counts as missing and the atlas is built again.
    /// </summary>
    private static Texture2D Atlas()
    {
        return _atlas != null ? _atlas : (_atlas = Minimap.BuildFontAtlas(TocOrder, TocRows, 36, 0f, 0f, false, 6));
    }

    /// <summary>
    /// Falls back to a second shader. If neither is found, EnsurePanel and EnsureHud return without
    /// building anything and try again on their next call.
    /// </summary>
    private static Shader SpriteShader()
    {
        var shader = Shader.Find("Sprites/Default");
        if (shader == null) shader = Shader.Find("Unlit/Transparent");
        return shader;
    }

    /// <summary>
    /// Two parallel sets of objects: one panel under Minimap.Root and one floating HUD chip. Fade,
    /// style, body text and animation code write to both sets.
    /// </summary>
    private static GameObject _panelGroup;
    private static Material _panelBackMat, _panelChromeMat, _panelHeaderMat, _panelBodyMat;
    private static MeshFilter _panelBodyF;

    private static GameObject _hudGroup;
    private static Material _hudBackMat, _hudChromeMat, _hudHeaderMat, _hudBodyMat;
    private static MeshFilter _hudBodyF;

    /// <summary>
    /// _panelNormFrame and _hudNormFrame hold the border, corners, brackets, ticks and screws, so
    /// the urgent glitch can jump the whole frame by moving one transform.
    /// </summary>
    private static Material _panelScrewMat, _panelDecoMat, _panelPulseMat, _panelDotMat, _panelScanMat;
    private static Transform _panelPulseT, _panelScanT, _panelBodyT;
    private static GameObject _panelNormFrame;
    private static Material _hudScrewMat, _hudDecoMat, _hudPulseMat, _hudDotMat, _hudScanMat;
    private static Transform _hudPulseT, _hudScanT, _hudBodyT;
    private static GameObject _hudNormFrame;
    /// <summary>
    /// Distance travelled by the border pulse, in box units. AddLine resets it to 0, which is the
    /// top-left corner.
    /// </summary>
    private static float _pulseAt;
    /// <summary>
    /// Blink state of the OnAir dot, and the unscaled time of its next toggle.
    /// </summary>
    private static bool _dotOn;
    private static float _nextDotT;
    /// <summary>
    /// The urgent glitch runs while now &lt; _glitchUntil. The next glitch is scheduled at
    /// _nextGlitchAt.
    /// </summary>
    private static float _glitchUntil;
    private static float _nextGlitchAt;

    // Half-width/height of the drawn box.
    private const float BoxHalfW = 82f;
    /// <summary>
    /// The box is 164 × 60 units. The borders, screws, pulse path and scan sweep are all laid out
    /// from these two values.
    /// </summary>
    private const float BoxHalfH = 30f;

    /// <summary>
    /// Null materials are skipped, so fading and styling are safe to call before either panel is
    /// built.
    /// </summary>
    private static void SetAlpha(Material mat, float a)
    {
        if (mat == null) return;
        var c = mat.color;
        // Changes of 0.004 or less are skipped, to avoid writing the material colour every frame.
        if (Mathf.Abs(c.a - a) <= 0.004f) return;
        c.a = a;
        mat.color = c;
    }

    /// <summary>
    /// Used by ApplyStyle to switch palettes without undoing the fade.
    /// </summary>
    private static void SetMatColor(Material mat, Color c)
    {
        if (mat == null) return;
        // Only RGB is replaced. Alpha stays under the control of the fade.
        c.a = mat.color.a;
        mat.color = c;
    }

    /// <summary>
    /// Stores the master alpha first, so later ApplyFade calls and the glitch flicker use the new
    /// value.
    /// </summary>
    private static void SetFade(float a)
    {
        _fadeA = a;
        ApplyFade();
    }

    /// <summary>
    /// Sets each material to its base alpha × _fadeA. The dot uses 1 when lit and 0.30 when dim, so
    /// each blink toggle must call this again to show.
    /// </summary>
    private static void ApplyFade()
    {
        SetAlpha(_panelBackMat, 0.97f * _fadeA);
        SetAlpha(_panelChromeMat, 1f * _fadeA);
        SetAlpha(_panelScrewMat, 1f * _fadeA);
        SetAlpha(_panelDecoMat, 0.30f * _fadeA);
        SetAlpha(_panelPulseMat, 0.85f * _fadeA);
        SetAlpha(_panelDotMat, (_dotOn ? 1f : 0.30f) * _fadeA);
        SetAlpha(_panelScanMat, 0.07f * _fadeA);
        SetAlpha(_panelHeaderMat, 1f * _fadeA);
        SetAlpha(_panelBodyMat, 1f * _fadeA);
        SetAlpha(_hudBackMat, 0.97f * _fadeA);
        SetAlpha(_hudChromeMat, 1f * _fadeA);
        SetAlpha(_hudScrewMat, 1f * _fadeA);
        SetAlpha(_hudDecoMat, 0.30f * _fadeA);
        SetAlpha(_hudPulseMat, 0.85f * _fadeA);
        SetAlpha(_hudDotMat, (_dotOn ? 1f : 0.30f) * _fadeA);
        SetAlpha(_hudScanMat, 0.07f * _fadeA);
        SetAlpha(_hudHeaderMat, 1f * _fadeA);
        SetAlpha(_hudBodyMat, 1f * _fadeA);
    }

    /// <summary>
    /// Picks each colour from _urgent. The dot shares the screw colour, so it turns red with the
    /// screws.
    /// </summary>
    private static void ApplyStyle()
    {
        var chrome = _urgent ? UrgentChrome : TocChrome;
        var screw = _urgent ? UrgentScrew : TocScrew;
        var head = _urgent ? UrgentText : TocHeadText;
        var body = _urgent ? UrgentText : TocBodyText;
        var pulse = _urgent ? UrgentPulse : TocPulse;
        // In the normal style the scan band is plain white at 0.07 alpha, matching its starting
        // material.
        var scan = _urgent ? UrgentScan : new Color(1f, 1f, 1f, 0.07f);
        var deco = _urgent ? UrgentDeco : TocDeco;
        SetMatColor(_panelChromeMat, chrome); SetMatColor(_panelScrewMat, screw); SetMatColor(_panelHeaderMat, head);
        SetMatColor(_panelBodyMat, body); SetMatColor(_panelPulseMat, pulse); SetMatColor(_panelDotMat, screw);
        SetMatColor(_panelScanMat, scan); SetMatColor(_panelDecoMat, deco);
        SetMatColor(_hudChromeMat, chrome); SetMatColor(_hudScrewMat, screw); SetMatColor(_hudHeaderMat, head);
        SetMatColor(_hudBodyMat, body); SetMatColor(_hudPulseMat, pulse); SetMatColor(_hudDotMat, screw);
        SetMatColor(_hudScanMat, scan); SetMatColor(_hudDecoMat, deco);
        // The fade is reapplied last, because SetMatColor keeps the old alpha and the fade owns
        // alpha.
        ApplyFade();
    }

    private static void RepairTextures()
    {
        // A material that has lost its atlas texture gets it back from the cached or rebuilt
        // atlas. Update calls this every frame.
        if (_panelHeaderMat != null && _panelHeaderMat.mainTexture == null) _panelHeaderMat.mainTexture = Atlas();
        if (_panelBodyMat != null && _panelBodyMat.mainTexture == null) _panelBodyMat.mainTexture = Atlas();
        if (_hudHeaderMat != null && _hudHeaderMat.mainTexture == null) _hudHeaderMat.mainTexture = Atlas();
        if (_hudBodyMat != null && _hudBodyMat.mainTexture == null) _hudBodyMat.mainTexture = Atlas();
    }

    /// <summary>
    /// Example: "GO NOW. HOLD THE LINE" with 10 characters revealed gives "GO NOW. HO". The last
    /// '.' is at index 6, so the sentence is "HO", shown as "&gt; HO".
    /// </summary>
    private static List<string> RevealedLines()
    {
        var lines = new List<string>();
        if (_msgShown <= 0 || string.IsNullOrEmpty(_msgText)) return lines;
        // Only the current sentence is shown, as its last MaxLines wrapped lines.
        var revealed = _msgText.Substring(0, Mathf.Min(_msgShown, _msgText.Length));
        // -1 means no sentence end has been revealed yet, so the whole revealed text counts as one
        // sentence.
        var cut = -1;
        for (var i = revealed.Length - 1; i >= 0; i--)
        {
            var c = revealed[i];
            if (c == '.' || c == '!' || c == '?') { cut = i + 1; break; }
        }
        var sentence = cut >= 0 ? revealed.Substring(cut).TrimStart() : revealed;
        // When the newest revealed character is the sentence end itself, the part after it is
        // empty. The whole revealed text is then shown instead, so the finished sentence stays
        // visible until the next character starts a new one.
        if (sentence.Length == 0) sentence = revealed.Trim();
        var all = Wrap(sentence, WrapW);
        // Only the last MaxLines (2) wrapped lines are kept. The "> " prompt goes only on a line
        // that is also the first of the sentence, so older lines scroll away under it.
        var start = Math.Max(0, all.Count - MaxLines);
        for (var i = start; i < all.Count; i++)
            lines.Add((i == 0 ? "> " : "  ") + all[i]);
        return lines;
    }

    /// <summary>
    /// Both bodies always get the same lines. A missing filter is skipped, since the HUD chip is
    /// built only once a message is on screen.
    /// </summary>
    private static void RebuildBody()
    {
        var lines = RevealedLines();
        if (_panelBodyF != null) BuildLines(_panelBodyF, lines);
        if (_hudBodyF != null) BuildLines(_hudBodyF, lines);
    }

    /// <summary>
    /// Splits on single spaces only. A double space produces an empty word, which is joined back
    /// with another space, so runs of spaces are kept within a line.
    /// </summary>
    private static List<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        // Words longer than width are not split, so such a line can run past WrapW characters.
        var words = text.Split(' ');
        var cur = "";
        foreach (var w in words)
        {
            // The first word on a line is taken whole, whatever its length.
            if (cur.Length == 0) cur = w;
            else if (cur.Length + 1 + w.Length <= width) cur += " " + w;
            else { lines.Add(cur); cur = w; }
        }
        if (cur.Length > 0) lines.Add(cur);
        return lines;
    }

    /// <summary>
    /// Rebuilds the whole mesh from the given lines, one 11.4 × 16 quad per character, spaces
    /// included. For example, "&gt; HI" becomes 4 quads, 16 vertices and 24 indices.
    /// </summary>
    private static void BuildLines(MeshFilter target, List<string> lines)
    {
        if (target == null) return;
        var total = 0;
        foreach (var l in lines) total += l.Length;
        var mesh = target.mesh;
        if (mesh == null)
        {
            // The 1000-unit bounds stop the text from being culled as it changes size.
            mesh = new Mesh { hideFlags = HideFlags.HideAndDontSave, bounds = new Bounds(Vector3.zero, Vector3.one * 1000f) };
            target.mesh = mesh;
        }
        // Clearing first means an empty list leaves an empty mesh, so the text vanishes, instead
        // of keeping old glyphs.
        mesh.Clear();
        if (total == 0) return;

        // Four vertices and six triangle indices per character, sized from the total counted
        // above.
        var verts = new Vector3[total * 4];
        var uvs = new Vector2[total * 4];
        var cols = new Color[total * 4];
        var tris = new int[total * 6];
        // The atlas is one row with TocOrder.Length equal-width cells. The UV width per glyph is
        // 1/length, and glyph idx spans idx*cellWidth to (idx+1)*cellWidth.
        var cellWidth = 1f / TocOrder.Length;
        // Runs across all lines, so each line's quads follow the previous line's in the shared
        // arrays.
        var quad = 0;
        const float lineSpacing = 16f;
        const float charAdvance = 14.6f; // the glyph quad is 11.4 units wide; the rest is spacing
        for (var li = 0; li < lines.Count; li++)
        {
            var line = lines[li];
            var y = -li * lineSpacing;
            for (var ci = 0; ci < line.Length; ci++)
            {
                var idx = TocOrder.IndexOf(line[ci]);
                // A character not in TocOrder is drawn with the last glyph ('=').
                if (idx < 0) idx = TocOrder.Length - 1;
                // Every character advances 14.6 units, so column ci starts at ci × 14.6. For
                // example, column 3 starts at 43.8.
                var x = ci * charAdvance;
                var o = quad * 4;
                // Vertices go bottom-left, bottom-right, top-left, top-right. The bottom pair
                // takes v = 1 and the top pair v = 0.
                verts[o] = new Vector3(x, y - 8f, 0f);
                verts[o + 1] = new Vector3(x + 11.4f, y - 8f, 0f);
                verts[o + 2] = new Vector3(x, y + 8f, 0f);
                verts[o + 3] = new Vector3(x + 11.4f, y + 8f, 0f);
                // Example: 'A' is index 0 and samples u from 0 to 1/64, and '=' is index 63 and
                // samples u from 63/64 to 1.
                uvs[o] = new Vector2(idx * cellWidth, 1f);
                uvs[o + 1] = new Vector2((idx + 1) * cellWidth, 1f);
                uvs[o + 2] = new Vector2(idx * cellWidth, 0f);
                uvs[o + 3] = new Vector2((idx + 1) * cellWidth, 0f);
                cols[o] = Color.white; cols[o + 1] = Color.white; cols[o + 2] = Color.white; cols[o + 3] = Color.white;
                var tq = quad * 6;
                // Each glyph is two triangles over its four vertices, wound the same way as in
                // AddQuad.
                tris[tq] = o; tris[tq + 1] = o + 2; tris[tq + 2] = o + 1;
                tris[tq + 3] = o + 2; tris[tq + 4] = o + 3; tris[tq + 5] = o + 1;
                quad++;
            }
        }
        // Vertices are assigned before triangles, because the mesh was just cleared and Unity
        // rejects triangle indices that point past the current vertex array.
        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.triangles = tris;
        mesh.colors = cols;
    }

    /// <summary>
    /// Builds one flat rectangle from (x0, y0) to (x1, y1) in the parent's local space. The queue
    /// is stored on the material, not the renderer, so every quad sharing a material draws at the
    /// queue of the most recent call made with it.
    /// </summary>
    private static GameObject AddQuad(GameObject parent, string name, Shader shader, Material mat, int queue,
        float x0, float y0, float x1, float y1)
    {
        var go = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
        go.transform.SetParent(parent.transform, false);
        var mf = go.AddComponent<MeshFilter>();
        var mr = go.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        // The 1000-unit bounds keep the small quad from being culled, as in BuildLines.
        var mesh = new Mesh { hideFlags = HideFlags.HideAndDontSave, bounds = new Bounds(Vector3.zero, Vector3.one * 1000f) };
        mesh.vertices = new Vector3[]
        {
            new Vector3(x0, y0, 0f), new Vector3(x1, y0, 0f), new Vector3(x0, y1, 0f), new Vector3(x1, y1, 0f),
        };
        // Same winding as the glyph quads in BuildLines.
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
        mf.mesh = mesh;
        mat.renderQueue = queue;
        mr.material = mat;
        return go;
    }

    /// <summary>
    /// Creates the text object with an empty filter, which the caller fills through BuildLines. The
    /// atlas is put on the material here, so glyphs show as soon as a mesh exists.
    /// </summary>
    private static GameObject AddText(GameObject parent, string name, Shader shader, Material mat, int queue, out MeshFilter filter)
    {
        var go = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave };
        go.transform.SetParent(parent.transform, false);
        filter = go.AddComponent<MeshFilter>();
        var mr = go.AddComponent<MeshRenderer>();
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mat.renderQueue = queue;
        mat.mainTexture = Atlas();
        mr.material = mat;
        return go;
    }

    /// <summary>
    /// Draws the decorative frame: a 1.6-unit outer border, a 1.2-unit inner outline at ±79 × ±27,
    /// corner blocks, outside brackets, a row of ticks and four screws. Two labels and the scan
    /// band are added too. Every frame piece goes under normFrame, and everything else goes
    /// straight under the group.
    /// </summary>
    private static void BuildChrome(GameObject group, Material chromeMat, Material screwMat, Material textMat,
        Material decoMat, Material dotMat, Material scanMat, Shader shader, out GameObject normFrame)
    {
        normFrame = new GameObject("NormFrame") { hideFlags = HideFlags.HideAndDontSave };
        normFrame.transform.SetParent(group.transform, false);
        // Each border strip is 1.6 units thick, laid along the inside edge of the ±82 × ±30 box.
        AddQuad(normFrame, "BorderTop", shader, chromeMat, 3014, -BoxHalfW, BoxHalfH - 1.6f, BoxHalfW, BoxHalfH);
        AddQuad(normFrame, "BorderBottom", shader, chromeMat, 3014, -BoxHalfW, -BoxHalfH, BoxHalfW, -BoxHalfH + 1.6f);
        AddQuad(normFrame, "BorderLeft", shader, chromeMat, 3014, -BoxHalfW, -BoxHalfH, -BoxHalfW + 1.6f, BoxHalfH);
        AddQuad(normFrame, "BorderRight", shader, chromeMat, 3014, BoxHalfW - 1.6f, -BoxHalfH, BoxHalfW, BoxHalfH);
        AddQuad(normFrame, "InnerTop", shader, chromeMat, 3014, -79f, 25.8f, 79f, 27f);
        AddQuad(normFrame, "InnerBottom", shader, chromeMat, 3014, -79f, -27f, 79f, -25.8f);
        AddQuad(normFrame, "InnerLeft", shader, chromeMat, 3014, -79f, -27f, -77.8f, 27f);
        AddQuad(normFrame, "InnerRight", shader, chromeMat, 3014, 77.8f, -27f, 79f, 27f);
        // The four corner blocks are 5 × 5 units, centred at (±81.2, ±29.2), so they straddle the
        // border corners.
        for (var sx = -1; sx <= 1; sx += 2)
        for (var sy = -1; sy <= 1; sy += 2)
        {
            const float ox = BoxHalfW - 0.8f, oy = BoxHalfH - 0.8f, span = 2.5f;
            var cx = sx * ox;
            var cy = sy * oy;
            AddQuad(normFrame, "CornerBlock", shader, chromeMat, 3014, cx - span, cy - span, cx + span, cy + span);
        }
        // The brackets sit outside the box, starting at x = ±84.5. Min and Max put the smaller
        // value first whatever sign sx or sy has, so each quad keeps x0 < x1 and y0 < y1 on every
        // side.
        for (var sx = -1; sx <= 1; sx += 2)
        for (var sy = -1; sy <= 1; sy += 2)
        {
            const float ox = BoxHalfW + 2.5f;
            AddQuad(normFrame, "BracketV", shader, chromeMat, 3015, Mathf.Min(sx * ox, sx * (ox + 2.2f)),
                Mathf.Min(sy * 22.5f, sy * 32.5f), Mathf.Max(sx * ox, sx * (ox + 2.2f)), Mathf.Max(sy * 22.5f, sy * 32.5f));
            AddQuad(normFrame, "BracketH", shader, chromeMat, 3015, Mathf.Min(sx * 74.5f, sx * ox), Mathf.Min(sy * 32.5f, sy * 34.7f),
                Mathf.Max(sx * 74.5f, sx * ox), Mathf.Max(sy * 32.5f, sy * 34.7f));
        }
        // 11 ticks, 2 units wide, at x = -50 to 50 in steps of 10, standing 2 to 6 units above the
        // top edge.
        for (var t = -5; t <= 5; t++)
        {
            var tx = t * 10f;
            AddQuad(normFrame, "Tick", shader, chromeMat, 3014, tx - 1f, BoxHalfH + 2f, tx + 1f, BoxHalfH + 6f);
        }
        // The four screws are 7 × 7 units, centred at (±75.5, ±23.5), and use the screw material
        // so they take the screw colour.
        for (var sx = -1; sx <= 1; sx += 2)
        for (var sy = -1; sy <= 1; sy += 2)
        {
            const float ox = BoxHalfW - 6.5f, oy = BoxHalfH - 6.5f, h = 3.5f;
            var cx = sx * ox;
            var cy = sy * oy;
            AddQuad(normFrame, "Screw", shader, screwMat, 3015, cx - h, cy - h, cx + h, cy + h);
        }

        // These stay under the group itself, not normFrame, so the urgent glitch jump leaves them
        // in place.
        AddQuad(group, "TopBand", shader, decoMat, 3013, -BoxHalfW + 1.6f, 18f, BoxHalfW - 1.6f, BoxHalfH - 1.6f);
        AddQuad(group, "Rule", shader, decoMat, 3014, -BoxHalfW + 8f, 6.5f, BoxHalfW - 8f, 7.7f);
        // The OnAir dot lies below the box, whose bottom edge is at y = -30. Its material blinks
        // through _dotOn.
        AddQuad(group, "OnAir", shader, dotMat, 3015, 52f, -46f, 56f, -42f);
        var freq = AddText(group, "Freq", shader, textMat, 3014, out var freqF);
        // Right-aligned against x = 70: 9 characters × 14.6 × 0.3 is 39.42, so the label starts at
        // 82 - 12 - 39.42 = 30.58. It uses the header material passed in, so it follows the header
        // colour and fade.
        freq.transform.localPosition = new Vector3(BoxHalfW - 12f - "// 147.25".Length * 14.6f * 0.3f, 14.6f, -0.001f);
        freq.transform.localScale = new Vector3(0.3f, 0.3f, 1f);
        BuildLines(freqF, new List<string> { "// 147.25" });

        var netSecure = AddText(group, "NetSecure", shader, textMat, 3014, out var netF);
        // Centred by starting half the label's width left of 0: 10 × 14.6 × 0.26 is 37.96, so x =
        // -18.98.
        netSecure.transform.localPosition = new Vector3(-("NET SECURE".Length * 14.6f * 0.26f) * 0.5f, -25.08f, -0.001f);
        netSecure.transform.localScale = new Vector3(0.26f, 0.26f, 1f);
        BuildLines(netF, new List<string> { "NET SECURE" });

        // EnsurePanel and EnsureHud find this object by the exact name "ScanBand" as a direct
        // child of the group, so renaming or re-parenting it stops the scan animation.
        AddQuad(group, "ScanBand", shader, scanMat, 3014, -BoxHalfW + 1.6f, -4f, BoxHalfW - 1.6f, 4f);
    }

    /// <summary>
    /// Builds the panel once, under Minimap.Root: back plate, chrome, pulse, header and body. Each
    /// step that can fail returns before anything is created, so the next call starts again from
    /// scratch.
    /// </summary>
    private static void EnsurePanel()
    {
        if (_panelGroup != null) return;
        // The panel hangs off Minimap.Root. Until that exists, nothing is built and the call is
        // simply retried on later frames.
        var parent = Minimap.Root != null ? Minimap.Root.transform : null;
        if (parent == null) return;
        var shader = SpriteShader();
        if (shader == null) return;

        _panelGroup = new GameObject("TocPanel") { hideFlags = HideFlags.HideAndDontSave };
        _panelGroup.transform.SetParent(parent, false);
        // Placed 96 units above the root's origin and slightly forward on z, in front of the
        // root's own content.
        _panelGroup.transform.localPosition = new Vector3(0f, 96f, -0.006f);

        // Near-opaque black back plate at queue 3013. Chrome draws at 3014, text and screws at
        // 3015, and the pulse at 3016, so later layers draw over earlier ones.
        _panelBackMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = new Color(0f, 0f, 0f, 0.97f) };
        AddQuad(_panelGroup, "TocBack", shader, _panelBackMat, 3013, -BoxHalfW, -BoxHalfH, BoxHalfW, BoxHalfH);
        _panelChromeMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocChrome };
        _panelScrewMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocScrew };
        _panelDecoMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocDeco };
        _panelPulseMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocPulse };
        _panelDotMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocScrew };
        _panelScanMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = new Color(1f, 1f, 1f, 0.07f) };
        _panelHeaderMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocHeadText };
        // The header material is passed as the label material, so the Freq and NetSecure labels
        // share the header's colour and fade.
        BuildChrome(_panelGroup, _panelChromeMat, _panelScrewMat, _panelHeaderMat, _panelDecoMat, _panelDotMat, _panelScanMat, shader, out _panelNormFrame);

        // One-segment pulse that runs along the panel's perimeter.
        var pulseObj = AddQuad(_panelGroup, "BorderPulse", shader, _panelPulseMat, 3016, -3.5f, -1.1f, 3.5f, 1.1f);
        _panelPulseT = pulseObj.transform;
        // ScanBand was made inside BuildChrome and is looked up by name here so UpdateAnim can
        // move it.
        _panelScanT = _panelGroup.transform.Find("ScanBand");

        var header = AddText(_panelGroup, "TocHeader", shader, _panelHeaderMat, 3015, out var headerF);
        header.transform.localPosition = new Vector3(-BoxHalfW + 8f, 13f, -0.001f);
        header.transform.localScale = new Vector3(0.5f, 0.5f, 1f);
        // The atlas is set again here, though AddText already set it, so the header text has its
        // texture before its first mesh is built.
        _panelHeaderMat.mainTexture = Atlas();
        BuildLines(headerF, new List<string> { "TOC // MGF NET" });

        _panelBodyMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocBodyText };
        var body = AddText(_panelGroup, "TocBody", shader, _panelBodyMat, 3015, out _panelBodyF);
        body.transform.localPosition = new Vector3(-BoxHalfW + 8f, 2f, -0.001f);
        body.transform.localScale = new Vector3(0.36f, 0.36f, 1f);
        _panelBodyT = body.transform;
        // A panel built while a message is already on screen gets the current text, palette and
        // fade at once, instead of waiting for the next change.
        RebuildBody();
        ApplyStyle();
    }

    /// <summary>
    /// Same build as EnsurePanel, but with no parent: the chip lives in world space, and Update
    /// places it in front of the head each frame while a message shows.
    /// </summary>
    private static void EnsureHud()
    {
        if (_hudGroup != null) return;
        var shader = SpriteShader();
        if (shader == null) return;

        _hudGroup = new GameObject("TocHud") { hideFlags = HideFlags.HideAndDontSave };
        // At a scale of 0.003, the 164-unit box is about 0.49 world units wide in front of the
        // player.
        _hudGroup.transform.localScale = new Vector3(0.003f, 0.003f, 1f);

        _hudBackMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = new Color(0f, 0f, 0f, 0.97f) };
        AddQuad(_hudGroup, "TocBack", shader, _hudBackMat, 3013, -BoxHalfW, -BoxHalfH, BoxHalfW, BoxHalfH);
        _hudChromeMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocChrome };
        _hudScrewMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocScrew };
        _hudDecoMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocDeco };
        _hudPulseMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocPulse };
        _hudDotMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocScrew };
        _hudScanMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = new Color(1f, 1f, 1f, 0.07f) };
        _hudHeaderMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocHeadText };
        BuildChrome(_hudGroup, _hudChromeMat, _hudScrewMat, _hudHeaderMat, _hudDecoMat, _hudDotMat, _hudScanMat, shader, out _hudNormFrame);

        var pulseObj = AddQuad(_hudGroup, "BorderPulse", shader, _hudPulseMat, 3016, -3.5f, -1.1f, 3.5f, 1.1f);
        _hudPulseT = pulseObj.transform;
        _hudScanT = _hudGroup.transform.Find("ScanBand");

        var header = AddText(_hudGroup, "TocHeader", shader, _hudHeaderMat, 3015, out var headerF);
        header.transform.localPosition = new Vector3(-BoxHalfW + 8f, 13f, -0.001f);
        header.transform.localScale = new Vector3(0.5f, 0.5f, 1f);
        _hudHeaderMat.mainTexture = Atlas();
        BuildLines(headerF, new List<string> { "TOC // MGF NET" });

        _hudBodyMat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave, color = TocBodyText };
        var body = AddText(_hudGroup, "TocBody", shader, _hudBodyMat, 3015, out _hudBodyF);
        body.transform.localPosition = new Vector3(-BoxHalfW + 8f, 2f, -0.001f);
        body.transform.localScale = new Vector3(0.36f, 0.36f, 1f);
        _hudBodyT = body.transform;
        RebuildBody();
        ApplyStyle();
    }

    /// <summary>
    /// Reloads the operator list from toc.json, or writes a seed file and returns when none exists.
    /// Called from the menu, from WatchConfig when the file's write time changes, and directly by
    /// outside code.
    /// </summary>
    public static void LoadConfig()
    {
        // The ID is checked again after each reload, so a newly added operator is recognised at
        // once.
        _myIdChecked = false;
        try
        {
            // The list is cleared before the read, so a missing or unreadable file leaves no
            // operators until a good load.
            _admins.Clear();
            var path = Path.Combine(Data.Dir, "toc.json");
            if (!File.Exists(path))
            {
                // The seed file lists one empty admin. Blank IDs are skipped on load, so there are
                // no operators until the file is edited.
                File.WriteAllText(path, "{\n  \"admins\": [\n    \"\"\n  ],\n  \"note\": \"Put the TOC operator's Fusion account ID in admins. BoneMenu -> Examination -> TOC -> SHOW MY ID copies yours to the clipboard.\"\n}");
                Main.Instance?.LoggerInstance.Warning("Examination TOC: no operator configured. Open BoneMenu -> Examination -> TOC -> SHOW MY ID, add your ID to UserData/Examination/toc.json 'admins', then RELOAD TOC CONFIG.");
                return;
            }
            // A null result or a null Admins list leaves the list empty. Null entries are treated
            // as "".
            var cfg = JsonSerializer.Deserialize<TocConfig>(File.ReadAllText(path), JsonOpts);
            if (cfg?.Admins != null)
                for (var i = 0; i < cfg.Admins.Count; i++)
                {
                    var id = (cfg.Admins[i] ?? "").Trim();
                    // Each ID is trimmed, and blank or duplicate IDs are dropped.
                    if (id.Length > 0 && !_admins.Contains(id)) _admins.Add(id);
                }
            Main.Instance?.LoggerInstance.Msg($"Examination TOC: {_admins.Count} operator(s) configured.");
            // This IsAdmin check also restarts the local ID lookup, since _myIdChecked was cleared
            // above.
            if (IsAdmin) Main.Instance?.LoggerInstance.Msg("Examination TOC: operator recognised — TRANSMIT is live.");
        }
        catch (Exception e) { Main.Instance?.LoggerInstance.Warning("Examination TOC: config load failed: " + e.Message); }
    }

    /// <summary>
    /// Builds the TOC page, then the preset, urgent and OST pages under it. _page is assigned first
    /// because BuildPresetMenu and BuildUrgentMenu return early while it is null.
    /// </summary>
    public static void BuildMenu(BonePage root)
    {
        _page = root.CreatePage("TOC", new Color(0f, 0.74f, 0.15f, 1f), 7, true);
        var input = _page.CreateString("TRANSMIT", new Color(0.9f, 0.9f, 0.9f, 1f), "", OnTransmit);
        input.SetTooltip("Types a TOC transmission to the net. Shown to every MENLO unit and synced over Fusion.");
        var myId = _page.CreateFunction("SHOW MY ID", new Color(0.9f, 0.9f, 0.9f, 1f), ShowMyId);
        myId.SetTooltip("Copies your Fusion account ID to the clipboard for toc.json.");
        var reload = _page.CreateFunction("RELOAD TOC CONFIG", new Color(0.9f, 0.9f, 0.9f, 1f), LoadConfig);
        reload.SetTooltip("Re-reads UserData/Examination/toc.json.");
        var clear = _page.CreateFunction("CLEAR SCREEN", new Color(0.9f, 0.9f, 0.9f, 1f), ClearScreen);
        clear.SetTooltip("Clears the transmission box.");
        var reloadPresets = _page.CreateFunction("RELOAD PRESETS", new Color(0.9f, 0.9f, 0.9f, 1f), () => { LoadPresets(); BuildPresetMenu(); });
        reloadPresets.SetTooltip("Re-reads UserData/Examination/presets.json and rebuilds the preset page.");
        // Presets are loaded here before their pages are built, so each page starts from the
        // file's current contents.
        LoadPresets();
        BuildPresetMenu();
        LoadUrgentPresets();
        BuildUrgentMenu();
        // Stops the track locally and broadcasts an empty track name, which PollOst on receivers
        // reads as stop.
        var stopOst = _page.CreateFunction("STOP OST", new Color(0.9f, 0.9f, 0.9f, 1f), () =>
        {
            BootAudio.StopOst();
            FusionSync.BroadcastOst("");
        });
        stopOst.SetTooltip("Stops the music for the whole lobby.");
        // _ostPage must exist before BuildOstMenu, which returns early without it.
        _ostPage = _page.CreatePage("OST", new Color(0.55f, 0.57f, 0.55f, 1f), 8, true);
        BuildOstMenu();
    }

    /// <summary>
    /// Copies the local platform ID for pasting into toc.json. With no ID yet it plays the error
    /// sound and copies nothing.
    /// </summary>
    private static void ShowMyId()
    {
        var id = FusionSync.LocalPlatformId();
        if (string.IsNullOrEmpty(id))
        {
            BootAudio.Play("error");
            Main.Instance?.LoggerInstance.Warning("Examination TOC: no Fusion platform ID yet — join a Fusion lobby once, then try again.");
            return;
        }
        // A clipboard failure is ignored. The ID is still written to the log below.
        try { GUIUtility.systemCopyBuffer = id; } catch { }
        BootAudio.Play("select");
        // Clearing the flag makes the next IsAdmin re-query the ID, still within the 5 s retry
        // window.
        _myIdChecked = false;
        Main.Instance?.LoggerInstance.Msg($"Examination TOC: your platform ID is [{id}] (copied). Add it to UserData/Examination/toc.json 'admins', then RELOAD TOC CONFIG.");
    }

    /// <summary>
    /// Callback for the TRANSMIT field: only operators may send. The line is shown locally at once
    /// and then broadcast with no voice, because HandleRemote drops this player's own echo.
    /// </summary>
    private static void OnTransmit(string text)
    {
        if (!IsAdmin)
        {
            BootAudio.Play("error");
            Main.Instance?.LoggerInstance.Warning("Examination TOC: transmit denied — this ID is not an operator.");
            return;
        }
        // Blank or control-only input sanitizes to "" and is dropped without sound.
        text = Sanitize(text);
        if (text.Length == 0) return;
        AddLine(text);
        FusionSync.BroadcastToc(text, null);
    }

    /// <summary>
    /// Fills _presets from presets.json, or seeds the file with nine lines when it is missing. The
    /// list is cleared first, so a failed parse leaves it empty and the page shows NO PRESETS.
    /// </summary>
    public static void LoadPresets()
    {
        _presets.Clear();
        try
        {
            var path = Path.Combine(Data.Dir, "presets.json");
            if (!File.Exists(path))
            {
                var seed = new[]
                {
                    "\"TOC to MGF, sending priority message. Stand-by. As you may know from your briefing before you've arrived, you've been deployed here on a mission to clear out the Itagura nuclear power plant for liquidators to move in. As for hasn't been mentioned in the briefing, my callsign's Bill. I've been assigned to guide you through the facility and your objectives, more so like a handler. I ask and you deliver, otherwise this facility will fall under these monsters, and Menlo will be even worse off than it already is. Now that we've got introductions out of the way, here's your first objective. Sector 1 is currently unpowered due to two main generators being turned off from a lack of prolonged maintenance and the failure of the MGF wave before you. Your job is to start them up again to access the rest of the facility. Your first generator should be marked on your radar to your south-east. Head there when you're properly equipped and ready, your gear should be in the room to your left after you enter the entrance. Good luck, soldiers.\"",
                    "All units, we've got a large concentration of infected moving through the facility. Get a group together and clear them out. Watch your flanks... we don't need anyone getting surrounded.",
                    "We've received a distress call. Someone's still alive in there, and they need help getting out. Find them and escort them to safety. Keep someone watching your rear on the way back.",
                    "ENEMY SPOTTED.",
                    "REGROUP ON MY POSITION.",
                    "FALL BACK NOW.",
                    "STATUS CHECK.",
                    "CLEAR TO ENGAGE.",
                    "GOOD WORK, STAY SHARP.",
                };
                var items = new List<PresetLine>();
                foreach (var s in seed) items.Add(new PresetLine { Text = s });
                // Default options write the key as "Text". JsonOpts reads it back regardless of
                // case.
                File.WriteAllText(path, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
                _presets.AddRange(seed);
                Main.Instance?.LoggerInstance.Msg($"Examination TOC: seeded presets.json with {seed.Length} lines.");
                return;
            }
            var existing = JsonSerializer.Deserialize<List<PresetLine>>(File.ReadAllText(path), JsonOpts);
            if (existing != null)
                for (var i = 0; i < existing.Count && i < 9; i++) _presets.Add((existing[i].Text ?? "").Trim());
            Main.Instance?.LoggerInstance.Msg($"Examination TOC: {_presets.Count} preset lines.");
            for (var i = 0; i < _presets.Count; i++)
            {
                var l = _presets[i];
                // The log preview cuts lines longer than 48 characters to 48 plus "...".
                Main.Instance?.LoggerInstance.Msg($"Examination TOC: preset {i + 1} = {(l.Length == 0 ? "(empty)" : (l.Length > 48 ? l.Substring(0, 48) + "..." : l))}");
            }
        }
        catch (Exception e) { Main.Instance?.LoggerInstance.Warning("Examination TOC: presets load failed: " + e.Message); }
    }

    /// <summary>
    /// Recreates the PRESET LINES page from _presets. Each button captures its slot index. The page
    /// holds only indices, so the text is read again from _presets when a button is pressed.
    /// </summary>
    public static void BuildPresetMenu()
    {
        if (_page == null) return;
        if (_presetPage != null)
        {
            // The old page is removed before it is rebuilt, so reloading doesn't stack duplicate
            // pages.
            try { _page.RemovePage(_presetPage); } catch { }
            _presetPage = null;
        }
        _presetPage = _page.CreatePage("PRESET LINES", new Color(0.9f, 0.9f, 0.9f, 1f), 9, true);
        var hasLines = false;
        for (var i = 0; i < _presets.Count; i++)
        {
            // Empty slots get no button but keep their number, so the label and voice index match
            // the file position.
            if (_presets[i].Length == 0) continue;
            var index = i;
            // Labels show the slot number and at most 30 characters, then "..". For example, slot
            // 4 reads "4: ENEMY SPOTTED.".
            var label = $"{index + 1}: {(_presets[i].Length > 30 ? _presets[i].Substring(0, 30) + ".." : _presets[i])}";
            var btn = _presetPage.CreateFunction(label, new Color(0.9f, 0.9f, 0.9f, 1f), () => FirePreset(index));
            btn.SetTooltip($"Transmits \"{_presets[i]}\" with voiceline{index + 1}.wav, typing at the voice's pace.");
            hasLines = true;
        }
        // With every slot empty, a placeholder button keeps the page from being blank.
        if (!hasLines)
        {
            var none = _presetPage.CreateFunction("NO PRESETS", new Color(0.9f, 0.9f, 0.9f, 1f), () =>
            {
                Main.Instance?.LoggerInstance.Msg("Examination TOC: presets.json is empty.");
            });
            none.SetTooltip("Add lines to UserData/Examination/presets.json.");
        }
    }

    /// <summary>
    /// Operators only. The slot must exist and not be empty after sanitizing, or the error sound
    /// plays and nothing is sent.
    /// </summary>
    private static void FirePreset(int index, bool urgent = false)
    {
        if (!IsAdmin)
        {
            BootAudio.Play("error");
            Main.Instance?.LoggerInstance.Warning("Examination TOC: preset denied — this ID is not an operator.");
            return;
        }
        if (index < 0 || index >= _presets.Count || _presets[index].Length == 0)
        {
            BootAudio.Play("error");
            return;
        }
        var text = Sanitize(_presets[index]);
        if (text.Length == 0)
        {
            BootAudio.Play("error");
            return;
        }
        // Slot index 2 gives "voiceline3". The same name goes to AddLine locally and in the
        // broadcast, so every client plays the same clip.
        var voiceName = (urgent ? "URGENT" : "") + "voiceline" + (index + 1);
        AddLine(text, voiceName);
        FusionSync.BroadcastToc(text, voiceName);
    }

    /// <summary>
    /// Same as LoadPresets for urgent_presets.json. The seed writes nine slots with only the first
    /// two filled, and reads are also capped at 9 entries.
    /// </summary>
    public static void LoadUrgentPresets()
    {
        _urgentPresets.Clear();
        try
        {
            var path = Path.Combine(Data.Dir, "urgent_presets.json");
            if (!File.Exists(path))
            {
                var seed = new[]
                {
                    "IT'S AN AMBUSH! Get to cover and reposition, hit that BTR with whatever you can find!",
                    "MGF! You've still got the C4s from before, right?! Get behind the BTR and plant them on a timer, they've got to put a bigger hole in it than the disposables!",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                };
                var items = new List<PresetLine>();
                foreach (var s in seed) items.Add(new PresetLine { Text = s });
                File.WriteAllText(path, JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
                _urgentPresets.AddRange(seed);
                Main.Instance?.LoggerInstance.Msg($"Examination TOC: seeded urgent_presets.json with {seed.Length} slots.");
                return;
            }
            var existing = JsonSerializer.Deserialize<List<PresetLine>>(File.ReadAllText(path), JsonOpts);
            if (existing != null)
                for (var i = 0; i < existing.Count && i < 9; i++) _urgentPresets.Add((existing[i].Text ?? "").Trim());
            Main.Instance?.LoggerInstance.Msg($"Examination TOC: {_urgentPresets.Count} urgent preset slots.");
            for (var i = 0; i < _urgentPresets.Count; i++)
            {
                var l = _urgentPresets[i];
                Main.Instance?.LoggerInstance.Msg($"Examination TOC: urgent {i + 1} = {(l.Length == 0 ? "(empty)" : (l.Length > 48 ? l.Substring(0, 48) + "..." : l))}");
            }
        }
        catch (Exception e) { Main.Instance?.LoggerInstance.Warning("Examination TOC: urgent presets load failed: " + e.Message); }
    }

    /// <summary>
    /// Recreates the URGENT VOICELINES page. Unlike the preset page, it puts its own RELOAD URGENT
    /// button first, and that button reloads the file and rebuilds this page.
    /// </summary>
    public static void BuildUrgentMenu()
    {
        if (_page == null) return;
        if (_urgentPage != null)
        {
            try { _page.RemovePage(_urgentPage); } catch { }
            _urgentPage = null;
        }
        _urgentPage = _page.CreatePage("URGENT VOICELINES", new Color(0.9f, 0.2f, 0.15f, 1f), 9, true);
        var reload = _urgentPage.CreateFunction("RELOAD URGENT", new Color(0.9f, 0.9f, 0.9f, 1f), () => { LoadUrgentPresets(); BuildUrgentMenu(); });
        reload.SetTooltip("Re-reads UserData/Examination/urgent_presets.json and rebuilds this page.");
        var hasLines = false;
        for (var i = 0; i < _urgentPresets.Count; i++)
        {
            if (_urgentPresets[i].Length == 0) continue;
            var index = i;
            var label = $"{index + 1}: {(_urgentPresets[i].Length > 30 ? _urgentPresets[i].Substring(0, 30) + ".." : _urgentPresets[i])}";
            var btn = _urgentPage.CreateFunction(label, new Color(0.9f, 0.2f, 0.15f, 1f), () => FireUrgentPreset(index));
            btn.SetTooltip($"URGENT transmission with URGENTvoiceline{index + 1}.wav — jagged red notification, shaky text.");
            hasLines = true;
        }
        if (!hasLines)
        {
            var none = _urgentPage.CreateFunction("NO URGENT LINES", new Color(0.9f, 0.9f, 0.9f, 1f), () =>
            {
                Main.Instance?.LoggerInstance.Msg("Examination TOC: urgent_presets.json is empty.");
            });
            none.SetTooltip("Add lines to UserData/Examination/urgent_presets.json.");
        }
    }

    /// <summary>
    /// Operators only. Checks the urgent slot the same way FirePreset checks a preset.
    /// </summary>
    private static void FireUrgentPreset(int index)
    {
        if (!IsAdmin)
        {
            BootAudio.Play("error");
            Main.Instance?.LoggerInstance.Warning("Examination TOC: urgent preset denied — this ID is not an operator.");
            return;
        }
        if (index < 0 || index >= _urgentPresets.Count || _urgentPresets[index].Length == 0)
        {
            BootAudio.Play("error");
            return;
        }
        var text = Sanitize(_urgentPresets[index]);
        if (text.Length == 0)
        {
            BootAudio.Play("error");
            return;
        }
        // Slot index 1 gives "URGENTvoiceline2". AddLine strips the prefix to "voiceline2" and
        // passes the urgent flag, which picks the urgent clip and the red style.
        var voiceName = "URGENTvoiceline" + (index + 1);
        AddLine(text, voiceName);
        FusionSync.BroadcastToc(text, voiceName);
    }

    /// <summary>
    /// Rebuilds the OST page from BootAudio's track list. The RELOAD OST button calls this same
    /// method, so a rescan just empties and refills the page.
    /// </summary>
    public static void BuildOstMenu()
    {
        if (_ostPage == null) return;
        // The page object is kept and only emptied, so its place in the menu stays the same.
        _ostPage.RemoveAll();
        var reload = _ostPage.CreateFunction("RELOAD OST", new Color(0.9f, 0.9f, 0.9f, 1f), BuildOstMenu);
        reload.SetTooltip("Rescans UserData/Examination/sounds/ for ost*.wav files.");
        var tracks = BootAudio.ListOst();
        foreach (var name in tracks)
        {
            var capture = name;
            var btn = _ostPage.CreateFunction(name, new Color(0.9f, 0.9f, 0.9f, 1f), () => FireOst(capture));
            btn.SetTooltip("Plays this track for the whole lobby.");
        }
        if (tracks.Count == 0)
        {
            var none = _ostPage.CreateFunction("NO OST FILES", new Color(0.9f, 0.9f, 0.9f, 1f), () =>
            {
                Main.Instance?.LoggerInstance.Msg("Examination TOC: drop ost*.wav files into UserData/Examination/sounds/, then RELOAD OST.");
            });
            none.SetTooltip("ost*.wav files go in UserData/Examination/sounds/.");
        }
    }

    /// <summary>
    /// Operators only. Plays the track locally, then broadcasts its name, and receivers play it
    /// only when the sender is a listed operator.
    /// </summary>
    private static void FireOst(string name)
    {
        if (!IsAdmin)
        {
            BootAudio.Play("error");
            Main.Instance?.LoggerInstance.Warning("Examination TOC: OST denied — this ID is not an operator.");
            return;
        }
        BootAudio.PlayOst(name);
        FusionSync.BroadcastOst(name);
    }

    private static string Sanitize(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            var c = chars[i];
            if (c < 0x20) c = ' ';
            chars[i] = c;
        }
        var s = new string(chars).Trim();
        // Caps the length at 2000 characters after trimming.
        return s.Length > 2000 ? s.Substring(0, 2000) : s;
    }

    /// <summary>
    /// Replaces whatever message is on screen, even one still typing, and restarts typing from the
    /// first character. Both local sends and accepted remote lines come through here, so every
    /// client runs the same timing and sounds.
    /// </summary>
    private static void AddLine(string text, string voiceName = null)
    {
        // The text is upper-cased before typing, so every character can be looked up among the
        // capital glyphs of TocOrder.
        _msgText = text.ToUpperInvariant();
        _msgTotal = _msgText.Length;
        _msgShown = 0;
        _msgShownPrev = -1;
        _state = MsgState.Typing;
        // The first character appears 0.3 s after the line arrives.
        _nextCharAt = Time.unscaledTime + 0.3f;
        _fadeA = 1f;
        _pulseAt = 0f;
        ApplyFade();
        // Defaults; voiced lines re-pace in the branch below.
        _charPeriod = CharPeriod;
        _punctPause = 0.28f;
        _jitterMin = 0.8f;
        _jitterMax = 1.35f;
        var pauseCount = CountPauses(_msgText);
        if (!string.IsNullOrEmpty(voiceName))
        {
            var urgent = voiceName.StartsWith("URGENT", StringComparison.OrdinalIgnoreCase);
            // The stem drops the 6-character "URGENT" prefix. The urgent flag then chooses the
            // clip set in BootAudio.
            var stem = urgent ? voiceName.Substring(6) : voiceName;
            // VoiceLength reports the clip length in seconds and whether the clip is open-ended.
            var len = BootAudio.VoiceLength(stem, urgent, out var openEnded);
            // The panel turns red for URGENT voice names, and also when the voice lookup reports
            // the clip as open-ended.
            _urgent = urgent | openEnded;
            BootAudio.PlayVoice(stem, urgent);
            Main.Instance?.LoggerInstance.Msg($"Examination TOC: transmission fired — voice={stem} urgent={_urgent} len={len:0.0}s");
            // Voices of 0.5 s or less, or an empty message, keep the default tempo.
            if (len > 0.5f && _msgTotal > 0)
            {
                // Voiced pacing spreads the voice length over pauses and characters. For example,
                // with len = 10 s, 4 pauses and 200 characters, the pause is 0.12*10/4 = 0.3 s and
                // the total pause is 1.2 s. The character period is then (10 - 1.2 - 0.3)/200 =
                // 0.0425 s. The 0.3 s matches the start delay set above.
                _punctPause = Mathf.Clamp(0.12f * len / Mathf.Max(pauseCount, 1), 0.12f, 0.5f);
                var pauseTotal = pauseCount * _punctPause;
                // Clamp example: with len = 2 s, 2 pauses and 100 characters, the pause is 0.12 ×
                // 2 / 2 = 0.12 s, and the raw period (2 - 0.24 - 0.3) / 100 = 0.0146 s is raised
                // to the 0.03 minimum. Typing then lasts about 3.5 s, longer than the voice.
                _charPeriod = Mathf.Clamp((len - pauseTotal - 0.3f) / _msgTotal, 0.03f, 0.35f);
                // A voice carries its own irregularity; keep the typing nearly
                // metronomic underneath it.
                _jitterMin = 0.97f;
                _jitterMax = 1.03f;
            }
        }
        else
        {
            // An unvoiced line stops any voice left playing from an earlier line and always uses
            // the normal palette.
            BootAudio.StopVoice();
            _urgent = false;
        }
        // The style is applied after _urgent is final, so both panels switch palette before the
        // first character shows.
        ApplyStyle();
        // Both appear-sound names are passed to BootAudio.PlayAny.
        BootAudio.PlayAny("tocappear", "tocappear2");
        RebuildBody();
    }

    /// <summary>
    /// Counts the punctuation marks that DriveTyping pauses after. The two character sets must stay
    /// the same, or voiced pacing would plan for more or fewer pauses than the typing actually
    /// makes.
    /// </summary>
    private static int CountPauses(string text)
    {
        var count = 0;
        foreach (var c in text)
            if (c is '.' or ',' or ';' or ':' or '!' or '?') count++;
        return count;
    }

    /// <summary>
    /// Menu callback. The state drops to Idle, which hides the HUD chip and stops UpdateAnim, and
    /// the body mesh is emptied. _fadeA is left as it is, so the panel frame stays at its current
    /// alpha.
    /// </summary>
    private static void ClearScreen()
    {
        _state = MsgState.Idle;
        _msgText = "";
        _msgShown = 0;
        _urgent = false;
        ApplyStyle();
        RebuildBody();
        BootAudio.StopVoice();
        BootAudio.Play("select");
    }

    /// <summary>
    /// Advances the message state machine by unscaled time. Idle does nothing here.
    /// </summary>
    private static void DriveTyping()
    {
        var now = Time.unscaledTime;
        switch (_state)
        {
            case MsgState.Typing:
                // Catch-up loop: after a long frame, several characters are revealed at once so
                // the overall pace holds. _nextCharAt grows from its old value, not from now. Each
                // step adds a period scaled by the jitter range, plus _punctPause after
                // punctuation.
                while (now >= _nextCharAt && _msgShown < _msgTotal)
                {
                    _msgShown++;
                    // Default example: 0.15 × a random factor in 0.8 to 1.35 gives 0.12 to about
                    // 0.20 s per character. Voiced lines narrow the factor to 0.97 to 1.03.
                    _nextCharAt += _charPeriod * UnityEngine.Random.Range(_jitterMin, _jitterMax);
                    BootAudio.PlayTypeRapid();
                    var c = _msgText[_msgShown - 1];
                    if (c == '.' || c == ',' || c == ';' || c == ':' || c == '!' || c == '?') _nextCharAt += _punctPause;
                }
                // The body mesh is rebuilt only when the revealed count changes, not on every
                // frame.
                if (_msgShown != _msgShownPrev) { _msgShownPrev = _msgShown; RebuildBody(); }
                // Done is entered once the last character is revealed, and the hold timer starts
                // from this frame.
                if (_msgShown >= _msgTotal) { _state = MsgState.Done; _stateAt = now; RebuildBody(); }
                break;
            case MsgState.Done:
                // After 2 s in Done, fading starts, timed from this moment.
                if (now - _stateAt >= HoldAfter) { _state = MsgState.Fading; _stateAt = now; }
                break;
            // Typing stops when all characters are shown, and the text is held for HoldAfter (2 s)
            // in Done. It then fades over FadeTime (0.7 s) and ends Idle at alpha 0. The panel
            // stays at alpha 0 until the next AddLine resets _fadeA to 1.
            case MsgState.Fading:
                // Example: 0.35 s into the fade, t = 0.5 and alpha is 0.5. At t ≥ 1, alpha is set
                // to exactly 0 and the state returns to Idle.
                var t = (now - _stateAt) / FadeTime;
                if (t >= 1f) { _state = MsgState.Idle; SetFade(0f); }
                else SetFade(1f - t);
                break;
        }
    }

    private static void PollIncoming()
    {
        try
        {
            var raw = FusionSync.PollToc();
            if (string.IsNullOrEmpty(raw)) return;
            foreach (var entry in raw.Split('\u0001'))
            {
                var parts = entry.Split('\u0002');
                if (parts.Length < 2) continue;
                HandleRemote(parts[0], parts.Length >= 3 ? parts[1] : "", parts.Length >= 3 ? parts[2] : parts[1]);
            }
        }
        catch (Exception e) { Main.Instance?.LoggerInstance.Warning("Examination TOC: incoming poll failed: " + e.Message); }
    }

    /// <summary>
    /// Applies lobby music commands from FusionSync.PollOst. The format is the same as
    /// PollIncoming's, but exactly two fields are required.
    /// </summary>
    private static void PollOst()
    {
        try
        {
            var raw = FusionSync.PollOst();
            if (string.IsNullOrEmpty(raw)) return;
            foreach (var entry in raw.Split('\u0001'))
            {
                var parts = entry.Split('\u0002');
                // Only entries from a listed operator with exactly sender and track are used. An
                // empty track means stop.
                if (parts.Length != 2 || !_admins.Contains(parts[0])) continue;
                if (parts[1].Length == 0) BootAudio.StopOst();
                else BootAudio.PlayOst(parts[1]);
            }
        }
        catch (Exception e) { Main.Instance?.LoggerInstance.Warning("Examination TOC: ost poll failed: " + e.Message); }
    }

    /// <summary>
    /// Accepts a remote line only from a listed operator other than this player, and only if the
    /// local player is an operator or on the Menlo team. The text is sanitized again on arrival.
    /// </summary>
    private static void HandleRemote(string sender, string voiceName, string text)
    {
        // Messages from non-operators and echoes of this player's own sends are dropped, since the
        // sender already showed its line locally.
        if (string.IsNullOrEmpty(sender) || !_admins.Contains(sender) || sender == MyId()) return;
        // Operators see every transmission; everyone else only sees it on the Menlo team.
        if (!IsAdmin && Teams.PlayerTeam != Faction.Menlo) return;
        text = Sanitize(text);
        if (text.Length == 0) return;
        // An empty voice field becomes null, so AddLine takes the unvoiced path, stops any old
        // voice and uses the normal palette.
        AddLine(text, string.IsNullOrEmpty(voiceName) ? null : voiceName);
    }

    /// <summary>
    /// Per-frame entry point. The config is watched first, so the operator list is current before
    /// incoming senders are checked. Polling runs before typing, so a line that arrives this frame
    /// has its timers set before DriveTyping reads them.
    /// </summary>
    public static void Update()
    {
        WatchConfig();
        PollIncoming();
        PollOst();
        DriveTyping();
        // Returns at once once the panel exists. Until then it retries on each call until
        // Minimap.Root and a shader are available.
        EnsurePanel();
        var onScreen = _state != MsgState.Idle;

        // Small HUD chip in front of the player, only while a message is on screen.
        if (onScreen) EnsureHud();
        if (_hudGroup != null)
        {
            // SetActive is called only when visibility actually changes, not every frame.
            if (_hudGroup.activeSelf != onScreen) _hudGroup.SetActive(onScreen);
            if (onScreen && LocalPlayer.Head != null)
            {
                var head = LocalPlayer.Head;
                // The HUD chip uses the level forward direction, so looking up or down doesn't
                // lift it. The raw forward is used only when the head points almost straight up or
                // down.
                var flatFwd = head.forward; flatFwd.y = 0f;
                if (flatFwd.sqrMagnitude < 0.001f) flatFwd = head.forward;
                flatFwd.Normalize();
                // 1.15 units ahead on the level forward direction and 0.5 units below head height.
                var pos = head.position + flatFwd * 1.15f - Vector3.up * 0.50f;
                _hudGroup.transform.position = pos;
                // The chip's local +z points away from the head, so its -z side faces the player.
                // That is the side the text, pulse and scan layers sit on, with their small
                // negative z offsets. The rotation is set fresh here each frame, so the urgent
                // tilt in UpdateAnim doesn't build up.
                _hudGroup.transform.rotation = Quaternion.LookRotation(pos - head.position, Vector3.up);
            }
        }

        // Runs even while idle, so a lost atlas texture is restored before the next message shows.
        RepairTextures();
        // Animation runs only while a message is on screen, so the pulse, dot and scan band freeze
        // while idle.
        if (onScreen) UpdateAnim();
    }

    /// <summary>
    /// Any write to toc.json, including the seed file LoadConfig writes itself, changes the write
    /// time and causes one reload on the next check. Errors, such as a file still being written,
    /// are swallowed, and the check tries again 2 s later.
    /// </summary>
    private static void WatchConfig()
    {
        // toc.json is checked every 2 s and reloaded only when its UTC write time changes.
        if (Time.unscaledTime < _nextTocWatch) return;
        _nextTocWatch = Time.unscaledTime + 2f;
        try
        {
            var path = Path.Combine(Data.Dir, "toc.json");
            if (!File.Exists(path)) return;
            var writeTime = File.GetLastWriteTimeUtc(path);
            // The comparison is by equality, so a file restored to an older write time also
            // triggers a reload.
            if (writeTime == _tocLastWrite) return;
            _tocLastWrite = writeTime;
            LoadConfig();
        }
        catch { }
    }

    /// <summary>
    /// Moves the border pulse, blinks the dot, sweeps the scan band and, for urgent lines, shakes
    /// and glitches the panels. Every step writes to both the panel and the HUD copies.
    /// </summary>
    private static void UpdateAnim()
    {
        // Border pulse travels clockwise around the box perimeter.
        _pulseAt += Time.unscaledDeltaTime * 110f;
        const float edgeW = 164f;
        const float edgeH = 60f;
        // The pulse covers the 448-unit perimeter (2*(164+60)) at 110 units/s, about 4.1 s per
        // lap. It runs along the top, right, bottom and left edges in turn.
        var d = _pulseAt % (2f * (edgeW + edgeH));
        float px, py;
        var rot = 0f;
        // The distance d picks the edge. From 0 to 164 is the top edge, left to right, and from
        // 164 to 224 the right edge, top to bottom. From 224 to 388 is the bottom edge, right to
        // left, and from 388 to 448 the left edge, bottom to top. For example, d = 200 puts the
        // pulse on the right edge at y = 30 - 36 = -6.
        if (d < edgeW)
        {
            px = -BoxHalfW + d;
            py = BoxHalfH - 0.8f;
        }
        else if (d < edgeW + edgeH)
        {
            px = BoxHalfW - 0.8f;
            py = BoxHalfH - (d - edgeW);
            rot = 90f;
        }
        else if (d < 2f * edgeW + edgeH)
        {
            px = BoxHalfW - (d - edgeW - edgeH);
            py = -BoxHalfH + 0.8f;
        }
        else
        {
            px = -BoxHalfW + 0.8f;
            py = -BoxHalfH + (d - 2f * edgeW - edgeH);
            rot = 90f;
        }
        // The pulse quad is 7 × 2.2 units, so it is turned 90° on the vertical edges to lie along
        // them.
        var spin = Quaternion.Euler(0f, 0f, rot);
        if (_panelPulseT != null)
        {
            _panelPulseT.localPosition = new Vector3(px, py, -0.002f);
            _panelPulseT.localRotation = spin;
        }
        if (_hudPulseT != null)
        {
            _hudPulseT.localPosition = new Vector3(px, py, -0.002f);
            _hudPulseT.localRotation = spin;
        }

        var now = Time.unscaledTime;
        // The dot is lit for 0.9 s and dim for 0.45 s. ApplyFade pushes the new dot alpha, and it
        // also resets the chrome alpha, which the glitch code below overrides again in the same
        // frame.
        if (now >= _nextDotT)
        {
            _dotOn = !_dotOn;
            _nextDotT = now + (_dotOn ? 0.9f : 0.45f);
            ApplyFade();
        }

        if (_panelScanT != null || _hudScanT != null)
        {
            // Example: at now = 1.2 s the phase is 0.5, so the band is at y = 0, the centre of the
            // box. 28.4 is BoxHalfH minus the 1.6 border.
            var phase = now % 2.4f / 2.4f;
            // The scan band sweeps from 28.4 down to -28.4 every 2.4 s, then jumps back to the
            // top.
            var scanY = 28.4f - phase * 56.8f;
            var scanPos = new Vector3(0f, scanY, -0.0015f);
            if (_panelScanT != null) _panelScanT.localPosition = scanPos;
            if (_hudScanT != null) _hudScanT.localPosition = scanPos;
        }

        if (_urgent)
        {
            // The body text jumps up to ±2.2 units around its rest position at (-74, 2) on every
            // frame.
            var jx = UnityEngine.Random.Range(-2.2f, 2.2f);
            var jy = UnityEngine.Random.Range(-2.2f, 2.2f);
            var tilt = UnityEngine.Random.Range(-0.8f, 0.8f);
            if (_panelBodyT != null) _panelBodyT.localPosition = new Vector3(-BoxHalfW + 8f + jx, 2f + jy, -0.001f);
            if (_hudBodyT != null) _hudBodyT.localPosition = new Vector3(-BoxHalfW + 8f + jx, 2f + jy, -0.001f);
            // The panel tilts up to ±0.8° about its facing axis, set fresh each frame rather than
            // added up.
            if (_panelGroup != null) _panelGroup.transform.localRotation = Quaternion.Euler(0f, 0f, tilt);
            // The HUD tilt is multiplied onto the rotation Update just set, so it stays a small
            // per-frame wobble. This only holds while Update has a head to face the chip towards.
            if (_hudGroup != null)
                _hudGroup.transform.rotation = Quaternion.Euler(tilt, tilt * 0.7f, tilt * 0.6f) * _hudGroup.transform.rotation;

            // Every 0.25 to 0.8 s, a new glitch lasting 0.05 to 0.14 s starts.
            if (now >= _nextGlitchAt)
            {
                _nextGlitchAt = now + UnityEngine.Random.Range(0.25f, 0.8f);
                _glitchUntil = now + UnityEngine.Random.Range(0.05f, 0.14f);
            }
            if (now < _glitchUntil)
            {
                // During a glitch the chrome alpha flickers beneath the fade, and the frame jumps
                // by a few units. Outside a glitch both return to normal.
                var flicker = UnityEngine.Random.Range(0.15f, 0.9f) * _fadeA;
                SetAlpha(_panelChromeMat, flicker);
                SetAlpha(_hudChromeMat, flicker);
                if (_panelNormFrame != null)
                    _panelNormFrame.transform.localPosition = new Vector3(UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(-2f, 2f), 0f);
                if (_hudNormFrame != null)
                    _hudNormFrame.transform.localPosition = new Vector3(UnityEngine.Random.Range(-4f, 4f), UnityEngine.Random.Range(-2f, 2f), 0f);
            }
            else
            {
                // Outside a glitch, chrome alpha goes back to the plain fade and the frame returns
                // to its home position.
                SetAlpha(_panelChromeMat, _fadeA);
                SetAlpha(_hudChromeMat, _fadeA);
                if (_panelNormFrame != null) _panelNormFrame.transform.localPosition = Vector3.zero;
                if (_hudNormFrame != null) _hudNormFrame.transform.localPosition = Vector3.zero;
            }
        }
        else
        {
            // For normal lines, the shake offsets are undone every frame, so a line that follows
            // an urgent one starts straight and in place.
            if (_panelBodyT != null) _panelBodyT.localPosition = new Vector3(-BoxHalfW + 8f, 2f, -0.001f);
            if (_hudBodyT != null) _hudBodyT.localPosition = new Vector3(-BoxHalfW + 8f, 2f, -0.001f);
            if (_panelGroup != null) _panelGroup.transform.localRotation = Quaternion.identity;
            if (_panelNormFrame != null) _panelNormFrame.transform.localPosition = Vector3.zero;
            if (_hudNormFrame != null) _hudNormFrame.transform.localPosition = Vector3.zero;
        }
    }
}
