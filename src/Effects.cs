/*
 * Plays the Poké Ball capture sequence on each peer from a CaptureFxMsg: an arced throw, a hover
 * above the target, a red beam that shrinks the model into the ball, a drop, one wobble per shake,
 * and a catch or break-free ending. Play first records how long the target counts as inside the
 * ball, which IsInBall reads, and then starts the Run coroutine. The same class derives wild
 * Pokémon levels from the run's difficulty coefficient. CryMsg carries one cry from the host to
 * clients, which then play it through Cry.PlayLocal.
 */
using System.Collections;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace PokeTrainer
{
    public static class CaptureFx
    {
        /// <summary>
        /// Target body and the time until which it counts as sitting inside the ball: throw,
        /// pull-in, landing, every shake and the result.
        /// </summary>
        private static readonly Dictionary<CharacterBody, float> InBall = new Dictionary<CharacterBody, float>();

        public static void Play(CaptureFxMsg msg)
        {
            var target = Net.Find<CharacterBody>(msg.target);
            if (target)
            {
                // The deadline is the sum of every phase Run plays, plus 0.5 s of margin, with
                // ShakeTime counted once per shake; a new throw at the same body overwrites the
                // old deadline.
                InBall[target] = Time.time + Capture.FlyTime + 0.2f + Capture.AbsorbTime + Capture.DropTime + msg.shakes * Capture.ShakeTime + Capture.ResultTime + 0.3f;
            }
            // Started even when the target is not found here; Run looks the target up again and
            // stops at once without it.
            Plugin.Instance.StartCoroutine(Run(msg));
        }

        public static bool IsInBall(CharacterBody b)
        {
            // Capture.InProgress also counts, so a capture in progress counts even before any
            // effect message arrives.
            return b && ((InBall.TryGetValue(b, out var t) && Time.time < t) || Capture.InProgress(b));
        }

        private static readonly Color Red = new Color(1f, 0.18f, 0.15f);

        private static IEnumerator Run(CaptureFxMsg msg)
        {
            var trainer = Net.Find<CharacterBody>(msg.trainer);
            var target = Net.Find<CharacterBody>(msg.target);
            if (!target) yield break;
            string name = target.GetDisplayName();
            var vis = target.GetComponent<PokemonVisual>();
            var ball = Assets.MakeBallVisual(msg.ballType, 0.75f);

            // Without a trainer, the throw starts 3 units above the target.
            Vector3 start = trainer ? trainer.aimOrigin : target.corePosition + Vector3.up * 3f;
            // Captured once, so the throw aims where the target stood when the effect began.
            Vector3 hitPoint = target.corePosition;
            Color ballCol = Assets.BallColor(msg.ballType);

            float nextSpark = 0f;
            for (float t = 0f; t < Capture.FlyTime; t += Time.deltaTime)
            {
                float k = t / Capture.FlyTime;
                // The sine lift adds an arc that peaks 2.5 units high at the midpoint, k = 0.5,
                // and is zero at both ends.
                ball.transform.position = Vector3.Lerp(start, hitPoint, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 2.5f;
                ball.transform.Rotate(900f * Time.deltaTime, 0f, 0f);
                // Sparks are spawned every 0.03 s instead of every frame, so their count does not
                // depend on frame rate.
                if (t > nextSpark)
                {
                    nextSpark = t + 0.03f;
                    MoveFx.Burst(ball.transform.position, Color.white, ballCol, 2, 0.4f, 0.18f, 0.35f);
                }
                yield return null;
            }
            Util.PlaySound("Play_UI_item_land_tier1", ball);

            // Bounces up off the target to hover above it.
            Vector3 hover = hitPoint + Vector3.up * 1.4f;
            for (float t = 0f; t < 0.18f; t += Time.deltaTime)
            {
                // The quarter sine eases out, so the ball rises fast and settles at the hover
                // point.
                ball.transform.position = Vector3.Lerp(hitPoint, hover, Mathf.Sin(t / 0.18f * Mathf.PI * 0.5f));
                ball.transform.rotation = Quaternion.Slerp(ball.transform.rotation, Quaternion.identity, 0.3f);
                yield return null;
            }
            ball.transform.rotation = Quaternion.identity;
            MoveFx.Flash(hover, Red, 10f, 14f, 0.5f);
            MoveFx.Flash(hover, Color.white, 6f, 6f, 0.2f);
            // The ring radius is at least 2.5, or three times the body radius for large bodies; a
            // radius of 1.5 gives 4.5.
            MoveFx.Ring(target.corePosition, Red, 0.4f, Mathf.Max(2.5f, target.radius * 3f), 0.5f, (target.corePosition - hover).normalized);
            Util.PlaySound("Play_item_proc_crit_cooldown", ball);

            var beam = MoveFx.Line(null, Red, 0.35f);
            beam.positionCount = 2;

            // The model shrinks and is drawn into the ball, then hidden until the ball opens.
            var model = target.modelLocator && target.modelLocator.modelTransform
                ? target.modelLocator.modelTransform.GetComponent<CharacterModel>()
                : null;
            var modelT = model ? model.transform : null;
            // The scale and position are saved so they can be restored after the absorb and used
            // again when the monster breaks free.
            Vector3 baseScale = modelT ? modelT.localScale : Vector3.one;
            Vector3 basePos = modelT ? modelT.position : hitPoint;

            float nextMote = 0f;
            for (float t = 0f; t < Capture.AbsorbTime; t += Time.deltaTime)
            {
                float k = t / Capture.AbsorbTime;
                if (vis) vis.SetGlow(Mathf.Clamp01(k * 2.5f), Red);
                if (modelT)
                {
                    // Straight over and down to the ball before it disappears.
                    float s = k < 0.35f ? 1f : Mathf.Lerp(1f, 0.02f, (k - 0.35f) / 0.65f);
                    modelT.localScale = baseScale * s;
                    // The Max keeps the move at the start until k passes 0.35, so the move and the
                    // shrink begin together.
                    modelT.position = Vector3.Lerp(basePos, hover, Mathf.Max(0f, (k - 0.35f) / 0.65f));
                }
                // The beam reaches the shrinking model, scaled with it.
                Vector3 tip = modelT
                    ? modelT.position + Vector3.up * target.radius * modelT.localScale.y / Mathf.Max(0.001f, baseScale.y)
                    : hitPoint;
                beam.SetPosition(0, ball.transform.position);
                beam.SetPosition(1, tip);
                // The beam narrows to 40% of its width by the end and flickers by ±15%.
                beam.startWidth = beam.endWidth = 0.35f * (1f - k * 0.6f) * (0.85f + 0.15f * Mathf.Sin(t * 60f));
                if (t > nextMote)
                {
                    nextMote = t + 0.03f;
                    MoveFx.Burst(tip, Red, new Color(1f, 0.6f, 0.55f), 3, -3f, 0.3f, 0.35f);
                }
                yield return null;
            }

            if (beam) Object.Destroy(beam.gameObject);
            // The success branch never lowers this count, so a caught model stays hidden; only the
            // break-free branch undoes it.
            if (model) model.invisibilityCount++;
            if (vis) vis.SetHidden(true);
            // The transform is restored while the model is invisible, so a freed monster reappears
            // where it stood.
            if (modelT) { modelT.localScale = baseScale; modelT.position = basePos; }
            if (vis) vis.SetGlow(0f);
            MoveFx.Flash(hover, Red, 6f, 8f, 0.3f);

            // Drops to the ground with a small bounce.
            Vector3 rest = msg.ground + Vector3.up * 0.4f;
            for (float t = 0f; t < Capture.DropTime; t += Time.deltaTime)
            {
                float k = t / Capture.DropTime;
                // The first 65% is a quadratic fall that speeds up, and the rest is a half-sine
                // bounce 0.45 units high; at k = 0.325 the ball has fallen a quarter of the
                // height.
                float y = k < 0.65f
                    ? Mathf.Lerp(hover.y, rest.y, (k / 0.65f) * (k / 0.65f))
                    : rest.y + Mathf.Sin((k - 0.65f) / 0.35f * Mathf.PI) * 0.45f;
                // X and Z are set to the sent ground point, so the ball moves sideways to it as
                // the drop begins.
                ball.transform.position = new Vector3(rest.x, y, rest.z);
                yield return null;
            }
            ball.transform.position = rest;
            Util.PlaySound("Play_UI_item_land_tier1", ball);
            MoveFx.Burst(msg.ground + Vector3.up * 0.1f, new Color(0.8f, 0.75f, 0.6f), Color.white, 8, 2f, 0.3f, 0.4f);

            for (int i = 0; i < msg.shakes; i++)
            {
                Util.PlaySound("Play_UI_item_land_tier2", ball);
                for (float t = 0f; t < Capture.ShakeTime; t += Time.deltaTime)
                {
                    float k = t / Capture.ShakeTime;
                    // Each shake wobbles only during its first 45%, swinging up to 32° with a
                    // fading amplitude, then rests for the remaining time.
                    float rot = k < 0.45f ? Mathf.Sin(k / 0.45f * Mathf.PI * 2f) * 32f * (1f - k) : 0f;
                    ball.transform.rotation = Quaternion.Euler(0f, 0f, rot);
                    // The sideways offset follows the tilt, so the ball seems to rock on its base.
                    ball.transform.position = rest + Vector3.right * Mathf.Sin(rot * Mathf.Deg2Rad) * 0.08f;
                    yield return null;
                }
                MoveFx.Flash(rest + Vector3.up * 0.3f, new Color(1f, 0.9f, 0.6f), 2.5f, 3f, 0.25f);
                Util.PlaySound("Play_UI_item_land_tier1", ball);
            }

            if (msg.success)
            {
                Util.PlaySound("Play_UI_achievementUnlock", ball);
                Hud.Banner("Gotcha! " + name + " was caught!", new Color(1f, 0.92f, 0.45f), 3f);
                for (int i = 0; i < 3; i++)
                {
                    // The three stars fan out at −50°, 0° and +50° from straight up.
                    Vector3 dir = Quaternion.Euler(0, 0, -50 + i * 50) * Vector3.up;
                    MoveFx.Burst(rest + dir * 0.4f, new Color(1f, 0.95f, 0.5f), Color.white, 1, 3.5f, 0.7f, 0.9f, "star");
                }
                MoveFx.Burst(rest, new Color(1f, 0.95f, 0.5f), Color.white, 18, 4f, 0.35f, 0.8f, "star");
                MoveFx.Flash(rest, new Color(1f, 0.95f, 0.6f), 8f, 10f, 0.6f);
                for (float t = 0f; t < Capture.ResultTime; t += Time.deltaTime)
                {
                    ball.transform.localScale *= 1f + Mathf.Sin(t * 24f) * 0.004f;
                    yield return null;
                }
                Object.Destroy(ball);
            }
            else
            {
                Util.PlaySound("Play_item_proc_crit_cooldown", ball);
                MoveFx.Flash(rest, Color.white, 12f, 12f, 0.4f);
                MoveFx.Burst(rest, Color.white, Red, 24, 7f, 0.35f, 0.5f);
                Object.Destroy(ball);
                if (model) model.invisibilityCount--;
                if (vis) vis.SetHidden(false);
                // The shake count, clamped to 0..2, picks the line: 0 gives "broke free", 1 gives
                // "appeared to be caught", and 2 or more give "almost had it".
                Hud.Banner(new[] { "Oh no! " + name + " broke free!",
                                   "Aww! It appeared to be caught!",
                                   "Aargh! Almost had it!" }[Mathf.Clamp(msg.shakes, 0, 2)], new Color(1f, 0.55f, 0.5f), 2.2f);
                // The freed monster pops back to full size while its glow fades.
                for (float t = 0f; t < Capture.ResultTime; t += Time.deltaTime)
                {
                    float k = t / Capture.ResultTime;
                    if (vis) vis.SetGlow(1f - k, Red);
                    // The model jumps back to 30% size and grows to full size in the first third
                    // of the result time, then holds.
                    if (modelT) modelT.localScale = baseScale * Mathf.Lerp(0.3f, 1f, Mathf.Min(1f, k * 3f));
                    yield return null;
                }
                if (modelT) modelT.localScale = baseScale;
                if (vis) vis.SetGlow(0f);
            }
        }

        /// <summary>
        /// Computes 3 + 6 × (difficulty − 1), rounded and clamped to 2..95; a coefficient of 2.5
        /// gives 12, and with no run a coefficient of 1 gives 3.
        /// </summary>
        public static int WildBase()
        {
            float diff = RoR2.Run.instance ? RoR2.Run.instance.difficultyCoefficient : 1f;
            return Mathf.Clamp(Mathf.RoundToInt(3f + 6f * (diff - 1f)), 2, 95);
        }

        public static int LevelCap()
        {
            // The cap is the wild base plus 7, clamped to 10..100, so an early run with a base of
            // 3 still caps at 10.
            return Mathf.Clamp(WildBase() + 7, 10, 100);
        }

        public static int WildLevel(CharacterBody b)
        {
            // The integer Range excludes its upper bound, so the roll adds −2 to +2.
            int lvl = WildBase() + UnityEngine.Random.Range(-2, 3);
            if (b && (b.isBoss || b.isChampion)) lvl += 5;
            var entry = b && b.master ? Pokedex.Get(Pokedex.TagOf(b.master)?.dex) : null;
            // Legendaries gain 12 and are at least level 40; a base of 12 with a roll of +1 gives
            // 25, which is raised to 40.
            if (entry != null && entry.legendary) lvl = Mathf.Max(lvl + 12, 40);
            return Mathf.Clamp(lvl, 2, 100);
        }
    }

    public class CryMsg : INetMessage
    {
        public NetworkInstanceId body;
        public short dex;
        public byte kind;
        public Vector3 pos;

        /// <summary>
        /// The write order must match the read order in Deserialize exactly.
        /// </summary>
        public void Serialize(NetworkWriter w)
        {
            w.Write(body);
            w.Write(dex);
            w.Write(kind);
            w.Write(pos);
        }

        public void Deserialize(NetworkReader r)
        {
            body = r.ReadNetworkId();
            dex = r.ReadInt16();
            kind = r.ReadByte();
            pos = r.ReadVector3();
        }

        public void OnReceived()
        {
            // The host already played this cry in Cry.Server, so only clients play it here.
            if (!NetworkServer.active) OnReceivedLocal();
        }

        public void OnReceivedLocal()
        {
            // If the client cannot find the body, PlayLocal uses the sent position instead of
            // following the body.
            Cry.PlayLocal(dex, (Cry.Kind)kind, pos, Net.Find<CharacterBody>(body));
        }
    }
}
