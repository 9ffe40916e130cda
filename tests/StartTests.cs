/*
 * Checks both ends of a run: Oak's three starter balls and the partner that comes out when one is
 * picked, sound that fails to start, continuing a saved journey from the lobby, and the lose and
 * win screens together with the saved PC file.
 */
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using Xunit;

namespace PokeTrainer.Tests
{
    public class StartTests
    {
        [Fact]
        public void RunStartsWithOaksStartersAndTheChosenOneComesOut()
        {
            // After boot the config file must exist and no logged line may mention Error. Eight
            // seconds of frames give the three starter balls time to appear.
            var me = Game.NewRun(oak: true);
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg")));
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, l => l.Contains("Error"));
            Frames.Run(8f);
            var balls = Object.FindObjectsOfType<StarterBall>();
            Assert.Equal(3, balls.Length);

            var interactor = me.GetComponent<Interactor>();
            // Picking the first ball and waiting two seconds must give the trainer a starter, a
            // Go! line in chat and a partner body within 15 units.
            interactor.AttemptInteraction(balls[0].gameObject);
            Frames.Run(2f);

            var party = TrainerParty.Get(me.master);
            Assert.True(party.hasStarter);
            Assert.Contains("Go! " + party.members[0].DisplayName, Game.Chat);
            var partner = party.activeMaster.GetBody();
            Assert.True(partner && Vector3.Distance(partner.footPosition, me.footPosition) < 15f);
        }

        [Fact]
        public void SoundThatCannotStartStaysOffAndSaysSoOnce()
        {
            Game.Boot();
            // Ready is read twice, yet the failure message must be logged exactly once.
            Assert.False(Snd.Ready);   // no audio device here
            Assert.False(Snd.Ready);
            Assert.Single(BepInEx.Logging.Logger.Lines, l => l.Contains("sound could not start"));
        }

        [Fact]
        public void ContinueJourneyInTheLobbyBringsTheStoredPokemon()
        {
            Game.Boot();
            GameFlow.LeaveRun();
            // Writes a one-entry PC file and reloads Journey, so the lobby's continue list shows
            // that Rattata at level 5.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "PokeTrainer.pc.txt"), "Rattata|0\n");
            Journey.Load();
            Frames.Run(0.5f);
            Game.Click("CONTINUE JOURNEY");
            Assert.Contains("RATTATA  Lv. 5", Game.Screen);

            Game.NewRun(oak: true);
            Frames.Run(3f);
            // Resets Journey.Chosen after the run has started, so the continue choice made here
            // does not stay set.
            Journey.Chosen = -1;
            Assert.Contains("Go! Rattata!", Game.Chat);
            Assert.Contains("Welcome back!", Game.Chat);
            Assert.Empty(Object.FindObjectsOfType<StarterBall>());
        }

        [Fact]
        public void TheRunEndsWhenTheTrainerDiesOrWins()
        {
            var me = Game.NewRun();
            Frames.Run(2f);
            // Killing the trainer must bring up the scattered screen. A won run must show the home
            // screen and write the first member's species to the PC file.
            me.healthComponent.Suicide();
            Frames.Run(4f);
            Assert.Contains("YOUR PARTY SCATTERED...", Game.Screen);

            var party = TrainerParty.Get(Game.NewRun().master);
            Frames.Run(2f);
            GameFlow.EndRun(true);
            Frames.Run(0.5f);
            Assert.Contains("YOUR PARTY MADE IT HOME!", Game.Screen);
            Assert.Contains(party.members[0].dex + "|0", File.ReadAllText(Path.Combine(Paths.ConfigPath, "PokeTrainer.pc.txt")));
        }
    }
}
