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
            var me = Game.NewRun(oak: true);
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg")));
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, l => l.Contains("Error"));
            Frames.Run(8f);
            var balls = Object.FindObjectsOfType<StarterBall>();
            Assert.Equal(3, balls.Length);

            var interactor = me.GetComponent<Interactor>();
            interactor.AttemptInteraction(balls[0].gameObject);
            Frames.Run(2f);

            var party = TrainerParty.Get(me.master);
            Assert.True(party.hasStarter);
            Assert.Contains("Go! " + party.members[0].DisplayName, Game.Chat);
            var partner = party.activeMaster.GetBody();
            Assert.True(partner && Vector3.Distance(partner.footPosition, me.footPosition) < 15f);
        }
    }
}
