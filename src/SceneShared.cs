/*
 * Loads a few base-game assets through Addressables and provides helpers that turn models into
 * usable visuals: stripping a prefab clone down to its rendering components, moving materials onto
 * the game's standard shader, standing a rig upright, scaling it by renderer bounds and relaxing
 * its arms. Init fills the static shader, icon and model fields and should run before Mat or
 * FixMaterials, which read HgShader; without it Mat falls back to Unity's Standard shader and
 * FixMaterials does nothing. BundleVisual chains FixMaterials, Upright, bounds scaling and a
 * RelaxPose component that calls RelaxArms over its first frames. Ball visuals come from
 * Pokedex.Bundle prefabs by type index, or from a coloured primitive sphere when none load.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace PokeTrainer
{
    /// <summary>Shared base-game assets, resolved once at startup.</summary>
    public static class Assets
    {
        /// <summary>
        /// Null until Init runs; Mat tests it and FixMaterials returns early without it.
        /// </summary>
        public static Shader HgShader;
        public static Sprite MysteryIcon;
        public static GameObject MysteryModel;

        public static void Init()
        {
            // WaitForCompletion blocks on each load in turn, so Init stalls its caller until all
            // three assets are resolved.
            HgShader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            MysteryIcon = Addressables.LoadAssetAsync<Sprite>("RoR2/Base/Common/MiscIcons/texMysteryIcon.png").WaitForCompletion();
            MysteryModel = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Mystery/PickupMystery.prefab").WaitForCompletion();
        }

        /// <summary>
        /// Each call creates a new material, on HgShader or on the built-in Standard shader when
        /// Init has not loaded it, tinted through _Color.
        /// </summary>
        public static Material Mat(Color c)
        {
            var m = new Material(HgShader ? HgShader : Shader.Find("Standard"));
            m.SetColor("_Color", c);
            return m;
        }

        /// <summary>
        /// Any value outside 1 to 4, including 0 and negatives, gets the poke ball red.
        /// </summary>
        public static Color BallColor(int type) =>
            type switch
            {
                1 => new Color(0.20f, 0.45f, 1.00f), // great
                2 => new Color(1.00f, 0.85f, 0.15f), // ultra
                3 => new Color(0.55f, 0.20f, 0.75f), // master
                4 => new Color(0.45f, 0.62f, 0.30f), // safari
                _ => new Color(0.95f, 0.15f, 0.15f), // poke
            };

        /// <summary>Clones an addressable prefab's visual (meshes, skinning, particles and lights
        /// kept, every other component stripped), detached from any parent.</summary>
        public static GameObject CloneVisual(string address)
        {
            GameObject src = null;
            try
            {
                // Load exceptions are swallowed so a bad address reaches the null check below and
                // yields a warning and null instead of throwing.
                src = Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion();
            }
            catch { }
            if (!src)
            {
                Plugin.Log.LogWarning("Visual not found: " + address);
                return null;
            }
            // Instantiating under an inactive holder keeps the clone inactive in the hierarchy, so
            // its scripts do not wake up while they are being stripped.
            var holder = new GameObject("VisualHolder");
            holder.SetActive(false);
            var clone = Object.Instantiate(src, holder.transform);
            clone.name = src.name + "Visual";
            // Several passes: a component another one requires can only go once that one is gone.
            for (int pass = 0; pass < 4; pass++)
            {
                // The component list is fetched again on each pass, so components removed earlier
                // drop out and dependants left over are retried; four passes cover dependency
                // chains up to that depth.
                foreach (var comp in clone.GetComponentsInChildren<Component>(true))
                {
                    // Only the listed types survive; colliders, animators and scripts are all
                    // removed.
                    if (comp && !(comp is Transform) && !(comp is MeshFilter) && !(comp is MeshRenderer)
                        && !(comp is SkinnedMeshRenderer) && !(comp is ParticleSystem)
                        && !(comp is ParticleSystemRenderer) && !(comp is Light))
                        Object.DestroyImmediate(comp);
                }
            }
            // With worldPositionStays false the clone's local position, rotation and scale become
            // its world values, and once outside the inactive holder it is active whenever the
            // source prefab was.
            clone.transform.SetParent(null, false);
            // Destroy is deferred to the end of the frame, but the clone has already left the
            // holder, so it survives.
            Object.Destroy(holder);
            return clone;
        }

        /// <summary>Relaxed grip for model clones: bones are posed straight from their rig names
        /// (LArm/RArm, LForeArm/RForeArm, LHand/RHand), with a bone-cloud fallback that lowers the
        /// most lateral bone chain on each side. Rotation-only.</summary>
        public static void RelaxArms(GameObject go)
        {
            // Bone positions are compared in a body frame built from the root: x is left/right, y
            // up, z front, and bones are rotated so the arm segments point mostly downward.
            var root = go.transform;
            var allT = go.GetComponentsInChildren<Transform>(true);
            // Case-insensitive lookup returning the first match in GetComponentsInChildren order,
            // so a duplicated bone name resolves to the earliest one listed.
            Transform Find(string n) => System.Linq.Enumerable.FirstOrDefault(allT, t => t.name.Equals(n, System.StringComparison.OrdinalIgnoreCase));
            // Lateral axis from Thigh-to-Thigh when both thighs are found, root forward otherwise.
            var forward = Vector3.ProjectOnPlane(root.forward, Vector3.up);
            var lt = Find("LThigh"); var rt = Find("RThigh");
            // For a model facing +z its left thigh sits at -x, d is (-1,0,0) and Cross(up, d) is
            // (0,0,1), so forward comes out as +z.
            if (lt && rt) { var d = Vector3.ProjectOnPlane(lt.position - rt.position, Vector3.up); if (d.sqrMagnitude > 1e-6f) forward = Vector3.Cross(Vector3.up, d.normalized); }
            // Covers a root pointing straight up or down, whose horizontal projection is zero and
            // would make LookRotation degenerate.
            if (forward.sqrMagnitude < 1e-6f) forward = Vector3.forward;
            // toBody maps world offsets into the body frame; fromBody maps body-frame directions
            // back to world.
            var toBody = Quaternion.Inverse(Quaternion.LookRotation(forward.normalized, Vector3.up));
            var fromBody = Quaternion.LookRotation(forward.normalized, Vector3.up);
            Vector3 InBody(Vector3 w) => toBody * (w - root.position);
            bool posed = false;
            foreach (var (s, p) in new[] { (1, "L"), (-1, "R") })
            {
                var b = Find(p + "Arm"); var f = Find(p + "ForeArm"); var h = Find(p + "Hand");
                if (!b || !f || !h) continue;
                // Outward is taken from which side the upper arm actually lies on; the L/R prefix
                // decides only when the bone sits exactly on the centre line.
                float side = Mathf.Sign(InBody(b.position).x); if (side == 0) side = s;
                var v1 = f.position - b.position; var d1 = (fromBody * new Vector3(side * 0.16f, -1f, 0.04f)).normalized;
                // The rotation is pre-multiplied so it acts in world space and only the bone's
                // direction changes; (±0.16, -1, 0.04) points about 9 degrees outward from
                // straight down.
                b.rotation = Quaternion.FromToRotation(v1, d1 * v1.magnitude) * b.rotation;
                // Measured after the upper arm moved, since rotating b also carried f and h; the
                // 0.32 forward component angles the forearm about 18 degrees forward.
                var v2 = h.position - f.position; var d2 = (fromBody * new Vector3(side * 0.05f, -1f, 0.32f)).normalized;
                f.rotation = Quaternion.FromToRotation(v2, d2 * v2.magnitude) * f.rotation;
                posed = true;
            }
            // Named arms take precedence; the bone-cloud fallback runs only when neither side had
            // all three bones.
            if (posed) return;
            // No named arm chain: the skinned bone cloud's lateral-extreme bone per side is taken
            // as the arm tip.
            var cloudSel = new System.Collections.Generic.HashSet<Transform>();
            // The set drops bones shared by several skinned renderers and skips null bone slots.
            foreach (var s in go.GetComponentsInChildren<SkinnedMeshRenderer>(true)) foreach (var b2 in s.bones) if (b2) cloudSel.Add(b2);
            if (cloudSel.Count == 0) foreach (var t in go.GetComponentsInChildren<Transform>(true)) cloudSel.Add(t); // MeshFilter-only model: every transform counts
            float maxX = 0f, maxZ = 0f; // extremes along the body axes (cloud minus root)
            foreach (var c in cloudSel) { var u = InBody(c.position); maxX = Mathf.Max(maxX, Mathf.Abs(u.x)); maxZ = Mathf.Max(maxZ, Mathf.Abs(u.z)); }
            // Example: maxX 0.4 and maxZ 0.6 give 0.6 > 0.5, so z is treated as the lateral axis.
            bool useZ = maxZ > maxX * 1.25f;
            float lat = useZ ? maxZ : maxX;
            // A cloud lying on the root's vertical line has no lateral extent, so nothing is
            // posed.
            if (lat <= 1e-4f) return;
            System.Func<Vector3, float> Lateral = useZ ? (Vector3 v) => v.z : (Vector3 v) => v.x;
            foreach (int s in new[] { -1, 1 })
            {
                Transform tip = null; float big = 0f;
                foreach (var c in cloudSel)
                {
                    // big starts at 0, so a side with no bone past the centre line leaves tip
                    // null.
                    float v = Lateral(InBody(c.position)) * s;
                    if (v > big) { big = v; tip = c; }
                }
                // The tip must reach at least 60% of the widest extent measured across both sides.
                if (!tip || big < lat * 0.6f) continue; // no lateral bone -> no arm on this side
                Transform parent = null;
                // Walks up from the tip to the first bone whose parent lies within 30% of the
                // tip's reach, and rotates that bone; for a tip at 0.5 and a parent at 0.1, 0.1 <
                // 0.15 ends the walk.
                for (var t = tip; t && t.parent && t != root; t = t.parent)
                    if (Lateral(InBody(t.parent.position)) * s < big * 0.3f) { parent = t; break; }
                if (!parent) continue;
                var cur = tip.position - parent.position;
                if (cur.sqrMagnitude < 1e-8f) continue;
                // In body axes a unit vector with |y| above 0.5 is more than 30 degrees from
                // horizontal.
                if (Mathf.Abs((toBody * cur).normalized.y) > 0.5f) continue; // already hanging
                // When useZ swaps the axes, the outward 0.22 tilt moves onto z.
                var off = useZ ? new Vector3(0.06f, -1f, s * 0.22f) : new Vector3(s * 0.22f, -1f, 0.06f);
                var des = (fromBody * off).normalized * cur.magnitude;
                parent.rotation = Quaternion.FromToRotation(cur, des) * parent.rotation;
            }
        }

        /// <summary>
        /// Rotates the whole object so hips-to-head points world up, then yaws it so the
        /// thigh-derived facing points +z; without a Hips or Waist bone and a Head bone nothing
        /// changes.
        /// </summary>
        public static void Upright(GameObject go)
        {
            var all = go.GetComponentsInChildren<Transform>(true);
            Transform F(string n) => System.Linq.Enumerable.FirstOrDefault(all, t => t.name.Equals(n, System.StringComparison.OrdinalIgnoreCase));
            var hips = F("Hips") ?? F("Waist");
            var head = F("Head");
            var lt = F("LThigh"); var rt = F("RThigh");
            if (!hips || !head) return;
            var up = (head.position - hips.position).normalized;
            if (up.sqrMagnitude < 0.5f) return;
            // FromToRotation has no unique axis for opposite vectors, so a model almost exactly
            // upside down (dot below -0.99) is flipped half a turn about z instead.
            var fix = Vector3.Dot(up, Vector3.up) < -0.99f
                ? Quaternion.AngleAxis(180f, Vector3.forward)
                : Quaternion.FromToRotation(up, Vector3.up);
            go.transform.rotation = fix * go.transform.rotation;
            // Thigh positions are read after the first rotation, since children follow the root.
            if (lt && rt)
            {
                var lat = lt.position - rt.position; lat.y = 0f;
                if (lat.sqrMagnitude > 1e-6f)
                {
                    var f0 = Vector3.Cross(Vector3.up, lat.normalized);
                    // The signed angle from the facing to +z about world up, applied as a yaw,
                    // turns the facing onto +z.
                    float ang = Vector3.SignedAngle(f0, Vector3.forward, Vector3.up);
                    go.transform.rotation = Quaternion.AngleAxis(ang, Vector3.up) * go.transform.rotation;
                }
            }
        }

        /// <summary>Body height from the baked mesh vertices: 2nd-percentile to 97th-percentile
        /// height plus a 4% margin. Falls back when there are too few vertices or the result is
        /// not between 40% and 100% of the fallback.</summary>
        public static float BodyHeight(GameObject go, float fallback)
        {
            var ys = new System.Collections.Generic.List<float>();
            try
            {
                // Without includeInactive only active renderers count; skinned meshes are baked in
                // their current pose and static meshes must be readable.
                foreach (var s in go.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (!s.sharedMesh) continue;
                    var baked = new Mesh(); s.BakeMesh(baked);
                    var ltw = s.transform.localToWorldMatrix;
                    foreach (var v in baked.vertices) ys.Add(ltw.MultiplyPoint3x4(v).y);
                    Object.Destroy(baked);
                }
                foreach (var mf in go.GetComponentsInChildren<MeshFilter>())
                {
                    if (!mf.sharedMesh || !mf.sharedMesh.isReadable) continue;
                    var ltw = mf.transform.localToWorldMatrix;
                    foreach (var v in mf.sharedMesh.vertices) ys.Add(ltw.MultiplyPoint3x4(v).y);
                }
            }
            catch { }
            if (ys.Count < 50) return fallback;
            ys.Sort();
            // Example: 1000 heights give lo = ys[20] and hi = ys[970], trimming stray vertices at
            // both ends before the 4% margin.
            float lo = ys[(int)(ys.Count * 0.02f)], hi = ys[(int)(ys.Count * 0.97f)];
            float rel = (hi - lo) * 1.04f;
            // The fallback also caps the result; with fallback 2, a rel of 0.7 is below 0.8, so 2
            // is returned.
            return rel > fallback * 0.4f && rel <= fallback ? rel : fallback;
        }

        /// <summary>Lowest world-space vertex of the baked meshes, or the fallback when there is
        /// none.</summary>
        public static float TrueMinY(GameObject go, float fallback)
        {
            // float.MaxValue marks no vertex seen; unlike BodyHeight there is no minimum count, so
            // a single vertex decides.
            float min = float.MaxValue;
            try
            {
                foreach (var s in go.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    if (!s.sharedMesh) continue;
                    var baked = new Mesh(); s.BakeMesh(baked);
                    var ltw = s.transform.localToWorldMatrix;
                    foreach (var v in baked.vertices) min = Mathf.Min(min, ltw.MultiplyPoint3x4(v).y);
                    Object.Destroy(baked);
                }
                foreach (var mf in go.GetComponentsInChildren<MeshFilter>())
                {
                    if (!mf.sharedMesh || !mf.sharedMesh.isReadable) continue;
                    var ltw = mf.transform.localToWorldMatrix;
                    foreach (var v in mf.sharedMesh.vertices) min = Mathf.Min(min, ltw.MultiplyPoint3x4(v).y);
                }
            }
            catch { }
            return min != float.MaxValue ? min : fallback;
        }

        /// <summary>Turns off back-face culling on every material that supports it.</summary>
        public static void DoubleSided(GameObject go)
        {
            // Editing sharedMaterials changes the material assets themselves, so every other
            // renderer using them is affected too.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                foreach (var m in r.sharedMaterials)
                    if (m && m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
        }

        /// <summary>Moves every material onto the game's standard shader, keeping its texture,
        /// colour and normal map. Effect-like materials get cutout and no culling; fire and flame
        /// ones glow as well.</summary>
        public static void FixMaterials(GameObject go)
        {
            if (!HgShader) return;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var src = mats[i];
                    // Each remaining slot gets a fresh material, so one material used in several
                    // slots is converted once per slot.
                    if (!src || src.shader == HgShader) continue;
                    var m = new Material(HgShader);
                    if (src.HasProperty("_MainTex")) m.SetTexture("_MainTex", src.GetTexture("_MainTex"));
                    if (src.HasProperty("_Color")) m.SetColor("_Color", src.GetColor("_Color"));
                    if (src.HasProperty("_BumpMap") && src.GetTexture("_BumpMap"))
                    {
                        m.SetTexture("_NormalTex", src.GetTexture("_BumpMap"));
                        m.EnableKeyword("FORCE_SPEC");
                    }
                    var lower = src.name.ToLowerInvariant();
                    bool fire = lower.Contains("fire") || lower.Contains("flame");
                    // A render queue of 2450 (Unity's alpha-test queue) or above, or a name
                    // containing fire, flame or eff, selects cutout at 0.3 with culling off.
                    if (src.renderQueue >= 2450 || fire || lower.Contains("eff"))
                    {
                        m.SetFloat("_EnableCutout", 1f);
                        m.EnableKeyword("CUTOUT");
                        m.SetFloat("_Cutoff", 0.3f);
                        m.SetFloat("_Cull", 0f);
                        if (fire)
                        {
                            var tex = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
                            if (tex) m.SetTexture("_EmTex", tex);
                            m.SetColor("_EmColor", new Color(1f, 0.55f, 0.2f));
                            m.SetFloat("_EmPower", 2.2f);
                        }
                    }
                    mats[i] = m;
                }
                // The sharedMaterials getter returns a copy, so writing the array back is what
                // applies the new materials.
                r.sharedMaterials = mats;
            }
        }

        /// <summary>A bundle model, uprighted and uniformly scaled to the given height.
        /// Returns null when the bundle asset is unavailable (callers keep their primitive).</summary>
        public static GameObject BundleVisual(string name, float height)
        {
            if (!Pokedex.Bundle) return null;
            var prefab = Pokedex.Bundle.LoadAsset<GameObject>(name);
            if (!prefab) return null;
            var visual = Object.Instantiate(prefab);
            // DestroyImmediate removes colliders before the caller places the object.
            foreach (var col in visual.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
            FixMaterials(visual);
            Upright(visual);
            var rs = visual.GetComponentsInChildren<Renderer>(true);
            if (rs.Length > 0)
            {
                // Starting from the first renderer's bounds keeps Encapsulate from stretching
                // toward the world origin; bounds are taken after Upright, so 4 units tall with
                // height 1 scales by 0.25.
                var b = rs[0].bounds;
                foreach (var r in rs) b.Encapsulate(r.bounds);
                if (b.size.y > 0.0001f) visual.transform.localScale *= height / b.size.y;
            }
            // Only skinned models get RelaxPose, since RelaxArms works by rotating bones.
            if (visual.GetComponentInChildren<SkinnedMeshRenderer>(true)) visual.AddComponent<RelaxPose>();
            return visual;
        }

        /// <summary>Disables the animators and re-applies the relaxed arms for the first few
        /// frames so a later re-pose still holds.</summary>
        public class RelaxPose : MonoBehaviour
        {
            /// <summary>
            /// With the post-increment the body runs on calls 0 to 3, four frames in all, then the
            /// component disables itself.
            /// </summary>
            int frames;
            void LateUpdate()
            {
                if (frames++ > 3) { enabled = false; return; }
                // LateUpdate follows animation, so the pose set here is what renders; RelaxArms
                // aims bones at fixed directions, so reapplying it on a relaxed pose changes
                // nothing further.
                foreach (var a in GetComponentsInChildren<Animator>(true)) a.enabled = false;
                Assets.RelaxArms(gameObject);
            }
        }

        public static GameObject BallPrefab(int type)
        {
            if (!Pokedex.Bundle) return null;
            // A bundle without the asset falls back to the poke ball visual rather than nothing.
            var name = new[] { "pokeball", "greatball", "ultraball", "masterball" }[type];
            var prefab = Pokedex.Bundle.LoadAsset<GameObject>(name);
            if (!prefab && type > 0) prefab = Pokedex.Bundle.LoadAsset<GameObject>("pokeball");
            return prefab;
        }

        /// <summary>Capture ball visual: the bundle's ball prefab when present, a coloured sphere
        /// with a dark band otherwise. Safari uses its own interactable visual.</summary>
        public static GameObject MakeBallVisual(int type, float size = 0.45f)
        {
            // Safari (4) is handled before BallPrefab, whose name table covers 0 to 3.
            if (type == 4)
            {
                var bh = Interactables.SafariBall(size);
                if (bh) return bh;
                type = 0; // no safari visual: keep the throw through a poke ball
            }
            var prefab = BallPrefab(type);
            if (prefab)
            {
                var v = Object.Instantiate(prefab);
                // Deferred Destroy leaves these colliders in place for the rest of the current
                // frame.
                foreach (var col in v.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
                // Scales so the first renderer's bounds diagonal becomes 1.4 × size; size 0.45
                // with a diagonal of 2 gives a factor of 0.315, and Max(0.01) keeps the divisor
                // positive.
                float unit = v.GetComponentInChildren<Renderer>() ? v.GetComponentInChildren<Renderer>().bounds.size.magnitude : 1f;
                v.transform.localScale *= size * 1.4f / Mathf.Max(0.01f, unit);
                return v;
            }
            // Fallback: a sphere of diameter size, girded by a flattened cylinder 3% wider whose
            // height is 12% of size, each with a new material from Mat.
            var ball = new GameObject("TrainerBallVisual");
            var body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(ball.transform, false);
            body.transform.localScale = Vector3.one * size;
            body.GetComponent<MeshRenderer>().sharedMaterial = Mat(BallColor(type));

            var band = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(band.GetComponent<Collider>());
            band.transform.SetParent(ball.transform, false);
            band.transform.localScale = new Vector3(size * 1.03f, size * 0.06f, size * 1.03f);
            band.GetComponent<MeshRenderer>().sharedMaterial = Mat(new Color(0.1f, 0.1f, 0.1f));
            return ball;
        }
    }
}
