/*
 * Checks the HUD through Game.Screen, which joins the labels of the last finished GUI frame with
 * newlines, so expected strings spell out label order and spacing exactly. Each test starts a
 * fresh run and steps frames or presses keys before reading the screen.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using Xunit;

namespace PokeTrainer.Tests
{
    public class HudTests
    {
        [Fact]
        public void PartyPanelShowsThePartnersLevelAndHealth()
        {
            var me = Game.NewRun();
            Frames.Run(2f);
            var party = TrainerParty.Get(me.master);
            var partner = party.activeMaster.GetBody();
            string name = party.Active.DisplayName.ToUpperInvariant();
            // Name, level and health are three labels in a row, hence the newlines; full health
            // shows as 100%.
            Assert.Contains(name + "  OUT\nLv 5\n100%", Game.Screen);

            // Damage of 60% of full health leaves 40%, the figure checked next.
            partner.healthComponent.TakeDamage(new DamageInfo { damage = partner.healthComponent.fullHealth * 0.6f, position = partner.corePosition });
            Frames.Run(1f);
            Assert.Contains(name + "  OUT\nLv 5\n40%", Game.Screen);
        }

        [Fact]
        public void AWildEncounterShowsItsBanner()
        {
            var me = Game.NewRun();
            Encounters.WildEncounter(me);
            Frames.Run(2f);
            // The last appearance line in chat names the Pokemon; the optional SHINY part is left
            // out of the capture, so the banner is matched by name alone.
            string wild = Regex.Matches(Game.Chat, @"A wild (?:SHINY )?(.+?) appeared!").Last().Groups[1].Value;
            Assert.Contains("A wild " + wild + " appeared!", Game.Screen);
        }

        [Fact]
        public void F2TogglesTheControlsPanel()
        {
            Game.NewRun();
            Assert.Contains("CONTROLS", Game.Screen);
            Game.Press(KeyCode.F2);
            Assert.DoesNotContain("CONTROLS", Game.Screen);
            Assert.Contains("[F2] controls", Game.Screen);
            Game.Press(KeyCode.F2);
            Assert.Contains("CONTROLS", Game.Screen);
        }

        [Fact]
        public void BCyclesTheBallThrowBallUses()
        {
            Game.NewRun();
            // -1 is the pick the panel names AUTO; one frame is stepped so the screen is redrawn
            // with it before it is read.
            Hud.BallPick = -1;
            Frames.Step();
            Assert.Contains("BALL [B]  AUTO", Game.Screen);
            foreach (var next in new[] { "POKé BALL", "GREAT BALL", "ULTRA BALL", "MASTER BALL" })
            {
                Game.Press(KeyCode.B);
                Assert.Contains("BALL [B]  " + next, Game.Screen);
            }
            // The warning names only the Master Ball, which a fresh run lacks, and none for Poké
            // Balls.
            Assert.Contains("No MASTER BALL left!", Game.Screen);
            Assert.DoesNotContain("No POKé BALL left!", Game.Screen);
            Game.Press(KeyCode.B);
            Assert.Contains("BALL [B]  AUTO", Game.Screen);
        }

        /// <summary>
        /// Reads the Safari clock as M:SS and turns it into seconds, so 1:05 gives 65.
        /// </summary>
        static int Clock()
        {
            var m = Regex.Match(Game.Screen, @"SAFARI ZONE  (\d+):(\d\d)");
            Assert.True(m.Success, "no Safari clock");
            return int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value);
        }

        [Fact]
        public void SafariClockCountsDownAndGoesWhenItEnds()
        {
            Game.NewRun();
            Plugin.DebugKeys.Value = true;
            try
            {
                Game.Press(KeyCode.F10, KeyCode.LeftControl);
                // The shown whole seconds may exceed SecondsLeft by up to 1.1; for example, 59.4
                // seconds left shown as 1:00 gives 60, a difference of 0.6.
                Assert.InRange(Clock() - Safari.SecondsLeft, 0f, 1.1f);
                Assert.InRange(Safari.SecondsLeft, 59f, 60f);
                Frames.Run(3f);
                Assert.InRange(Clock() - Safari.SecondsLeft, 0f, 1.1f);
                Game.Press(KeyCode.F10, KeyCode.LeftControl);
                Frames.Run(2f);
                Assert.DoesNotContain("SAFARI ZONE", Game.Screen);

                Game.Press(KeyCode.F10, KeyCode.LeftControl);   // one left by the teleporter lets the run's clock go
                Assert.True(Run.instance.isRunStopwatchPaused);
                // Moving to the next stage is what lets the run's stopwatch go again.
                GameFlow.NextStage();
                Frames.Run(0.2f);
                Assert.False(Run.instance.isRunStopwatchPaused);
            }
            finally { Plugin.DebugKeys.Value = false; }
        }
    }
}
