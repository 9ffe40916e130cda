using System.Collections;
using System.Collections.Generic;
using System.Linq;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    public static class Wild
    {
        public static bool StampedeActive = false;

        public static void Init()
        {
            Stage.onServerStageBegin += (Stage s) =>
            {
                // Only in a run someone chose to play Ash in: a legendary
                // wandering loose in a run that does not play him at all is
                // the one surprise a player who never opted in should not get.
                if (Interactables.AnyTrainerInRun())
                    Plugin.Instance.StartCoroutine(MaybeLegendary(s));
            };
        }

        static bool IsBossDirector(CombatDirector cd)
        {
            var tele = TeleporterInteraction.instance;   // .instance, not FindObjectOfType: per-call cost
            return cd && tele && tele.bossDirector == cd;
        }

        // Raise the cap with the run's difficulty instead of keeping it flat,
        // never past the configured maximum.
        public static int Cap()
        {
            float diff = Run.instance ? Run.instance.difficultyCoefficient : 1f;
            // Example: WildCap 3, WildCapMax 8 and difficulty 3 give 3 + floor(2 × 0.75) = 4. The
            // lower bound of 1 keeps one slot even when WildCap is 0. A WildCapMax below WildCap
            // leaves WildCap as the top.
            return Mathf.Clamp(Plugin.WildCap.Value + Mathf.FloorToInt(Mathf.Max(0f, diff - 1f) * 0.75f),
                               1, Mathf.Max(Plugin.WildCap.Value, Plugin.WildCapMax.Value));
        }

        // Only a living wild creature occupies a slot; a roamer only while it
        // is battling.
        public static int AliveWild()
        {
            int n = 0;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                // Bosses, the player team and bodies without a Pokedex tag take no slot.
                if (!b || b.isBoss || !b.teamComponent || b.teamComponent.teamIndex == TeamIndex.Player) continue;
                if (!b.master || Pokedex.TagOf(b.master) == null) continue;
                if (!b.healthComponent || !b.healthComponent.alive) continue;
                var roamer = b.master ? b.master.GetComponent<Roamer>() : null;
                if (roamer && !roamer.Battling) continue;
                n++;
            }
            return n;
        }

        public static void Toughen(CharacterBody body)
        {
            // Runs on the server only, and bosses keep their own stats.
            if (!NetworkServer.active || !body || !body.master || body.isBoss) return;
            int stages = Run.instance ? Run.instance.stageClearCount : 0;
            // This grows with cleared stages. With WildToughness 1, four stages give 40 BoostHp
            // and RoundToInt(2) = 2 BoostDamage. On the first stage both are 0, so nothing is
            // given.
            int hp = Mathf.RoundToInt(Plugin.WildToughness.Value * stages * 10f);
            int dmg = Mathf.RoundToInt(stages * 0.5f);
            if (hp > 0) body.master.inventory.GiveItemPermanent(RoR2Content.Items.BoostHp, hp);
            if (dmg > 0) body.master.inventory.GiveItemPermanent(RoR2Content.Items.BoostDamage, dmg);

            // a wild one walks off if the players leave it behind
            if (!body.master.GetComponent<WildFlee>())
                body.master.gameObject.AddComponent<WildFlee>();
        }

        // Now and then a stage brings a wild legendary to a random player,
        // one to five minutes in, unless the teleporter is already charged or the stage is left.
        static IEnumerator MaybeLegendary(Stage stage)
        {
            // A chance of 1 always goes ahead.
            if (Random.value > Plugin.LegendaryChance.Value) yield break;
            yield return new WaitForSeconds(Random.Range(60f, 300f));
            var bodies = PlayerCharacterMasterController.instances
                .Select(p => (p && p.master) ? p.master.GetBody() : null).Where(b => b).ToList();
            // These are checked again after the wait, since the stage may have changed, every
            // player may be dead, or the teleporter may have charged in the meantime.
            if (bodies.Count == 0 || Stage.instance != stage || (TeleporterInteraction.instance && TeleporterInteraction.instance.isCharged))
                yield break;
            Encounters.RandomLegendary(bodies[Random.Range(0, bodies.Count)].footPosition);
        }
    }

    // A wild Pokemon that a player has come near gives up and goes away once
    // every player has stayed far from it for long enough, unless a capture
    // of it is in progress.
    public class WildFlee : MonoBehaviour
    {
        CharacterMaster master;
        bool met;
        float farFor;

        void Start() { master = GetComponent<CharacterMaster>(); }

        void FixedUpdate()
        {
            if (!NetworkServer.active || !master) return;
            var body = master.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive || body.isBoss) return;

            // With no living player the distance stays at MaxValue, so a creature already met
            // counts as far.
            float dist = float.MaxValue;
            foreach (PlayerCharacterMasterController p in PlayerCharacterMasterController.instances)
            {
                var pb = (p && p.master) ? p.master.GetBody() : null;
                if (!pb) continue;
                dist = Mathf.Min(dist, (pb.corePosition - body.corePosition).magnitude);
            }

            // A creature is met below 40 and far only beyond 60. Between the two the timer is held
            // at zero, so it cannot flip back and forth at a single edge.
            if (dist < 40f) { met = true; farFor = 0f; return; }
            if (!met || dist < 60f) { farFor = 0f; return; }   // close enough (or never met yet): reset

            farFor += Time.fixedDeltaTime;
            // The timer keeps running during a capture, so once the capture ends the creature
            // leaves on the next tick.
            if (farFor < Plugin.FleeSeconds.Value || Capture.InProgress(body)) return;

            Plugin.Say("<color=#9ad0ff>Got away safely!</color> <color=#888888>(" + Language.GetString(body.baseNameToken) + " lost track of you)</color>");
            // Body and master are both removed, and removing the master also ends this component.
            NetworkServer.Destroy(body.gameObject);
            NetworkServer.Destroy(gameObject);
        }
    }
}
