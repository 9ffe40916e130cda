using R2API;
using RoR2;
using UnityEngine;

namespace PokeTrainer
{
    // The trainer's supplies: balls, potions and revives, kept as items in the trainer's inventory.
    // WorldUnique keeps them out of drops and off partners (TrainerParty's copy filter).
    public static class TrainerItems
    {
        public static ItemDef PokeBall, GreatBall, UltraBall, MasterBall, Potion, Revive, MaxRevive;

        // Catch multiplier per ball: Poke, Great, Ultra, Master.
        public static readonly float[] BallBonus = { 1f, 1.5f, 2f, 255f };

        static ItemDef[] balls;

        public static void Init()
        {
            PokeBall = Make("PokeBall", "Poke Ball", "Catch a wild Pokemon.",
                "Thrown by <style=cIsUtility>Throw Ball</style> at a wild Pokemon. Weaken it first: the lower its health, the better the odds.");
            GreatBall = Make("GreatBall", "Great Ball", "A better ball for catching.",
                "Catches wild Pokemon <style=cIsUtility>1.5x</style> as well as a Poke Ball.");
            UltraBall = Make("UltraBall", "Ultra Ball", "An even better ball for catching.",
                "Catches wild Pokemon <style=cIsUtility>2x</style> as well as a Poke Ball. Thrown first at bosses and legendaries.");
            MasterBall = Make("MasterBall", "Master Ball", "Catches any wild Pokemon without fail.",
                "Catches any wild Pokemon <style=cIsUtility>without fail</style>. Only thrown when you pick it.");
            Potion = Make("Potion", "Potion", "Heals your Pokemon when it runs low.",
                "When your Pokemon drops below <style=cIsHealth>35%</style> health, heals it for <style=cIsHealing>50%</style>.");
            Revive = Make("Revive", "Revive", "Revives a fainted Pokemon.",
                "When your Pokemon faints, it gets back up at <style=cIsHealing>half</style> health.");
            MaxRevive = Make("MaxRevive", "Max Revive", "Fully revives a fainted Pokemon.",
                "When your Pokemon faints, it gets back up at <style=cIsHealing>full</style> health.");
            balls = new[] { PokeBall, GreatBall, UltraBall, MasterBall };
        }

        static ItemDef Make(string key, string name, string pickup, string desc)
        {
            string token = "POKETRAINER_ITEM_" + key.ToUpperInvariant();
            var def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = "PokeTrainer" + key;
            def.nameToken = token + "_NAME";
            def.pickupToken = token + "_PICKUP";
            def.descriptionToken = token + "_DESC";
            def.deprecatedTier = ItemTier.NoTier;   // the tier setter needs the tier catalog, not loaded this early
            // Supplies can't be removed by item-removal effects.
            def.canRemove = false;
            // WorldUnique keeps these items out of drops and away from partners.
            def.tags = new[] { ItemTag.WorldUnique };
            LanguageAPI.Add(def.nameToken, name);
            LanguageAPI.Add(def.pickupToken, pickup);
            LanguageAPI.Add(def.descriptionToken, desc);
            // With empty display rules, nothing shows on the body.
            ItemAPI.Add(new CustomItem(def, new ItemDisplayRule[0]));
            return def;
        }

        // 0 Poke, 1 Great, 2 Ultra, 3 Master.
        public static ItemDef BallDef(int ball) => ball >= 0 && ball < balls.Length ? balls[ball] : null;

        public static int TotalBalls(Inventory inv)
        {
            if (!inv) return 0;
            int n = 0;
            foreach (var b in balls) n += inv.GetItemCountPermanent(b);
            return n;
        }

        // The ball to throw at target, or -1 for none. pick: -1 = automatic, else the ball chosen on the HUD
        // (with none of it left nothing is thrown until another is picked). Automatic never spends a Master
        // Ball: the better balls go to tougher targets, the cheap ones to the rest.
        public static int ChooseBall(Inventory inv, CharacterBody target, int pick)
        {
            if (!inv) return -1;
            // A manual pick never falls back to another ball. With none of the picked ball left,
            // nothing is thrown.
            if (pick >= 0) return pick < balls.Length && inv.GetItemCountPermanent(balls[pick]) > 0 ? pick : -1;

            int want = 0;
            var entry = target ? Pokedex.Get(Pokedex.TagOf(target.master)?.dex) : null;
            // Bosses, champions and legendaries want Ultra (2), elites want Great (1), and
            // everything else wants Poke (0).
            if (target && (target.isBoss || target.isChampion || (entry != null && entry.legendary))) want = 2;
            else if (target && target.isElite) want = 1;

            // The search goes down from the wanted ball first. For example, a boss with no Ultra
            // gets a Great, then a Poke.
            for (int t = want; t >= 0; t--)
                if (inv.GetItemCountPermanent(balls[t]) > 0) return t;
            // Only then does it go up, stopping before Master (3). For example, an elite with no
            // Great or Poke gets an Ultra.
            for (int t = want + 1; t < 3; t++)
                if (inv.GetItemCountPermanent(balls[t]) > 0) return t;
            return -1;
        }
    }
}
