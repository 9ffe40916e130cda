/*
 * Runs the run's hidden legendary event. At run start HiddenLegend picks a legendary from the
 * Pokedex entries whose master prefab exists and rolls a gift stage. After each server scene
 * population it may schedule a one-time cameo on the stage before the gift stage. On the gift
 * stage itself it spawns a LegendBall and a MasterSpot. Opening the ball spawns the legend and
 * binds it to the opener's master in a shared dictionary, which MayCatch and OnCaught read; the
 * spot gives a Master Ball.
 */
using System.Collections.Generic; using UnityEngine; using UnityEngine.Events; using R2API.Networking;
using System.Collections; using System.Linq; using RoR2; using UnityEngine.Networking;
namespace PokeTrainer
{
    // Hidden endgame spots. LegendBall: legendary capture point, hinted to nearby trainers without the gift.
    // MasterSpot: the master's spot. Both hand the claim to HiddenLegend.
    public class MasterSpot : TrainerInteractable { protected override void Purchased(RoR2.CharacterBody body) => HiddenLegend.ClaimMaster(this, body); }
    /// <summary>
    /// The next burst is scheduled a random 2.5 to 4 seconds ahead, so the sparkle never settles
    /// into a fixed rhythm.
    /// </summary>
    public class MasterGlint : MonoBehaviour { private float next; private void Update() { if (Time.time < next) return; next = Time.time + Random.Range(2.5f, 4f); MoveFx.Burst(transform.position + Vector3.up * 0.4f, new Color(0.85f, 0.6f, 1f), Color.white, 2, 0.6f, 0.2f, 0.6f, "star"); } }
    public class LegendBall : TrainerInteractable
    {
        /// <summary>
        /// Set once and never cleared, so each ball announces its presence at most once.
        /// </summary>
        private bool hinted;
        protected override void Purchased(RoR2.CharacterBody body) => HiddenLegend.Claim(this, body);
        private void FixedUpdate()
        {
            if (!UnityEngine.Networking.NetworkServer.active || hinted) return;
            foreach (TrainerParty p in TrainerParty.All)
            {
                // Parties whose trainer already has the gift yield a null body and are skipped.
                RoR2.CharacterBody b = (p && p.trainer && !p.gotLegendGift) ? p.trainer.GetBody() : null;
                // The first trainer body within 35 units triggers the message; the return stops
                // checking the other parties.
                if (b && Vector3.Distance(b.corePosition, transform.position) < 35f) { hinted = true; Plugin.Say("<color=#c9a6ff>*You feel a strange presence nearby...*</color>"); return; }
            }
        }
    }
    // Bobbing, spinning ball with a pulsing star burst above it.
    public class LegendGlint : MonoBehaviour
    {
        private Transform ball; private Vector3 basePos; private float next;
        /// <summary>
        /// The starting local position is the rest point the bob oscillates around; without a
        /// BallVisual child only the bursts run.
        /// </summary>
        private void Start() { ball = transform.Find("BallVisual"); if (ball) basePos = ball.localPosition; }
        private void Update()
        {
            // The sine gives a bob of plus or minus 0.12 units with a period of about 3.14
            // seconds, plus a spin of 60 degrees per second.
            if (ball) { ball.localPosition = basePos + Vector3.up * (Mathf.Sin(Time.time * 2f) * 0.12f); ball.Rotate(0, 60 * Time.deltaTime, 0); }
            if (Time.time > next) { next = Time.time + 0.6f; MoveFx.Burst(transform.position + Vector3.up * 0.8f, new Color(0.75f, 0.45f, 1f), Color.white, 3, 1.2f, 0.25f, 0.8f, "star"); }
        }
    }

    // The run's hidden legendary. On the gift stage its strange ball and the Master Ball's podium are
    // placed; the trainer who opens the ball is chosen, and only they may weaken and catch it.
    public static class HiddenLegend
    {
        /// <summary>
        /// Random.Range with ints excludes the upper bound, so the roll at run start gives 3, 4 or
        /// 5; 3 is used until then.
        /// </summary>
        public static int GiftStage { get; private set; } = 3;   // 1-based stage of the gift (and the sleeping Snorlax)
        static string legend;                                    // this run's legendary
        /// <summary>
        /// Maps the master of a spawned gift legend to the trainer master that alone may catch it.
        /// </summary>
        static readonly Dictionary<CharacterMaster, CharacterMaster> bound = new Dictionary<CharacterMaster, CharacterMaster>();
        static CharacterBody roaming;                            // the cameo's legend, while it passes through
        static bool cameoDone;

