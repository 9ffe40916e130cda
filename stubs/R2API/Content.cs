// Stand-in for R2API's language, prefab, item and content modules (R2API can't be had here).
// What the mod adds is kept in these public lists and tables; the stand-in RoR2 catalogs and
// RoR2.Language read them.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        public static readonly Dictionary<string, string> Strings = new Dictionary<string, string>();
        static readonly HashSet<string> overlaid = new HashSet<string>();

        public static void Add(string key, string value) { if (!overlaid.Contains(key)) Strings[key] = value; }

        // An overlay wins over every plain Add of the same token.
        public static void AddOverlay(string key, string value) { overlaid.Add(key); Strings[key] = value; }
    }

    public static class PrefabAPI
    {
        static GameObject parent;

        // A copy kept under an inactive holder, so it never runs as a live object; Instantiate makes live ones from it.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            if (!parent)
            {
                parent = new GameObject("PrefabAPI Prefabs");
                parent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(parent);
            }
            var clone = UnityEngine.Object.Instantiate(g, parent.transform);
            clone.name = nameToSet;
            if (registerNetwork && !clone.GetComponent<NetworkIdentity>()) clone.AddComponent<NetworkIdentity>();
            return clone;
        }
    }

    public static class ContentAddition
    {
        public static readonly List<GameObject> Bodies = new List<GameObject>();
        public static readonly List<SurvivorDef> SurvivorDefs = new List<SurvivorDef>();
        public static readonly List<SkillDef> SkillDefs = new List<SkillDef>();
        public static readonly List<SkillFamily> SkillFamilies = new List<SkillFamily>();
        public static readonly List<Type> EntityStates = new List<Type>();
        public static readonly List<ItemDef> ItemDefs = new List<ItemDef>();

        public static bool AddBody(GameObject bodyPrefab) => Add(Bodies, bodyPrefab);
        public static bool AddSurvivorDef(SurvivorDef survivorDef) => Add(SurvivorDefs, survivorDef);
        public static bool AddSkillDef(SkillDef skillDef) => Add(SkillDefs, skillDef);
        public static bool AddSkillFamily(SkillFamily skillFamily) => Add(SkillFamilies, skillFamily);

        public static SerializableEntityStateType AddEntityState<T>(out bool wasAdded) where T : EntityState
        {
            wasAdded = Add(EntityStates, typeof(T));
            return new SerializableEntityStateType(typeof(T));
        }

        internal static bool Add<T>(List<T> list, T item)
        {
            if (item == null || list.Contains(item)) return false;
            list.Add(item);
            return true;
        }
    }

    public class CustomItem
    {
        public CustomItem(ItemDef itemDef, ItemDisplayRule[] itemDisplayRules) { ItemDef = itemDef; ItemDisplayRules = itemDisplayRules; }
        public ItemDef ItemDef;
        public ItemDisplayRule[] ItemDisplayRules;
    }

    public static class ItemAPI
    {
        // Listed for the item catalog and registered in it at once, so the item has its index from the start.
        public static bool Add(CustomItem item)
        {
            if (!ContentAddition.Add(ContentAddition.ItemDefs, item.ItemDef)) return false;
            ItemCatalog.Register(item.ItemDef);
            return true;
        }
    }
}
