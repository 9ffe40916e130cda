/*
 * Runs occasional herd events during a stage. Each server stage start restarts a coroutine that
 * waits a random interval and rolls Plugin.StampedeChance. When the roll hits, it spawns several
 * wild monsters of one species about 45 units from a random player, choosing the herd from a
 * window around Pokedex.CurrentTier. It then waits up to about 90 seconds and announces a win only
 * if every spawned monster is down.
 */
using System.Collections;
using System.Linq;
using UnityEngine;
using R2API;
using R2API.Networking;
using RoR2;
using RoR2.CharacterAI;
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace PokeTrainer
{
    /// <summary>Rare mid-stage wild stampede — a whole herd of one kind charges the squad.</summary>
    public static class Stampede
    {
        /// <summary>
        /// minTier is the lowest tier at which the herd can appear; RunStampede also drops herds
        /// more than two tiers below the current tier.
        /// </summary>
        struct Herd { public string name, species; public int minTier; public Herd(string n, string s, int t) { name = n; species = s; minTier = t; } }

        static readonly Herd[] Herds = new[]{
            new Herd("A swarm of RATTATA","Rattata",1), new Herd("A flock of SPEAROW","Spearow",1),
            new Herd("A cloud of PIDGEY","Pidgey",1), new Herd("A nest of WEEDLE","Weedle",1),
            new Herd("A pack of NIDORAN","Nidoran M",1),
            new Herd("A swarm of ZUBAT","Zubat",2), new Herd("A rockslide of GEODUDE","Geodude",2),
            new Herd("A herd of PONYTA","Ponyta",2), new Herd("A troop of MANKEY","Mankey",2),
            new Herd("A stampede of TAUROS","Tauros",3), new Herd("A stampede of RHYHORN","Rhyhorn",3),
            new Herd("A swarm of GOLBAT","Golbat",3), new Herd("A herd of RAPIDASH","Rapidash",4)};

        /// <summary>
        /// Kept so the next stage start can stop the previous stage's loop before starting a new
        /// one.
        /// </summary>
        static Coroutine loop;

        public static void Init()
        {
            Stage.onServerStageBegin += s =>
            {
                if (loop != null) Plugin.Instance.StopCoroutine(loop);
                // A scene with no sceneDef is not filtered out; only a scene whose type is
                // something other than Stage is skipped.
                if (!Interactables.AnyTrainerInRun() || (s.sceneDef && s.sceneDef.sceneType != SceneType.Stage)) return;
                loop = Plugin.Instance.StartCoroutine(Loop());
            };
        }

        static IEnumerator Loop()
        {
            // The first roll comes 100 to 200 s into the stage and later ones every 300 to 420 s.
            // Because the stampede is yielded inline, the next wait starts only after it finishes.
            yield return new WaitForSeconds(UnityEngine.Random.Range(100f, 200f));
            while (Run.instance)
            {
                // Never runs on the first stage, and is skipped while the teleporter is in its
                // final sequence.
                if (Run.instance.stageClearCount >= 1 && UnityEngine.Random.value < Plugin.StampedeChance.Value)
                    if (!TeleporterInteraction.instance || !TeleporterInteraction.instance.isInFinalSequence)
                        yield return RunStampede();
                yield return new WaitForSeconds(UnityEngine.Random.Range(300f, 420f));
            }
        }

        static IEnumerator RunStampede()
        {
            var players = PlayerCharacterMasterController.instances.Select(p => p && p.master ? p.master.GetBody() : null)
                .Where(b => b).ToList();
            if (players.Count == 0) yield break;
            int tier = Pokedex.CurrentTier();
            // The tier window works like this: tier 3 allows minTier 1 to 3, and tier 5 allows 3
            // to 5 (Tauros, Rhyhorn, Golbat, Rapidash). Herds whose species entry or master prefab
            // is missing are dropped.
            var cands = Herds.Where(h => h.minTier <= tier && h.minTier >= tier - 2 && Pokedex.Get(h.species) != null &&
                    MasterCatalog.FindMasterPrefab(Pokedex.Get(h.species).master)).ToList();
            if (cands.Count == 0) yield break;
            var herd = cands[UnityEngine.Random.Range(0, cands.Count)];
            var entry = Pokedex.Get(herd.species);
            var player = players[UnityEngine.Random.Range(0, players.Count)];
            Vector3 dir = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward;
            Vector3 origin = Plugin.GroundAt(player.footPosition + dir * 45f);
            // 3 plus 2 per cleared stage, clamped to 4 to 12: one clear gives 5, four give 11, and
            // five or more give 12.
            int count = Mathf.Clamp(3 + 2 * (Run.instance ? Run.instance.stageClearCount : 0), 4, 12);
            Telemetry.Stampedes++; Telemetry.Log("EVENT stampede " + herd.species + " x" + count);
            Plugin.Say("<color=#ff8a3d><size=120%>STAMPEDE! " + herd.name + " is charging in!</size></color>");
            MoveFxMsg.PlaySpecial("__stampede", herd.name, player);
            Voice.Say("stadium.tpstart", 1f, true);
            // The flag is raised only while the spawn loop runs and is cleared before the wait.
            Wild.StampedeActive = true;
            var spawned = new List<CharacterMaster>();
            for (int i = 0; i < count; i++)
            {
                // Spreads spawns up to 10 units to either side of the approach line and 0 to 8
                // units further along it, 0.15 s apart.
                Vector3 side = Vector3.Cross(dir, Vector3.up) * UnityEngine.Random.Range(-10f, 10f);
                Vector3 at = Plugin.GroundAt(origin + side + dir * UnityEngine.Random.Range(0f, 8f)) + Vector3.up * 0.5f;
                var m = Encounters.SpawnWild(entry, at, Pokedex.RollShiny(), false);
                if (m) spawned.Add(m);
                yield return new WaitForSeconds(0.15f);
            }
            Wild.StampedeActive = false;
            // wait until the whole herd is down (max ~90s)
            for (float t = 0; t < 90f; t++)
            {
                // Drops masters that are gone, bodiless or dead; the loop ends early once none
                // remain, after at most 90 one-second checks.
                spawned.RemoveAll(m => !m || !m.GetBody() || !m.GetBody().healthComponent.alive);
                if (spawned.Count == 0) break;
                yield return new WaitForSeconds(1f);
            }
            // If any herd member is still alive after the wait, the stampede ends without a
            // message.
            if (spawned.Count == 0) { Plugin.Say("<color=#9ad0ff>The stampede was fended off!</color>");
                var fp = players.FirstOrDefault(p => p); if (fp) MoveFxMsg.PlaySpecial("__victory", "win_wild", fp);
                Voice.Say("stadium.ko", 1f, true); }
        }
    }
}