        public static void Init()
        {
            Run.onRunStartGlobal += run =>
            {
                bound.Clear(); roaming = null; cameoDone = false;
                // If no entry qualifies, legend stays null and the populate handler does nothing
                // for the whole run.
                var pool = Pokedex.All.Where(e => e.legendary && MasterCatalog.FindMasterPrefab(e.master)).ToList();
                legend = pool.Count > 0 ? pool[Random.Range(0, pool.Count)].name : null;
                GiftStage = Random.Range(3, 6);
            };
            SceneDirector.onPostPopulateSceneServer += _ =>
            {
                if (!NetworkServer.active || !Run.instance || legend == null || !Interactables.AnyTrainerInRun()) return;
                // stageClearCount is 0 on the first stage. With GiftStage 4, the cameo is
                // scheduled at stageClearCount 2 and the gift spawns at 3.
                int stage = Run.instance.stageClearCount + 1;
                // StartCoroutine runs CameoLater up to its first yield right away, so cameoDone is
                // already true if this handler fires again.
                if (stage == GiftStage - 1 && !cameoDone) Plugin.Instance.StartCoroutine(CameoLater(Random.Range(60f, 150f)));
                if (stage != GiftStage) return;
                // Seeded from the stage RNG, and shared by both spawns in this order, so placement
                // follows the run's seed.
                var rng = new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);
                Interactables.SpawnLegendBall(rng);
                Interactables.SpawnMasterSpot(rng);
                Plugin.Say(Plugin.Oak("My scanner is picking up something strange on this planet... a Poke Ball I've never seen before!"));
                Voice.Say("oak.legendary", 1f, true, null);
            };
        }

        /// <summary>
        /// Yields null when the body has no master, is unbound, or its bound trainer master has
        /// been destroyed.
        /// </summary>
        public static CharacterMaster BoundTo(CharacterBody b) =>
            b && b.master && bound.TryGetValue(b.master, out CharacterMaster t) && t ? t : null;

        public static bool MayCatch(CharacterBody target, CharacterMaster trainerMaster)
        {
            CharacterMaster owner = BoundTo(target);
            // Unbound targets may be caught by anyone; bound ones only by their owner.
            return !owner || owner == trainerMaster;
        }

        public static void OnCaught(CharacterBody target, CharacterMaster trainerMaster)
        {
            // Only a bound target announces the catch, and removing the entry ends its binding.
            if (!target || !target.master || !bound.Remove(target.master)) return;
            Plugin.Say(Plugin.Oak($"{legend.ToUpperInvariant()} is yours now. Treat it well!"));
        }

        public static bool IsRoaming(CharacterBody b) => b && b == roaming;

        // The strange ball: the legendary chooses whoever opens it, and comes out to be caught by them alone.
        public static void Claim(LegendBall ball, CharacterBody body)
        {
            // A non-trainer leaves the ball in place for someone else.
            if (!TrainerSurvivor.IsTrainer(body.master)) { Plugin.Say("<color=#aaaaaa>*The ball won't open.*</color>"); return; }
            var entry = Pokedex.Get(legend);
            // With no entry, the ball survives and the gift flag stays unset.
            if (entry == null) return;
            // Setting this stops LegendBall hints for this trainer.
            TrainerParty.Get(body.master).gotLegendGift = true;
            // Computed from the ball's transform before it is destroyed: 8 units ahead of the
            // opener, grounded, then raised 1 unit.
            Vector3 at = Plugin.GroundAt(ball.transform.position + body.transform.forward * 8f) + Vector3.up;
            NetworkServer.Destroy(ball.gameObject);
            MoveFxMsg.PlaySpecial("__legendgift", entry.name, body);
            Plugin.Say(Plugin.Trainer(body.master, $"<color=#c9a6ff>{entry.name.ToUpperInvariant()} has chosen me!</color>"));
            Voice.Say("ash.legendary", 1f, true, body.master);
            var m = Encounters.SpawnWild(entry, at, Pokedex.RollShiny(), true);
            // The binding is stored only if the spawn returned a master.
            if (m) bound[m] = body.master;
            Telemetry.Log("EVENT legend gift " + entry.name);
        }

