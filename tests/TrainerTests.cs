/*
 * Drives the trainer the way a player does, with aiming, key presses and HUD choices, then checks
 * the party, inventory, HUD and chat. TrainerRuleTests instead calls the rules underneath
 * directly: ball choice, capture refusals, status afflictions and trainer skins. Settings a test
 * changes (CatchRateMultiplier, BalanceLog, skinIndex) are restored in a finally, so later tests
 * see the earlier values.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace PokeTrainer.Tests
{
    // The trainer's kit as a player drives it: supplies, Throw Ball, Target, Go!, partners' statuses, the balance log.
    public class TrainerTests
    {
        /// <summary>
        /// Points the aim from the trainer's aim origin to the target's core, so the next skill
        /// press is aimed at that body.
        /// </summary>
        static void AimAt(CharacterBody me, CharacterBody target) =>
            me.inputBank.aimDirection = (target.corePosition - me.inputBank.aimOrigin).normalized;

        [Fact]
        public void TrainerStartsWithBallsPotionsAndReviveThatStayOffThePartner()
        {
            // Starting supplies must equal the configured counts, each above zero, and the
            // partner's own inventory must hold no Poke Balls.
            var party = Game.With("Pikachu");
            var inv = Game.Me.inventory;
            Assert.Equal(Plugin.StartingBalls.Value, inv.GetItemCountPermanent(TrainerItems.PokeBall));
            Assert.Equal(Plugin.StartingPotions.Value, inv.GetItemCountPermanent(TrainerItems.Potion));
            Assert.Equal(Plugin.StartingRevives.Value, inv.GetItemCountPermanent(TrainerItems.Revive));
            Assert.True(Plugin.StartingBalls.Value > 0 && Plugin.StartingPotions.Value > 0 && Plugin.StartingRevives.Value > 0);
            Assert.Equal(0, party.activeMaster.inventory.GetItemCountPermanent(TrainerItems.PokeBall));
        }

        [Fact]
        public void ThrowBallAtAWeakenedWildPokemonSpendsABallAndCatchesIt()
        {
            float rate = Plugin.CatchRateMultiplier.Value;
            try
            {
                // A multiplier of 100 is meant to make the throw succeed, and a BallPick of -1
                // leaves the ball choice automatic.
                Plugin.CatchRateMultiplier.Value = 100f;
                Hud.BallPick = -1;
                var party = Game.With("Pikachu");
                var me = Game.Me;
                var wild = Game.Wild("Rattata");
                var partner = party.activeMaster.GetBody();
                wild.healthComponent.TakeDamage(new DamageInfo { attacker = partner.gameObject, damage = 1e6f, position = wild.corePosition });
                Assert.True(Weaken.IsWeak(wild) && wild.healthComponent.alive);

                int balls = TrainerItems.TotalBalls(me.inventory);
                AimAt(me, wild);
                // Mouse1 throws: within half a second one ball is spent, and eight more seconds
                // let the catch finish with a Gotcha! line and Rattata in the party.
                Game.Press(KeyCode.Mouse1);
                Frames.Run(0.5f);
                Assert.Equal(balls - 1, TrainerItems.TotalBalls(me.inventory));
                Frames.Run(8f);
                Assert.Contains("Gotcha! ", Game.Chat);
                Assert.Contains(party.members, m => m.dex == "Rattata");
            }
            finally { Plugin.CatchRateMultiplier.Value = rate; }
        }

        [Fact]
        public void PartnersStatusMovePutsTheMarkedWildPokemonToSleep()
        {
            var party = Game.With("Jigglypuff");   // Sing is its first move
            var wild = Game.Wild("Rattata", 6f);
            party.SetMark(wild);
            // Polls in 0.1 s steps, up to 60 steps or six seconds, until the body sleeps, so the
            // test does not depend on exactly when the move lands.
            for (int i = 0; i < 60 && !Status.IsAsleep(wild); i++) Frames.Run(0.1f);
            Assert.True(Status.IsAsleep(wild));
            Assert.Contains("fell asleep!", Game.Chat);
        }

        [Fact]
        public void TargetSkillMarksTheEnemyInFront()
        {
            var party = Game.With("Pikachu");
            var me = Game.Me;
            var enemy = new MasterSummon
            {
                masterPrefab = MasterCatalog.FindMasterPrefab("LemurianMaster"),
                position = me.footPosition + Vector3.forward * 20f,
                teamIndexOverride = TeamIndex.Monster
            }.Perform().GetBody();
            Frames.Run(0.1f);   // it stands on the ground before the trainer aims at it
            AimAt(me, enemy);
            // Mouse0 fires Target. After 0.3 s both the HUD's local mark and the party's
            // markedTarget must be that Lemurian.
            Game.Press(KeyCode.Mouse0);
            Frames.Run(0.3f);
            Assert.Equal(enemy, Hud.LocalMark);
            Assert.Equal(enemy, party.markedTarget);
        }

        [Fact]
        public void GoSendsOutTheMemberSelectedOnTheHud()
        {
            var party = Game.With("Pikachu");
            var first = party.activeMaster;
            Hud.Selected = 1;
            // R sends out the member selected on the HUD. After a second member 1 must be out with
            // a body, and the old master object must be destroyed.
            Game.Press(KeyCode.R);
            Frames.Run(1f);
            Assert.Equal(1, party.activeIndex);
            Assert.True(party.activeMaster && party.activeMaster != first && party.activeMaster.GetBody());
            Assert.False(first);
        }

        [Fact]
        public void BalanceLogWritesStatsWithinThirtySeconds()
        {
            Game.Boot();
            bool was = Plugin.BalanceLog.Value;
            try
            {
                Plugin.BalanceLog.Value = true;
                Game.NewRun();
                // Only log lines written after the run started are searched. 30.1 s of frames must
                // produce a stats line that mentions balls.
                int from = BepInEx.Logging.Logger.Lines.Count;
                Frames.Run(30.1f);
                Assert.Contains(BepInEx.Logging.Logger.Lines.Skip(from), l => l.Contains("[PT-STATS]") && l.Contains("balls "));
            }
            finally { Plugin.BalanceLog.Value = was; }
        }
    }

    // The rules those jobs rest on.
    public class TrainerRuleTests
    {
        [Fact]
        public void ChooseBallNeverSpendsAMasterBallUnpickedAndHonoursAPickedBall()
        {
            Game.NewRun();
            var inv = Game.Me.inventory;
            inv.RemoveItemPermanent(TrainerItems.PokeBall, inv.GetItemCountPermanent(TrainerItems.PokeBall));
            inv.GiveItemPermanent(TrainerItems.MasterBall, 1);
            // With no Poke Balls and one Master Ball, automatic choice (-1) returns -1, while an
            // explicit pick of 3 is returned as given.
            Assert.Equal(-1, TrainerItems.ChooseBall(inv, null, -1));   // automatic: Master stays
            Assert.Equal(3, TrainerItems.ChooseBall(inv, null, 3));

            inv.GiveItemPermanent(TrainerItems.PokeBall, 1);
            inv.GiveItemPermanent(TrainerItems.UltraBall, 1);
            // After a Poke Ball and an Ultra Ball are added, automatic choice returns 0 for a
            // plain target and 2 once the body is marked as champion.
            Assert.Equal(-1, TrainerItems.ChooseBall(inv, null, 1));    // picked Great Ball ran out: no throw
            Assert.Equal(0, TrainerItems.ChooseBall(inv, null, -1));   // the cheap one for a plain target
            var boss = Game.Wild("Rattata");
            boss.isChampion = true;
            Assert.Equal(2, TrainerItems.ChooseBall(inv, boss, -1));    // the best one for a boss
        }

        [Fact]
        public void CaptureRefusesNonPokemonAndOneAlreadyInABallOrWithNoBall()
        {
            Game.NewRun();
            var me = Game.Me;
            var lemurian = new MasterSummon
            {
                masterPrefab = MasterCatalog.FindMasterPrefab("LemurianMaster"),
                position = me.footPosition + Vector3.forward * 6f,
                teamIndexOverride = TeamIndex.Monster
            }.Perform().GetBody();
            // Capture.LastNote records each try's outcome, and a Lemurian must be refused as not a
            // Pokemon.
            Capture.ServerTryCapture(me, lemurian);
            Assert.Equal("refused: not a Pokemon", Capture.LastNote);

            var wild = Game.Wild("Rattata");
            int balls = TrainerItems.TotalBalls(me.inventory);
            // The first throw at the Rattata spends one ball. A second try while it is in the ball
            // is refused and spends none.
            Capture.ServerTryCapture(me, wild);
            Assert.StartsWith("thrown", Capture.LastNote);
            Capture.ServerTryCapture(me, wild);
            Assert.Equal("refused: already in a ball", Capture.LastNote);
            Assert.Equal(balls - 1, TrainerItems.TotalBalls(me.inventory));

            var other = Game.Wild("Pidgey", 10f);
            // With every Poke Ball removed, the try is refused for want of a ball and a chat line
            // says so.
            me.inventory.RemoveItemPermanent(TrainerItems.PokeBall, me.inventory.GetItemCountPermanent(TrainerItems.PokeBall));
            Capture.ServerTryCapture(me, other);
            Assert.StartsWith("refused: no ball", Capture.LastNote);
            Assert.Contains("No ball to throw!", Game.Chat);
        }

        [Fact]
        public void CanAfflictOnlyLiveUnafflictedTargetsWithAKnownShape()
        {
            Game.NewRun();
            var wild = Game.Wild("Rattata");
            // Burn is refused on this Rattata and sleep is allowed. Once it cannot be stunned and
            // its AI is destroyed, sleep is refused but paralysis is still allowed.
            Assert.False(Status.CanAfflict(wild, "burn"));
            Assert.True(Status.CanAfflict(wild, "sleep"));

            wild.GetComponent<SetStateOnHurt>().canBeStunned = false;
            Object.DestroyImmediate(wild.master.GetComponent<RoR2.CharacterAI.BaseAI>());
            Assert.False(Status.CanAfflict(wild, "sleep"));     // nothing to stop
            Assert.True(Status.CanAfflict(wild, "paralyze"));

            // Afflict returns true, and a second paralysis is refused while the first holds.
            Assert.True(Status.Afflict(wild, "paralyze", Game.Me, false));
            Assert.True(Status.IsConfusedOrParalyzed(wild));
            Assert.False(Status.CanAfflict(wild, "paralyze"));  // one condition at a time

            var other = Game.Wild("Pidgey", 10f);
            // One frame after Suicide the dead body can take no condition.
            other.healthComponent.Suicide(null);
            Frames.Step();
            Assert.False(Status.CanAfflict(other, "paralyze"));
        }

        [Fact]
        public void GarteriosSixSkinsAreRebuiltWithGiovanniAndTheChosenSkinShowsOnlyItsTrainer()
        {
            Game.Boot();
            // The joined boot log must name the trainer model source, report six rebuilt skins and
            // give skin 5's name.
            var boot = string.Join("\n", BepInEx.Logging.Logger.Lines);
            Assert.Contains("Using the trainer model from Garterio's Pokemon Trainer", boot);
            Assert.Contains("Rebuilt 6 trainer skins on our own model.", boot);
            Assert.Contains("Trainer skin 5: Giovanni (skinVeteran_PokeMaster)", boot);

            // With skin index 2 only the mistyBody renderer is active and the voice key is misty.
            // The finally sets the index back to 0.
            GameFlow.skinIndex = 2;   // the loadout's skin, picked in character select
            try
            {
                var me = Game.NewRun();
                var shown = me.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>(false).Select(r => r.name);
                Assert.Equal(new[] { "mistyBody" }, shown);
                Assert.Equal("misty", Voice.TrainerKey());
            }
            finally { GameFlow.skinIndex = 0; }
        }
    }
}
