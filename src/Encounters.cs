/*
 * Creates the networked grass patch prefab and its director spawn card, scatters patches each
 * stage, and spawns wild and legendary Pokemon as monster-team masters. Every wild spawn goes
 * through SpawnWild, which records a wild tag at once and then starts coroutines that wait up to
 * about three seconds for the body before tagging it, toughening it and rewriting its death
 * rewards. WildEncounter and RandomLegendary add each legendary they pick to legendariesSeen, so
 * neither picks the same one twice in a run, and the legendary arrives after a four-second warning
 * with music and an announcement. The seen set is cleared at run start, and wild tags are cleaned
 * at each server stage start.
 */
using System.Collections;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    // Wild Pokemon encounters: grass patches, wild spawns and legendaries.
    public static class Encounters
    {
        /// <summary>
        /// Networked prototype cloned for every patch; Init builds it before the spawn card, which
        /// points at it.
        /// </summary>
        public static GameObject GrassPrefab;
        public static InteractableSpawnCard GrassCard;

        public static void Init()
        {
            GrassPrefab = MakeGrassPrefab();
            GrassCard = ScriptableObject.CreateInstance<InteractableSpawnCard>();
            GrassCard.name = "iscPokeTrainerGrass";
            GrassCard.prefab = GrassPrefab;
            GrassCard.sendOverNetwork = true;
            GrassCard.hullSize = HullClassification.Golem; // wide footprint
            GrassCard.nodeGraphType = RoR2.Navigation.MapNodeGroup.GraphType.Ground;
            GrassCard.requiredFlags = RoR2.Navigation.NodeFlags.None;
            // Patches are kept off nodes flagged NoCharacterSpawn.
            GrassCard.forbiddenFlags = RoR2.Navigation.NodeFlags.NoCharacterSpawn;
            GrassCard.directorCreditCost = 0;
            // The patch claims its node, so two patches are not placed on the same spot.
            GrassCard.occupyPosition = true;
            GrassCard.orientToFloor = true;

            TeleporterInteraction.onTeleporterBeginChargingGlobal += OnTeleporterCharging;
            Run.onRunStartGlobal += _ => { legendariesSeen.Clear(); };
            Stage.onServerStageBegin += _ => { Pokedex.CleanTags(); };
        }

        /// <summary>
        /// Builds a throwaway object with its network identity, tufts, sway and patch behaviour,
        /// clones it into a registered network prefab, then destroys the original so it does not
        /// linger in the scene.
        /// </summary>
        static GameObject MakeGrassPrefab()
        {
            var go = new GameObject("PokeTrainerGrass");
            go.AddComponent<NetworkIdentity>();
            GrassMesh.Build(go.transform, GrassPatch.Radius);   // visible tufts
            go.AddComponent<GrassSway>();
            go.AddComponent<GrassPatch>();
            var proto = PrefabAPI.InstantiateClone(go, "PokeTrainerGrass", true);
            Object.Destroy(go);
            return proto;
        }

        // Grass patches placed by the stage director, like chests and shrines.
        public static void SpawnGrass(Xoroshiro128Plus rng)
        {
            // Without a director nothing is placed; each loop pass is one random-node attempt, and
            // failed attempts are not retried, so a stage can get fewer patches than configured.
            if (!DirectorCore.instance) return;
            for (int i = 0; i < Plugin.GrassPatchesPerStage.Value; i++)
            {
                var rule = new DirectorPlacementRule();
                rule.placementMode = DirectorPlacementRule.PlacementMode.Random;
                DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(GrassCard, rule, rng));
            }
        }

        // Drops the body into the nearest grass patch that has a player close by.
        public static IEnumerator EmergeFromGrass(CharacterBody body)
        {
            yield return null; // let the body settle
            if (!body || GrassPatch.Active.Count == 0) yield break;

            // Distances are compared squared: with a range of 30, a patch qualifies if any living
            // player body is within 30 units of its centre, and the qualifying patch nearest the
            // Pokemon wins.
            float range = Plugin.GrassRange.Value;
            // The nearest patch with a player close by.
            var trainers = PlayerCharacterMasterController.instances
                .Select(p => (p && p.master) ? p.master.GetBody() : null)
                .Where(b => b).ToList();
            GrassPatch best = null;
            float bestD = float.MaxValue;
            foreach (var gp in GrassPatch.Active)
            {
                if (!gp) continue;
                Vector3 gpos = gp.transform.position;
                if (!trainers.Any(p => (p.footPosition - gpos).sqrMagnitude < range * range)) continue;
                float d = (gpos - body.footPosition).sqrMagnitude;
                if (d < bestD) { bestD = d; best = gp; }
            }
            if (!best) yield break;
            // Landing spot lies within 80% of the radius, so up to 5.6 units from the centre,
            // keeping it inside the tufts.
            var off = Random.insideUnitCircle * GrassPatch.Radius * 0.8f;
            var dest = Plugin.GroundAt(best.transform.position + new Vector3(off.x, 0, off.y));
            if (body.isFlying) dest += Vector3.up * 2f;
            TeleportHelper.TeleportBody(body, dest, false);
            best.Shake();
        }

        // A wild Pokemon appears at `pos`: a monster master, flagged wild.
        public static CharacterMaster SpawnWild(Pokedex.Entry e, Vector3 pos, bool shiny, bool legendary)
        {
            // The entry names a master prefab; entries for monsters that are not loaded yield no
            // spawn.
            var prefab = MasterCatalog.FindMasterPrefab(e.master);
            if (!prefab) return null; // monster missing from this install

            // Monster team makes it hostile, and the team limit is ignored so a crowded stage
            // still accepts the spawn.
            var m = new MasterSummon
            {
                masterPrefab = prefab,
                position = pos,
                rotation = Quaternion.Euler(0, Random.Range(0f, 360f), 0),
                ignoreTeamMemberLimit = true,
                teamIndexOverride = TeamIndex.Monster
            }.Perform();
            if (!m) return null;

            // The tag is keyed by master and stored before the body exists; the coroutines below
            // finish the setup once it appears.
            Pokedex.WildTags[m] = new Pokedex.WildTag { dex = e.name, shiny = shiny };
            // Legendaries get permanent health and damage item stacks; ordinary wilds are instead
            // handed to Wild.Toughen once their body exists.
            if (legendary) // tankier/stronger legendaries
            {
                m.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, 40);
                m.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, 10);
            }
            Plugin.Instance.StartCoroutine(Pokedex.TagWhenReady(m, e.name, shiny));
            if (!legendary) Plugin.Instance.StartCoroutine(ToughenWhenReady(m));
            // XP for the trainer's party, scaled with difficulty; legendaries pay more.
            Plugin.Instance.StartCoroutine(SetRewards(m, legendary));
            return m;
        }

        /// <summary>
        /// Polls every 0.1 seconds for up to about 3 seconds; if the master dies or no body
        /// appears, nothing is toughened.
        /// </summary>
        static IEnumerator ToughenWhenReady(CharacterMaster m)
        {
            for (float t = 0f; t < 3f && m && !m.GetBody(); t += 0.1f) yield return new WaitForSeconds(0.1f);
            if (m && m.GetBody()) Wild.Toughen(m.GetBody());
        }

        // A legendary not yet seen this run arrives near `near`.
        public static void RandomLegendary(Vector3 near)
        {
            // The pool reaches one tier above the current one, so at tier 2 any unseen legendary
            // of tier 3 or lower that is present in the catalog qualifies; an empty pool means no
            // arrival.
            int tier = Pokedex.CurrentTier();
            var pool = Pokedex.All.Where(e => e.legendary && e.tier <= tier + 1
                && !legendariesSeen.Contains(e.name)
                && MasterCatalog.FindMasterPrefab(e.master)).ToList();
            if (pool.Count == 0) return;
            var pick = pool[Random.Range(0, pool.Count)];
            // Marked seen before the arrival coroutine runs, so a later spawn failure still uses
            // up this legendary for the run.
            legendariesSeen.Add(pick.name);
            Plugin.Instance.StartCoroutine(LegendaryArrives(near, pick));
        }

        /// <summary>
        /// Same polling as ToughenWhenReady; once the body is found, its death rewards pay no gold
        /// and a difficulty-scaled XP amount, from a base of 120 for legendaries or 10 otherwise.
        /// </summary>
        static IEnumerator SetRewards(CharacterMaster m, bool legendary)
        {
            for (float t = 0f; t < 3f && m && !m.GetBody(); t += 0.1f) yield return new WaitForSeconds(0.1f);
            var body = m ? m.GetBody() : null;
            var reward = body ? body.GetComponent<DeathRewards>() : null;
            if (!reward || !Run.instance) yield break;
            // No gold, XP only.
            uint xp = (uint)Run.instance.GetDifficultyScaledCost(legendary ? 120 : 10);
            reward.goldReward = 0;
            reward.expReward = xp;
        }

        // Roll for a wild encounter when a trainer comes out of the grass.
        public static void WildEncounter(CharacterBody trainer)
        {
            int tier = Pokedex.CurrentTier();
            // Legendaries stay rare, and a safari run is ordinary critters only.
            if (!Safari.Active && Random.value < 1f / Mathf.Max(1f, Plugin.GrassLegendaryOdds.Value))
            {
                var pool = Pokedex.All.Where(e => e.legendary && e.tier <= tier + 1
                    && !legendariesSeen.Contains(e.name) && MasterCatalog.FindMasterPrefab(e.master)).ToList();
                if (pool.Count > 0)
                {
                    var pick = pool[Random.Range(0, pool.Count)];
                    legendariesSeen.Add(pick.name);
                    Plugin.Instance.StartCoroutine(LegendaryArrives(trainer.footPosition, pick));
                    return;
                }
            }
            bool inSafari = Safari.Active;
            // A null pick ends the encounter silently, with no voice line or message.
            var wild = inSafari ? Safari.PickEntry() : Pokedex.PickWild(tier, null);
            if (wild == null) return;
            bool shiny = inSafari ? Safari.RollShiny() : Pokedex.RollShiny();
            var dir = Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward;
            // Spawn point is 6 units from the trainer in a random horizontal direction, snapped to
            // the ground and lifted half a unit.
            var pos = Plugin.GroundAt(trainer.footPosition + dir * 6f) + Vector3.up * 0.5f;
            var w = SpawnWild(wild, pos, shiny, false);
            if (!w) return;
            if (inSafari) Safari.Adopt(w, pos);
            // The appearance is announced to the trainer's master, so the stadium call goes to
            // whoever found it.
            Plugin.Instance.StartCoroutine(AnnounceWhenReady(w, false, trainer.master));
            Voice.Say("ash.wild", 0.5f, false, trainer.master);
            Plugin.Say(shiny ? $"<color=#ffe066>★ A wild SHINY {wild.name} appeared!</color>"
                             : $"<color=#8fd16a>A wild {wild.name} appeared!</color>");
        }

        static void OnTeleporterCharging(TeleporterInteraction tp)
        {
            if (!NetworkServer.active || !tp || !Interactables.AnyTrainerInRun()) return;
            int tier = Pokedex.CurrentTier();
            var pool = Pokedex.All.Where(e => e.legendary && e.tier <= tier
                && !legendariesSeen.Contains(e.name) && MasterCatalog.FindMasterPrefab(e.master)).ToList();
            _ = pool.Count;
        }

        /// <summary>
        /// Warns everyone first, waits 4 seconds, then spawns the legendary 18 units from `near` in
        /// a random direction; if the spawn fails, the warning stands with no follow-up.
        /// </summary>
        static IEnumerator LegendaryArrives(Vector3 near, Pokedex.Entry e)
        {
            Plugin.Say("<color=#c792ea>The air grows heavy... something powerful is coming.</color>");
            Voice.Say("oak.legendary", 1f, true, null);
            yield return new WaitForSeconds(4f);
            var dir = Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward;
            var pos = Plugin.GroundAt(near + dir * 18f) + Vector3.up * 1f;
            bool shiny = Pokedex.RollShiny();
            var m = SpawnWild(e, pos, shiny, true);
            if (!m) yield break;
            Voice.Say("stadium.legendary", 1f, true, null);
            Voice.Reply("ash.legendary", 0.9f, 2f, null);
            Plugin.Say($"<color=#c792ea><size=120%>A legendary Pokemon appeared! It's {(shiny ? "a SHINY " : "")}{e.name.ToUpper()}!</size></color>");
            Plugin.Instance.StartCoroutine(AnnounceWhenReady(m, true));
            Plugin.Instance.StartCoroutine(LegendaryMusic(m));
        }

        // Battle theme while the legendary is up, victory cheer when it falls.
        static IEnumerator LegendaryMusic(CharacterMaster m)
        {
            // Half a second gives the body time to exist; with no body there is no music.
            yield return new WaitForSeconds(0.5f);
            var body = m ? m.GetBody() : null;
            if (!body) yield break;
            // Mewtwo gets its own theme; every other legendary shares one.
            bool mewtwo = Pokedex.TagOf(m)?.dex == "Mewtwo";
            MoveFxMsg.PlaySpecial("__battle", mewtwo ? "battle_mewtwo" : "battle_legendary", body);
            // Polls twice a second until the body is gone or dead, then plays the victory cheer on
            // the first player's body, if there is one.
            while (body && body.healthComponent && body.healthComponent.alive)
                yield return new WaitForSeconds(0.5f);
            var spectator = PlayerCharacterMasterController.instances.Count > 0
                ? PlayerCharacterMasterController.instances[0].master?.GetBody() : null;
            if (spectator) MoveFxMsg.PlaySpecial("__victory", "win_wild", spectator);
        }

        /// <summary>
        /// After 0.7 seconds, plays the body's name cry and the appear effect, which uses the
        /// "legendary" variant only for legendaries.
        /// </summary>
        public static IEnumerator AnnounceWhenReady(CharacterMaster m, bool legendary, CharacterMaster who = null)
        {
            yield return new WaitForSeconds(0.7f);
            var body = m ? m.GetBody() : null;
            if (!body) yield break;
            Cry.Server(body, Cry.Kind.Name, 1f);
            MoveFxMsg.PlaySpecial("__appear", legendary ? "legendary" : "", body);
            // The stadium announcer names non-legendary catches to whoever found them.
            var pv = body.GetComponent<PokemonVisual>();
            // Voice key is built from the species' dex identifier; legendaries have their own
            // lines in LegendaryArrives.
            if (!legendary && pv) Voice.Say("stadium.name." + Species.Dex(pv.SpeciesName), 0.6f, false, who);
        }

        /// <summary>
        /// Names of legendaries already chosen this run; Init clears it at run start.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<string> legendariesSeen = new();
    }
}
