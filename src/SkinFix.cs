using System;
using System.Collections.Generic;
using UnityEngine;
using RoR2;

namespace PokeTrainer
{
    /// <summary>
    /// Re-asserts the equipped skin's object activations on this model for a short window after
    /// every skin change.
    /// </summary>
    public class SkinFix : MonoBehaviour
    {
        ModelSkinController msc;
        /// <summary>
        /// Starts at a value no valid index takes, so the first LateUpdate always opens a settle
        /// window.
        /// </summary>
        int applied = -2;
        // Skin activations don't always stick after a skin change, so they are
        // enforced every frame for a short window after each change.
        float settleUntil;

        void Awake() { msc = GetComponent<ModelSkinController>(); }

        void LateUpdate()
        {
            // With fewer than two skins there is nothing to choose between, so nothing is
            // enforced.
            if (!msc || msc.skins == null || msc.skins.Length < 2) return;
            int idx = msc.currentSkinIndex;
            if (idx != applied)
            {
                // A new skin was chosen: enforce for a short window after each change only.
                applied = idx;
                // Unscaled time, so pausing or slow motion does not shorten the 1.5 s window.
                settleUntil = Time.unscaledTime + 1.5f;
            }
            if (Time.unscaledTime > settleUntil) return;
            if (idx < 0 || idx >= msc.skins.Length) return;
            // Disabling the component after a failure logs the warning once instead of every
            // frame.
            try { Enforce(idx); }
            catch (Exception e) { Plugin.Log.LogWarning("SkinFix: " + e.Message); enabled = false; }
        }

        void Enforce(int idx)
        {
            // Resolve against OUR copy: it is the one whose transforms this component owns.
            // Every activation is resolved to the transform it points at, so two skins that
            // disagree about which of our objects to show/hide are no longer compared by
            // GameObject reference.
            var active   = new HashSet<Transform>();   // transforms the equipped skin activates
            // Only entries with shouldActivate true count, so an object that skins only ever
            // switch off is never touched here.
            var touched  = new HashSet<Transform>();   // transforms any skin activates
            for (int s = 0; s < msc.skins.Length; s++)
            {
                SkinDef sk = msc.skins[s];
                if (!sk) continue;
                foreach (var pair in Activations(sk))
                {
                    Transform t = Find(sk, pair.Item1);
                    if (!t) continue;
                    if (pair.Item2) touched.Add(t);
                    if (s == idx && pair.Item2) active.Add(t);
                }
            }

            // Show what `idx` activates, hide what only other skins activate.
            foreach (Transform t in touched)
            {
                bool want = active.Contains(t);
                if (t.gameObject.activeSelf != want) t.gameObject.SetActive(want);
            }
        }

        static IEnumerable<Tuple<GameObject, bool>> Activations(SkinDef sk)
        {
            // Prefers skinDefParams, then the optimized params, and always adds the SkinDef's own
            // legacy list as well.
            SkinDefParams p = sk.skinDefParams ? sk.skinDefParams : sk.optimizedSkinDefParams;
            if (p && p.gameObjectActivations != null)
                foreach (var a in p.gameObjectActivations)
                    yield return new Tuple<GameObject, bool>(a.gameObject, a.shouldActivate);
            if (sk.gameObjectActivations != null)
                foreach (var a in sk.gameObjectActivations)
                    yield return new Tuple<GameObject, bool>(a.gameObject, a.shouldActivate);
        }

        /// <summary>
        /// A skin speaks about the *original* body's tree, and our copy has different Transform
        /// instances - so comparing by GameObject reference matches nothing. Walk the speaker's
        /// path instead, fall back to a name match that is unique in *our* tree, or give up
        /// rather than switch off an unrelated object that happens to share a name.
        /// </summary>
        Transform Find(SkinDef sk, GameObject go)
        {
            if (!go) return null;
            // Already inside our tree: use it as it is.
            if (go.transform.IsChildOf(transform)) return go.transform;

            // Built once and kept, including inactive children; children added after the first
            // lookup are not in it. Our root itself maps to the empty path.
            if (byPath == null)
            {
                byPath = new Dictionary<string, Transform>();
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                    byPath[PathOf(t, transform)] = t;
            }

            Transform theirRoot = sk.rootObject ? sk.rootObject.transform : null;
            string rel = (theirRoot && go.transform.IsChildOf(theirRoot)) ? PathOf(go.transform, theirRoot) : null;
            if (rel != null && byPath.TryGetValue(rel, out Transform hit)) return hit;

            Transform byName = null; int n = 0;
            foreach (var kv in byPath)
                if (kv.Value.name == go.name) { byName = kv.Value; n++; }
            // Zero or several matches both give null.
            return n == 1 ? byName : null;
        }

        /// <summary>
        /// Names from just below root down to t, joined with "/". Root itself gives "". If t is not
        /// under root, the walk runs up to the scene root.
        /// </summary>
        static string PathOf(Transform t, Transform root)
        {
            var parts = new List<string>();
            while (t && t != root) { parts.Add(t.name); t = t.parent; }
            parts.Reverse();
            return string.Join("/", parts);
        }

        Dictionary<string, Transform> byPath;

        public static void AddTo(GameObject prefab)
        {
            if (!prefab) return;
            foreach (var msc in prefab.GetComponentsInChildren<ModelSkinController>(true))
                if (!msc.GetComponent<SkinFix>()) msc.gameObject.AddComponent<SkinFix>();
        }
    }
}
