using UnityEngine;

namespace Examination
{
    /// <summary>Tiny floating name labels above the Role-assignment NPCs, named by the class tag of each NPC.
    /// The plate is a flat text-as-geometry mesh (<see cref="Minimap.BuildFontAtlas"/>) billboarded towards
    /// the camera and placed at a fixed spot above the head each frame. Read-only — it names, it does not assign.</summary>
    public static class Nametags
    {
        private static float _nextScan;
        private static Transform _playerTag;      // your own floating class tag while locked, blank otherwise
        private static string _playerTagShown;    // the class id the player tag was last built for
        private static readonly System.Collections.Generic.List<UnityEngine.GameObject> Npcs = new System.Collections.Generic.List<UnityEngine.GameObject>();
        private static readonly System.Collections.Generic.List<Transform> Heads = new System.Collections.Generic.List<Transform>();
        private static readonly System.Collections.Generic.List<Transform> Tags = new System.Collections.Generic.List<Transform>();
        private static Camera _cam;
        private static float _nextCam;
        private static Texture2D _tagAtlas;  // one shared letters atlas for every tag

        public static void Update()
        {
            if (LocalPlayer.RigManager == null) return;
            // Every 12 seconds all NPC tags are destroyed and rebuilt, so class changes and new or
            // removed NPCs show up within that interval.
            if (Time.unscaledTime >= _nextScan) { _nextScan = Time.unscaledTime + 12f; Scan(); }
            // Camera.main is looked up at most every 2 seconds while no camera is cached, not
            // every frame.
            if (_cam == null && Time.unscaledTime >= _nextCam) { _nextCam = Time.unscaledTime + 2f; _cam = Camera.main; }
            UpdatePlayerTag();
            Camera cam = _cam;
            for (int i = 0; i < Npcs.Count; i++)
            {
                GameObject npc = Npcs[i];
                // Npcs, Heads and Tags are parallel lists: Scan adds to all three together, so one
                // index names the same NPC, its head and its tag.
                Transform tag = Tags[i];
                // A destroyed NPC or tag is skipped rather than removed, which keeps the lists in
                // step until the next Scan.
                if (npc == null || tag == null) continue;
                // An inactive NPC has its tag hidden rather than destroyed, so the tag comes back
                // when the NPC is active again.
                if (!npc.activeInHierarchy) { tag.gameObject.SetActive(false); continue; }
                tag.gameObject.SetActive(true);
                Transform head = Heads[i];
                // With no head transform, the NPC root is used, so the tag sits 0.5 above the root
                // instead.
                Vector3 pos = head != null ? head.position : npc.transform.position;
                pos.y += 0.5f;
                tag.position = pos;   // fixed world spot rather than parenting
                if (cam != null)
                    tag.rotation = Quaternion.LookRotation(tag.position - cam.transform.position);
            }
        }

        // ---- the local player's own name badge: floats over you the whole match once you've Locked In, ---
        // ---- vanishes when the match resets. ---------------------------------------------------------------
        private static void UpdatePlayerTag()
        {
            string classId = ClassSelection.LockedClass;
            if (string.IsNullOrEmpty(classId))
            {
                // A cleared lock destroys the plate and forgets the id, so the next lock always
                // builds a fresh one.
                if (_playerTag != null) { DestroyTag(_playerTag); _playerTag = null; _playerTagShown = null; }
            }
            else
            {
                if (_playerTag == null || _playerTagShown != classId)
                {
                    if (_playerTag != null) { DestroyTag(_playerTag); _playerTag = null; }
                    // The shown id is recorded before the lookup, so the plate is rebuilt only
                    // when the id changes or no plate exists.
                    _playerTagShown = classId;
                    ClassDef def = Data.Classes.Find(delegate(ClassDef c) { return c.Id == classId; });
                    // An unknown class or an empty tag leaves the player without a plate.
                    if (def == null || string.IsNullOrEmpty(def.Tag)) return;
                    // This default colour is used when TagColor is empty or does not parse.
                    Color color = new Color(0.75f, 0.15f, 0.12f, 1f);
                    if (!string.IsNullOrEmpty(def.TagColor))
                    {
                        Color c;
                        if (ColorShim.TryParseHtml(def.TagColor, out c)) color = c;
                    }
                    _playerTag = BuildTag("[" + def.Tag + "]", color);
                }
                if (_playerTag != null && LocalPlayer.Head != null)
                {
                    Vector3 pos = LocalPlayer.Head.position;
                    pos.y += 0.5f;
                    _playerTag.position = pos;
                    Camera cam = _cam;
                    if (cam != null)
                        _playerTag.rotation = Quaternion.LookRotation(_playerTag.position - cam.transform.position);
                }
            }
        }

