/*
 * Keeps one timed condition per body in a static table and applies the side effects of partner
 * moves, all on the server. Afflict records sleep, confuse or paralyze with an end time, then
 * starts a coroutine on the plugin instance that either holds the body still or jolts it. TryApply
 * and Secondary roll chances per hit and hand off to Dot, Stun or Afflict. An entry is not removed
 * when it runs out: every check compares Time.time with its stored end, and Tidy drops only
 * destroyed bodies.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    // Status conditions from partners' moves. Server side: the status moves (sleep, confuse,
    // paralyze), the type's side effect on a hit and a few moves' own extras. One condition at
    // a time per body; a sleeping, confused or paralyzed Pokemon is easier to catch.
    public static class Status
    {
        /// <summary>
        /// until is a Time.time value; once it has passed, the state counts as gone even though it
        /// stays in the table.
        /// </summary>
        class State { public string kind; public float until; }

        static readonly Dictionary<CharacterBody, State> states = new Dictionary<CharacterBody, State>();
        // burn / poison ticking, so a second one doesn't stack on top
        static readonly Dictionary<CharacterBody, float> dotUntil = new Dictionary<CharacterBody, float>();
        // the user's own after-effects (Hyper Beam's recharge, Thrash's confusion) once per move, not per victim
        static readonly Dictionary<CharacterBody, float> selfReady = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// One throttle shared by all bodies, so of two announcements within 2 seconds only the
        /// first is said.
        /// </summary>
        static float nextSay;

        /// <summary>
        /// Seconds per status move, before Afflict halves them for bosses.
        /// </summary>
        public const float SleepTime = 4f, ConfuseTime = 4f, ParalyzeTime = 5f;

        public static bool IsAsleep(CharacterBody b) => Has(b, "sleep");
        public static bool IsConfusedOrParalyzed(CharacterBody b) => Has(b, "confuse") || Has(b, "paralyze");

        /// <summary>
        /// A condition counts only while Time.time is before its end; a null or destroyed body has
        /// none.
        /// </summary>
        static bool Has(CharacterBody b, string kind) =>
            b && states.TryGetValue(b, out State s) && s.kind == kind && Time.time < s.until;

        /// <summary>
        /// True for any unexpired condition of any kind; this blocks a second condition in
        /// CanAfflict and ends Still once time runs out.
        /// </summary>
        static bool Afflicted(CharacterBody b) =>
            b && states.TryGetValue(b, out State s) && Time.time < s.until;

        static bool Alive(CharacterBody b) => b && b.healthComponent && b.healthComponent.alive;

        // Whether a status move of this shape would take: the target is alive, carries no
        // condition yet, and sleep and confusion need something that can be stunned or has an AI to stop.
        public static bool CanAfflict(CharacterBody target, string shape)
        {
            if (!Alive(target) || Afflicted(target) || Capture.InProgress(target)) return false;
            switch (shape)
            {
                case "sleep": case "confuse":
                    var ssoh = target.GetComponent<SetStateOnHurt>();
                    // Sleep and confuse take if the body can be stunned or its master has a BaseAI
                    // for Still to switch off; paralyze needs neither, and any other shape gives
                    // false.
                    return (ssoh && ssoh.canBeStunned) || (target.master && target.master.GetComponent<BaseAI>());
                case "paralyze":
                    return true;
                default:
                    return false;
            }
        }

        // Put the condition on. announce also says it in the chat.
        public static bool Afflict(CharacterBody victim, string shape, CharacterBody user, bool announce)
        {
            if (!NetworkServer.active || !CanAfflict(victim, shape)) return false;
            // Example: sleep on a boss lasts 4 × 0.5 = 2 seconds; paralysis on a normal enemy
            // lasts 5.
            float dur = shape == "sleep" ? SleepTime : shape == "confuse" ? ConfuseTime : ParalyzeTime;
            // bosses shake it off sooner
            if (victim.isBoss || victim.isChampion) dur *= 0.5f;
            Tidy(states);
            states[victim] = new State { kind = shape, until = Time.time + dur };

            var pm = victim.master ? victim.master.GetComponent<PartnerMoves>() : null;
            // Paralysis keeps Slow80 on for the whole duration but rests partner moves for only 1
            // second; Jolts adds the random short stuns.
            if (shape == "paralyze")
            {
                victim.AddTimedBuff(RoR2Content.Buffs.Slow80, dur);
                if (pm) pm.Rest(1f);
                Plugin.Instance.StartCoroutine(Jolts(victim, dur));
            }
            else
            {
                // Sleep and confuse stun through SetStateOnHurt where allowed and rest partner
                // moves for the whole duration.
                var ssoh = victim.GetComponent<SetStateOnHurt>();
                if (ssoh && ssoh.canBeStunned) ssoh.SetStun(dur);
                if (pm) pm.Rest(dur);
                Plugin.Instance.StartCoroutine(Still(victim, dur, shape == "confuse"));
            }

            // Shape and duration go as one string, for example "sleep|2" for the halved boss
            // sleep, formatted with the invariant culture so the decimal separator does not follow
            // the locale.
            MoveFxMsg.PlaySpecial("__status", shape + "|" + dur.ToString("0.##", CultureInfo.InvariantCulture), victim);
            MoveExec.Popup(victim, shape, true, user);
            // Needs both the caller's flag and the config switch.
            if (announce && Plugin.AnnounceMoves.Value && Time.time >= nextSay)
            {
                nextSay = Time.time + 2f;
                string what = shape == "sleep" ? "fell asleep!" : shape == "confuse" ? "became confused!"
                    : "is paralyzed! It may be unable to move!";
                Plugin.Say($"{victim.GetDisplayName()} {what}");
            }
            return true;
        }

        // The type's side effect, at the configured chance: Fire burns, Electric stuns, Ice freezes,
        // Water slows, Poison poisons. A Pokemon of the move's own type is spared.
        public static void TryApply(CharacterBody user, CharacterBody victim, string moveType, float damage)
        {
            if (!NetworkServer.active || !user || !Alive(victim) || Capture.InProgress(victim)) return;
            // One roll against the configured chance per hit; with the chance at 0 nothing is ever
            // applied.
            if (string.IsNullOrEmpty(moveType) || Random.value >= Plugin.StatusChance.Value) return;
            var types = Moves.TypesOf(victim);
            // A body with no known types is not spared.
            if (types != null && types.Contains(moveType)) return;
            switch (moveType)
            {
                // For a 100-damage hit, burn deals 10 four times (40 in all) and poison deals 6
                // six times (36 in all), half a second apart.
                case "Fire": Dot(user, victim, damage * 0.1f, 4, 0.5f, "burn"); break;
                case "Poison": Dot(user, victim, damage * 0.06f, 6, 0.5f, "poison"); break;
                case "Electric": Stun(victim, 1f, "stun"); break;
                case "Ice": Stun(victim, 1.5f, "frozen"); break;
                case "Water":
                    victim.AddTimedBuff(RoR2Content.Buffs.Slow80, 2f);
                    MoveExec.Popup(victim, "slow", false, user);
                    break;
            }
        }

        // A move's own extra, by name: the Gen 1 odds, a little rounded.
        public static void Secondary(CharacterBody user, CharacterBody victim, string moveName)
        {
            // There is no type check here; Afflict and Stun check that the victim is alive, and
            // each Dot tick checks it too.
            if (!NetworkServer.active || !user || string.IsNullOrEmpty(moveName)) return;
            switch (moveName)
            {
                case "Body Slam": case "Lick": case "Spark":
                    // This paralysis goes through Afflict without announcing it, so nothing is
                    // said when the victim already has a condition.
                    if (Random.value < 0.3f) Afflict(victim, "paralyze", user, false);
                    break;
                case "Confusion": case "Psybeam":
                    if (Random.value < 0.1f) Afflict(victim, "confuse", user, false);
                    break;
                case "Headbutt": case "Bite": case "Stomp": case "Rolling Kick": case "Sky Attack":
                    if (Random.value < 0.3f) Stun(victim, 0.6f, "flinch");
                    break;
                case "Hyper Fang": case "Bone Club":
                    if (Random.value < 0.1f) Stun(victim, 0.6f, "flinch");
                    break;
                case "Twineedle": case "Poison Sting":
                    // This poison scales with the user's damage stat rather than with the hit: 15%
                    // of it per tick, six ticks.
                    if (Random.value < 0.2f && Alive(victim)) Dot(user, victim, user.damage * 0.15f, 6, 0.5f, "poison");
                    break;
                case "Tri Attack":
                    if (Random.value < 0.2f)
                    {
                        // The integer Random.Range excludes its upper bound, so r is 0, 1 or 2,
                        // each a third of the 20%.
                        int r = Random.Range(0, 3);
                        if (r == 0) Dot(user, victim, user.damage * 0.2f, 4, 0.5f, "burn");
                        else if (r == 1) Stun(victim, 1.5f, "frozen");
                        else Afflict(victim, "paralyze", user, false);
                    }
                    break;
                case "Wrap": case "Clamp": case "Fire Spin":
                    // Binding only slows for 3 seconds and records no condition, so it does not
                    // block a later status.
                    if (Alive(victim)) { victim.AddTimedBuff(RoR2Content.Buffs.Slow80, 3f); MoveExec.Popup(victim, "bound", false, user); }
                    break;
                // the user's own price
                case "Hyper Beam":
                    // Through Once, a Hyper Beam that hits several victims rests its user only
                    // once.
                    if (Once(user)) { var pm = user.master ? user.master.GetComponent<PartnerMoves>() : null; if (pm) pm.Rest(2f); }
                    break;
                case "Thrash": case "Outrage": case "Petal Dance":
                    if (Once(user) && Random.value < 0.25f) Afflict(user, "confuse", user, true);
                    break;
            }
        }

        /// <summary>
        /// Gives true at most once per second per user; the window starts at the first call, and
        /// calls inside it do not extend it.
        /// </summary>
        static bool Once(CharacterBody user)
        {
            if (selfReady.TryGetValue(user, out float ready) && Time.time < ready) return false;
            Tidy(selfReady);
            selfReady[user] = Time.time + 1f;
            return true;
        }

        static void Stun(CharacterBody victim, float seconds, string kind)
        {
            if (!Alive(victim)) return;
            var ssoh = victim.GetComponent<SetStateOnHurt>();
            // Bodies that can't be stunned get nothing, not even a popup.
            if (!ssoh || !ssoh.canBeStunned) return;
            ssoh.SetStun(seconds);
            var pm = victim.master ? victim.master.GetComponent<PartnerMoves>() : null;
            if (pm) pm.Rest(seconds);
            MoveExec.Popup(victim, kind);
        }

        static void Dot(CharacterBody user, CharacterBody victim, float perTick, int ticks, float every, string kind)
        {
            // A new burn or poison is dropped while an earlier one of either kind is still ticking
            // on the same victim.
            if (perTick <= 0f || (dotUntil.TryGetValue(victim, out float until) && Time.time < until)) return;
            Tidy(dotUntil);
            // The window spans all the ticks: 4 ticks 0.5 s apart block new ones for 2 seconds.
            dotUntil[victim] = Time.time + ticks * every;
            MoveExec.Popup(victim, kind, false, user);
            Plugin.Instance.StartCoroutine(DotRoutine(user, victim, perTick, ticks, every));
        }

        static IEnumerator DotRoutine(CharacterBody user, CharacterBody victim, float perTick, int ticks, float every)
        {
            for (int i = 0; i < ticks; i++)
            {
                yield return new WaitForSeconds(every);
                // The first tick lands one interval after the call; if the user is destroyed or
                // the victim dies, the remaining ticks are skipped.
                if (!user || !Alive(victim)) yield break;
                // A proc coefficient of 0 keeps the ticks from triggering on-hit item effects.
                victim.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = user.gameObject, inflictor = user.gameObject,
                    damage = perTick, position = victim.corePosition, procCoefficient = 0f,
                    damageColorIndex = DamageColorIndex.Default
                });
            }
        }

        // Asleep or confused: the AI stops and the body stands (or, confused, stumbles about).
        static IEnumerator Still(CharacterBody victim, float dur, bool stumble)
        {
            // Only AIs that were enabled at the start are switched off and later back on, so one
            // that was already disabled stays off.
            List<BaseAI> ais = victim.master
                ? victim.master.GetComponents<BaseAI>().Where(a => a.enabled).ToList()
                : new List<BaseAI>();
            foreach (var a in ais) a.enabled = false;
            var wait = new WaitForFixedUpdate();
            Vector3 drift = Vector3.zero;
            float nextTurn = 0f;
            // The loop advances by fixedDeltaTime each physics frame and ends early when the body
            // dies or its condition runs out.
            for (float t = 0f; t < dur && Alive(victim) && Afflicted(victim); t += Time.fixedDeltaTime)
            {
                if (stumble && t >= nextTurn)
                {
                    // A confused body picks a new random direction every 0.6 seconds, at half
                    // strength.
                    nextTurn = t + 0.6f;
                    Vector2 r = Random.insideUnitCircle;
                    drift = new Vector3(r.x, 0f, r.y) * 0.5f;
                }
                if (victim.inputBank) victim.inputBank.moveVector = stumble ? drift : Vector3.zero;
                yield return wait;
            }
            // The move input is zeroed on the way out, and saved AIs destroyed since then are
            // skipped.
            if (victim && victim.inputBank) victim.inputBank.moveVector = Vector3.zero;
            foreach (var a in ais) if (a) a.enabled = true;
        }

        // Paralysis: slowed throughout, and now and then it can't move at all.
        static IEnumerator Jolts(CharacterBody victim, float dur)
        {
            // A 5-second paralysis gives up to 5 rolls of 25% for a 0.7-second stun; the rolls
            // stop once the body dies or the paralysis runs out.
            for (float t = 0f; t < dur; t += 1f)
            {
                yield return new WaitForSeconds(1f);
                if (!Alive(victim) || !Has(victim, "paralyze")) yield break;
                if (Random.value < 0.25f) Stun(victim, 0.7f, "paralyze");
            }
        }

        static void Tidy<T>(Dictionary<CharacterBody, T> map)
        {
            // Nothing is pruned until a table has more than 64 entries, and then only destroyed
            // bodies go; expired entries of live bodies stay.
            if (map.Count <= 64) return;
            foreach (var k in map.Keys.Where(k => !k).ToList()) map.Remove(k);
        }
    }
}
