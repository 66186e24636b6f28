using System;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace Examination;

// ---------------------------------------------------------------------------
// NVG: a camera-locked overlay built from stacked quads - a vignette ring, a colour
// tint, scanlines, flickering grain and a sweeping light band. When a fullbright mod
// is loaded, its light boost is switched on and off with the visor.
// ---------------------------------------------------------------------------
public static class Nvg
{
    public enum ColorMode { White, Green, Red, Blue, Amber }

    private static bool _on;
    private static bool _resolved;
    private static MethodInfo _enable, _disable;
    private static object _fullbright;     // FullbrightToggle instance
    private static GameObject _visor;
    private static Material _tintMat;
    // _grainBaseA and _tintBase are overwritten for every colour mode by ApplyTint.
    private static float _grainBaseA = 0.09f;
    private static Color _tintBase = new Color(1f, 1f, 1f, 0.13f);

    // Grain runs on its own material and mesh; its UVs are re-offset on a timer.
    private static Material _grainMat;
    private static Mesh _grainMesh;
    private static Vector2[] _grainUv;
    private static float _nextGrain;

    // The camera is held once resolved; a missing one is retried every two seconds.
    private static float _nextCam;
    private static Camera _cam;

    // Occasional grain bursts and rare drop-outs of the tint.
    private static float _nextSnow, _snowUntil;
    private const float GrainTile = 10f;
    private static float _nextDrop, _dropUntil;

    private static Transform _bandT; private static Material _bandMat;

    public static bool On => _on;

    public static ColorMode Mode { get; set; } = ColorMode.White;

    // Returns true if resolution succeeded this call.
    public static bool SetEnabled(bool value)
    {
        // Asking for the current state does nothing and reports success.
        if (value == _on) return true;

        // Resolve BEFORE flipping: first resolution with value==true is what matters.
        if (value && !Resolve())
        {
            Main.Instance?.LoggerInstance.Warning("Examination: fullbright mod not found - NVG visor runs without the light boost.");
            // Still show the visor so the flow is not dependent on the other mod being loaded.
        }

        try
        {
            // Turning off calls _disable only if a resolve found it earlier.
            if (value && _enable != null) _enable.Invoke(_fullbright, null);
            else if (!value && _disable != null) _disable.Invoke(_fullbright, null);
        }
        catch (Exception e)
        {
            Main.Instance?.LoggerInstance.Warning("Examination: fullbright toggle failed: " + e.Message);
        }

        // Set before the visor is built so EnsureVisor activates it in the same call.
        _on = value;
        // Deactivate the GameObject when off so nothing is rendered or raycast-hit.
        if (_visor != null) _visor.SetActive(_on);
        else if (_on) EnsureVisor();

        Main.Instance?.LoggerInstance.Msg(
            "Examination: NVG " + (value ? "enabled" : "disabled"));
        return true;
    }

