using System.Collections.Generic;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace PokeTrainer
{
    // If another mod leaves the chest item lists empty, refill them from the item catalog
    // right after the run builds its drop lists.
    public static class DropGuard
    {
        public static void Init()
        {
            On.RoR2.Run.BuildDropTable += (orig, run) =>
            {
                // Runs after the original so it checks the lists as built.
                orig(run);
                try { Check(run); }
                catch (System.Exception e) { Plugin.Log.LogWarning("DropGuard: " + e.Message); }
            };
        }

        static void Check(Run run)
        {
            bool refilled = false;

            Plugin.Log.LogInfo($"Drop lists: white {run.availableTier1DropList.Count}, green {run.availableTier2DropList.Count}, red {run.availableTier3DropList.Count}, equipment {run.availableEquipmentDropList.Count}");

            // Uses |= rather than || so every tier is checked and refilled, even after an earlier
            // one was.
            refilled |= Refill(run, run.availableTier1DropList, ItemTier.Tier1);
            refilled |= Refill(run, run.availableTier2DropList, ItemTier.Tier2);
            refilled |= Refill(run, run.availableTier3DropList, ItemTier.Tier3);

            // Drop tables are regenerated only when at least one list changed.
            if (!refilled) { return; }

            // Rebuild the drop tables from the refilled lists.
            typeof(PickupDropTable).GetMethod("RegenerateAll", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(null, new object[] { run });

            Plugin.Log.LogWarning($"Chest item lists were empty (another mod broke them); refilled: white {run.availableTier1DropList.Count}, green {run.availableTier2DropList.Count}, red {run.availableTier3DropList.Count}");
        }

        static bool Refill(Run run, List<PickupIndex> list, ItemTier tier)
        {
            // Only an empty list is refilled; a null or non-empty list is left untouched.
            if (list == null || list.Count > 0) { return false; }

            foreach (var def in ItemCatalog.allItemDefs)
            {
                // Visible items of this tier that are not world-unique and whose expansion is enabled.
                if (def && def.tier == tier && !def.hidden && !def.ContainsTag(ItemTag.WorldUnique)
                    && (!def.requiredExpansion || run.IsExpansionEnabled(def.requiredExpansion)))
                {
                    PickupIndex p = PickupCatalog.FindPickupIndex(def.itemIndex);

                    if (p.isValid) { list.Add(p); }
                }
            }

            // False when no eligible item of this tier exists, so that list stays empty.
            return list.Count > 0;
        }
    }
}
