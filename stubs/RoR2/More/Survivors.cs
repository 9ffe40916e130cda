// Stand-in for Risk of Rain 2's survivors and skins (SurvivorDef/SurvivorCatalog, SkinDef, SkinDefParams, SkinCatalog,
// ModelSkinController, UnlockableDef); the real game can't be had here.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class SurvivorCatalog
    {
        /// <summary>
        /// Only survivors added through R2API are listed here, whereas the game's catalog also
        /// holds its own survivors.
        /// </summary>
        public static IEnumerable<SurvivorDef> allSurvivorDefs => R2API.ContentAddition.SurvivorDefs;
    }

    public class UnlockableDef : ScriptableObject { }

    public enum AsyncReferenceHandleUnloadType { AtWill, OnSceneUnload, Preload, NeverUnload }

    public class SkinDefParams : ScriptableObject
    {
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
            public GameObject spawnPrefabOnModelObject;
        }

        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public SkinDef.MeshReplacement[] meshReplacements;
    }

    public class SkinDef : ScriptableObject
    {
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        public struct ProjectileGhostReplacement { }
        public struct MinionSkinReplacement { }

        public Sprite icon;
        public string nameToken;
        public UnlockableDef unlockableDef;
        public string unlockableName;
        public SkinDef[] baseSkins;
        public GameObject rootObject;
        public SkinDefParams skinDefParams;
        public SkinDefParams optimizedSkinDefParams;
        public CharacterModel.RendererInfo[] rendererInfos;
        public GameObjectActivation[] gameObjectActivations;
        public MeshReplacement[] meshReplacements;
        public ProjectileGhostReplacement[] projectileGhostReplacements;
        public MinionSkinReplacement[] minionSkinReplacements;

        // Switches the skin's objects on or off and swaps its meshes.
        public void Apply(GameObject model)
        {
            var p = skinDefParams ? skinDefParams : optimizedSkinDefParams;
            if (p && p.gameObjectActivations != null)
                foreach (var a in p.gameObjectActivations)
                    if (a.gameObject && !a.spawnPrefabOnModelObject) a.gameObject.SetActive(a.shouldActivate);
            if (gameObjectActivations != null)
                foreach (var a in gameObjectActivations)
                    if (a.gameObject) a.gameObject.SetActive(a.shouldActivate);
            foreach (var m in (p && p.meshReplacements != null ? p.meshReplacements : meshReplacements) ?? new MeshReplacement[0])
                if (m.renderer is SkinnedMeshRenderer smr) smr.sharedMesh = m.mesh;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length) return;
            if (skins[skinIndex]) skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }

        /// <summary>
        /// The skin is applied at once, before the first yield, and no asset is loaded over later
        /// frames as the game does.
        /// </summary>
        public IEnumerator ApplySkinAsync(int skinIndex, AsyncReferenceHandleUnloadType unloadType)
        {
            ApplySkin(skinIndex);
            yield break;
        }
    }

    public static class SkinCatalog
    {
        public static SkinDef[] GetBodySkinDefs(BodyIndex bodyIndex)
        {
            var prefab = BodyCatalog.GetBodyPrefab(bodyIndex);
            var locator = prefab ? prefab.GetComponent<ModelLocator>() : null;
            var msc = locator && locator.modelTransform ? locator.modelTransform.GetComponent<ModelSkinController>() : null;
            return msc ? msc.skins : new SkinDef[0];
        }
    }
}