    // Called from OnUpdate.
    public static void Tick()
    {
        if (!_on) return;

        if (_visor == null) EnsureVisor();
        // Without a head there is nothing to follow, so the overlay stays where it was.
        if (_visor == null || LocalPlayer.Head == null) return;
        _visor.SetActive(true);
        if (_cam == null && Time.unscaledTime >= _nextCam)
        {
            // The retry time is set before the lookup, so a throwing lookup also waits two
            // seconds.
            _nextCam = Time.unscaledTime + 2f;
            try
            {
                _cam = LocalPlayer.Head.GetComponentInChildren<Camera>(true);
                // Falls back to the main camera when the head has none below it.
                if (_cam == null) _cam = Camera.main;
            }
            catch { _cam = null; }
        }

        var head = LocalPlayer.Head;

        // Pin the visor to the head like a HUD, 0.32m in front of it.
        _visor.transform.position = head.position + head.forward * 0.32f;
        _visor.transform.rotation = head.rotation;
        // Sized to the camera's vertical FOV at 0.32m with some overscan, and widened by the
        // camera's aspect, clamped to at least 1.2.
        float yFov = _cam != null ? _cam.fieldOfView * Mathf.Deg2Rad : 100f * Mathf.Deg2Rad;
        // 0.8 is twice the 0.32m distance plus overscan; e.g. 100 degrees gives 0.8*tan(50)≈0.95m
        // tall and ≈1.29m wide at aspect 1.35.
        float height = 0.79999995f * Mathf.Tan(yFov * 0.5f);
        float aspect = _cam != null ? Mathf.Max(_cam.aspect, 1.2f) : 1.35f;
        _visor.transform.localScale = new Vector3(height * aspect, height, 1f);

        // Grain jump: a new random UV offset, tiled GrainTile times, 20 times a second.
        if (_grainMesh != null && Time.unscaledTime >= _nextGrain)
        {
            // 0.05s between jumps gives 20 per second regardless of frame rate or time scale.
            _nextGrain = Time.unscaledTime + 0.05f;
            float ox = UnityEngine.Random.value, oy = UnityEngine.Random.value;
            _grainUv[0] = new Vector2(ox, oy);
            // Spanning GrainTile units of UV repeats the noise 10 times per side, relying on the
            // Repeat wrap mode.
            _grainUv[1] = new Vector2(ox + GrainTile, oy);
            _grainUv[2] = new Vector2(ox, oy + GrainTile);
            _grainUv[3] = new Vector2(ox + GrainTile, oy + GrainTile);
            _grainMesh.uv = _grainUv;
        }
        // Occasional burst
        // (grain denser) and a rare tear (tint dropping out for a couple of frames).
        if (Time.unscaledTime >= _nextSnow)
        {
            _nextSnow = Time.unscaledTime + UnityEngine.Random.Range(3f, 8f);
            _snowUntil = Time.unscaledTime + UnityEngine.Random.Range(0.08f, 0.22f);
        }
        if (Time.unscaledTime >= _nextDrop)
        {
            _nextDrop = Time.unscaledTime + UnityEngine.Random.Range(9f, 16f);
            _dropUntil = Time.unscaledTime + UnityEngine.Random.Range(0.06f, 0.16f);
        }
        // Dim multiplies both grain and tint, so a drop-out fades the whole noise layer too.
        float dim = Time.unscaledTime < _dropUntil ? 0.35f : 1f;
        float burst = Time.unscaledTime < _snowUntil ? 0.12f : 0f;
        // White mode in a burst: (0.09+0.12)*1 = 0.21; during a drop-out 0.09*0.35 ≈ 0.03.
        float grainA = (_grainBaseA + burst) * dim;
        // Writes only on a real change to avoid touching the material every frame.
        if (_grainMat != null && Mathf.Abs(_grainMat.color.a - grainA) > 0.01f)
        {
            var gc = _grainMat.color; gc.a = grainA; _grainMat.color = gc;
        }

        // Gentle brightness bob on the tint.
        float pulse = 1f + 0.12f * Mathf.Sin(Time.unscaledTime * 1.3f);
        if (_tintMat != null)
        {
            // The pulse swings alpha ±12%, e.g. 0.13 base ranges 0.114 to 0.146.
            float tintA = _tintBase.a * pulse * dim;
            if (Mathf.Abs(_tintMat.color.a - tintA) > 0.004f) { var tc = _tintMat.color; tc.a = tintA; _tintMat.color = tc; }
        }

        // Sweeping light band: its own quad, travelling -0.45..+0.45.
        if (_bandT != null)
        {
            var p = _bandT.localPosition;
            // PingPong over 0..1 shifted by -0.5 and scaled by 0.9 gives -0.45..+0.45 of the visor
            // height, one pass every 12.5 seconds.
            p.y = (Mathf.PingPong(Time.unscaledTime * 0.08f, 1f) - 0.5f) * 0.9f;
            _bandT.localPosition = p;
        }
    }

    // --- helpers called from Tick ---