        public static void ClaimMaster(MasterSpot spot, CharacterBody body)
        {
            if (!TrainerSurvivor.IsTrainer(body.master)) { Plugin.Say("<color=#aaaaaa>*The ball doesn't budge.*</color>"); return; }
            body.inventory.GiveItemPermanent(TrainerItems.MasterBall, 1);
            NetworkServer.Destroy(spot.gameObject);
            MoveFxMsg.PlaySpecial("__pillar", "", body);
            // The banner shows only when this machine's first local user is the claimer.
            if (body == LocalUserManager.GetFirstLocalUser()?.cachedBody)
                Hud.Banner("You got the MASTER BALL!", new Color(0.78f, 0.57f, 0.92f), 3f);
            Plugin.Say(Plugin.Trainer(body.master, "I got the Master Ball! It never fails."));
            Telemetry.Log("EVENT master ball");
        }

        // Ctrl+F11: the cameo, right now
        public static void DebugCameo()
        {
            if (!NetworkServer.active || !Run.instance) return;
            // Falls back to the first eligible legendary when none was picked at run start.
            if (legend == null) legend = Pokedex.All.FirstOrDefault(e => e.legendary && MasterCatalog.FindMasterPrefab(e.master))?.name;
            Plugin.Instance.StartCoroutine(CameoLater(0f));
        }

        // The legend passes by once before the gift stage: it can't be knocked out, the partners leave it alone,
        // it roars, strikes the ground away from the trainer and is gone.
        static IEnumerator CameoLater(float wait)
        {
            cameoDone = true;
            Run run = Run.instance;
            // The run and stage are captured so the check after the wait can tell whether either
            // moved on.
            int stage = run ? run.stageClearCount : -1;
            yield return new WaitForSeconds(wait);
            // For example, if scheduled at stageClearCount 2 and the teleporter finishes during
            // the wait, the count is 3 and nothing spawns.
            if (!run || Run.instance != run || run.stageClearCount != stage) yield break;   // that stage (or run) is over
            var entry = Pokedex.Get(legend);
            // Picks the first player master with a live body, whether or not it is a trainer.
            CharacterBody trainer = PlayerCharacterMasterController.instances
                .Select(p => p && p.master ? p.master.GetBody() : null).FirstOrDefault(b => b);
            if (entry == null || !trainer) yield break;
            var dir = Quaternion.Euler(0, Random.Range(0f, 360f), 0) * Vector3.forward;
            // The cameo spawns 25 units from the player in a random horizontal direction, on the
            // ground plus 1 unit.
            var m = Encounters.SpawnWild(entry, Plugin.GroundAt(trainer.footPosition + dir * 25f) + Vector3.up, false, true);
            if (m) foreach (var ai in m.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;   // it only passes by
            // Polls for the body every 0.1 seconds for up to 3 seconds.
            for (float t = 0f; t < 3f && m && !m.GetBody(); t += 0.1f) yield return new WaitForSeconds(0.1f);
            var body = m ? m.GetBody() : null;
            if (!body) yield break;
            // While set, IsRoaming reports this body.
            roaming = body;
            Weaken.Unkillable.Add(body);
            MoveFxMsg.PlaySpecial("__cameo", entry.name, trainer);
            MoveFxMsg.PlaySpecial("__glint", "", body);
            yield return new WaitForSeconds(2f);
            if (body) MoveFxMsg.PlaySpecial("__cameoroar", "", body);
            yield return new WaitForSeconds(1.5f);
            // The strike uses the first type of the legend's move set, or psychic without one. It
            // lands 15 units beyond the legend on the side away from the player.
            var types = Moves.SetFor(entry.name)?.types;
            if (body) MoveFxMsg.PlaySpecialAt("__cameostrike", types != null && types.Length > 0 ? types[0] : "psychic", body,
                Plugin.GroundAt(body.footPosition + (body.footPosition - trainer.footPosition).normalized * 15f));
            Plugin.Say(Plugin.Oak($"Was that... {entry.name.ToUpperInvariant()}?! It's gone again. My scanner will keep looking for it."));
            yield return new WaitForSeconds(6f);
            // Unkillable is cleared before destruction, even if the body is already gone.
            Weaken.Unkillable.Remove(body);
            if (body) MoveFxMsg.PlaySpecial("__glint", "", body);
            if (body && body.master) NetworkServer.Destroy(body.master.gameObject);
            if (body) NetworkServer.Destroy(body.gameObject);
            // roaming is reset so IsRoaming no longer matches.
            roaming = null;
        }
    }
}
