/*
 * Drives the mod's server-side rules through the test harness and checks what they leave behind in
 * party state, inventory, money, chat and the saved PC file. Each test first builds a scene with
 * Game.With, Game.NewRun or Game.Boot. It then acts through network messages, damage, interactions
 * or direct calls, and advances simulated time with Frames.Run where a rule waits on timers. Hit
 * deals a large blow from an optional attacker, and Pc sends a Bill's PC request for the local
 * trainer. Tests that touch Journey.Pc or the PC file count entries first and compare against that
 * count, so entries written earlier do not affect them.
 */
using System.IO;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace PokeTrainer.Tests
{
    // The rules under the trainer's jobs: orders and party views over the wire, faints, levels, the Mart, the
    // Pokemon Center, Bill's PC, the catch window, type matchups and wild picks.
    public class RulesTests
    {
        /// <summary>
        /// Deals 1e6 damage at the victim's centre, which these tests expect to kill a body or
        /// leave a catchable wild one weakened. A null attacker sends the hit with no attacker
        /// object, so no one is credited with the faint.
        /// </summary>
        static void Hit(CharacterBody victim, CharacterBody by) =>
            victim.healthComponent.TakeDamage(new DamageInfo { attacker = by ? by.gameObject : null, damage = 1e6f, position = victim.corePosition });

        /// <summary>
        /// Party and box slots are narrowed to bytes, so any value above 255 would wrap. The box
        /// slot defaults to 0 because only Withdraw uses one here.
        /// </summary>
        static void Pc(PcMsg.Act act, int p, int b = 0) =>
            new PcMsg { trainer = Game.Me.netId, act = act, party = (byte)p, box = (byte)b }.Send(NetworkDestination.Server);

        /// <summary>
        /// Sends Priority orders along two paths, the message's own Send and Net.SendToServer, and
        /// expects the same result from each. Index 9 is past the moveset and clamps to the last
        /// index, so a set of four moves gives 3.
        /// </summary>
        [Fact]
        public void PriorityOrderOverTheWireSetsTheStarMoveClampedToTheMoveset()
        {
            var party = Game.With("Pikachu");
            var me = Game.Me;
            // The order has no target, only move index 2, and the server names that move in chat.
            new TrainerOrderMsg(me.netId, TrainerOrderMsg.Order.Priority, NetworkInstanceId.Invalid, 2).Send(NetworkDestination.Server);
            Assert.Equal(2, party.Active.priority);
            Assert.Contains("focus on " + Moves.SetFor("Pikachu").moves[2].name, Game.Chat);

            Net.SendToServer(new TrainerOrderMsg(me.netId, TrainerOrderMsg.Order.Priority, NetworkInstanceId.Invalid, 9));
            Assert.Equal(Moves.SetFor("Pikachu").moves.Length - 1, party.Active.priority);

            // an order naming a body that is no trainer reaches no party
            var wild = Game.Wild("Rattata");
            // The check only confirms that no TrainerParty component appears on the wild master,
            // so the order must not create one.
            new TrainerOrderMsg(wild.netId, TrainerOrderMsg.Order.Priority, NetworkInstanceId.Invalid, 0).Send(NetworkDestination.Server);
            Assert.Null(wild.master.GetComponent<TrainerParty>());
        }

        /// <summary>
        /// Sets each field the view carries to a non-default value: a priority of 3, a fainted
        /// shiny level-12 member at hp 0, and a shiny boxed Onix. Any field that is dropped or
        /// swapped in serialisation then shows up as a mismatch.
        /// </summary>
        [Fact]
        public void PartySyncCarriesThePartyViewIntactToAClient()
        {
            var party = Game.With("Pikachu");
            var me = Game.Me;
            party.members[0].priority = 3;
            party.members[1].fainted = true; party.members[1].hp = 0f; party.members[1].level = 12; party.members[1].shiny = true;
            party.box.Add(new PartyMember { dex = "Onix", level = 9, shiny = true });
            var sent = party.BuildView();
            // The finally restores the flag even if Send throws, so client mode does not leak into
            // later tests.
            NetworkServer.active = false;   // received as a client would
            try { new PartySyncMsg { trainer = me.netId, view = sent }.Send(NetworkDestination.Clients); }
            finally { NetworkServer.active = true; }

            // The received view is looked up by trainer id, and NotSame proves it was rebuilt from
            // the message rather than being the sent object.
            var got = PartyView.ByTrainer[me.netId];
            Assert.NotSame(sent, got);
            Assert.Equal(sent.active, got.active);
            // Members are compared as tuples of every carried field and in order, so reordering
            // fails as well as lost values.
            Assert.Equal(sent.members.Select(s => (s.dex, s.level, s.hp, s.fainted, s.shiny, s.saved, s.priority)),
                         got.members.Select(s => (s.dex, s.level, s.hp, s.fainted, s.shiny, s.saved, s.priority)));
            Assert.Equal(sent.box.Select(s => (s.dex, s.level, s.shiny)), got.box.Select(s => (s.dex, s.level, s.shiny)));
            Assert.Equal(sent.moveReady, got.moveReady);
            Assert.Equal(sent.mark, got.mark);
            Assert.Equal(sent.combo, got.combo);
        }

        /// <summary>
        /// Every Revive is removed first, so nothing undoes the partner's faint before the swap is
        /// checked.
        /// </summary>
        [Fact]
        public void FaintedPartnerIsReplacedByTheNextHealthyOneAndNoneComesOutWhenAllHaveFainted()
        {
            var party = Game.With("Pikachu");
            var inv = Game.Me.inventory;
            inv.RemoveItemPermanent(TrainerItems.Revive, inv.GetItemCountPermanent(TrainerItems.Revive));
            Hit(party.activeMaster.GetBody(), null);
            Assert.True(party.members[0].fainted);
            Assert.Contains("Pikachu fainted!", Game.Chat);
            // Given 2.5 s of frames, member 1, the next healthy one, must come out with a live
            // body.
            Frames.Run(2.5f);
            Assert.Equal(1, party.activeIndex);
            Assert.True(party.activeMaster && party.activeMaster.GetBody());

            Hit(party.activeMaster.GetBody(), null);
            Frames.Run(2.5f);
            Assert.True(party.members.All(m => m.fainted));
            // With the whole party fainted, NextHealthy reports -1 and no master is left on the
            // field.
            Assert.Equal(-1, party.NextHealthy(party.activeIndex));
            Assert.False(party.activeMaster);
        }

        [Fact]
        public void KillsLevelThePartnerAndItEvolvesAtItsLevel()
        {
            var party = Game.With("Caterpie");
            var m = party.Active;
            // KillsFor(7) - 1 puts the partner one kill short, so the single kill below lifts it
            // from level 6 to 7. Level 7 is the level at which this test expects Caterpie to
            // evolve.
            m.level = 6; m.kills = TrainerParty.KillsFor(7) - 1;
            var wild = Game.Wild("Caterpie");   // a species already owned is not spared for catching
            Hit(wild, party.activeMaster.GetBody());
            Assert.False(wild.healthComponent.alive);
            Assert.Equal(7, m.level);
            Assert.Contains("Caterpie grew to Lv. 7!", Game.Chat);
            Frames.Run(Plugin.EvolutionSeconds.Value * 1.5f);   // its 0.1 s waits last whole frames
            Assert.Equal("Metapod", m.dex);
            Assert.Contains("evolved into Metapod!", Game.Chat);
            Assert.True(party.activeMaster && party.Active == m);

            var bench = party.members.First(x => x != m);   // at the cap it gets no XP, but the bench still shares the kill
            bench.shareExp = 0f;
            // At LevelCap the active partner gains nothing, yet the bench member's shareExp, reset
            // to 0, must rise by exactly ExpShare (to three decimals).
            m.level = CaptureFx.LevelCap();
            Hit(Game.Wild("Metapod"), party.activeMaster.GetBody());
            Assert.Equal(Plugin.ExpShare.Value, bench.shareExp, 3);
        }

        [Fact]
        public void MartGivesTheProductAndRaisesItsPriceButSellsNothingWithoutTheGold()
        {
            var me = Game.NewRun();
            // Picks the terminal selling product 0 and gives the trainer exactly its price, so the
            // first purchase leaves 0 money and the second has nothing to pay with.
            var mart = Object.FindObjectsOfType<MartTerminal>().First(t => t.product == 0);
            var pi = mart.GetComponent<PurchaseInteraction>();
            var product = Interactables.Products[0];
            me.master.money = (uint)pi.cost;
            int price = pi.cost, had = me.inventory.GetItemCountPermanent(product.item);
            var interactor = me.GetComponent<Interactor>();

            interactor.AttemptInteraction(mart.gameObject);
            Assert.Equal(had + product.count, me.inventory.GetItemCountPermanent(product.item));
            // The price rises by a quarter, rounded up: a cost of 25 becomes ceil(31.25) = 32.
            Assert.Equal(Mathf.CeilToInt(price * 1.25f), pi.cost);
            Assert.Equal(0u, me.master.money);

            // Without the gold, the item count stays where the first purchase left it.
            interactor.AttemptInteraction(mart.gameObject);
            Assert.Equal(had + product.count, me.inventory.GetItemCountPermanent(product.item));
        }

        [Fact]
        public void PokemonCenterHealsThePartyAndRefusesASecondVisitWithinThirtySeconds()
        {
            var party = Game.With("Pikachu");
            var me = Game.Me;
            var center = Object.FindObjectOfType<PokemonCenter>();
            var interactor = me.GetComponent<Interactor>();
            var hc = party.activeMaster.GetBody().healthComponent;
            // Half health on the active body and a fainted member 1 give the first visit something
            // to heal in both places.
            hc.Networkhealth = hc.fullHealth * 0.5f;
            party.members[1].fainted = true; party.members[1].hp = 0f;

            interactor.AttemptInteraction(center.gameObject);
            Assert.All(party.members, m => Assert.False(m.fainted));
            Assert.Equal(1f, hc.combinedHealthFraction);

            // A second visit right away must be refused while both the faint and the 1000 money
            // stay as they were.
            party.members[1].fainted = true;
            me.master.money = 1000;
            interactor.AttemptInteraction(center.gameObject);
            Assert.True(party.members[1].fainted);
            Assert.Equal(1000u, me.master.money);   // the fee is handed back
            Assert.Contains("still resting", Game.Chat);

            // A second player-team body, summoned from CommandoMaster, has no party. The Center
            // turns it away and keeps none of its money.
            var other = new MasterSummon { masterPrefab = MasterCatalog.FindMasterPrefab("CommandoMaster"), position = me.footPosition + Vector3.right * 2f, teamIndexOverride = TeamIndex.Player }.Perform();
            other.money = 1000;
            other.GetBody().GetComponent<Interactor>().AttemptInteraction(center.gameObject);
            Assert.Equal(1000u, other.money);   // no treatment, no fee
            Assert.Contains("we only treat Pokemon here", Game.Chat);
        }

        [Fact]
        public void BillsPcDepositsAndWithdrawsButKeepsTheFighterAndTheLastPokemon()
        {
            var party = Game.With("Pikachu");
            string other = party.members[1].dex;
            // Counts the saved entries for the second member's species first, so the checks hold
            // whatever Journey.Pc already contained.
            int saved = Journey.Pc.Count(s => s.dex == other);

            // Slot 0 is refused while it is fighting. Slot 1 then moves to the box and adds one
            // saved entry.
            Pc(PcMsg.Act.Deposit, 0);
            Assert.Contains("Pikachu is out fighting!", Game.Chat);
            Pc(PcMsg.Act.Deposit, 1);
            Assert.Equal(new[] { "Pikachu" }, party.members.Select(m => m.dex));
            Assert.Equal(new[] { other }, party.box.Select(m => m.dex));
            Assert.Equal(saved + 1, Journey.Pc.Count(s => s.dex == other));

            // After Recall nothing is out fighting, yet the only remaining member still cannot be
            // deposited.
            party.Recall();
            Pc(PcMsg.Act.Deposit, 0);
            Assert.Contains("I need at least one Pokemon with me!", Game.Chat);
            Assert.Single(party.members);

            // Withdrawing box slot 0 removes its saved entry again, restoring the starting count.
            Pc(PcMsg.Act.Withdraw, 0, 0);
            Assert.Equal(new[] { "Pikachu", other }, party.members.Select(m => m.dex));
            Assert.Empty(party.box);
            Assert.Equal(saved, Journey.Pc.Count(s => s.dex == other));
            Assert.True(party.activeMaster);   // the empty field was filled again
        }

        [Fact]
        public void ACatchLeftInItsBallWithAFullPartyIsKeptInTheSavedPcWhenTheStageEnds()
        {
            var party = Game.With("Pikachu");
            while (party.members.Count < TrainerParty.MaxSize) party.members.Add(new PartyMember { dex = "Rattata", level = 5 });
            string file = Path.Combine(BepInEx.Paths.ConfigPath, "PokeTrainer.pc.txt");
            // Counts the Onix lines already in the file, or 0 when there is no file, so earlier
            // runs cannot skew the result.
            int kept = File.Exists(file) ? File.ReadAllLines(file).Count(l => l == "Onix|0") : 0;

            // With no room, AddCaught leaves one CaughtBall three units ahead of the trainer.
            // Ending the stage must move it into the box and append exactly one more line to the
            // file.
            party.AddCaught(new PartyMember { dex = "Onix", level = 7 }, Game.Me.footPosition + Vector3.forward * 3f);
            Assert.Single(Object.FindObjectsOfType<CaughtBall>());
            GameFlow.NextStage();
            Frames.Run(0.2f);
            Assert.Contains("Onix was sent to Bill's PC.", Game.Chat);
            Assert.Equal(new[] { "Onix" }, party.box.Select(m => m.dex));
            Assert.Equal(kept + 1, File.ReadAllLines(file).Count(l => l == "Onix|0"));
        }

        [Fact]
        public void WeakWildPokemonTakesNoHitsUntilItsWindowEnds()
        {
            var party = Game.With("Pikachu");
            var partner = party.activeMaster.GetBody();
            var wild = Game.Wild("Rattata");
            // The partner's hit leaves the wild body weak instead of dead. While it is weak, hits
            // from the partner and the trainer both leave its health unchanged.
            Hit(wild, partner);
            Assert.True(Weaken.IsWeak(wild));
            float hp = wild.healthComponent.health;
            Hit(wild, partner);
            Assert.Equal(hp, wild.healthComponent.health);
            Hit(wild, Game.Me);   // nor from the trainer
            Assert.Equal(hp, wild.healthComponent.health);

            // Half a second past CatchWindow the window has closed, and the same hit now kills.
            Frames.Run(Plugin.CatchWindow.Value + 0.5f);
            Assert.False(Weaken.IsWeak(wild));
            Hit(wild, partner);
            Assert.False(wild.healthComponent.alive);
        }

        [Fact]
        public void UnkillableBodySurvivesAnyHitAsWeakAndThenTakesNoDamage()
        {
            Game.NewRun();
            var wild = Game.Wild("Rattata");
            // A body in Weaken.Unkillable survives even a hit with no attacker and turns weak. At
            // half health, a further hit from the trainer must leave its fraction at 0.5. The
            // finally removes it from the shared set so other tests are unaffected.
            Weaken.Unkillable.Add(wild);
            try
            {
                Hit(wild, null);
                Assert.True(wild.healthComponent.alive);
                Assert.True(Weaken.IsWeak(wild));
                wild.healthComponent.Networkhealth = wild.healthComponent.fullHealth * 0.5f;
                Hit(wild, Game.Me);
                Assert.Equal(0.5f, wild.healthComponent.combinedHealthFraction, 3);
            }
            finally { Weaken.Unkillable.Remove(wild); }
        }

        [Fact]
        public void TypeMatchupsMultiplyAcrossBothTypesAndImmunityUsesTheSetting()
        {
            // Factors for the two defending types multiply: Fire on Grass and Bug gives 4, and
            // Water on Grass and Fire cancels out to 1. An immunity uses the ImmuneMultiplier
            // setting and still multiplies with the other type's factor, here 2. An unknown move
            // type, or null defender types, gives 1.
            Assert.Equal(4f, Moves.Effectiveness("Fire", new[] { "Grass", "Bug" }));
            Assert.Equal(1f, Moves.Effectiveness("Water", new[] { "Grass", "Fire" }));
            Assert.Equal(Plugin.ImmuneMultiplier.Value * 2f, Moves.Effectiveness("Ghost", new[] { "Normal", "Psychic" }));
            Assert.Equal(1f, Moves.Effectiveness("Sound", new[] { "Normal" }));
            Assert.Equal(1f, Moves.Effectiveness("Fire", null));
        }

        [Fact]
        public void WildPicksComeFromTheTierOrTwoBelowForThatMonster()
        {
            Game.NewRun();
            // Twenty draws sample the random choice. Every entry must belong to the asked master,
            // sit at tier 1 to 3 for tier 3, have positive weight and not be legendary.
            for (int i = 0; i < 20; i++)
            {
                var e = Pokedex.PickWild(3, "VultureMaster");
                Assert.True(e.master == "VultureMaster" && e.tier >= 1 && e.tier <= 3 && e.weight > 0 && !e.legendary);
            }
            Assert.Null(Pokedex.PickWild(5, "AcidLarvaMaster"));   // only tier-1 species ride on it
            Assert.Null(Pokedex.PickWild(5, "TitanGoldMaster"));   // legends are never random
            // Lookups ignore case and return the same entry object, and a null name gives null.
            Assert.Same(Pokedex.Get("Nidoran F"), Pokedex.Get("nidoran f"));
            Assert.Null(Pokedex.Get(null));
        }
    }
}