    private static void EnsureVisor()
    {
        Shader sh = Shader.Find("Sprites/Default");
        if (sh == null) sh = Shader.Find("Unlit/Transparent");
        // With neither shader available no visor is built and EnsureVisor runs again next Tick.
        if (sh == null) return;

        _visor = new GameObject("[Examination] NvgVisor");
        // HideAndDontSave keeps the visor out of the hierarchy and across scene loads; it is never
        // destroyed here.
        _visor.hideFlags = HideFlags.HideAndDontSave;

        var vigGO = new GameObject("Vignette");
        vigGO.hideFlags = HideFlags.HideAndDontSave;
        vigGO.transform.SetParent(_visor.transform, false);
        vigGO.transform.localPosition = Vector3.zero;
        var vigF = vigGO.AddComponent<MeshFilter>();
        var vigR = vigGO.AddComponent<MeshRenderer>();
        vigR.shadowCastingMode = ShadowCastingMode.Off;
        vigR.receiveShadows = false;
        vigF.mesh = UnitQuad();
        var vigMat = new Material(sh); vigMat.hideFlags = HideFlags.HideAndDontSave;
        // Render queues order the layers: vignette 3989 first, tint, scanlines and band 3990,
        // grain 3991 last on top.
        vigMat.renderQueue = 3989;
        vigMat.mainTexture = VignetteTexture(128);
        vigMat.color = Color.white;
        vigR.material = vigMat;

        var tintGO = new GameObject("Tint");
        tintGO.hideFlags = HideFlags.HideAndDontSave;
        tintGO.transform.SetParent(_visor.transform, false);
        // Small z offsets separate the layers, stacking vignette, tint, scanlines, band and grain
        // in that order away from the head.
        tintGO.transform.localPosition = new Vector3(0f, 0f, 0.001f);
        var tintF = tintGO.AddComponent<MeshFilter>();
        var tintR = tintGO.AddComponent<MeshRenderer>();
        tintR.shadowCastingMode = ShadowCastingMode.Off;
        tintR.receiveShadows = false;
        tintF.mesh = UnitQuad();
        _tintMat = new Material(sh);
        _tintMat.hideFlags = HideFlags.HideAndDontSave;
        _tintMat.renderQueue = 3990;
        _tintMat.mainTexture = Texture2D.whiteTexture;
        // Overwritten by ApplyTint at the end of this method.
        _tintMat.color = new Color(1f, 1f, 1f, 0.09f);
        tintR.material = _tintMat;

        // Scanlines parented to the visor: an 8px texture tiled 240 times across it.
        var scanGO = new GameObject("Scanlines");
        scanGO.hideFlags = HideFlags.HideAndDontSave;
        scanGO.transform.SetParent(_visor.transform, false);
        scanGO.transform.localPosition = new Vector3(0f, 0f, 0.0015f);
        var scanF = scanGO.AddComponent<MeshFilter>();
        var scanR = scanGO.AddComponent<MeshRenderer>();
        scanR.shadowCastingMode = ShadowCastingMode.Off;
        scanR.receiveShadows = false;
        var scanMesh = UnitQuad();
        // UVs of 240 with Repeat wrap draw the 8px texture 240 times per side.
        scanMesh.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(240f, 0f),
            new Vector2(0f, 240f), new Vector2(240f, 240f),
        };
        scanF.mesh = scanMesh;
        var scanMat = new Material(sh); scanMat.hideFlags = HideFlags.HideAndDontSave;
        scanMat.renderQueue = 3990;
        scanMat.mainTexture = ScanlineTexture(8);
        scanMat.color = new Color(1f, 1f, 1f, 0.55f);
        scanR.material = scanMat;

