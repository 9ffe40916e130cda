using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace PokeTrainer.Tests
{
    // Fights as the monsters' AI plays them: a partner's potion and faint, a tag team, the trainer's blackout, the stage's shrine and drone.
    public class FightTests
    {
        static CharacterBody Monster(string master, Vector3 at) => new MasterSummon
        {
            masterPrefab = MasterCatalog.FindMasterPrefab(master),
            position = at,
            teamIndexOverride = TeamIndex.Monster
        }.Perform().GetBody();

        /// <summary>
        /// Steps 0.1-second frames until done() is true or the time runs out, so 5 seconds is about
        /// fifty frames; it never fails on timeout, and the assert after it does that.
        /// </summary>
        static void RunUntil(System.Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.1f) Frames.Run(0.1f);
        }

        [Fact]
        public void PartnerHurtBelowAThirdTakesAPotionAndFaintsWhenKnockedOut()
        {
            var party = Game.With("Pikachu");
            var inv = Game.Me.inventory;
            var partner = party.activeMaster.GetBody();
            // At 40% the partner is still above a third, so the potion has to come from the
            // golems' damage, not from the starting health.
            partner.healthComponent.Networkhealth = partner.healthComponent.fullHealth * 0.4f;
            for (int i = 0; i < 3; i++) Monster("GolemMaster", partner.footPosition + Quaternion.Euler(0f, 60f * i - 60f, 0f) * Vector3.forward * 5f);
            int potions = inv.GetItemCountPermanent(TrainerItems.Potion);
            RunUntil(() => Game.Chat.Contains("Used a Potion on Pikachu!"), 5f);
            Assert.Equal(potions - 1, inv.GetItemCountPermanent(TrainerItems.Potion));

            // After the one potion the count is potions - 1, so removing that many leaves none and
            // the next knock-out can't be healed.
            inv.RemoveItemPermanent(TrainerItems.Potion, potions - 1);
            RunUntil(() => party.members[0].fainted, 15f);
            Assert.Contains("Pikachu fainted!", Game.Chat);
            // Game.Screen holds the last finished frame's labels, so frames must run after the
            // chat line before the HUD text can be checked.
            Frames.Run(0.5f);
            Assert.Contains("FAINTED", Game.Screen);
        }

        [Fact]
        public void FullGaugeBringsATagTeamPartnerAndOneKnockedOutInItRestsBeforeItIsBack()
        {
            var party = Game.With("Pikachu");
            float recovery = Plugin.FaintRecovery.Value;
            // Three seconds of rest: the member is checked still fainted at 1 s and back at 3.5 s,
            // one on each side of it.
            Plugin.FaintRecovery.Value = 3f;
            try
            {
                party.combo = Plugin.FinisherHits.Value;
                Game.Press(Plugin.FinisherKey.Value);
                Assert.Contains("TAG TEAM!", Game.Chat);
                // Game.With put Pikachu ahead of the starter, so index 1 is the starter, the
                // member the tag team brings in.
                var member = party.members[1];
                party.tagMaster.GetBody().healthComponent.Suicide();
                Frames.Run(1f);
                Assert.True(member.fainted);
                Assert.DoesNotContain("is back on its feet!", Game.Chat);
                Frames.Run(2.5f);
                Assert.Contains(member.DisplayName + " is back on its feet!", Game.Chat);
            }
            finally { Plugin.FaintRecovery.Value = recovery; }
        }

        [Fact]
        public void TrainerLeftAmongMonstersBlacksOut()
        {
            var me = Game.NewRun();
            Frames.Run(1.5f);
            // With the partner recalled, nothing stands between the trainer and three golems
            // placed 120 degrees apart, 12 units out.
            TrainerParty.Get(me.master).Recall();
            for (int i = 0; i < 3; i++) Monster("GolemMaster", me.footPosition + Quaternion.Euler(0f, 120f * i, 0f) * Vector3.forward * 12f);
            RunUntil(() => !me.healthComponent.alive, 10f);
            Assert.False(me.healthComponent.alive);
            Frames.Run(1f);
            Assert.Contains("You blacked out!", Game.Screen);
        }

        [Fact]
        public void ShrineOfTheWoodsRevivesTheParty()
        {
            var party = Game.With("Pikachu");
            var hc = party.activeMaster.GetBody().healthComponent;
            hc.Networkhealth = hc.fullHealth * 0.2f;
            party.members[1].fainted = true; party.members[1].hp = 0f;
            var shrine = Object.FindObjectsOfType<PurchaseInteraction>().Single(p => p.name.StartsWith("ShrineHealing"));
            Game.Me.GetComponent<Interactor>().AttemptInteraction(shrine.gameObject);
            Assert.Contains("The shrine's warmth revives your Pokemon!", Game.Chat);
            Assert.All(party.members, m => Assert.False(m.fainted));
            Assert.True(hc.combinedHealthFraction > 0.6f);
        }

        [Fact]
        public void BoughtDroneFightsTheMonsterAndLeavesTheWildPokemonBesideIt()
        {
            var me = Game.NewRun();
            Frames.Run(1.5f);
            TrainerParty.Get(me.master).Recall();
            var broken = Object.FindObjectsOfType<PurchaseInteraction>().Single(p => p.name.StartsWith("Drone1Broken"));
            me.master.money = (uint)broken.cost;
            me.GetComponent<Interactor>().AttemptInteraction(broken.gameObject);
            var drone = CharacterBody.readOnlyInstancesList.Single(b => b.name.StartsWith("Drone1Body"));
            Assert.Equal(TeamIndex.Player, drone.teamComponent.teamIndex);

            var hits = new List<DamageReport>();
            System.Action<DamageReport> seen = r => { if (r.attackerBody == drone) hits.Add(r); };
            // The event is static, so the handler is removed in finally; otherwise it would keep
            // running in later tests.
            GlobalEventManager.onServerDamageDealt += seen;
            try
            {
                // The wild Rattata stands 6 units behind the drone, nearer than the beetle at 9,
                // so hits on the beetle alone show the drone picks the monster, not the closest
                // body.
                var wild = Encounters.SpawnWild(Pokedex.Get("Rattata"), drone.footPosition + Vector3.back * 6f, false, false).GetBody();
                var monster = Monster("BeetleMaster", drone.footPosition + Vector3.back * 9f);
                RunUntil(() => hits.Count > 0, 5f);
                Assert.Contains(hits, r => r.victimBody == monster);
                Assert.DoesNotContain(hits, r => r.victimBody == wild);
            }
            finally { GlobalEventManager.onServerDamageDealt -= seen; }
        }
    }
}
