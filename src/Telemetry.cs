/*
 * Collects playtest counts for the log: other code bumps the public counters and calls Log for
 * single events, while a coroutine started in Init prints a summary line every 30 s when Balance
 * Log is on and a run is active. At each run start the counters are zeroed and Bodyguard's
 * counters and the clock are recorded, so each summary shows values for the current run only. Init
 * starts the coroutine on Plugin.Instance, so it must run after that instance is set.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using RoR2;
using UnityEngine;

namespace PokeTrainer
{
    // Playtest numbers for the BepInEx log: "EVENT ..." lines as things happen and, while Balance Log
    // is on, a [PT-STATS] summary every 30 s of a run.
    public static class Telemetry
    {
        public static int Throws, Catches, Stampedes, PartnerFaints;

        const float Every = 30f;
        static float runStart;
        /// <summary>
        /// Bodyguard's counters are not reset here, so the summary subtracts these baselines from
        /// them.
        /// </summary>
        static int teleports0, unsticks0;   // Bodyguard's counters when the run began

        public static void Init()
        {
            Run.onRunStartGlobal += _ =>
            {
                Throws = Catches = Stampedes = PartnerFaints = 0;
                teleports0 = Bodyguard.Teleports; unsticks0 = Bodyguard.Unsticks;
                // Time.time is scaled game time, so the run clock follows the game's time scale.
                runStart = Time.time;
            };
            Plugin.Instance.StartCoroutine(Loop());
        }

        // One line per event, stamped with the stage and run time.
        public static void Log(string line)
        {
            // Outside a run the line is logged without a stamp.
            Plugin.Log.LogInfo(Run.instance ? line + "  (stage " + (Run.instance.stageClearCount + 1) + ", " + Clock() + ")" : line);
        }

        static IEnumerator Loop()
        {
            while (true)
            {
                // The 30 s timer starts when Init runs, not when a run starts, so summaries are
                // not aligned to the run clock.
                yield return new WaitForSeconds(Every);
                if (Plugin.BalanceLog.Value && Run.instance) Plugin.Log.LogInfo(Stats());
            }
        }

        static string Clock()
        {
            // 125.7 s into the run prints "2:05"; a time before runStart clamps to "0:00".
            int s = Mathf.Max(0, Mathf.FloorToInt(Time.time - runStart));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        // stage, time, difficulty, wilds, the counters, then each trainer's party (lv, * = out, x = fainted) and supplies
        static string Stats()
        {
            var inv = CultureInfo.InvariantCulture;
            var run = Run.instance;
            var sb = new StringBuilder("[PT-STATS]");
            var scene = SceneCatalog.mostRecentSceneDef;
            sb.Append(" stage ").Append(run.stageClearCount + 1);
            if (scene) sb.Append(' ').Append(scene.cachedName);
            sb.Append(" | time ").Append(Clock());
            sb.Append(" | diff ").Append(run.difficultyCoefficient.ToString("0.00", inv)).Append(" tier ").Append(Pokedex.CurrentTier());
            sb.Append(" | wild ").Append(Wild.AliveWild()).Append('/').Append(Wild.Cap());
            sb.Append(" | throws ").Append(Throws).Append(" catches ").Append(Catches)
              .Append(" stampedes ").Append(Stampedes).Append(" faints ").Append(PartnerFaints);
            sb.Append(" | partner teleports ").Append(Bodyguard.Teleports - teleports0)
              .Append(" unsticks ").Append(Bodyguard.Unsticks - unsticks0);

            foreach (var p in TrainerParty.All)
            {
                if (!p || !p.trainer) continue;
                var body = p.trainer.GetBody();
                sb.Append(" | ").Append(body ? body.GetUserName() : p.trainer.name).Append(": party ").Append(p.members.Count).Append(" [");
                for (int i = 0; i < p.members.Count; i++)
                {
                    var m = p.members[i];
                    if (i > 0) sb.Append(", ");
                    sb.Append(m.DisplayName).Append(' ').Append(m.level);
                    // '*' marks the active slot only while its master exists.
                    if (i == p.activeIndex && p.activeMaster) sb.Append('*');
                    if (m.fainted) sb.Append('x');
                }
                sb.Append("] box ").Append(p.box.Count);
                var items = p.trainer.inventory;
                if (items)
                    sb.Append(" balls ").Append(TrainerItems.TotalBalls(items))
                      .Append(" potions ").Append(items.GetItemCountPermanent(TrainerItems.Potion))
                      .Append(" revives ").Append(items.GetItemCountPermanent(TrainerItems.Revive) + items.GetItemCountPermanent(TrainerItems.MaxRevive));
                // The gauge is combo divided by FinisherHits (floored at 1); combo 3 with
                // FinisherHits 5 prints "0.60".
                sb.Append(" gauge ").Append((p.combo / Mathf.Max(1, Plugin.FinisherHits.Value)).ToString("0.00", inv));
            }
            return sb.ToString();
        }
    }
}