        // Fine flickering noise over the tint: greyscale, its alpha is set per frame in Tick.
        var grainGO = new GameObject("Grain");
        grainGO.hideFlags = HideFlags.HideAndDontSave;
        grainGO.transform.SetParent(_visor.transform, false);
        grainGO.transform.localPosition = new Vector3(0f, 0f, 0.002f);
        var grainF = grainGO.AddComponent<MeshFilter>();
        var grainR = grainGO.AddComponent<MeshRenderer>();
        grainR.shadowCastingMode = ShadowCastingMode.Off;
        grainR.receiveShadows = false;
        _grainMesh = UnitQuad();
        grainF.mesh = _grainMesh;
        // Kept in a field so Tick can rewrite the same array each jump.
        _grainUv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
        _grainMesh.uv = _grainUv;
        _grainMat = new Material(sh); _grainMat.hideFlags = HideFlags.HideAndDontSave;
        _grainMat.renderQueue = 3991;
        _grainMat.mainTexture = NoiseTexture(512);
        _grainMat.color = new Color(1f, 1f, 1f, 0.09f);
        grainR.material = _grainMat;

        // Sweeping light band, moved in Tick: a thin, faint white strip.
        var bandGO = new GameObject("SweepBand");
        bandGO.hideFlags = HideFlags.HideAndDontSave;
        bandGO.transform.SetParent(_visor.transform, false);
        bandGO.transform.localPosition = new Vector3(0f, 0f, 0.0018f);
        bandGO.transform.localScale = new Vector3(1f, 0.055f, 1f);
        var bandF = bandGO.AddComponent<MeshFilter>();
        var bandR = bandGO.AddComponent<MeshRenderer>();
        bandR.shadowCastingMode = ShadowCastingMode.Off;
        bandR.receiveShadows = false;
        bandF.mesh = UnitQuad();
        _bandMat = new Material(sh); _bandMat.hideFlags = HideFlags.HideAndDontSave;
        _bandMat.renderQueue = 3990;
        _bandMat.mainTexture = Texture2D.whiteTexture;
        _bandMat.color = new Color(1f, 1f, 1f, 0.05f);
        bandR.material = _bandMat;
        _bandT = bandGO.transform;

