// Stand-in for Risk of Rain 2's items, equipment, pickups, buffs and their catalogs (the real game can't be had here).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier }
    public enum ItemTag { Any, Damage, Healing, Utility, WorldUnique, AIBlacklist }

    public class ExpansionDef : ScriptableObject { }

    public struct ItemDisplayRule { }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier deprecatedTier = ItemTier.NoTier;
        public ItemTier tier { get => deprecatedTier; set => deprecatedTier = value; }
        public bool hidden;
        public bool canRemove = true;
        public ItemTag[] tags = new ItemTag[0];
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public ExpansionDef requiredExpansion;
        public bool ContainsTag(ItemTag tag) => Array.IndexOf(tags, tag) >= 0;
    }

    public static class ItemCatalog
    {
        static readonly List<ItemDef> defs = new List<ItemDef>();
        public static IEnumerable<ItemDef> allItemDefs => defs;
        public static int itemCount => defs.Count;

        public static ItemDef GetItemDef(ItemIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;

        /// <summary>
        /// The game builds its item catalog once from the loaded content and fixes the indices
        /// then; in this stub each Register appends a def that is not yet listed, so indices follow
        /// the order of registration.
        /// </summary>
        public static ItemIndex Register(ItemDef def)
        {
            if (def.itemIndex == ItemIndex.None || GetItemDef(def.itemIndex) != def)
            {
                def.itemIndex = (ItemIndex)defs.Count;
                defs.Add(def);
            }
            return def.itemIndex;
        }

        internal static void Prune()
        {
            defs.RemoveAll(d => !d);
            for (int i = 0; i < defs.Count; i++) defs[i].itemIndex = (ItemIndex)i;
        }

        internal static ItemDef Make(string name, ItemTier tier, bool hidden, params ItemTag[] tags)
        {
            var def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            def.tier = tier;
            def.hidden = hidden;
            def.tags = tags;
            Register(def);
            return def;
        }
    }

    public static class BuffCatalog
    {
        static readonly List<BuffDef> defs = new List<BuffDef>();
        public static int buffCount => defs.Count;
        public static BuffDef GetBuffDef(BuffIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;

        public static BuffIndex Register(BuffDef def)
        {
            if (def.buffIndex == BuffIndex.None || GetBuffDef(def.buffIndex) != def)
            {
                def.buffIndex = (BuffIndex)defs.Count;
                defs.Add(def);
            }
            return def.buffIndex;
        }

        internal static void Prune()
        {
            defs.RemoveAll(d => !d);
            for (int i = 0; i < defs.Count; i++) defs[i].buffIndex = (BuffIndex)i;
        }

        internal static BuffDef Make(string name, bool canStack, bool isDebuff)
        {
            var def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.canStack = canStack;
            def.isDebuff = isDebuff;
            Register(def);
            return def;
        }
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool canStack;
        public bool isDebuff;
    }

    // The vanilla content the mod names, plus a few ordinary items so chests have something to give.
    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef BoostHp, BoostDamage;
            static Items() { Load(); }
        }

        public static class Buffs
        {
            public static BuffDef HiddenInvincibility, ArmorBoost, Slow80, WarCryBuff;
            static Buffs() { Load(); }
        }

        public static class GameEndings
        {
            public static GameEndingDef MainEnding, StandardLoss;
            static GameEndings() { Load(); }
        }

        static bool building;

        // Made once, and again after the world was cleared.
        internal static void Load()
        {
            if (building) return;
            building = true;
            try
            {
                if (Items.BoostHp && Buffs.HiddenInvincibility && GameEndings.MainEnding) return;
                ItemCatalog.Prune();
                BuffCatalog.Prune();
                Items.BoostHp = ItemCatalog.Make("BoostHp", ItemTier.NoTier, true, ItemTag.WorldUnique);
                Items.BoostDamage = ItemCatalog.Make("BoostDamage", ItemTier.NoTier, true, ItemTag.WorldUnique);
                ItemCatalog.Make("Syringe", ItemTier.Tier1, false, ItemTag.Damage);
                ItemCatalog.Make("Hoof", ItemTier.Tier1, false, ItemTag.Utility);
                ItemCatalog.Make("Medkit", ItemTier.Tier1, false, ItemTag.Healing);
                ItemCatalog.Make("Crowbar", ItemTier.Tier1, false, ItemTag.Damage);
                ItemCatalog.Make("Feather", ItemTier.Tier2, false, ItemTag.Utility);
                ItemCatalog.Make("Missile", ItemTier.Tier2, false, ItemTag.Damage);
                ItemCatalog.Make("Infusion", ItemTier.Tier2, false, ItemTag.Healing);
                ItemCatalog.Make("ExtraLife", ItemTier.Tier3, false, ItemTag.Utility);
                ItemCatalog.Make("Behemoth", ItemTier.Tier3, false, ItemTag.Damage);
                Buffs.HiddenInvincibility = BuffCatalog.Make("HiddenInvincibility", false, false);
                Buffs.ArmorBoost = BuffCatalog.Make("ArmorBoost", false, false);
                Buffs.Slow80 = BuffCatalog.Make("Slow80", false, true);
                Buffs.WarCryBuff = BuffCatalog.Make("WarCryBuff", false, false);
                GameEndings.MainEnding = GameEndingDef.Make("MainEnding", true);
                GameEndings.StandardLoss = GameEndingDef.Make("StandardLoss", false);
            }
            finally { building = false; }
        }
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => value >= 0;
        public ItemIndex itemIndex => value >= 0 && value < PickupCatalog.equipmentOffset ? (ItemIndex)value : ItemIndex.None;
        public EquipmentIndex equipmentIndex => value >= PickupCatalog.equipmentOffset ? (EquipmentIndex)(value - PickupCatalog.equipmentOffset) : EquipmentIndex.None;
        public bool Equals(PickupIndex o) => value == o.value;
        public override bool Equals(object o) => o is PickupIndex p && p.value == value;
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => itemIndex != ItemIndex.None ? "Item:" + ItemCatalog.GetItemDef(itemIndex)?.name : equipmentIndex != EquipmentIndex.None ? "Equipment:" + (int)equipmentIndex : "None";
    }

    public static class PickupCatalog
    {
        internal const int equipmentOffset = 100000;
        public static PickupIndex FindPickupIndex(ItemIndex index) => ItemCatalog.GetItemDef(index) ? new PickupIndex((int)index) : PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex index) => index != EquipmentIndex.None ? new PickupIndex(equipmentOffset + (int)index) : PickupIndex.none;
    }

    // A chest's roll: a tier by weight, then one pickup from the run's list of that tier.
    public class PickupDropTable : ScriptableObject
    {
        public float tier1Weight = 0.8f, tier2Weight = 0.2f, tier3Weight = 0.01f;
        /// <summary>
        /// The game's PickupDropTable is abstract and leaves the roll to its subclasses; this stub
        /// rolls tiers in the base class. It only ever gives tier 1, 2 or 3 items from the run's
        /// lists, and never equipment.
        /// </summary>
        public PickupIndex GeneratePickup(Xoroshiro128Plus rng)
        {
            var run = Run.instance;
            if (!run) return PickupIndex.none;
            var lists = new[] { (tier1Weight, run.availableTier1DropList), (tier2Weight, run.availableTier2DropList), (tier3Weight, run.availableTier3DropList) };
            float total = 0f;
            foreach (var (w, l) in lists) if (l.Count > 0) total += w;
            if (total <= 0f) return PickupIndex.none;
            float roll = rng.nextNormalizedFloat * total;
            foreach (var (w, l) in lists)
            {
                if (l.Count == 0) continue;
                if (roll < w) return l[rng.RangeInt(0, l.Count)];
                roll -= w;
            }
            foreach (var (w, l) in lists) if (l.Count > 0) return l[rng.RangeInt(0, l.Count)];
            return PickupIndex.none;
        }

        // Called when a run's drop lists are rebuilt; the tables read the lists live, so there is nothing to cache.
        static void RegenerateAll(Run run) { }
    }

    public struct EquipmentLocation
    {
        public uint slot;
        public uint set;
    }

    public class Inventory : MonoBehaviour
    {
        public struct EquipmentLocationQueryArgs
        {
            public bool preferEmpty;
            public static EquipmentLocationQueryArgs defaultPickup = new EquipmentLocationQueryArgs { preferEmpty = true };
        }

        int[] permanent = new int[0];
        readonly Dictionary<(uint, uint), EquipmentIndex> equipment = new Dictionary<(uint, uint), EquipmentIndex>();
        public uint activeEquipmentSlot;
        public uint activeEquipmentSet;

        void Awake() { permanent = (int[])permanent.Clone(); }

        public EquipmentIndex currentEquipmentIndex => equipment.TryGetValue((activeEquipmentSlot, activeEquipmentSet), out var e) ? e : EquipmentIndex.None;

        public int GetItemCountPermanent(ItemIndex index) => (int)index >= 0 && (int)index < permanent.Length ? permanent[(int)index] : 0;
        public int GetItemCountPermanent(ItemDef def) => def ? GetItemCountPermanent(def.itemIndex) : 0;

        public void GiveItemPermanent(ItemIndex index, int count = 1)
        {
            if ((int)index < 0 || count <= 0) return;
            if ((int)index >= permanent.Length) Array.Resize(ref permanent, Math.Max(ItemCatalog.itemCount, (int)index + 1));
            permanent[(int)index] += count;
            Changed();
        }
        public void GiveItemPermanent(ItemDef def, int count = 1) { if (def) GiveItemPermanent(def.itemIndex, count); }

        public void RemoveItemPermanent(ItemIndex index, int count = 1)
        {
            if ((int)index < 0 || (int)index >= permanent.Length || count <= 0) return;
            permanent[(int)index] = Math.Max(0, permanent[(int)index] - count);
            Changed();
        }
        public void RemoveItemPermanent(ItemDef def, int count = 1) { if (def) RemoveItemPermanent(def.itemIndex, count); }

        public void CopyItemsFrom(Inventory other, Func<ItemIndex, bool> filter)
        {
            if (!other) return;
            for (int i = 0; i < other.permanent.Length; i++)
                if (other.permanent[i] > 0 && (filter == null || filter((ItemIndex)i)))
                {
                    if (i >= permanent.Length) Array.Resize(ref permanent, other.permanent.Length);
                    permanent[i] = other.permanent[i];
                }
            Changed();
        }

        public EquipmentLocation FindBestEquipmentLocationOrCurrent(ref readonly EquipmentLocationQueryArgs args)
        {
            if (args.preferEmpty)
                for (uint set = 0; set < 4; set++)
                    if (!equipment.ContainsKey((activeEquipmentSlot, set))) return new EquipmentLocation { slot = activeEquipmentSlot, set = set };
            return new EquipmentLocation { slot = activeEquipmentSlot, set = activeEquipmentSet };
        }

        public void SetEquipmentIndex(EquipmentIndex index, ref readonly EquipmentLocation location)
        {
            if (index == EquipmentIndex.None) equipment.Remove((location.slot, location.set));
            else equipment[(location.slot, location.set)] = index;
            if (location.slot == activeEquipmentSlot) activeEquipmentSet = location.set;
            Changed();
        }

        void Changed()
        {
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            if (body) body.RecalculateStats();
        }
    }
}
