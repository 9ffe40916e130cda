/*
 * Rebinds a body's skins to its own model. Each SkinDef on the model's ModelSkinController is
 * replaced with a fresh SkinDef whose renderers, object activations and mesh replacements are
 * found again inside that model, by relative path or else by name. Entries that cannot be resolved
 * are dropped. The new array is shared with display-prefab controllers that hold the same number
 * of skins, and any exception is logged while the originals are kept.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace PokeTrainer
{
    public static class SkinRebuild
    {
        public static void Run(GameObject bodyPrefab, GameObject displayPrefab)
        {
            try
            {
                ModelLocator loc = bodyPrefab ? bodyPrefab.GetComponent<ModelLocator>() : null;
                Transform model = loc ? loc.modelTransform : null;
                ModelSkinController msc = model ? model.GetComponent<ModelSkinController>() : null;
                // No locator, model, controller or skins means there is nothing to rebuild.
                if (!msc || msc.skins == null || msc.skins.Length == 0) return;

                var old = msc.skins;
                var fresh = new SkinDef[old.Length];
                int rebuilt = 0;
                for (int i = 0; i < old.Length; i++)
                {
                    // Null slots stay null so skin indexes keep their positions; each non-null
                    // skin is copied, and rebuilt counts those copies.
                    fresh[i] = old[i] ? Copy(old[i], model) : old[i];
                    if (!ReferenceEquals(fresh[i], old[i])) rebuilt++;
                }
                // Assigned only after every Copy has succeeded, so an exception inside Copy leaves
                // the original array in place.
                msc.skins = fresh;
                // Display controllers get the same array only when their skin count matches,
                // because skins are chosen by index.
                if (displayPrefab)
                    foreach (var dmsc in displayPrefab.GetComponentsInChildren<ModelSkinController>(true))
                        if (dmsc.skins != null && dmsc.skins.Length == fresh.Length)
                            dmsc.skins = fresh;
                Plugin.Log.LogInfo("Rebuilt " + rebuilt + " trainer skins on our own model.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Skin rebuild failed (keeping originals): " + e);
            }
        }

        static SkinDef Copy(SkinDef old, Transform model)
        {
            Transform oldRoot = old.rootObject ? old.rootObject.transform : null;
            // Skin data comes from skinDefParams, else from optimizedSkinDefParams; with neither,
            // the SkinDef's own arrays are read.
            SkinDefParams p = old.skinDefParams ? old.skinDefParams : old.optimizedSkinDefParams;

            var ri = new List<CharacterModel.RendererInfo>();
            var src = p ? p.rendererInfos : old.rendererInfos;
            if (src == null) src = new CharacterModel.RendererInfo[0];
            foreach (var r in src)
            {
                Renderer mapped = Map<Renderer>(r.renderer, oldRoot, model);
                if (!mapped) continue;
                var x = r; x.renderer = mapped; ri.Add(x);
            }
            var acts = new List<SkinDef.GameObjectActivation>();
            // The SkinDef's own list is read only when there is no params object or it has no list
            // of its own; the two lists are never merged. Mesh replacements below follow the same
            // rule.
            if (p && p.gameObjectActivations != null)
                foreach (var a in p.gameObjectActivations)
                {
                    if (a.spawnPrefabOnModelObject) continue; // prefab spawns are off the model
                    Transform to = Map<Transform>(a.gameObject ? a.gameObject.transform : null, oldRoot, model);
                    if (to) acts.Add(new SkinDef.GameObjectActivation { gameObject = to.gameObject, shouldActivate = a.shouldActivate });
                }
            else if (old.gameObjectActivations != null)
                foreach (var a in old.gameObjectActivations)
                {
                    Transform to = Map<Transform>(a.gameObject ? a.gameObject.transform : null, oldRoot, model);
                    if (to) acts.Add(new SkinDef.GameObjectActivation { gameObject = to.gameObject, shouldActivate = a.shouldActivate });
                }
            var mr = new List<SkinDef.MeshReplacement>();
            if (p && p.meshReplacements != null)
                foreach (var m in p.meshReplacements)
                {
                    Renderer to = Map<Renderer>(m.renderer, oldRoot, model);
                    // A replacement is kept only if it has a mesh and its renderer maps into our
                    // model.
                    if (to && m.mesh) mr.Add(new SkinDef.MeshReplacement { renderer = to, mesh = m.mesh });
                }
            else if (old.meshReplacements != null)
                foreach (var m in old.meshReplacements)
                {
                    Renderer to = Map<Renderer>(m.renderer, oldRoot, model);
                    if (to && m.mesh) mr.Add(new SkinDef.MeshReplacement { renderer = to, mesh = m.mesh });
                }

            var s = ScriptableObject.CreateInstance<SkinDef>();
            s.name = old.name + "_PokeMaster";
            s.icon = old.icon; s.nameToken = old.nameToken;
            s.unlockableDef = old.unlockableDef; s.unlockableName = old.unlockableName;
            // With no base skins the copy inherits nothing, and projectile-ghost and minion
            // replacements are not carried over.
            s.baseSkins = new SkinDef[0];
            s.rootObject = model.gameObject;
            s.rendererInfos = ri.ToArray();
            s.gameObjectActivations = acts.ToArray();
            s.meshReplacements = mr.ToArray();
            s.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0];
            s.minionSkinReplacements = new SkinDef.MinionSkinReplacement[0];
            return s;
        }

        /// <summary>Map a component from the donor tree onto the same path in ours; fall back to a name match.</summary>
        static T Map<T>(Component thing, Transform theirRoot, Transform ours) where T : Component
        {
            if (!thing) return null;
            Transform t = thing.transform;
            // IsChildOf is also true for ours itself, so anything already in our tree is used as
            // it is.
            if (t.IsChildOf(ours)) return t.GetComponent<T>();

            Transform copy = null;
            if (theirRoot && t.IsChildOf(theirRoot))
            {
                var path = new List<string>();
                Transform w = t;
                while (w && w != theirRoot) { path.Add(w.name); w = w.parent; }
                path.Reverse();
                // An empty path means the donor root itself, which maps to our model root;
                // otherwise Find follows the slash-joined names down from our root.
                copy = path.Count == 0 ? ours : ours.Find(string.Join("/", path));
            }
            // The fallback takes the first transform with the same name anywhere under our model,
            // inactive ones included.
            if (!copy)
                foreach (Transform c in ours.GetComponentsInChildren<Transform>(true))
                    if (c.name == t.name) { copy = c; break; }
            if (!copy) return null;
            return copy.GetComponent<T>();        // may be null by design
        }
    }
}
