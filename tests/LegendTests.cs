/*
 * Tests the hidden legend by walking a run to HiddenLegend.GiftStage with GameFlow.NextStage and
 * using the placed ball and spot through Interactor, and tests the roaming cameo started with
 * Ctrl+F11 while DebugKeys is on. Chat is read from a count taken just before the action, so
 * earlier lines in the run can't satisfy a check. Debug keys and legendary flags are changed
 * inside try and put back in finally, since later tests share the loaded mod.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace PokeTrainer.Tests
{
    public class LegendTests
    {
        // Stage after stage until the gift stage; nothing is placed before it.
        static CharacterBody ToGiftStage()
        {
            Game.NewRun();
            // stageClearCount + 1 is the stage being played. If GiftStage were 3, stages 1 and 2
            // are checked for a LegendBall and the loop stops with stage 3 loaded.
            while (Run.instance.stageClearCount + 1 < HiddenLegend.GiftStage)
            {
                Assert.Empty(Object.FindObjectsOfType<LegendBall>());
                GameFlow.NextStage();
                Frames.Run(0.2f);
            }
            Frames.Run(0.5f);
            return Game.Me;
        }

        static string ChatSince(int n) => string.Join("\n", RoR2.Chat.readOnlyLog.Skip(n));

        /// <summary>
        /// Single fails unless exactly one body is bound to that master.
        /// </summary>
        static CharacterBody Legend(CharacterMaster boundTo) =>
            CharacterBody.readOnlyInstancesList.Single(b => HiddenLegend.BoundTo(b) == boundTo);

        [Fact]
        public void GiftStagePlacesTheLegendsBallAndTheMasterBallSpot()
        {
            ToGiftStage();
            Assert.Single(Object.FindObjectsOfType<LegendBall>());
            Assert.Single(Object.FindObjectsOfType<MasterSpot>());
            Assert.Contains("a Poke Ball I've never seen before!", Game.Chat);
        }

        [Fact]
        public void OpeningTheBallGivesTheLegendAndTheSpotGivesTheMasterBall()
        {
            var me = ToGiftStage();
            var hands = me.GetComponent<Interactor>();
            hands.AttemptInteraction(Object.FindObjectOfType<LegendBall>().gameObject);
            hands.AttemptInteraction(Object.FindObjectOfType<MasterSpot>().gameObject);
            Frames.Run(0.5f);

            Assert.True(TrainerParty.Get(me.master).gotLegendGift);
            string name = Legend(me.master).GetDisplayName().ToUpperInvariant();
            Assert.Contains(name + " has chosen me!", Game.Chat);
            Assert.Contains(name + " has chosen you!", Game.Screen);
            Assert.Equal(1, me.inventory.GetItemCountPermanent(TrainerItems.MasterBall));
            Assert.Contains("I got the Master Ball!", Game.Chat);
            Assert.Contains("You got the MASTER BALL!", Game.Screen);
            // both are used up
            Assert.Empty(Object.FindObjectsOfType<LegendBall>());
            Assert.Empty(Object.FindObjectsOfType<MasterSpot>());
        }

        [Fact]
        public void ABoundLegendIsCaughtOnlyByItsTrainer()
        {
            var me = ToGiftStage();
            // A second trainer: a Commando master given the trainer body on the player team,
            // spawned on the server beside the local trainer.
            var rm = Object.Instantiate(MasterCatalog.FindMasterPrefab("CommandoMaster")).GetComponent<CharacterMaster>();
            rm.bodyPrefab = TrainerSurvivor.BodyPrefab;
            rm.teamIndex = TeamIndex.Player;
            NetworkServer.Spawn(rm.gameObject);
            var rival = rm.SpawnBody(me.footPosition + Vector3.right * 3f, Quaternion.identity);
            rival.inventory.GiveItemPermanent(TrainerItems.MasterBall, 1);
            // The rival opens the ball, so the legend is bound to the rival, while the local
            // trainer takes the Master Ball from the spot.
            rival.GetComponent<Interactor>().AttemptInteraction(Object.FindObjectOfType<LegendBall>().gameObject);
            me.GetComponent<Interactor>().AttemptInteraction(Object.FindObjectOfType<MasterSpot>().gameObject);
            Frames.Run(0.5f);
            var legend = Legend(rm);

            Capture.ServerTryCapture(me, legend, 1f, 3);
            Assert.Equal("refused: another trainer's legendary", Capture.LastNote);
            // The refused throw must not use up the local trainer's Master Ball.
            Assert.Equal(1, me.inventory.GetItemCountPermanent(TrainerItems.MasterBall));

            int said = RoR2.Chat.readOnlyLog.Count;
            Capture.ServerTryCapture(rival, legend, 1f, 3);
            Frames.Run(8f);
            // legend && ... uses Unity's Object truth test, so a destroyed legend passes as well
            // as a dead one.
            Assert.False(legend && legend.healthComponent.alive);
            Assert.Contains("is yours now", ChatSince(said));
            // The rival and its master are destroyed so they don't carry into later tests.
            Object.Destroy(rival.gameObject);
            Object.Destroy(rm.gameObject);
        }

        [Fact]
        public void SleepingSnorlaxBlocksTheTeleporterUntilOneHitWakesIt()
        {
            var me = ToGiftStage();
            Frames.Run(11f, 0.25f);
            var tele = TeleporterInteraction.instance;
            // (a Snorlax placed late for a run that ended in an earlier test may sleep beside it)
            var sleeping = CharacterBody.readOnlyInstancesList.Where(b => b.GetDisplayName() == "Snorlax"
                && Vector3.Distance(b.footPosition, tele.transform.position) < 10f).ToList();
            Assert.NotEmpty(sleeping);
            var hands = me.GetComponent<Interactor>();
            // While a Snorlax sleeps beside it, the teleporter can't be used.
            Assert.Equal(Interactability.ConditionsNotMet, tele.GetInteractability(hands));

            foreach (var snorlax in sleeping)
                snorlax.healthComponent.TakeDamage(new DamageInfo { damage = 1f, attacker = me.gameObject, position = snorlax.corePosition });
            Assert.Contains("SNORLAX woke up!", Game.Chat);
            // One point of damage wakes each Snorlax without killing it.
            Assert.All(sleeping, snorlax => Assert.True(snorlax.healthComponent.alive));
            hands.AttemptInteraction(tele.gameObject);
            Assert.False(tele.isIdle);
        }

        [Fact]
        public void CtrlF11PlaysTheLegendsCameo()
        {
            var partner = Game.With("Pikachu").activeMaster.GetBody();
            var me = Game.Me;
            float hp = partner.healthComponent.health, myHp = me.healthComponent.health;
            int said = RoR2.Chat.readOnlyLog.Count;
            Plugin.DebugKeys.Value = true;
            try { Game.Press(KeyCode.F11, KeyCode.LeftControl); }
            finally { Plugin.DebugKeys.Value = false; }
            var legend = CharacterBody.readOnlyInstancesList.Single(HiddenLegend.IsRoaming);
            Assert.Contains("...!", Game.Screen);
            // Ten million damage leaves the cameo legend alive, so it can't be killed while it
            // passes.
            legend.healthComponent.TakeDamage(new DamageInfo { damage = 1e7f, attacker = me.gameObject, position = legend.corePosition });
            Assert.True(legend.healthComponent.alive);

            Frames.Run(4f);
            Assert.Contains("Was that... " + legend.GetDisplayName().ToUpperInvariant(), ChatSince(said));
            // Eleven seconds in all: the chat line comes within 4, and the legend is gone within
            // the 7 after; Assert.False(legend) uses Unity's destroyed-object test.
            Frames.Run(7f);
            Assert.False(legend);
            Assert.DoesNotContain(CharacterBody.readOnlyInstancesList, HiddenLegend.IsRoaming);
            // it only passed by: nobody was hurt
            Assert.Equal(hp, partner.healthComponent.health);
            Assert.Equal(myHp, me.healthComponent.health);
        }

        [Fact]
        public void ThePartnerLeavesAPassingMewtwoAlone()
        {
            // Mewtwo is the run's only legendary; as a champion it counts as a nearby boss
            Game.Boot();
            // Every other legendary is marked not legendary while the run starts, leaving Mewtwo
            // as the only one. The flags are put back right after Game.With and the cameo is still
            // expected to be Mewtwo, so the run's legend is picked while it starts.
            var others = Pokedex.All.Where(e => e.legendary && e.name != "Mewtwo").ToList();
            others.ForEach(e => e.legendary = false);
            try { Game.With("Bulbasaur"); }
            finally { others.ForEach(e => e.legendary = true); }
            Plugin.DebugKeys.Value = true;
            try { Game.Press(KeyCode.F11, KeyCode.LeftControl); }
            finally { Plugin.DebugKeys.Value = false; }
            var legend = CharacterBody.readOnlyInstancesList.Single(HiddenLegend.IsRoaming);
            Assert.Equal("Mewtwo", legend.GetDisplayName());
            float hp = legend.healthComponent.health;

            Frames.Run(8f);
            // Unchanged health after 8 seconds beside the partner means the partner never attacked
            // it.
            Assert.Equal(hp, legend.healthComponent.health);
        }

        [Fact]
        public void TheCameoBeforeTheGiftStageDoesNotFollowIntoTheNextRun()
        {
            Game.NewRun();
            // The + 2 stops one stage short of the gift stage: with GiftStage 3, the loop ends on
            // stage 2, the stage before the gift.
            while (Run.instance.stageClearCount + 2 < HiddenLegend.GiftStage) { GameFlow.NextStage(); Frames.Run(0.2f); }
            Frames.Run(1f);
            Game.NewRun();
            int said = RoR2.Chat.readOnlyLog.Count;
            // 160 seconds of the new run with no cameo line shows that nothing from the old run
            // followed it.
            Frames.Run(160f, 0.25f);
            Assert.DoesNotContain("Was that...", ChatSince(said));
        }
    }
}