        // Applies the current Mode to the new materials; changing Mode later needs another
        // ApplyTint call.
        ApplyTint();
        // Matches the visor to _on, so a build while off leaves it hidden.
        _visor.SetActive(_on);
    }

    public static void ApplyTint()
    {
        Color tint; Color grain;
        switch (Mode)
        {
            case ColorMode.Green:
                tint = new Color(0.42f, 1f, 0.5f, 0.15f);
                grain = new Color(0.55f, 1f, 0.6f, 0.15f);
                break;
            case ColorMode.Red:
                tint = new Color(1f, 0.38f, 0.38f, 0.15f);
                grain = new Color(1f, 0.52f, 0.52f, 0.15f);
                break;
            case ColorMode.Blue:
                tint = new Color(0.45f, 0.65f, 1f, 0.15f);
                grain = new Color(0.6f, 0.75f, 1f, 0.15f);
                break;
            case ColorMode.Amber:
                tint = new Color(1f, 0.72f, 0.3f, 0.16f);
                grain = new Color(1f, 0.8f, 0.45f, 0.16f);
                break;
            default:
                tint = new Color(1f, 1f, 1f, 0.13f);
                grain = new Color(1f, 1f, 1f, 0.09f);
                break;
        }
        // Only grain's alpha is kept as a base; its colour is set once here and Tick only changes
        // alpha.
        _grainBaseA = grain.a;
        _tintBase = tint;
        if (_tintMat != null) _tintMat.color = tint;
        if (_grainMat != null) _grainMat.color = grain;
    }

    private static Mesh UnitQuad()
    {
        var mesh = new Mesh();
        mesh.hideFlags = HideFlags.HideAndDontSave;
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
            new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
        };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        // Two triangles over vertices 0-3; the winding decides which side faces the camera.
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        // Oversized bounds keep the quad from being frustum-culled, since Tick scales and moves it
        // every frame.
        mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1000f);
        return mesh;
    }

    private static Texture2D VignetteTexture(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        var pix = new Color32[size * size];
        float centre = size * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres mapped to -1..1, so dist is 1 at the edge midpoints and about 1.41
                // at the corners.
                float nx = (x + 0.5f - centre) / centre, ny = (y + 0.5f - centre) / centre;
                float dist = Mathf.Sqrt(nx * nx + ny * ny);
                // Clear in the middle; darkening begins at 0.52 of the radius and
                // eases up to 85% black towards the corners.
                float dark = Mathf.Clamp01((dist - 0.52f) / 0.50f);
                dark = dark * dark * 0.85f;
                pix[y * size + x] = new Color32(0, 0, 0, (byte)(dark * 255));
            }
        }
        tex.SetPixels32(pix);
        tex.Apply(false, false);
        return tex;
    }

    // Horizontal scanlines: the first row ~25% black, the rest transparent.
    // Tiled across the visor via UV scaling at the call site.
    private static Texture2D ScanlineTexture(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        var pix = new Color32[size * size];
        for (int i = 0; i < pix.Length; i++) pix[i] = new Color32(0, 0, 0, 0);
        // One dark row in 8 gives one line per 8px tile.
        for (int x = 0; x < size; x++) pix[0 * size + x] = new Color32(0, 0, 0, 64);
        tex.SetPixels32(pix);
        tex.Apply(false, false);
        return tex;
    }

    // Random greyscale noise with random alpha for the grain layer.
    private static Texture2D NoiseTexture(int size)
    {
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.hideFlags = HideFlags.HideAndDontSave;
        tex.wrapMode = TextureWrapMode.Repeat;
        tex.filterMode = FilterMode.Bilinear;
        var pix = new Color32[size * size];
        for (int i = 0; i < pix.Length; i++)
        {
            // Range with int arguments excludes the upper bound, so values span 110..254 and alpha
            // 0..254.
            byte g = (byte)UnityEngine.Random.Range(110, 255);
            byte a = (byte)(UnityEngine.Random.Range(0, 255));
            pix[i] = new Color32(g, g, g, a);
        }
        tex.SetPixels32(pix);
        tex.Apply(false, false);
        return tex;
    }

    // Reflection resolve of MelonLoader.MelonHandler.Mods + FullbrightToggle instance.
    private static bool Resolve()
    {
        // Resolution runs once; later calls report the first outcome without searching again.
        if (_resolved) return _enable != null;
        _resolved = true;
        try
        {
            var handlerType = typeof(MelonMod).Assembly.GetType("MelonLoader.MelonHandler");
            var mods = handlerType?.GetProperty("Mods", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as System.Collections.IEnumerable;
            if (mods == null) return false;
            foreach (var mod in mods)
            {
                if (mod == null) continue;
                var modType = mod.GetType();
                if (modType.FullName != "NicebudArmMod.FullbrightToggle") continue;
                _enable = modType.GetMethod("EnableFullbright", BindingFlags.Instance | BindingFlags.NonPublic);
                _disable = modType.GetMethod("DisableFullbright", BindingFlags.Instance | BindingFlags.NonPublic);
                _fullbright = mod;
                // Success needs both methods; if only one is found, that one is still kept and may
                // be invoked by SetEnabled.
                return _enable != null && _disable != null;
            }
        }
        catch (Exception e)
        {
            Main.Instance?.LoggerInstance.Warning("Examination: fullbright resolve failed: " + e.Message);
        }
        return false;
    }
}
// ---------------------------------------------------------------------------
// Shared player resolution: one place that knows how to find the local rig and
// its head, through BoneLib.Player.
// ---------------------------------------------------------------------------
public static class LocalPlayer
{
    private static PropertyInfo _rigProp;

    public static Transform Head => BoneLib.Player.Head;

    public static Il2CppSLZ.Marrow.RigManager RigManager
    {
        get
        {
            try
            {
                // BoneLib's RigManager property, looked up once by reflection.
                if (_rigProp == null)
                    _rigProp = typeof(BoneLib.Player).GetProperty("RigManager", BindingFlags.Public | BindingFlags.Static);
                // A missing property or failed cast gives null instead of throwing.
                return _rigProp != null ? (Il2CppSLZ.Marrow.RigManager)_rigProp.GetValue(null) : null;
            }
            catch { return null; }
        }
    }
}