        // ---- one tag per NPC that has a class with a tag ---------------------------------------------------
        private static void Scan()
        {
            ClearTags();
            try
            {
                var npcs = Teams.AllNpcs();
                for (int i = 0; i < npcs.Count; i++)
                {
                    GameObject npc = npcs[i];
                    if (npc == null) continue;
                    string classId = Teams.ClassOfNpc(npc);
                    if (string.IsNullOrEmpty(classId)) continue;
                    ClassDef def = Data.Classes.Find(delegate(ClassDef c) { return c.Id == classId; });
                    if (def == null || string.IsNullOrEmpty(def.Tag)) continue;
                    Color color = new Color(0.75f, 0.15f, 0.12f, 1f);
                    if (!string.IsNullOrEmpty(def.TagColor))
                    {
                        Color c;
                        if (ColorShim.TryParseHtml(def.TagColor, out c)) color = c;
                    }
                    // All three lists are added to only here, after every check has passed, so an
                    // exception partway through the scan leaves them the same length.
                    Npcs.Add(npc);
                    Heads.Add(Teams.HeadOf(npc));
                    Tags.Add(BuildTag("[" + def.Tag + "]", color));
                }
            }
            catch (System.Exception e)
            {
                Main.Instance?.LoggerInstance.Warning("Examination: nametag scan failed: " + e.Message);
            }
        }

        private static void ClearTags()
        {
            for (int i = 0; i < Tags.Count; i++)
                if (Tags[i] != null) DestroyTag(Tags[i]);   // the shared atlas is kept for the next tags
            Tags.Clear(); Npcs.Clear(); Heads.Clear();
        }

        // A tag's own mesh and material go with it; the engine would keep them loaded.
        private static void DestroyTag(Transform tag)
        {
            Object.Destroy(tag.GetComponent<MeshFilter>().sharedMesh);
            Object.Destroy(tag.GetComponent<MeshRenderer>().sharedMaterial);
            Object.Destroy(tag.gameObject);
        }

        // ---- text-as-geometry: one quad per character, laid out left to right and centred horizontally, each
        // quad mapped to its cell of a one-row letters atlas. Unlit material, shadows off. ------------------
        private static Transform BuildTag(string text, Color color)
        {
            Shader shader = Shader.Find("Sprites/Default");
            // Fallback shader used when Sprites/Default cannot be found.
            if (shader == null) shader = Shader.Find("Unlit/Transparent");
            var go = new GameObject("ClassNametag");
            // HideAndDontSave objects are not unloaded with the scene, so tags last until
            // ClearTags or UpdatePlayerTag destroys them.
            go.hideFlags = HideFlags.HideAndDontSave;
            var mf = go.AddComponent<MeshFilter>();
            var mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            int n = text.Length;
            var verts = new Vector3[n * 4];
            var uvs = new Vector2[n * 4];
            var cols = new Color[n * 4];
            var tris = new int[n * 6];
            string glyphs = "ABCDEFGHIKLMNOPRSTUVWXY0123456789[]-/>:%!,._ ╔═╗║╚╝";
            const float cellW = 0.055f, cellH = 0.077f;
            // Each glyph takes an equal 1/length slice of the one-row atlas, so the glyph order
            // here must match the order passed to BuildFontAtlas.
            float u = 1f / glyphs.Length;   // one atlas cell per glyph
            float x = 0f;
            for (int i = 0; i < n; i++)
            {
                int id = glyphs.IndexOf(text[i]);
                // Characters not in the glyph string fall back to the last glyph.
                if (id < 0) id = glyphs.Length - 1;
                int v = i * 4;
                verts[v] = new Vector3(x, 0f, 0f); verts[v + 1] = new Vector3(x + cellW, 0f, 0f);
                verts[v + 2] = new Vector3(x, cellH, 0f); verts[v + 3] = new Vector3(x + cellW, cellH, 0f);
                uvs[v] = new Vector2(id * u, 1f); uvs[v + 1] = new Vector2((id + 1) * u, 1f);
                uvs[v + 2] = new Vector2(id * u, 0f); uvs[v + 3] = new Vector2((id + 1) * u, 0f);
                cols[v] = color; cols[v + 1] = color; cols[v + 2] = color; cols[v + 3] = color;
                int t = i * 6;
                tris[t] = v;     tris[t + 1] = v + 2; tris[t + 2] = v + 1;
                tris[t + 3] = v + 2; tris[t + 4] = v + 3; tris[t + 5] = v + 1;
                // The step per character is the cell width plus a 0.009 gap.
                x += cellW + 0.009f;
            }
            // x now holds the full width plus one trailing gap. For "[AB]", 4 × 0.064 = 0.256,
            // minus 0.009 gives a width of 0.247, and every vertex then shifts left by 0.1235 to
            // centre the text.
            float width = x - 0.009f;
            for (int i = 0; i < verts.Length; i++) { Vector3 pv = verts[i]; pv.x -= width * 0.5f; verts[i] = pv; }
            var mesh = new Mesh();
            mesh.hideFlags = HideFlags.HideAndDontSave;
            mesh.vertices = verts; mesh.uv = uvs; mesh.triangles = tris; mesh.colors = cols;
            // The oversized bounds keep the plate from being frustum-culled.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1000f);   // never frustum-culled away
            mf.mesh = mesh;
            var mat = new Material(shader);
            mat.hideFlags = HideFlags.HideAndDontSave;
            // The atlas is built once and shared by all tags. ClearTags never destroys it.
            if (_tagAtlas == null)
            {
                _tagAtlas = Minimap.BuildFontAtlas(glyphs, Minimap.BootRows, 64,
                    2.4f, 1.05f, false, 6);
                _tagAtlas.hideFlags = HideFlags.HideAndDontSave;
            }
            mat.mainTexture = _tagAtlas;
            mr.material = mat;
            return go.transform;
        }
    }
}
