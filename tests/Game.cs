using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using PokeTrainer;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PokeTrainer.Tests
{
    // The mod loaded once per test process, as the start loads it: a game folder, the chainloader, the game's boot.
    public static class Game
    {
        static bool booted;
        static int chatFrom, logFrom;

        public static void Boot()
        {
            // Runs once per test process, so every test shares one game root, config folder and
            // loaded plugins. The assembly attribute keeps tests from running in parallel against
            // that shared state.
            if (booted) return;
            booted = true;
            // The process id keeps this temp game root apart from that of any other test process
            // running at the same time.
            string root = Path.Combine(Path.GetTempPath(), "poketrainer-tests-" + System.Environment.ProcessId);
            Paths.SetGameRoot(root);
            string dir = Path.Combine(Paths.PluginPath, "PokeTrainer");
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(Paths.ConfigPath);
            BepInEx.Logging.Logger.WriteToConsole = false;
            GameFlow.Init();
            // A null from the chainloader fails Boot at once, so a plugin that did not load cannot
            // surface later as an unrelated test failure.
            Assert.NotNull(Chainloader.LoadPlugin(typeof(PokemonTrainer.PokemonTrainerPlugin), Path.Combine(Paths.PluginPath, "Garterio-PokemonTrainer", "PokemonTrainer.dll")));
            Assert.NotNull(Chainloader.LoadPlugin(typeof(Plugin), Path.Combine(dir, "PokeTrainer.dll")));
            Frames.Step();
            GameFlow.Boot();
            Frames.Run(0.2f);
        }

        // A fresh run with the local player as the trainer; the body once it stands.
        public static CharacterBody NewRun(bool oak = false)
        {
            Boot();
            // A fixed seed makes the run's random picks repeat from one test run to the next.
            UnityEngine.Random.InitState(7);
            // Chat and the BepInEx log keep growing across every run in the process. These marks
            // let Chat and Log show only what this run added.
            chatFrom = RoR2.Chat.readOnlyLog.Count;
            logFrom = BepInEx.Logging.Logger.Lines.Count;
            Plugin.SkipOakDelivery.Value = !oak;
            GameFlow.spawnMonsters = false;
            GameFlow.StartRun(TrainerSurvivor.Survivor, "golemplains", 7);
            Frames.Run(0.5f);
            return Me;
        }

        // A run whose trainer has this Pokemon out, ahead of the starter a skipped Oak gives.
        public static TrainerParty With(string dex)
        {
            var party = TrainerParty.Get(NewRun().master);
            Frames.Run(1.5f);
            Assert.True(party.hasStarter);
            party.AddStarter(dex);
            Frames.Run(1f);
            return party;
        }

        // A wild Pokemon that appeared ahead of the trainer.
        public static CharacterBody Wild(string dex, float ahead = 8f)
        {
            var m = Encounters.SpawnWild(Pokedex.Get(dex), Me.footPosition + Vector3.forward * ahead, false, false);
            Frames.Run(0.5f);
            return m.GetBody();
        }

        public static CharacterBody Me => LocalUserManager.GetFirstLocalUser()?.cachedBody;

        public static void Press(KeyCode key, params KeyCode[] with)
        {
            foreach (var k in with) Input.Hold(k);
            Input.Press(key);
            Frames.Run(0.1f);
            // Modifiers stay held through the press and its 0.1 s of frames, so the plugin sees
            // them as a combination.
            foreach (var k in with) Input.Release(k);
        }

        // Clicks the top of a text on screen, inside the button it names.
        public static void Click(string text)
        {
            var r = GUI.LastFrame.Last(x => x.text == text).rect;
            // Clicks 4 px below the top edge of the last matching text, centred across it. A rect
            // at x 100, y 50, width 200 is clicked at (200, 54).
            GUI.QueueClick(new Vector2(r.x + r.width / 2f, r.y + 4f));
            Frames.Run(0.1f);
        }

        public static string Screen => string.Join("\n", GUI.LastFrame.Select(x => x.text));
        // What the chat and the log said since the run started
        public static string Chat => string.Join("\n", RoR2.Chat.readOnlyLog.Skip(chatFrom));
        public static string Log => string.Join("\n", BepInEx.Logging.Logger.Lines.Skip(logFrom));
    }
}
