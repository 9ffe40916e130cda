// Stand-in for Risk of Rain 2's utilities, effects, screen shake and layers (the real game can't be had here).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class Util
    {
        static uint nextSoundId;

        // Nothing is heard here: a sound gets an id and is done.
        public static uint PlaySound(string soundString, GameObject gameObject) => On.RoR2.Util.Call_PlaySound_string_GameObject(soundString, gameObject, PlaySoundCore);
        static uint PlaySoundCore(string soundString, GameObject gameObject) => string.IsNullOrEmpty(soundString) ? 0u : ++nextSoundId;

        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) =>
            On.RoR2.Util.Call_PlayAttackSpeedSound(soundString, gameObject, attackSpeedStat, PlayAttackSpeedSoundCore);
        static uint PlayAttackSpeedSoundCore(string soundString, GameObject gameObject, float attackSpeedStat) => PlaySoundCore(soundString, gameObject);

        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) => NetworkIdentity.Find(networkInstanceId);
    }

    public enum EffectIndex { Invalid = -1 }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public string prefabName => prefab ? prefab.name : null;
    }

    public static class EffectCatalog
    {
        static readonly List<EffectDef> defs = new List<EffectDef>();
        public static int effectCount => defs.Count;
        public static EffectDef GetEffectDef(EffectIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;

        public static EffectIndex FindEffectIndexFromPrefab(GameObject prefab)
        {
            for (int i = 0; i < defs.Count; i++) if (defs[i].prefab == prefab && prefab) return (EffectIndex)i;
            return EffectIndex.Invalid;
        }

        public static EffectIndex Register(GameObject prefab)
        {
            var found = FindEffectIndexFromPrefab(prefab);
            if (found != EffectIndex.Invalid || !prefab) return found;
            defs.Add(new EffectDef { prefab = prefab, index = (EffectIndex)defs.Count });
            return (EffectIndex)(defs.Count - 1);
        }
    }

    public class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    // Effects are seen, not simulated: one is placed where asked and goes away after a moment.
    public static class EffectManager
    {
        /// <summary>
        /// The transmit argument is ignored and nothing goes over the network, unlike the game,
        /// which sends the effect to clients when transmit is true. Every effect here is also
        /// destroyed after a fixed two seconds.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            var go = Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            go.transform.localScale = Vector3.one * effectData.scale;
            Object.Destroy(go, 2f);
        }
    }

    public struct Wave
    {
        public float amplitude;
        public float frequency;
        public float cycleOffset;
    }

    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration;
        public float radius;

        /// <summary>
        /// Nothing shakes in this stub: no camera reads the wave, and
        /// scaleShakeRadiusWithLocalScale is ignored. In the game, cameras near the emitter shake.
        /// </summary>
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var s = go.AddComponent<ShakeEmitter>();
            s.wave = wave;
            s.duration = duration;
            s.radius = radius;
            Destroy(go, duration);
            return s;
        }
    }

    public struct LayerIndex
    {
        public int intVal;
        public int mask => 1 << intVal;

        public static readonly LayerIndex defaultLayer = new LayerIndex { intVal = 0 };
        public static readonly LayerIndex ignoreRaycast = new LayerIndex { intVal = 2 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 8 };
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
    }
}
