/*
 * Turns move names and control keywords passed to Play into visual and audio effects: particle
 * bursts, line renderers, lights, camera shake, HUD banners, music and cries. Play sends keywords
 * starting with a double underscore to one-off effects; for real moves, phase 0 starts the WindUp
 * anticipation and any other phase starts whatever coroutine Attack picks for the move name.
 * Attack falls back to a type-colored punch for unknown names. Nearly every effect is a coroutine
 * run on Plugin.Instance, built from the small helpers near the end, which Seq starts side by side
 * rather than in order. The Charge, Contact and Self tables pick both the wind-up and the
 * PokemonVisual clip. EvoCanceled is the only shared mutable state: the cancel keyword writes it
 * and EvolveFx polls it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using Random = UnityEngine.Random;

namespace PokeTrainer
{
    /// <summary>
    /// Visual choreography for Pokemon moves, built from particle systems,
    /// line renderers, lights and camera shake, plus short coroutines for
    /// anticipation and motion.
    /// </summary>
    public static class MoveAnims
    {
        // --- choreography metadata ------------------------------------------
        static readonly Dictionary<string, float> Charge = new Dictionary<string, float>
        {
            { "Hyper Beam", 0.9f }, { "Solar Beam", 1.1f }, { "Skull Bash", 0.7f },
            { "Sky Attack", 0.8f }, { "Fire Blast", 0.35f }, { "Thunder", 0.3f },
            { "Blizzard", 0.35f }, { "Aura Sphere", 0.35f }, { "Shadow Ball", 0.3f },
            { "Moonblast", 0.35f }, { "Flash Cannon", 0.35f }, { "Psychic", 0.25f }
        };

        /// <summary>
        /// Moves that get the melee treatment: IsContact picks the Attack/Attack2 clip in Play and
        /// the spark trail in WindUp. Skull Bash and Sky Attack are also in Charge, and WindUp
        /// tests the charge time first, so those two get the charge glow instead of the trail.
        /// </summary>
        static readonly HashSet<string> Contact = new HashSet<string>
        {
            "Tackle", "Scratch", "Pound", "Quick Attack", "Body Slam", "Take Down",
            "Double-Edge", "Slash", "Headbutt", "Hyper Fang", "Mega Punch", "Strength",
            "Thrash", "Skull Bash", "Slam", "Stomp", "Horn Attack", "Fury Swipes",
            "Fury Attack", "Extreme Speed", "Flail", "Struggle", "Fire Punch",
            "Waterfall", "Crabhammer", "Clamp", "Thunder Punch", "Spark", "Ice Punch",
            "Karate Chop", "Low Kick", "Submission", "Seismic Toss", "High Jump Kick",
            "Jump Kick", "Double Kick", "Rolling Kick", "Cross Chop", "Poison Jab",
            "Wing Attack", "Peck", "Drill Peck", "Fly", "Sky Attack", "Leech Life",
            "Fury Cutter", "X-Scissor", "Lick", "Dragon Claw", "Outrage", "Bite",
            "Crunch", "Iron Tail", "Bone Club", "Wrap", "Dig"
        };

        /// <summary>
        /// Moves aimed at the user itself, which play the Happy clip. No name here is also in
        /// Contact, so the order of the two checks in Play does not change a result.
        /// </summary>
        static readonly HashSet<string> Self = new HashSet<string>
        {
            "Swords Dance", "Agility", "Harden", "Amnesia", "Recover", "Soft-Boiled",
            "Rest", "Splash", "Moonlight"
        };

        /// <summary>
        /// Bodies whose evolution animation was canceled. EvolveFx polls this set.
        /// </summary>
        public static readonly HashSet<CharacterBody> EvoCanceled = new HashSet<CharacterBody>();

        /// <summary>
        /// Returns the wind-up length in seconds, or 0 when the move is null or not listed. For
        /// example, "Hyper Beam" gives 0.9 and "Tackle" gives 0. The null test comes first because
        /// Dictionary.TryGetValue throws on a null key. A zero result is what makes WindUp fall
        /// through to the contact or no-wind-up branches.
        /// </summary>
        public static float ChargeTime(string move) =>
            move != null && Charge.TryGetValue(move, out float c) ? c : 0f;

        /// <summary>
        /// Null gives false, so callers can pass a missing move name straight through.
        /// </summary>
        public static bool IsContact(string move) => move != null && Contact.Contains(move);
        /// <summary>
        /// True only for the names in Self; Play checks this before IsContact when choosing the
        /// animation clip.
        /// </summary>
        public static bool IsSelf(string move) => move != null && Self.Contains(move);

        // ---------------------------------------------------------------
        // Entry point.

        public static void Play(string move, string type, byte phase,
            CharacterBody user, CharacterBody target, Vector3 at)
        {
            // Wraps every dispatch below, including building the Attack coroutine, so an exception
            // thrown while choosing or constructing an effect becomes a logged warning naming the
            // move and never reaches the caller.
            try
            {
                // Null when there is no user or the body has no PokemonVisual; every later use
                // tests it before playing a clip.
                var vis = user ? user.GetComponent<PokemonVisual>() : null;
                // For "__evolve" the type string carries the duration in seconds as text.
                // Unreadable or missing text falls back to 7 seconds through ParseF.
                if (move == "__evolve") { Plugin.Instance.StartCoroutine(EvolveFx(user, ParseF(type, 7f))); return; }
                // Only the exact string "legendary" selects the legendary banner and sting; any
                // other type, including null, shows the wild encounter.
                if (move == "__appear") { Plugin.Instance.StartCoroutine(AppearFx(user, type == "legendary")); return; }
                // When the user body is gone, the blink is drawn at the supplied position instead.
                if (move == "__blink") { BlinkFx(user ? user.corePosition : at); return; }
                if (move == "__boom") { Plugin.Instance.StartCoroutine(BoomFx(user)); return; }
                // The type here is a kind, not an element: "fly" gives a white puff and anything
                // else a brown ground puff. AppearBurst is the matching reappearance.
                if (move == "__vanish") { Plugin.Instance.StartCoroutine(VanishFx(user, type)); return; }
                if (move == "__appearfx") { AppearBurst(user, type); return; }
                // The type is the name shown in the banner. Unlike __safari there is no
                // local-player test, so each call shows the banner, sting and battle music.
                if (move == "__stampede")
                {
                    Hud.Banner($"STAMPEDE! {type} is charging in!", new Color(1f, 0.55f, 0.25f), 3f);
                    Cry.PlaySting("wild");
                    Music.Battle("battle_trainer");
                    return;
                }
                // The type is either "warn" or a count of seconds. Nothing happens unless the user
                // is the first local user's body.
                if (move == "__safari")
                {
                    // type carries seconds left; only the local player's body reacts
                    if (user && user == LocalUserManager.GetFirstLocalUser()?.cachedBody)
                    {
                        // Parsed before the warn test. For "warn" the parse fails and gives 0, but
                        // that value is only used in the else branch.
                        int secs = (int)ParseF(type, 0f);
                        // The warning branch plays its own music and banner and leaves the HUD
                        // countdown alone.
                        if (type == "warn") { Music.SafariWarn(); Hud.Banner("PA: Ding-dong! 10 seconds left!", MoveFx.C("#9be37a"), 2.5f); }
                        else
                        {
                            // The HUD gets the count first. Then a positive count is the entry
                            // ("90" starts the zone), while 0, a negative value or unreadable text
                            // ends it with the time-up banner.
                            Hud.SetSafari(secs);
                            if (secs > 0) { Music.SafariStart(); Hud.Banner("PA: Ding-dong! Welcome to the SAFARI ZONE!", MoveFx.C("#9be37a"), 3.5f); }
                            else { Music.SafariEnd(); Hud.Banner("PA: Ding-dong! Time's up!", MoveFx.C("#9be37a"), 3.5f); }
                        }
                    }
                    return;
                }
                if (move == "__safarithrow")
                {
                    // a rock kicks up a brown glow; anything else a pale sparkle
                    bool mud = type == "rock";
                    // With no user nothing is drawn, but the keyword is still consumed by the
                    // return below.
                    if (user)
                    {
                        // 12 particles, 0.4 units above the body's core; the rock branch swaps
                        // both colors and the "star" texture for "glow".
                        MoveFx.Burst(user.corePosition + Vector3.up * 0.4f,
                            mud ? MoveFx.C("#8a7a66") : MoveFx.C("#e8c27a"),
                            mud ? MoveFx.C("#4d4236") : MoveFx.C("#fff1c4"),
                            12, 4f, 0.3f, 0.6f, mud ? "glow" : "star");
                    }
                    return;
                }
                // Marks the body as canceled. EvolveFx polls this set every frame and removes the
                // entry when it acts on it. If no evolution is running, the entry waits until the
                // next EvolveFx clears it at its own start.
                if (move == "__evocancel")
                {
                    EvoCanceled.Add(user);
                    Music.StopJingle();
                    return;
                }
                if (move == "__cameo")
                {
                    // a rare cameo: warning banner, legendary sting and a long shake
                    Hud.Banner("...!", new Color(0.78f, 0.57f, 0.92f), 1.6f);
                    Cry.PlaySting("legendary");
                    if (user)
                    {
                        // The shake uses RoR2's ShakeEmitter with an explicit Wave. Without a user
                        // the banner and sting still play, but there is no shake.
                        RoR2.ShakeEmitter.CreateSimpleShakeEmitter(user.corePosition,
                            new Wave { amplitude = 3.5f, frequency = 18f, cycleOffset = 0f }, 2.2f, 120f, true);
                    }
                    return;
                }
                // Two variants share one effect. __safariback uses a warm color at the user's
                // core, falling back to the given point. __safarigone uses cyan and always uses
                // the given point.
                if (move == "__safarigone" || move == "__safariback")
                {
                    bool back = move == "__safariback";
                    // For example, __safariback with a live user ignores `at` and uses
                    // user.corePosition; __safarigone, or __safariback with no user, uses `at`.
                    Vector3 where = back && user ? user.corePosition : at;
                    MoveFx.Flash(where, back ? MoveFx.C("#ff9a7a") : MoveFx.C("#a8f0ff"), 4f, 8f, 0.4f);
                    MoveFx.Burst(where, back ? MoveFx.C("#ff9a7a") : MoveFx.C("#a8f0ff"),
                        Color.white, 14, 5f, 0.35f, 0.5f, "glow");
                    // Ring arguments follow the order Ring2 names: start size 0.3, end size 3.5,
                    // life 0.4. It sits 0.8 below the flash so it reads as a ground ring.
                    MoveFx.Ring(where - Vector3.up * 0.8f, back ? MoveFx.C("#ff9a7a") : MoveFx.C("#a8f0ff"),
                        0.3f, 3.5f, 0.4f, Vector3.up, "ring");
                    return;
                }
                if (move == "__glint")
                {
                    // a sparkle and a soft violet flash over the body
                    if (user)
                    {
                        // The sparkle sits one body radius above the core, so larger bodies get it
                        // higher up.
                        MoveFx.Burst(user.corePosition + Vector3.up * user.radius,
                            new Color(0.85f, 0.65f, 1f), Color.white, 6, 1.2f, 0.35f, 0.8f, "star");
                        MoveFx.Flash(user.corePosition, new Color(0.8f, 0.6f, 1f), 2f, 6f, 0.5f);
                    }
                    return;
                }
                if (move == "__cameoroar")
                {
                    // The roar clip plays whenever a PokemonVisual exists; the ring, burst and
                    // shake below also need a live body for their positions.
                    if (vis) vis.Play("Roar");
                    if (user)
                    {
                        // A wide ground ring growing from 1 to 22 units, lifted 0.2 above the
                        // feet.
                        MoveFx.Ring(user.footPosition + Vector3.up * 0.2f,
                            new Color(0.8f, 0.6f, 1f), 1f, 22f, 0.8f);
                        MoveFx.Burst(user.corePosition, new Color(0.8f, 0.6f, 1f), Color.white,
                            40, 9f, 0.5f, 1f, "star");
                        MoveFx.Shake(user.corePosition, 4f, 1.2f, 120f);
                    }
                    return;
                }
                // Starts the beam coroutine; the type sets its color and `at` is the impact point.
                if (move == "__cameostrike") { Plugin.Instance.StartCoroutine(CameoStrike(user, type, at)); return; }
                if (move == "__jingle") { Music.Jingle(type); return; }
                // Forwarded to the HUD with the body and the type string unchanged.
                if (move == "__swapask")
                {
                    Hud.SwapAsk(user, type);
                    return;
                }
                if (move == "__pillar")
                {
                    // Passes the body's transform with a zero offset and a height argument of 55.
                    if (user) MoveFx.Pillar(user.transform, Vector3.zero, new Color(1f, 0.85f, 0.45f), 55f);
                    return;
                }
                if (move == "__tagteam")
                {
                    // The ring and burst are drawn for any live user, but the banner is only shown
                    // when that user is the local player's body.
                    if (user)
                    {
                        if (user == LocalUserManager.GetFirstLocalUser()?.cachedBody)
                            Hud.Banner($"TAG TEAM! {type} jumps in for {TrainerParty.TagSeconds} seconds!",
                                MoveFx.C("#ffd24d"), 3f);
                        MoveFx.Ring(user.footPosition + Vector3.up * 0.1f,
                            MoveFx.C("#ffd24d"), 0.5f, 9f, 0.5f);
                        MoveFx.Burst(user.corePosition, MoveFx.C("#ffd24d"), Color.white,
                            24, 6f, 0.4f, 0.8f, "star");
                    }
                    // The sting is outside the user test, so it plays even when the user is null.
                    Cry.PlaySting("wild");
                    return;
                }
                if (move == "__partyfull")
                {
                    // Only the local player sees this message; for any other body the keyword does
                    // nothing.
                    if (user && user == LocalUserManager.GetFirstLocalUser()?.cachedBody)
                        Hud.Banner($"Party full! {type} is waiting in its ball. Deposit a Pokemon at Bill's PC, then pick it up.",
                            MoveFx.C("#ffd24d"), 5f);
                    return;
                }
                // The next few keywords hand the type string straight to music, HUD or effect
                // coroutines without any user check here.
                if (move == "__battle") { Music.Battle(type); return; }
                if (move == "__victory") { Music.Victory(type); return; }
                if (move == "__status") { Plugin.Instance.StartCoroutine(StatusFx(user, type)); return; }
                if (move == "__pop") { Hud.Popup(user, type); return; }
                if (move == "__recall") { RecallFx(at); return; }
                // The type must be non-null here: the banner calls ToUpperInvariant on it, and a
                // null would throw into the catch below before the sting plays.
                if (move == "__legendgift")
                {
                    Hud.Banner($"{type.ToUpperInvariant()} has chosen you!", new Color(0.78f, 0.57f, 0.92f), 3.5f);
                    Cry.PlaySting("legendary");
                    if (user)
                    {
                        MoveFx.Burst(user.corePosition + Vector3.up, new Color(0.75f, 0.45f, 1f), Color.white, 24, 6f, 0.5f, 1.2f, "star");
                        MoveFx.Ring(user.corePosition, new Color(0.75f, 0.45f, 1f), 0.5f, 8f, 0.6f);
                    }
                    // The name cry only plays when the species lookup returns a positive dex
                    // number and the body still exists for its position.
                    int gDex = Species.Dex(type);
                    if (gDex > 0 && user) Cry.PlayLocal(gDex, Cry.Kind.Name, user.corePosition, user);
                    return;
                }
                if (move == "__ride") { Ride.Begin(user, type); return; }
                // FinisherFx expects the type as "<type>|<CALLOUT>"; see the split there.
                if (move == "__finisher") { Plugin.Instance.StartCoroutine(FinisherFx(user, type)); return; }
                // The type carries the stun length in seconds; unreadable text gives 6.
                if (move == "__weak") { Plugin.Instance.StartCoroutine(DizzyFx(user, ParseF(type, 6f))); return; }

                // Past this point the move is a real move. Phase 0 means the anticipation stage,
                // and any other phase value plays the hit.
                if (phase == 0)
                {
                    // Only moves with a charge time roar during the wind-up; the others keep their
                    // current clip.
                    if (vis && ChargeTime(move) > 0f) vis.Play("Roar");
                    Plugin.Instance.StartCoroutine(WindUp(move, type, user, target, at));
                }
                else
                {
                    // Self moves play Happy. Contact moves pick Attack or Attack2 with even odds.
                    // Everything else plays Range.
                    if (vis) vis.Play(IsSelf(move) ? "Happy"
                        : IsContact(move) ? (Random.value < 0.5f ? "Attack" : "Attack2") : "Range");
                    // Attack is a plain method returning an IEnumerator, not an iterator, so its
                    // switch runs here inside the try. Exceptions raised while building the
                    // effect, such as a null user in the cases that read user directly, are caught
                    // below.
                    Plugin.Instance.StartCoroutine(Attack(move, type, user, target, at));
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the stack trace.
                Plugin.Log.LogWarning($"Move visual {move} failed: {e.Message}");
            }
        }

        /// <summary>
        /// Move colors come from the HUD's table, so a type gets the same color in effects and in
        /// the UI.
        /// </summary>
        public static Color TypeColor(string type) => Hud.ColorOf(type);

        /// <summary>
        /// Parses with the invariant culture, so "7.5" works under locales that use a decimal
        /// comma. A failed parse, including a null string, returns the default. For example,
        /// ParseF("3.5", 7) is 3.5 and ParseF("abc", 7) is 7.
        /// </summary>
        static float ParseF(string s, float d) =>
            float.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : d;

        // Evolution: a pulsing white glow that quickens until a final flash.
        // Can be canceled part-way through via EvoCanceled.
        static System.Collections.IEnumerator EvolveFx(CharacterBody user, float dur)
        {
            // Null without a body or visual; every glow call below checks it.
            var vis = user ? user.GetComponent<PokemonVisual>() : null;
            // `t` is the time elapsed; nextMote is the time at which the next white mote burst is
            // due.
            float t = 0f, nextMote = 0f;
            // Clears any cancel left over from earlier, so an old __evocancel cannot stop this
            // evolution on its first frame.
            EvoCanceled.Remove(user);
            // local player's own evo: announce how to cancel
            var tpL = TrainerParty.All.FirstOrDefault(tp => tp && tp.activeMaster && user && tp.activeMaster == user.master);
            // The stop hint is shown only when the owning trainer's body is the first local user's
            // body.
            if (tpL && tpL.trainer && tpL.trainer.GetBody() == LocalUserManager.GetFirstLocalUser()?.cachedBody)
                Hud.Banner($"Evolving!  {Pad.P("Backspace", "B")} to stop it", Color.white, 2.5f);
            // One light covers the whole effect; its life is dur + 0.3 so it outlasts the loop. It
            // is null when there is no user.
            var light = user ? MoveFx.Flash(user.corePosition, Color.white, 2f, 8f, dur + 0.3f) : null;
            // The loop ends when the time runs out or the body is destroyed; the Unity null test
            // treats destroyed objects as false.
            while (t < dur && user)
            {
                // On cancel the entry is removed so it cannot affect a later evolution, the glow
                // and light are cleared, and the coroutine ends without the final flash.
                if (EvoCanceled.Contains(user))
                {
                    EvoCanceled.Remove(user);
                    if (vis) vis.SetGlow(0f);
                    if (light) UnityEngine.Object.Destroy(light.gameObject);
                    yield break;
                }
                t += Time.deltaTime;
                // `k` is the progress fraction; it drives how fast the pulse runs and how strong
                // the light gets.
                float k = t / dur;
                // The pulse frequency rises from 1.2 to 9 Hz along k squared. For example, halfway
                // through (k = 0.5) it is 1.2 + 7.8 × 0.25 = 3.15 Hz.
                float rate = Mathf.Lerp(1.2f, 9f, k * k);        // steady, slowly quickening
                // A 0..1 sine wave at the current rate.
                float pulse = 0.5f + 0.5f * Mathf.Sin(t * rate * Mathf.PI * 2f);
                // The pulse ramps in over the first third (min(1, 3k)) above a floor of 0.35. At k
                // = 0.1 a pulse peak gives 0.35 + 0.65 × 0.3 = 0.545; after k = 1/3 peaks reach 1.
                if (vis) vis.SetGlow(Mathf.Clamp01(0.35f + 0.65f * pulse * Mathf.Min(1f, k * 3f)));
                if (light)
                {
                    // The light follows the body each frame, because the character may move while
                    // evolving.
                    light.transform.position = user.corePosition;
                    // Intensity runs from 2 to at most 8, growing with both the pulse and k.
                    light.intensity = 2f + 6f * pulse * k;
                }
                // Motes come faster as k rises: every 0.25 s at the start and every 0.06 s at the
                // end.
                if (t > nextMote)
                {
                    nextMote = t + Mathf.Lerp(0.25f, 0.06f, k);
                    // Three particles appear within two body radii of the core. A negative speed
                    // is used, as in the other gathering effects.
                    MoveFx.Burst(user.corePosition + Random.insideUnitSphere * user.radius * 2f,
                        Color.white, MoveFx.C("#bfe8ff"), 3, -2f, 0.25f, 0.6f, "glow");
                }
                // Waits one frame, so the loop advances by Time.deltaTime each frame.
                yield return null;
            }
            // If the body was destroyed during the loop, the finale is skipped.
            if (!user) yield break;
            // The finale is a bright flash, a ground ring and a 40-star burst, after which the
            // glow is cleared.
            MoveFx.Flash(user.corePosition, Color.white, 14f, 18f, 0.6f);
            MoveFx.Ring(user.footPosition + Vector3.up * 0.1f, Color.white,
                0.5f, 7f, 0.7f);
            MoveFx.Burst(user.corePosition, Color.white, MoveFx.C("#fff6c8"),
                40, 9f, 0.4f, 0.9f, "star");
            if (vis) vis.SetGlow(0f);
        }

        // Blink: a pink flash, a star burst and a small ring.
        static void BlinkFx(Vector3 at)
        {
            // A one-shot effect made of three instant calls, all at the given point; nothing
            // follows the body afterward.
            MoveFx.Flash(at, MoveFx.C("#f2a6ff"), 6f, 8f, 0.3f);
            MoveFx.Burst(at, MoveFx.C("#f2a6ff"), Color.white, 20, 6f, 0.3f, 0.4f, "star");
            MoveFx.Ring(at, MoveFx.C("#d48cff"), 0.3f, 3f, 0.3f);
        }

        // Self-destruct: a flickering white build-up, then a big blast.
        static IEnumerator BoomFx(CharacterBody user)
        {
            // Null without a body or visual; the glow is skipped then, but the loop still times
            // the build-up.
            var vis = user ? user.GetComponent<PokemonVisual>() : null;
            // A 0.9-second build-up that stops early if the body is destroyed.
            for (float t = 0f; t < 0.9f && user; t += Time.deltaTime)
            {
                float k = t / 0.9f;
                // Glow rises with k and flickers: the sine at 40 rad/s (about 6.4 Hz) swings it
                // between 0.2k and k, in white.
                if (vis) vis.SetGlow(k * (0.6f + 0.4f * Mathf.Sin(t * 40f)), Color.white);
                yield return null;
            }
            // A destroyed body gets no blast, since every position below is read from it.
            if (!user) yield break;
            MoveFx.Flash(user.corePosition, Color.white, 30f, 30f, 0.6f);
            MoveFx.Burst(user.corePosition, MoveFx.C("#fff2b0"), MoveFx.C("#ff8a3d"), 60, 18f, 0.6f, 0.9f, "glow");
            MoveFx.Ring(user.footPosition + Vector3.up * 0.1f, MoveFx.C("#ffd080"), 1f, 16f, 0.6f);
            // The strongest shake of the simple effects besides the cameo ones.
            MoveFx.Shake(user.corePosition, 3f, 0.8f, 80f);
        }

        // Cameo strike: a type-colored beam grows to the target, then a huge impact.
        static IEnumerator CameoStrike(CharacterBody user, string type, Vector3 at)
        {
            // The body is read directly below, so without one nothing happens.
            if (!user) yield break;
            var vis = user.GetComponent<PokemonVisual>();
            if (vis) vis.Play("Range");
            Color c = TypeColor(type);
            // `hot` is the type color moved 60% of the way toward white, used for highlights.
            Color hot = Color.Lerp(c, Color.white, 0.6f);
            // The beam starts at the mouth aimed at `at`, fixed for the whole effect.
            Vector3 from = MoveFx.Mouth(user, at);
            MoveFx.Flash(from, c, 8f, 16f, 0.6f);
            // Two unparented lines, a wide colored beam and a thin white core. They are destroyed
            // at the end of this coroutine.
            var beam = MoveFx.Line(null, c, 2.2f, "glow");
            var core = MoveFx.Line(null, Color.white, 0.8f, "glow");
            beam.positionCount = 2;
            core.positionCount = 2;
            float t = 0f;
            // 0.55 s in total: the tip travels out over the first 0.25 s and then holds at full
            // length.
            while (t < 0.55f)
            {
                // For example, at t = 0.1 grow is 0.4, so the tip is 40% of the way to the target.
                float grow = Mathf.Clamp01(t / 0.25f);
                Vector3 tip = Vector3.Lerp(from, at, grow);
                beam.SetPosition(0, from);
                beam.SetPosition(1, tip);
                core.SetPosition(0, from);
                core.SetPosition(1, tip);
                // Width wobbles ±18% at 60 rad/s; this is only applied to the outer beam.
                beam.widthMultiplier = 1f + 0.18f * Mathf.Sin(t * 60f);
                // On about half the frames a small burst marks the tip.
                if (Random.value < 0.5f)
                    MoveFx.Burst(tip, c, hot, 3, 3f, 0.5f, 0.4f, "glow");
                yield return null;
                // The time is added after the yield, so the first frame draws with t = 0.
                t += Time.deltaTime;
            }
            // The impact is layered flashes, rings and bursts all at the target point.
            MoveFx.Flash(at, Color.white, 20f, 40f, 0.5f);
            MoveFx.Flash(at, c, 12f, 30f, 1.2f);
            MoveFx.Ring(at, Color.white, 1f, 26f, 0.5f);
            MoveFx.Ring(at, c, 1f, 34f, 0.8f);
            // This ring gets the beam's direction as its facing vector, so it reads as a shock
            // front along the line.
            MoveFx.Ring(at, hot, 1f, 18f, 0.9f, (at - from).normalized);
            MoveFx.Burst(at, c, hot, 80, 22f, 1.1f, 1.4f, "glow", 0.3f);
            MoveFx.Burst(at, Color.white, hot, 30, 12f, 0.7f, 1f, "star");
            MoveFx.Shake(at, 6f, 1.3f, 150f);
            if (user) RoR2.Util.PlaySound("Play_item_use_BFG_explode", user.gameObject);
            // A 0.25 s fade that sets the width multiplier from 1 to 0; this also replaces the
            // earlier wobble.
            t = 0f;
            while (t < 0.25f)
            {
                float fade = 1f - t / 0.25f;
                // Both lines are tested because a destroyed line would fail the Unity null check.
                if (beam) beam.widthMultiplier = fade;
                if (core) core.widthMultiplier = fade;
                yield return null;
                t += Time.deltaTime;
            }
            // The lines are destroyed here, so their lifetime is tied to this coroutine.
            if (beam) UnityEngine.Object.Destroy(beam.gameObject);
            if (core) UnityEngine.Object.Destroy(core.gameObject);
        }

        static IEnumerator CameoCry(int dex, CharacterBody near)
        {
            // Plays the species' name cry 1.7 s later, and only if the body still exists by then.
            yield return new WaitForSeconds(1.7f);
            if (near) Cry.PlayLocal(dex, Cry.Kind.Name, near.corePosition, near);
        }

        // Vanishing into the air or the ground: a puff, the model hidden for a moment.
        static IEnumerator VanishFx(CharacterBody user, string kind)
        {
            // Nothing happens without a body, so the hide count is never touched then.
            if (!user) yield break;
            // "fly" means a white and light-blue puff; any other kind means a brown ground puff.
            bool fly = kind == "fly";
            MoveFx.Burst(user.footPosition, fly ? Color.white : MoveFx.C("#a67c52"),
                fly ? MoveFx.C("#cfe6ff") : MoveFx.C("#6b4a2b"), 26, 7f, 0.4f, 0.6f, "glow");
            // Looks up the CharacterModel on the model transform; it is null when the locator or
            // transform is missing.
            var model = user.modelLocator && user.modelLocator.modelTransform
                ? user.modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            // Hiding uses the model's invisibility counter, which is raised here and lowered after
            // the wait, so overlapping hides stack rather than cancel each other.
            if (model) model.invisibilityCount++;
            // The model stays hidden for 1.1 s. The decrement below tests the model again, since
            // it may have been destroyed in the meantime.
            yield return new WaitForSeconds(1.1f);
            if (model) model.invisibilityCount--;
        }

        // Reappearing from the air or the ground: a puff and a small shake.
        static void AppearBurst(CharacterBody user, string kind)
        {
            // Matches VanishFx but with 30 particles at a higher speed, plus a light shake at the
            // core.
            if (!user) return;
            bool fly = kind == "fly";
            MoveFx.Burst(user.footPosition, fly ? Color.white : MoveFx.C("#a67c52"),
                fly ? MoveFx.C("#cfe6ff") : MoveFx.C("#6b4a2b"), 30, 9f, 0.45f, 0.6f, "glow");
            MoveFx.Shake(user.corePosition, 1.5f, 0.4f, 30f);
        }

        // Recall: a red flash and an inward-collapsing ring where the Pokemon vanished.
        static void RecallFx(Vector3 at)
        {
            // Everything is placed at the given point because the body may already be gone when a
            // recall is shown.
            var c = MoveFx.C("#ff3b30");
            MoveFx.Flash(at, c, 7f, 8f, 0.35f);
            // A negative speed and a ring shrinking from 1.8 to 0.2 make the effect close in on
            // the point.
            MoveFx.Burst(at, c, MoveFx.C("#ff9a90"), 18, -5f, 0.4f, 0.35f, "glow");
            MoveFx.Ring(at, c, 1.8f, 0.2f, 0.3f);
        }

        // Finisher: a type-colored charge, a burst and a banner callout. type = "<type>|<CALLOUT>"
        static System.Collections.IEnumerator FinisherFx(CharacterBody user, string arg)
        {
            // Returns at once without a body; note that arg must be non-null for the Contains
            // calls below.
            if (!user) yield break;
            // Splits on the first '|'. For example, "fire|FLARE BLITZ" gives the type "fire" and
            // the callout "FLARE BLITZ". With no bar the whole string is the type and the callout
            // is empty.
            string etype = arg.Contains("|") ? arg.Substring(0, arg.IndexOf('|')) : arg;
            string callout = arg.Contains("|") ? arg.Substring(arg.IndexOf('|') + 1) : "";
            Color tc = TypeColor(etype);
            var vis = user.GetComponent<PokemonVisual>();
            if (vis) vis.Play("Roar");
            var local = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // A squared-distance test: 4900 means within 70 units of the local player.
            if (local && (local.corePosition - user.corePosition).sqrMagnitude < 4900f)
                Hud.Banner($"{user.GetDisplayName()} unleashed {callout}!",
                    Color.Lerp(tc, Color.white, 0.35f), 1.8f);
            // The shake comes before the charge loop, so it lands as the roar starts.
            MoveFx.Shake(user.corePosition, 2f, 0.6f, 40f);
            // charge a glow before the burst
            for (float t = 0f; t < 0.6f && user; t += 0.06f)
            {
                // Glow ramps linearly toward full in the type color. Each step also pulls four
                // motes inward from up to 1.5 radii away.
                if (vis) vis.SetGlow(t / 0.6f, tc);
                MoveFx.Burst(user.corePosition + Random.insideUnitSphere * user.radius * 1.5f,
                    tc, Color.white, 4, -4f, 0.4f, 0.35f, "glow");
                yield return new WaitForSeconds(0.06f);
            }
            // If the body was destroyed during the charge, nothing more is drawn.
            if (!user) yield break;
            MoveFx.Flash(user.corePosition, tc, 12f, 16f, 0.5f);
            MoveFx.Ring(user.footPosition + Vector3.up * 0.1f, tc, 0.5f, 8f, 0.5f);
            MoveFx.Burst(user.corePosition, tc, Color.white, 30, 10f, 0.35f, 0.6f, "star");
            // Holds the glow 0.4 s past the burst before clearing it.
            yield return new WaitForSeconds(0.4f);
            if (vis) vis.SetGlow(0f);
        }

        static System.Collections.IEnumerator AppearFx(CharacterBody user, bool legendary)
        {
            // Returns at once without a body, because the marker position is taken from it.
            if (!user) yield break;
            // a red-and-white marker above the head
            var mark = user.corePosition + Vector3.up * (user.radius + 1.2f);
            // A single star particle with zero speed marks the spot, backed by a small red ring.
            MoveFx.Burst(mark, MoveFx.C("#ffffff"), MoveFx.C("#ff5a4e"), 1, 0f, 1.4f, 0.8f, "star");
            MoveFx.Ring(mark, MoveFx.C("#ff5a4e"), 0.2f, 1.6f, 0.4f);
            var local = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // Only a local player within 60 units (3600 squared) gets the banner, sting and roar;
            // the marker above is drawn regardless.
            if (local && (local.corePosition - user.corePosition).sqrMagnitude < 60f * 60f)
            {
                // nearby players get the encounter banner, sting and roar
                var vis = user.GetComponent<PokemonVisual>();
                string nm = user.GetDisplayName();
                Hud.Banner($"{(legendary ? "A legendary " : "A wild ")}{nm} appeared!",
                    legendary ? new Color(0.78f, 0.57f, 0.92f) : new Color(0.62f, 0.9f, 0.5f),
                    legendary ? 3f : 2.2f);
                Cry.PlaySting(legendary ? "legendary" : "wild");
                if (vis) vis.Play("Roar");
            }
        }

        // Status afflictions: floating sleep motes or sparks over the body.
        // type = "<kind>|<seconds>"
        static IEnumerator StatusFx(CharacterBody user, string arg)
        {
            // Same split as FinisherFx. "sleep|4" gives the kind "sleep" and 4 seconds; with no
            // bar the duration text is empty, so ParseF returns 5.
            string kind = arg.Contains("|") ? arg.Substring(0, arg.IndexOf('|')) : arg;
            float dur = ParseF(arg.Contains("|") ? arg.Substring(arg.IndexOf('|') + 1) : "", 5f);
            // Confusion reuses DizzyFx and waits for it to finish, then ends here.
            if (kind == "confuse") { yield return DizzyFx(user, dur); yield break; }  // real stun: dizzy stars
            float t = 0f, next = 0f;
            // Runs until the duration ends, or stops early once the body or its health component
            // is gone or the body is no longer alive.
            while (t < dur && user && user.healthComponent && user.healthComponent.alive)
            {
                t += Time.deltaTime;
                if (t > next)
                {
                    // The head point is recomputed each emission, so the motes follow a moving
                    // body.
                    Vector3 head = user.corePosition + Vector3.up * (user.radius + 0.8f);
                    if (kind == "sleep")
                    {
                        // Sleep emits one rising mote every 0.55 s, each in its own holder placed
                        // at the head.
                        next = t + 0.55f;   // floating zzzz
                        MoveFx.Emit(MoveFx.Holder(head, 1.6f).transform, head + Random.insideUnitSphere * 0.3f,
                            Quaternion.LookRotation(Vector3.up), new MoveFx.PS
                            {
                                tex = "glow", a = MoveFx.C("#cfe0ff"), b = MoveFx.C("#8fb4ff"), burst = 1, duration = 0.1f,
                                life = 1.4f, speed = 1.2f, angle = 10f, size = 0.55f, endSize = 1.6f, endAlpha = 0f
                            });
                    }
                    else
                    {
                        // Any kind other than sleep or confuse gets yellow sparks every 0.35 s
                        // within one body radius.
                        next = t + 0.35f;   // sweat/spark flicks
                        MoveFx.Burst(user.corePosition + Random.insideUnitSphere * user.radius,
                            MoveFx.C("#fff27a"), MoveFx.C("#ffd23a"), 3, 4f, 0.25f, 0.2f, "glow");
                    }
                }
                yield return null;
            }
        }

        // Visible stun: yellow stars orbit the head for the full duration.
        static IEnumerator DizzyFx(CharacterBody user, float dur)
        {
            // Same lifetime rules as StatusFx: it stops on timeout, a missing body or death.
            float t = 0f, next = 0f;
            while (t < dur && user && user.healthComponent && user.healthComponent.alive)
            {
                t += Time.deltaTime;
                if (t > next)
                {
                    // Emits every 0.12 s rather than every frame.
                    next = t + 0.12f;
                    // The orbit angle grows 6 rad/s, so each set of stars is about 0.72 rad (41°)
                    // further round than the last, which reads as rotation.
                    float acc = t * 6f;
                    // The orbit radius is 0.9 body radii but never under 0.5. For example, a
                    // radius of 0.4 gives 0.5 and a radius of 2 gives 1.8.
                    float r = Mathf.Max(0.5f, user.radius * 0.9f);
                    Vector3 head = user.corePosition + Vector3.up * (user.radius + 0.9f);
                    // Three stars spaced 120° apart (2π/3) on a circle above the head.
                    for (int i = 0; i < 3; i++)
                    {
                        float a = acc + i * (Mathf.PI * 2f / 3f);
                        MoveFx.Burst(head + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r,
                            MoveFx.C("#fff27a"), MoveFx.C("#ffd23a"), 1, 0.1f, 0.35f, 0.25f, "star");
                    }
                }
                yield return null;
            }
        }

        // ---------------------------------------------------------------
        // Phases: charge windup vs. the actual move effect

        static IEnumerator WindUp(string move, string type, CharacterBody user, CharacterBody target, Vector3 at)
        {
            // Returns at once without a body. Moves with no charge time that are not contact moves
            // also fall through both branches and show nothing.
            if (!user) yield break;
            float c = ChargeTime(move);
            Color col = TypeColor(type);
            if (c > 0f)
            {
                // Three moves override the type color for their charge glow; every other charging
                // move uses the type color.
                Color glow = move == "Hyper Beam" ? MoveFx.C("#ffb14a")
                    : move == "Solar Beam" ? MoveFx.C("#fff3a0")
                    : move == "Sky Attack" ? MoveFx.C("#ffffff") : col;
                // One holder owns both emitters and is given a life argument of c + 0.3, a little
                // past the charge.
                var holder = MoveFx.Holder(user.corePosition, c + 0.3f);
                // Motes spawn on a sphere of radius 3 with speed -8, so they stream in toward the
                // center while the orb grows there.
                var motes = MoveFx.Emit(holder.transform, user.corePosition, Quaternion.identity,
                    new MoveFx.PS { tex = "glow", a = glow, b = Color.white, rate = 90f, duration = c,
                        life = 0.35f, speed = -8f, sphere = true, radius = 3f, size = 0.25f, endSize = 0.2f });
                var orb = MoveFx.Emit(holder.transform, user.corePosition, Quaternion.identity,
                    new MoveFx.PS { tex = "core", a = glow, b = Color.white, rate = 30f, duration = c,
                        life = 0.25f, speed = 0f, sphere = true, radius = 0.05f, size = 0.6f, endSize = 1.4f });
                // This light is separate from the holder and is updated in the callback below.
                var light = MoveFx.Flash(user.corePosition, glow, 0.5f, 8f, c + 0.2f);
                // Solar Beam adds a burst 6 units above the body, as long as the charge itself.
                if (move == "Solar Beam") MoveFx.Burst(user.corePosition + Vector3.up * 6f,
                    MoveFx.C("#fff8c0"), Color.white, 25, 2f, 0.6f, c, "glow", 1.5f);
                // Runs for the charge time, re-aiming each frame at the mouth facing the target's
                // current position, so the glow follows the body as it turns or moves.
                yield return MoveFx.Over(c, k =>
                {
                    // Stops updating once the body or the holder is gone, without ending the
                    // timer.
                    if (!user || !holder) return;
                    var m = MoveFx.Mouth(user, MoveFx.Pos(target, at));
                    motes.transform.position = m;
                    orb.transform.position = m;
                    // Orb start size grows from 0.6 to 2.4 across the charge; light intensity goes
                    // from 1 to 6.
                    var om = orb.main; om.startSize = 0.6f + 1.8f * k;
                    if (light) { light.transform.position = m; light.intensity = 1f + 5f * k; }
                });
            }
            else if (IsContact(move))
            {
                // a trail of sparks around the user as it closes in
                var trail = MoveFx.Emit(null, user.corePosition, Quaternion.identity,
                    new MoveFx.PS { tex = "spark", stretch = true, a = new Color(1f, 1f, 1f, 0.8f), b = col,
                        rate = 60f, duration = 0.4f, life = 0.2f, speed = 0.5f,
                        sphere = true, radius = user.radius, size = 0.5f, endSize = 0.5f });
                // Contact moves get a 0.4 s spark shell that is moved to the body each frame.
                yield return MoveFx.Over(0.4f, k =>
                {
                    if (user && trail) trail.transform.position = user.corePosition;
                });
            }
        }

        static IEnumerator Attack(string move, string type, CharacterBody user, CharacterBody target, Vector3 at)
        {
            // The end point is computed once when the move starts. Effects given `end` stay put,
            // while those given target and at re-read the target's position each frame.
            Vector3 end = MoveFx.Pos(target, at);
            Vector3 up = Vector3.up;

            // Each case returns a coroutine that has not started yet; Play starts it. Cases
            // wrapped in Seq start all their parts at the same moment.
            switch (move)
            {
                // ----------------------------------------------------------
                // Fire
                case "Flamethrower":
                    // A 0.8 s fire stream with full-scale particles (260 per second).
                    return Stream(user, target, at, Fire(1f), 0.8f, MoveFx.C("#ff7a1a"));
                case "Ember":
                    // Three orbs 0.07 s apart at speed 40 with no arc, each with a small fire
                    // aura.
                    return Projectiles(user, target, at, 3, 0.07f, 40f, 0f, MoveFx.C("#ff8a2a"), MoveFx.C("#ffd060"), 0.5f, "glow", Fire(0.6f));
                case "Fire Spin":
                    return Vortex(end, MoveFx.C("#ff6a10"), MoveFx.C("#ffd34a"), 4.5f, 1.2f, "glow");
                case "Fire Punch":
                    // The punch and the flame burst go off together, since Seq does not wait
                    // between parts.
                    return Seq(Punch(end, MoveFx.C("#ff7a1a")), Burst2(end, MoveFx.C("#ff6a10"), MoveFx.C("#ffe066"), 40, 9f, 1f, 0.5f));
                case "Fire Blast":
                    return FireBlast(user, target, at);

                // Water
                case "Water Gun":
                    return Stream(user, target, at, Water(0.7f), 0.55f, MoveFx.C("#7cc8ff"));
                case "Hydro Pump":
                    // The splash burst starts with the stream, not after it, because Seq runs its
                    // parts in parallel.
                    return Seq(Stream(user, target, at, Water(1.6f), 0.9f, MoveFx.C("#5aa8ff")),
                        Burst2(end, MoveFx.C("#bfe6ff"), Color.white, 50, 12f, 0.7f, 0.6f, 2f));
                case "Bubble":
                    // Six slow orbs (speed 14) with a high arc of 0.6, so the bubbles bow visibly
                    // on the way.
                    return Projectiles(user, target, at, 6, 0.06f, 14f, 0.6f, MoveFx.C("#a8e2ff", 0.9f), Color.white, 0.6f, "bubble", null);
                case "Bubble Beam":
                    return Stream(user, target, at, new MoveFx.PS
                    { tex = "bubble", additive = false, a = MoveFx.C("#bfe9ff", 0.9f), b = Color.white, rate = 70f,
                        life = 0.45f, size = 0.6f, endSize = 1.2f, angle = 8f, noise = 0.6f },
                        0.8f, MoveFx.C("#7cc8ff"));
                case "Surf":
                    return Surf(user, target, at);
                case "Waterfall":
                    return Seq(Column(end, MoveFx.C("#6ab8ff"), 6f, 0.6f, -1f),
                        Burst2(end, MoveFx.C("#cdeeff"), Color.white, 40, 10f, 0.6f, 0.5f, 2f));
                case "Crabhammer":
                case "Clamp":
                    return Seq(Punch(end, MoveFx.C("#5aa8ff")), Burst2(end, MoveFx.C("#cdeeff"), Color.white, 30, 8f, 0.5f, 0.5f, 2f));

                // Electric
                case "Thunder Shock":
                    // Bolts start at the mouth aimed at the fixed end point: 2 lines for 0.3 s,
                    // 0.18 wide. Thunderbolt below doubles the count.
                    return Bolts(MoveFx.Mouth(user, end), target, end, 2, 0.3f, 0.18f);
                case "Thunderbolt":
                    return Bolts(MoveFx.Mouth(user, end), target, end, 4, 0.55f, 0.3f);
                case "Thunder":
                    return Thunder(target, end);
                case "Thunder Punch":
                case "Spark":
                    // These bolts drop from 2 units above the impact point, so they read as sparks
                    // around the fist.
                    return Seq(Punch(end, MoveFx.C("#ffe14a")),
                        Bolts(end + up * 2f, target, end, 3, 0.25f, 0.15f));

                // Grass
                case "Vine Whip":
                    return VineWhip(user, target, at);
                case "Razor Leaf":
                    // Leaves spin and use non-additive blending; they carry no aura.
                    return Projectiles(user, target, at, 6, 0.05f, 30f, 0.25f, MoveFx.C("#6fd14a"), MoveFx.C("#c8f08a"), 0.7f, "leaf", null, true, false);
                case "Solar Beam":
                    return Beam(user, target, at, MoveFx.C("#fff07a"), Color.white, 1.8f, 0.7f);
                case "Mega Drain":
                case "Leech Life":
                    // Both moves share the drain effect: Leech Life is red and Mega Drain green.
                    return Drain(user, target, at, move == "Leech Life" ? MoveFx.C("#ff6a6a") : MoveFx.C("#8af06a"));
                case "Petal Dance":
                    return Petals(user, target, at);

                // Ice
                case "Ice Beam":
                    return Seq(Beam(user, target, at, MoveFx.C("#9ee8ff"), Color.white, 0.9f, 0.6f),
                        Crystals(end));
                case "Aurora Beam":
                    return Beam(user, target, at, MoveFx.C("#ff9ad5"), MoveFx.C("#9effe0"), 1f, 0.7f, true);
                case "Blizzard":
                    return Seq(Vortex(end, MoveFx.C("#e6f8ff"), Color.white, 6f, 1.2f, "shard"), Crystals(end));
                case "Powder Snow":
                    return Stream(user, target, at, new MoveFx.PS
                    { tex = "shard", a = Color.white, b = MoveFx.C("#bdefff"), rate = 140f, life = 0.45f,
                        size = 0.25f, endSize = 0.8f, angle = 14f, spin = 6f },
                        0.6f, MoveFx.C("#d0f4ff"));
                case "Ice Punch":
                    return Seq(Punch(end, MoveFx.C("#9ee8ff")), Crystals(end));

                // Poison / Ground
                case "Poison Sting":
                case "Twineedle":
                case "Pin Missile":
                    // The count comes from the move: Pin Missile 5, Twineedle 2, Poison Sting 1.
                    // Only Poison Sting is purple.
                    return Projectiles(user, target, at, move == "Pin Missile" ? 5 : move == "Twineedle" ? 2 : 1, 0.07f, 45f, 0.1f,
                        move == "Poison Sting" ? MoveFx.C("#c86ad8") : MoveFx.C("#c8e05a"), Color.white, 0.5f, "spark", null);
                case "Sludge":
                case "Sludge Bomb":
                    // Sludge Bomb fires one large orb (size 1.4) and Sludge fires two smaller
                    // ones. Both splash and carry the goo aura.
                    return Projectiles(user, target, at, move == "Sludge Bomb" ? 1 : 2, 0.1f, 20f, 0.35f, MoveFx.C("#9a4ac8"), MoveFx.C("#d07ae8"), move == "Sludge Bomb" ? 1.4f : 0.9f, "glow", Goo(), false, splash: true);
                case "Acid":
                    return Stream(user, target, at, new MoveFx.PS
                    { tex = "glow", a = MoveFx.C("#a8e04a"), b = MoveFx.C("#5ab030"), rate = 90f, life = 0.5f,
                        size = 0.35f, endSize = 0.7f, angle = 10f, gravity = 1.2f }, 0.6f, MoveFx.C("#a8e04a"));
                case "Smog":
                    return Stream(user, target, at, new MoveFx.PS
                    { tex = "smoke", additive = false, a = MoveFx.C("#7a4a90", 0.8f), b = MoveFx.C("#3a2a48", 0.7f), rate = 60f,
                        life = 0.9f, size = 1.2f, endSize = 3f, angle = 18f, drag = 2f, noise = 0.8f }, 0.8f, MoveFx.C("#9a5ab8"));
                case "Poison Jab":
                    return Seq(Thrust(user, end, MoveFx.C("#b04ad8")), Burst2(end, MoveFx.C("#b04ad8"), MoveFx.C("#e8a0ff"), 25, 7f, 0.5f, 0.4f));
                case "Earthquake":
                    // Earthquake is centered on the user's feet with radius 14, not on the target.
                    return Quake(user, 14f);
                case "Dig":
                    // Heavy rock debris with gravity 3 plus a ground ring, both at the impact
                    // point.
                    return Seq(Burst2(end, MoveFx.C("#9a7448"), MoveFx.C("#d8b880"), 50, 12f, 0.8f, 0.8f, 3f, "rock", false),
                        Ring2(end, MoveFx.C("#c8a070"), 0.5f, 5f, 0.5f));

                // Rock / Ghost
                case "Bone Club":
                    return Seq(Slashes(end, MoveFx.C("#f0ead8"), 1), Punch(end, MoveFx.C("#e8e0c8")));
                case "Bonemerang":
                    // The last flag makes the orb fly back to the user after the hit.
                    return Projectiles(user, target, at, 1, 0f, 22f, 0.2f, MoveFx.C("#f6f0dc"), MoveFx.C("#c8c0a8"), 0.9f, "shard", null, true, false, false, true);
                case "Rock Throw":
                    // Positional flags: spin on, additive off, splash on.
                    return Projectiles(user, target, at, 2, 0.12f, 18f, 0.4f, MoveFx.C("#a08a68"), MoveFx.C("#c8b28a"), 1.1f, "rock", null, true, false, true);
                case "Rock Slide":
                    // Eight rocks drop around the end point.
                    return Falling(end, 8, MoveFx.C("#a08a68"), "rock", 1.4f);
                case "Stone Edge":
                    return Spikes(end, MoveFx.C("#c0b090"));
                case "Ancient Power":
                    return AncientPower(user, target, at);

                // Flying
                case "Gust":
                    return Vortex(end, new Color(1f, 1f, 1f, 0.7f), MoveFx.C("#d8f0ff"), 3.5f, 0.9f, "spark");
                case "Wing Attack":
                    // Named arguments skip the gravity parameter to set a leaf texture with normal
                    // blending.
                    return Seq(Slashes(end, MoveFx.C("#e8f4ff"), 2, true), Burst2(end, Color.white, MoveFx.C("#cfe8ff"), 20, 6f, 0.5f, 0.4f, tex: "leaf", additive: false));
                case "Peck":
                case "Drill Peck":
                    return Seq(Thrust(user, end, MoveFx.C("#fff6d0")),
                        move == "Drill Peck" ? Vortex(end, MoveFx.C("#fff6d0"), Color.white, 2f, 0.4f, "spark") : Punch(end, MoveFx.C("#fff6d0")));
                case "Fly":
                case "Sky Attack":
                    return Seq(Dive(user, end, move == "Sky Attack" ? MoveFx.C("#ffe9a8") : Color.white),
                        Ring2(end, Color.white, 0.5f, 7f, 0.5f));

                // Psychic
                case "Confusion":
                    return Ripples(end, MoveFx.C("#ff7ab8"), 3, 3f);
                case "Psychic":
                    return Seq(Ripples(end, MoveFx.C("#e05aa8"), 5, 6f),
                        Burst2(end, MoveFx.C("#ff9ad5"), MoveFx.C("#b05ad8"), 30, 4f, 0.8f, 0.8f));
                case "Psybeam":
                    // The two flags turn on the cycling rainbow color and the rings along the
                    // beam.
                    return Beam(user, target, at, MoveFx.C("#ff7ad8"), MoveFx.C("#a07aff"), 0.7f, 0.6f, true, true);
                case "Psywave":
                    // Psywave ripples at the user's mouth rather than at the target.
                    return Ripples(MoveFx.Mouth(user, end), MoveFx.C("#c87aff"), 4, 4f);
                case "Night Shade":
                    return Seq(Ripples(end, MoveFx.C("#3a1a5a"), 3, 4f),
                        Burst2(end, MoveFx.C("#2a0a40"), MoveFx.C("#7a3aa8"), 30, 3f, 1f, 0.8f, tex: "smoke", additive: false));
                case "Shadow Ball":
                    // A single slow dark orb with a smoke aura; the flags mean no spin, additive
                    // blending and a splash on arrival.
                    return Projectiles(user, target, at, 1, 0f, 22f, 0f, MoveFx.C("#5a2a88"), MoveFx.C("#1a0a28"), 1.6f, "core",
                        new MoveFx.PS { tex = "smoke", additive = false, a = MoveFx.C("#2a1040", 0.8f), b = MoveFx.C("#5a2a88", 0.6f),
                            rate = 50f, life = 0.4f, size = 0.8f, endSize = 1.6f, sphere = true, radius = 0.4f }, false, true, true);

                // Dark / Fairy / Normal biting
                case "Lick":
                    return Seq(Thrust(user, end, MoveFx.C("#ff8ac8")), Ripples(end, MoveFx.C("#8a5ab8"), 1, 2f));
                case "Bite":
                case "Crunch":
                case "Hyper Fang":
                    // Hyper Fang's jaws burst white; Bite and Crunch use a dark red.
                    return Bite(end, move == "Hyper Fang" ? Color.white : MoveFx.C("#5a3a3a"));
                case "Moonblast":
                    return Projectiles(user, target, at, 1, 0f, 24f, 0.2f, MoveFx.C("#ffb8e0"), Color.white, 1.8f, "core",
                        new MoveFx.PS { tex = "star", a = MoveFx.C("#ffd0ec"), b = Color.white, rate = 40f, life = 0.5f,
                            size = 0.4f, endSize = 0.1f, sphere = true, radius = 0.6f, spin = 3f }, false, true, true);
                case "Dazzling Gleam":
                    return Gleam(user);
                case "Moonlight":
                    return Heal(user, MoveFx.C("#ffd0f0"));

                // Dragon
                case "Dragon Rage":
                    return Beam(user, target, at, MoveFx.C("#7a4aff"), MoveFx.C("#4ad0ff"), 1.1f, 0.6f);
                case "Twister":
                    return Vortex(end, MoveFx.C("#4ae0c8"), MoveFx.C("#7a8aff"), 5f, 1.1f, "spark");
                case "Dragon Claw":
                    return Seq(Slashes(end, MoveFx.C("#7a4aff"), 3), Burst2(end, MoveFx.C("#7a4aff"), MoveFx.C("#4ad0ff"), 25, 7f, 0.5f, 0.4f));
                case "Outrage":
                    // This case reads user.corePosition directly, so a null user throws while the
                    // case is built and is caught in Play.
                    return Seq(Burst2(user.corePosition, MoveFx.C("#ff4a2a"), MoveFx.C("#7a4aff"), 40, 6f, 1f, 0.6f),
                        Punch(end, MoveFx.C("#ff4a2a")));

                // Steel / Normal signature moves
                case "Flash Cannon":
                    return Beam(user, target, at, MoveFx.C("#d8e8ff"), Color.white, 1.2f, 0.5f);
                case "Iron Tail":
                    return Seq(Slashes(end, MoveFx.C("#c8d8e8"), 1), Punch(end, Color.white));
                case "Aura Sphere":
                    return Projectiles(user, target, at, 1, 0f, 30f, 0f, MoveFx.C("#4a8aff"), MoveFx.C("#bfe0ff"), 1.4f, "core",
                        new MoveFx.PS { tex = "glow", a = MoveFx.C("#4a8aff"), b = Color.white, rate = 60f, life = 0.3f,
                            size = 0.5f, endSize = 0.1f, sphere = true, radius = 0.5f, speed = -2f }, false, true, true);
                case "Fury Cutter":
                case "X-Scissor":
                    return Slashes(end, MoveFx.C("#b8e04a"), 2, true);
                case "Bug Buzz":
                    return Ripples(MoveFx.Mouth(user, end), MoveFx.C("#b8e04a"), 5, 7f);
                case "Hyper Beam":
                    // The beam, the blast and the quake all start together. The quake gets an
                    // explicit center, so its body argument is not used for the position.
                    return Seq(Beam(user, target, at, MoveFx.C("#ffa53a"), MoveFx.C("#fff0c0"), 3.4f, 1.4f),
                        HyperBlast(target, at), Quake(target, 9f, end));
                case "Swift":
                    return Projectiles(user, target, at, 5, 0.06f, 28f, 0.5f, MoveFx.C("#ffe96a"), Color.white, 0.7f, "star", null, true);
                case "Tri Attack":
                    return TriAttack(user, target, at);
                case "Egg Bomb":
                    return Projectiles(user, target, at, 1, 0f, 18f, 0.5f, MoveFx.C("#fff6e0"), MoveFx.C("#e8d8b0"), 1f, "glow", null, false, splash: true);

                // ----------------------------------------------------------
                // Generic contact moves
                case "Scratch":
                case "Slash":
                case "Fury Swipes":
                case "Karate Chop":
                case "Cross Chop":
                    // Slash counts: Fury Swipes 4, Cross Chop 2 crossed, Karate Chop 1, and
                    // Scratch and Slash 3.
                    return Slashes(end, Color.white, move == "Fury Swipes" ? 4 : move == "Cross Chop" ? 2 : move == "Karate Chop" ? 1 : 3,
                        cross: move == "Cross Chop");
                case "Tackle":
                case "Take Down":
                case "Double-Edge":
                case "Body Slam":
                case "Headbutt":
                case "Skull Bash":
                case "Thrash":
                case "Struggle":
                case "Flail":
                case "Slam":
                case "Strength":
                    // Body Slam, Double-Edge and Skull Bash get a ring of 7; the rest get 4.
                    return Seq(Punch(end, Color.white), Ring2(end, MoveFx.C("#e8e0d0"), 0.5f, (move == "Body Slam" || move == "Double-Edge" || move == "Skull Bash") ? 7f : 4f, 0.4f),
                        Dust(end));
                case "Quick Attack":
                case "Extreme Speed":
                    return Seq(SpeedLine(user, end), Punch(end, Color.white));
                case "Pound":
                case "Mega Punch":
                case "Submission":
                case "Seismic Toss":
                    return Punch(end, Color.white);
                case "Low Kick":
                case "Double Kick":
                case "Rolling Kick":
                case "Jump Kick":
                case "High Jump Kick":
                case "Stomp":
                    // Only Stomp adds a ground ring; the other kicks pass null, which Seq skips.
                    return Seq(Kick(end), Punch(end, Color.white), move == "Stomp" ? Ring2(end, MoveFx.C("#e8e0d0"), 0.5f, 5f, 0.4f) : null);
                case "Horn Attack":
                case "Fury Attack":
                    return Seq(Thrust(user, end, Color.white), Punch(end, Color.white));
                case "Wrap":
                    return Squeeze(end, MoveFx.C("#c8b070"));

                // ----------------------------------------------------------
                // Self-targeted moves
                case "Swords Dance": return SwordsDance(user);
                case "Agility": return Agility(user);
                case "Harden": return Shine(user, MoveFx.C("#e8e8f0"));
                // Amnesia reads the user directly; its ripples sit 1.5 radii above the core.
                case "Amnesia": return Ripples(user.corePosition + Vector3.up * user.radius * 1.5f, MoveFx.C("#7ac8ff"), 3, 2f);
                case "Recover":
                case "Soft-Boiled":
                    return Heal(user, MoveFx.C("#9af07a"));
                case "Rest": return Rest(user);
                case "Splash": return SplashMove(user);

                // ----------------------------------------------------------
                default:
                    // Any name not listed gets a punch and burst in the type color.
                    return Seq(Punch(end, TypeColor(type)), Burst2(end, TypeColor(type), Color.white, 25, 6f, 0.6f, 0.5f));
            }
        }

        // ===============================================================
        // Effect building blocks

        static IEnumerator Seq(params IEnumerator[] parts)
        {
            // run the not-null coroutines in parallel (fire and forget)
            foreach (var p in parts)
                if (p != null) Plugin.Instance.StartCoroutine(p);
            // Ends at once after starting its parts. A caller that yields a Seq therefore does not
            // wait for any part, and each part runs its own course.
            yield break;
        }

        /// <summary>
        /// Rate and start size scale with the argument, while end size stays fixed. Fire(1) gives
        /// 260 per second at size 0.5; Fire(0.4) gives 104 per second at size 0.2.
        /// </summary>
        static MoveFx.PS Fire(float scale) => new MoveFx.PS
        { tex = "glow", a = MoveFx.C("#ffd24a"), b = MoveFx.C("#ff5a10"), rate = 260f * scale, life = 0.4f,
          size = 0.5f * scale, endSize = 3.2f, angle = 7f, noise = 0.4f, spin = 2f };

        /// <summary>
        /// Same pattern as Fire: Water(1.6) gives 448 per second at size 0.72.
        /// </summary>
        static MoveFx.PS Water(float scale) => new MoveFx.PS
        { tex = "glow", a = MoveFx.C("#d8f2ff"), b = MoveFx.C("#3a8aff"), rate = 280f * scale, life = 0.35f,
          size = 0.45f * scale, endSize = 1.8f, angle = 4f };

        /// <summary>
        /// A new instance on each call, so callers may change it freely.
        /// </summary>
        static MoveFx.PS Goo() => new MoveFx.PS
        { tex = "smoke", additive = false, a = MoveFx.C("#7a2aa8", 0.8f), b = MoveFx.C("#c87ae8", 0.6f), rate = 30f,
          life = 0.4f, size = 0.6f, endSize = 1.2f, sphere = true, radius = 0.3f, gravity = 0.6f };

        // Continuous emission along the user->target axis for `dur`.
        static IEnumerator Stream(CharacterBody user, CharacterBody target, Vector3 at,
            MoveFx.PS look, float dur, Color impact)
        {
            // Returns at once without a body.
            if (!user) yield break;
            // The caller's PS object is changed here. Every call site passes a new instance, so no
            // other effect sees the change.
            look.duration = dur;
            look.speedJitter = 0.15f;
            look.lifeJitter = 0.2f;
            // The emitter is unparented; it is repositioned and rotated every frame below.
            var ps = MoveFx.Emit(null, user.corePosition, Quaternion.identity, look);
            // One light follows the mouth and another the target; both outlast the stream
            // slightly.
            var l = MoveFx.Flash(user.corePosition, impact, 3f, 8f, dur + 0.2f);
            var hit = MoveFx.Flash(MoveFx.Pos(target, at), impact, 4f, 10f, dur + 0.3f);
            float nextPuff = 0f;
            // Each frame re-aims the stream from the mouth to the target's current position.
            yield return MoveFx.Over(dur, k =>
            {
                if (!user || !ps) return;
                Vector3 a = MoveFx.Pos(target, at);
                Vector3 m = MoveFx.Mouth(user, a);
                ps.transform.position = m;
                ps.transform.rotation = Quaternion.LookRotation((a - m).normalized);
                var main = ps.main;
                // Start speed is set so particles cover the distance just before dying. For
                // example, 18 units with a life of 0.4 gives 18 / 0.36 = 50. The 0.1 floor avoids
                // dividing by a zero life.
                main.startSpeed = Vector3.Distance(m, a) / Mathf.Max(0.1f, look.life * 0.9f);
                if (l) l.transform.position = m;
                if (hit) hit.transform.position = a;
                // Impact puffs come every 0.12 of progress, so about nine per stream whatever its
                // length.
                if (k >= nextPuff)
                {
                    nextPuff = k + 0.12f;
                    // Bubble streams keep the bubble texture on impact; all others use glow.
                    MoveFx.Burst(a, look.a, impact, 8, 4f, look.size * 2f, 0.3f,
                        tex: look.tex == "bubble" ? "bubble" : "glow");
                }
            });
        }

        static IEnumerator HyperBlast(CharacterBody target, Vector3 at)
        {
            // Reads the target once, falling back to `at`; the blast does not follow a moving
            // target.
            Vector3 where = target ? target.corePosition : at;
            MoveFx.Flash(where, MoveFx.C("#ffd08a"), 22f, 26f, 0.7f);
            MoveFx.Burst(where, MoveFx.C("#fff0c0"), MoveFx.C("#ff7a1a"), 50, 16f, 0.55f, 0.8f);
            MoveFx.Ring(where, MoveFx.C("#ffb14a"), 1f, 12f, 0.6f);
            MoveFx.Shake(where, 4f, 1f, 90f);
            yield break;
        }

        // Beam with a hot core that extends to the target, re-aimed from the
        // user's mouth every frame, then tapers off.
        static IEnumerator Beam(CharacterBody user, CharacterBody target, Vector3 at,
            Color outer, Color inner, float width, float dur, bool rainbow = false, bool rings = false)
        {
            // Returns at once without a body.
            if (!user) yield break;
            // Both lines live under one holder, which is given a life of dur + 0.5.
            var holder = MoveFx.Holder(user.corePosition, dur + 0.5f);
            var lr = MoveFx.Line(holder.transform, outer, width, "glow");
            // The core is 40% of the outer width and is drawn with the core texture.
            var core = MoveFx.Line(holder.transform, inner, width * 0.4f, "core");
            var l = MoveFx.Flash(MoveFx.Pos(target, at), outer, 6f, 14f, dur + 0.3f);
            // Shake strength scales with width: Hyper Beam's 3.4 gives 2.04.
            MoveFx.Shake(user.corePosition, width * 0.6f, dur, 40f);
            float ringT = 0f;
            yield return MoveFx.Over(dur, k =>
            {
                if (!user || !lr) return;
                var end = MoveFx.Pos(target, at);
                var mouth = MoveFx.Mouth(user, end);
                // lagIn reaches full length at k = 1/6. lagOut stays at 1 until k = 0.75 and then
                // falls to 0 at the end; for example, k = 0.875 gives half width.
                float lagIn = Mathf.Clamp01(k * 6f);
                float lagOut = 1f - Mathf.Clamp01((k - 0.75f) * 4f);
                var tip = Vector3.Lerp(mouth, end, lagIn);
                // A ±12% flicker at 40 rad/s on top of the taper.
                float w = width * lagOut * (1f + 0.12f * Mathf.Sin(Time.time * 40f));
                lr.SetPositions(new[] { mouth, tip });
                core.SetPositions(new[] { mouth, tip });
                lr.startWidth = lr.endWidth = w;
                core.startWidth = core.endWidth = w * 0.4f;
                if (rainbow)
                {
                    // Rainbow beams cycle hue 1.5 times a second, with the far end 0.3 of a turn
                    // ahead.
                    var hue = Color.HSVToRGB((Time.time * 1.5f) % 1f, 0.55f, 1f);
                    lr.startColor = hue;
                    lr.endColor = Color.HSVToRGB((Time.time * 1.5f + 0.3f) % 1f, 0.55f, 1f);
                }
                if (l) l.transform.position = end;
                // Rings appear every 0.12 of progress at a random point along the beam, facing
                // along it.
                if (rings && k > ringT)
                {
                    ringT = k + 0.12f;
                    MoveFx.Ring(Vector3.Lerp(mouth, end, Random.value),
                        Color.HSVToRGB(Random.value, 0.5f, 1f), 0.3f, 1.2f, 0.35f, end - mouth, "ring");
                }
                // Only once the beam has reached the target does it add sparks there, on about 40%
                // of frames.
                if (lagIn >= 1f && Random.value < 0.4f)
                    MoveFx.Burst(end, outer, inner, 6, 6f, width * 0.5f, 0.35f);
            });
            // The final burst reads the target's position after the beam ends.
            var e2 = MoveFx.Pos(target, at);
            MoveFx.Burst(e2, outer, inner, 40, 12f, width * 0.8f, 0.6f);
            MoveFx.Ring(e2, outer, 0.5f, width * 5f, 0.5f);
        }

        // Jagged electric bolts re-jittered on a timer for the whole duration.
        static IEnumerator Bolts(Vector3 from, CharacterBody target, Vector3 at, int count, float dur, float width)
        {
            // All bolt lines share a holder that outlives the duration by 0.3.
            var holder = MoveFx.Holder(from, dur + 0.3f);
            var lines = new List<LineRenderer>();
            for (int i = 0; i < count; i++)
            {
                // The first line is white and full width; the others are yellow at 60% width. Each
                // has 12 points.
                var lr = MoveFx.Line(holder.transform, i == 0 ? Color.white : MoveFx.C("#ffe14a"), width * (i == 0 ? 1f : 0.6f), "core");
                lr.positionCount = 12;
                lines.Add(lr);
            }
            var l = MoveFx.Flash(MoveFx.Pos(target, at), MoveFx.C("#fff2a0"), 8f, 14f, dur + 0.15f);
            float next = 0f;
            // Re-jags every 0.06 of progress, so at most about 17 reshapes whatever the duration.
            yield return MoveFx.Over(dur, k =>
            {
                if (!holder) return;
                if (k < next) return;
                next = k + 0.06f;
                var end = MoveFx.Pos(target, at);
                // Base amplitude is 0.02 × distance. Thunder's 30-unit drop gives 0.6, which Jag
                // multiplies by max(1, 0.15 × 30) = 4.5, for offsets up to about 2.7 per axis.
                foreach (var lr in lines) Jag(lr, from, end, 0.12f * Vector3.Distance(from, end) / 6f);
                // The light's intensity is picked at random on each re-jag, so it flickers with
                // the bolts.
                if (l) l.intensity = Random.Range(3f, 9f);
                MoveFx.Burst(end, MoveFx.C("#fff6b0"), MoveFx.C("#ffe14a"), 6, 9f, 0.25f, 0.2f, "spark");
            });
            MoveFx.Burst(MoveFx.Pos(target, at), Color.white, MoveFx.C("#ffe14a"), 25, 12f, 0.35f, 0.3f, "spark");
        }

        static void Jag(LineRenderer lr, Vector3 a, Vector3 b, float amp)
        {
            // The point count was set by the caller (12 for Bolts) and must be at least 2 for the
            // spacing below.
            int n = lr.positionCount;
            var d = b - a;
            // The bolt is displaced sideways in the horizontal plane. A nearly vertical bolt makes
            // this cross product tiny, so the world right axis is used instead.
            var side = Vector3.Cross(d.normalized, Vector3.up);
            if (side.sqrMagnitude < 0.01f) side = Vector3.right;
            for (int i = 0; i < n; i++)
            {
                // `f` spreads the points evenly from start to end.
                float f = i / (float)(n - 1);
                var p = a + d * f;
                // The end points are never displaced, so each bolt still joins source and target.
                if (i > 0 && i < n - 1)
                    p += (side * Random.Range(-1f, 1f) + Vector3.up * Random.Range(-1f, 1f))
                        * amp * Mathf.Max(1f, d.magnitude * 0.15f);
                lr.SetPosition(i, p);
            }
        }

        static IEnumerator Thunder(CharacterBody target, Vector3 at)
        {
            // The end point is fixed at the start; the bolts still track the target through
            // MoveFx.Pos.
            var end = MoveFx.Pos(target, at);
            // The strike starts 30 units overhead with up to ±3 units of horizontal drift.
            var from = end + Vector3.up * 30f + new Vector3(Random.Range(-3f, 3f), 0f, Random.Range(-3f, 3f));
            // A warning ring shrinks from 4 to 0.5 before the strike.
            MoveFx.Ring(end + Vector3.up * 0.1f, MoveFx.C("#fff6b0"), 4f, 0.5f, 0.3f);
            // Yielding the bolt coroutine waits for it to finish, so the shake and ring below land
            // after the bolts.
            yield return Bolts(from, target, at, 5, 0.45f, 0.6f);
            MoveFx.Shake(end, 3f, 0.4f, 50f);
            MoveFx.Ring(end + Vector3.up * 0.1f, MoveFx.C("#ffe14a"), 0.5f, 8f, 0.5f);
        }

        static IEnumerator FireBlast(CharacterBody user, CharacterBody target, Vector3 at)
        {
            // a single hurtling orb, then an expanding ring of five fiery arcs
            yield return Projectiles(user, target, at, 1, 0f, 30f, 0.1f,
                MoveFx.C("#ffcf4a"), MoveFx.C("#ff5a10"), 1.6f, "core", Fire(0.4f));
            // Read after the orb arrives, so the burst follows where the target has moved.
            Vector3 end = MoveFx.Pos(target, at);
            for (int i = 0; i < 5; i++)
            {
                // Five directions 72° apart, starting straight up (90°), in the plane across the
                // forward axis.
                var dir = Quaternion.AngleAxis(i * 72f + 90f, Vector3.forward) * Vector3.right;
                var cam = Camera.main ? Camera.main.transform : null;
                // Turned into camera space so the five-armed burst always faces the viewer.
                if (cam) dir = cam.rotation * dir;
                MoveFx.Emit(null, end, Quaternion.LookRotation(dir), new MoveFx.PS
                { tex = "glow", a = MoveFx.C("#ffe066"), b = MoveFx.C("#ff4a10"), burst = 40,
                  duration = 0.1f, life = 0.5f, speed = 14f, angle = 4f, size = 0.9f, endSize = 2.5f });
            }
            MoveFx.Flash(end, MoveFx.C("#ff8a2a"), 10f, 18f, 0.6f);
            MoveFx.Shake(end, 2f, 0.3f, 40f);
        }

        // Volley of orbs fired one after another; waits until the last one
        // should have reached the target.
        static IEnumerator Projectiles(CharacterBody user, CharacterBody target, Vector3 at,
            int count, float gap, float speed, float arc, Color a, Color b, float size,
            string tex, MoveFx.PS aura, bool spin = false, bool additive = true,
            bool splash = false, bool boomerang = false)
        {
            // Returns at once without a body; no orbs are launched.
            if (!user) yield break;
            for (int i = 0; i < count; i++)
            {
                // Each orb flies in its own coroutine; its index is passed along.
                Plugin.Instance.StartCoroutine(OneProjectile(user, target, at, speed, arc,
                    a, b, size, tex, aura, spin, additive, splash, boomerang, i));
                // With gap 0 every orb launches on the same frame.
                if (gap > 0f) yield return new WaitForSeconds(gap);
            }
            // Then waits roughly the flight time of the last orb, measured now from the user's
            // core. For example, Ember at 20 units and speed 40 waits 0.5 s after its third
            // launch.
            float dist = Vector3.Distance(user.corePosition, MoveFx.Pos(target, at));
            yield return new WaitForSeconds(dist / speed);
        }

        static IEnumerator OneProjectile(CharacterBody user, CharacterBody target, Vector3 at,
            float speed, float arc, Color a, Color b, float size, string tex, MoveFx.PS aura,
            bool spin, bool additive, bool splash, bool boomerang, int index)
        {
            if (!user) yield break;
            // Launch point is the mouth, aimed at the target's position at launch time.
            Vector3 start = MoveFx.Mouth(user, MoveFx.Pos(target, at));
            var go = MoveFx.Holder(start, 6f);
            // One long-lived particle emitter forms the orb. Local simulation makes its particles
            // ride along as the holder moves.
            var orb = MoveFx.Emit(go.transform, start, Quaternion.identity, new MoveFx.PS
            { tex = tex, additive = additive, a = a, b = b, rate = 40f, duration = 5f,
              life = 0.12f, speed = 0f, sphere = true, radius = 0.01f, size = size, sizeJitter = 0.1f,
              endSize = 1f, endAlpha = 1f, spin = spin ? 12f : 0f, local = true });
            // The trail fades from the first color to a transparent second color.
            var trail = go.AddComponent<TrailRenderer>();
            trail.material = MoveFx.Mat("glow", true);
            trail.time = 0.25f;
            trail.startWidth = size * 0.7f;
            trail.endWidth = 0f;
            trail.startColor = a;
            trail.endColor = new Color(b.r, b.g, b.b, 0f);
            // The aura is given the same 5 s duration. Volleys pass one aura object to every orb,
            // so this assignment repeats with the same value.
            if (aura != null)
            {
                aura.duration = 5f;
                MoveFx.Emit(go.transform, start, Quaternion.identity, aura);
            }
            var l = go.AddComponent<Light>();
            l.color = a;
            // Light range grows with size: Shadow Ball's 1.6 gives 9.8.
            l.range = 5f + size * 3f;
            l.intensity = 2f;
            // A random horizontal bow up to arc × 6 to either side; an arc of 0 flies straight.
            Vector3 sideways = Vector3.Cross((MoveFx.Pos(target, at) - start).normalized, Vector3.up)
                * Random.Range(-1f, 1f) * arc * 6f;
            float dist = Vector3.Distance(start, MoveFx.Pos(target, at));
            // Flight time is distance over speed, floored at 0.12 s. For example, 20 units at 40
            // gives 0.5 s.
            float dur = Mathf.Max(0.12f, dist / speed);
            // Each frame moves toward the target's current position, with a lift of sin(kπ) × arc
            // × dist × 0.35 peaking mid-flight. Arc 0.6 over 20 units rises 4.2; a negative arc
            // dips downward instead.
            yield return MoveFx.Over(dur, k =>
            {
                if (!go) return;
                var end = MoveFx.Pos(target, at);
                var pos = Vector3.Lerp(start, end, k)
                    + Vector3.up * Mathf.Sin(k * Mathf.PI) * arc * dist * 0.35f
                    + sideways * Mathf.Sin(k * Mathf.PI);
                go.transform.position = pos;
            });
            var hit = MoveFx.Pos(target, at);
            // Splashing orbs burst with 30 particles at speed 10 and gravity 1, against 12 at
            // speed 6 with none.
            MoveFx.Burst(hit, a, b, splash ? 30 : 12, splash ? 10f : 6f, size * 0.7f, 0.4f,
                tex == "bubble" ? "bubble" : "glow", splash ? 1f : 0f);
            if (splash) MoveFx.Ring(hit, a, 0.3f, size * 4f, 0.4f);
            // Boomerang orbs fly back to the user's current core over the same duration with a
            // 2-unit hop.
            if (boomerang && user)
            {
                var back = hit;
                yield return MoveFx.Over(dur, k =>
                {
                    if (go && user)
                        go.transform.position = Vector3.Lerp(back, user.corePosition, k)
                            + Vector3.up * Mathf.Sin(k * Mathf.PI) * 2f;
                });
            }
            // Emission stops first and the holder is destroyed 0.3 s later, so the trail and
            // particles can fade.
            if (go)
            {
                if (orb) orb.Stop();
                UnityEngine.Object.Destroy(go, 0.3f);
            }
        }

        static IEnumerator Slashes(Vector3 at, Color c, int count, bool cross = false)
        {
            // The slash lines share a holder that is given a life of 1 s.
            var holder = MoveFx.Holder(at, 1f);
            // Axes come from the main camera so the slashes face the viewer; world axes are used
            // when there is no camera.
            var cam = Camera.main ? Camera.main.transform : null;
            var right = cam ? cam.right : Vector3.right;
            var up = cam ? cam.up : Vector3.up;
            // `fwd` points from the target toward the camera.
            var fwd = cam ? -cam.forward : Vector3.forward;
            MoveFx.Flash(at, c, 4f, 8f, 0.3f);
            for (int i = 0; i < count; i++)
            {
                var lr = MoveFx.Line(holder.transform, c, 0.35f, "core");
                lr.positionCount = 8;
                // Slashes are spaced 0.6 apart around the center: a count of 3 gives offsets -0.6,
                // 0 and 0.6.
                float off = (i - (count - 1) / 2f) * 0.6f;
                // In cross mode every odd slash is mirrored left to right, forming an X.
                bool flip = cross && i % 2 == 1;
                // line carrying an arc of crescent sweep, curving toward the camera
                Vector3 a = at + (flip ? -right : right) * 1.6f + up * (1.6f + off) + fwd * 0.5f;
                Vector3 b = at - (flip ? -right : right) * 1.6f - up * (1.6f - off) + fwd * 0.5f;
                // Each slash animates for 0.22 s in its own coroutine while the loop moves on.
                Plugin.Instance.StartCoroutine(MoveFx.Over(0.22f, k =>
                {
                    if (!lr) return;
                    for (int j = 0; j < 8; j++)
                    {
                        // The stroke reaches full length at k = 0.625. Its points bow up to 0.6
                        // toward the camera at mid-stroke.
                        float f = Mathf.Min(k * 1.6f, 1f) * j / 7f;
                        lr.SetPosition(j, Vector3.Lerp(a, b, f) + fwd * Mathf.Sin(f * Mathf.PI) * 0.6f);
                    }
                    // Width holds until halfway, then tapers to 0. The start end is kept at a
                    // fifth of the width for a blade shape.
                    float w = 0.35f * (1f - Mathf.Clamp01((k - 0.5f) * 2f));
                    lr.startWidth = w * 0.2f;
                    lr.endWidth = w;
                }));
                // A 0.06 s gap between slashes; the spark burst comes after the last one starts.
                yield return new WaitForSeconds(0.06f);
            }
            MoveFx.Burst(at, c, Color.white, 14, 7f, 0.3f, 0.3f, "spark");
        }

        static IEnumerator Punch(Vector3 at, Color c)
        {
            MoveFx.Flash(at, c, 5f, 8f, 0.25f);
            MoveFx.Burst(at, Color.white, c, 18, 10f, 0.35f, 0.25f, "spark");
            var cam = Camera.main ? Camera.main.transform : null;
            // The impact ring faces the camera so it reads as a flat shock circle.
            MoveFx.Ring(at, c, 0.3f, 3.2f, 0.3f, cam ? -cam.forward : Vector3.up);
            MoveFx.Shake(at, 0.8f, 0.15f, 20f);
            yield break;
        }

        static IEnumerator Burst2(Vector3 at, Color a, Color b, int n,
            float speed, float size, float life, float gravity = 0f,
            string tex = "glow", bool additive = true)
        {
            // Wraps an instant burst so it can be a Seq part. Note that MoveFx.Burst takes the
            // texture before the gravity, the reverse of this method's parameters.
            MoveFx.Burst(at, a, b, n, speed, size, life, tex, gravity, additive);
            yield break;
        }

        static IEnumerator Ring2(Vector3 at, Color c, float from, float to, float life)
        {
            // Always a flat ground ring, lifted 0.15 units.
            MoveFx.Ring(at + Vector3.up * 0.15f, c, from, to, life, Vector3.up);
            yield break;
        }

        static IEnumerator Dust(Vector3 at)
        {
            // Dust kicks up in a wide 80° cone from 0.8 units below the point.
            MoveFx.Emit(null, at - Vector3.up * 0.8f, Quaternion.LookRotation(Vector3.up), new MoveFx.PS
            { tex = "smoke", additive = false, a = MoveFx.C("#cbb89a", 0.7f), b = MoveFx.C("#9a8a70", 0.6f),
              burst = 18, duration = 0.1f, life = 0.8f, speed = 5f, angle = 80f, size = 1.2f, endSize = 2.5f, drag = 3f });
            yield break;
        }

        static IEnumerator Kick(Vector3 at)
        {
            // a leg sweep flicks past the target before the hit
            var holder = MoveFx.Holder(at, 0.6f);
            // The sweep is drawn with a single 10-point line in camera space.
            var lr = MoveFx.Line(holder.transform, Color.white, 0.4f, "core");
            lr.positionCount = 10;
            var cam = Camera.main ? Camera.main.transform : null;
            var right = cam ? cam.right : Vector3.right;
            var up = cam ? cam.up : Vector3.up;
            // The arc is drawn out over 0.2 s. Point i sits at an angle between -120° and 40°
            // scaled by k × i / 9, so at k = 0.5 the tip has reached -40°, on a 2-unit radius.
            yield return MoveFx.Over(0.2f, k =>
            {
                if (!lr) return;
                for (int i = 0; i < 10; i++)
                {
                    float a = Mathf.Lerp(-120f, 40f, k * i / 9f) * Mathf.Deg2Rad;
                    lr.SetPosition(i, at + (right * Mathf.Cos(a) + up * Mathf.Sin(a)) * 2f);
                }
                lr.startWidth = 0.05f;
                // The tip narrows to nothing as the sweep finishes.
                lr.endWidth = 0.4f * (1f - k);
            });
        }

        static IEnumerator Thrust(CharacterBody user, Vector3 at, Color c)
        {
            if (!user) yield break;
            // Starts at the mouth aimed at the fixed impact point.
            var h = MoveFx.Mouth(user, at);
            var holder = MoveFx.Holder(h, 0.5f);
            var lr = MoveFx.Line(holder.transform, c, 0.3f, "core");
            yield return MoveFx.Over(0.15f, k =>
            {
                if (!lr) return;
                // A moving spike from 60% of the current progress to the current progress, so at
                // the end it spans 60% to 100% of the way.
                lr.SetPositions(new[] { Vector3.Lerp(h, at, k * 0.6f), Vector3.Lerp(h, at, k) });
                lr.startWidth = 0.05f;
                lr.endWidth = 0.35f;
            });
            MoveFx.Burst(at, c, Color.white, 12, 8f, 0.3f, 0.25f, "spark");
        }

        static IEnumerator Bite(Vector3 at, Color c)
        {
            var holder = MoveFx.Holder(at, 0.7f);
            var cam = Camera.main ? Camera.main.transform : null;
            var up = cam ? cam.up : Vector3.up;
            var right = cam ? cam.right : Vector3.right;
            var top = MoveFx.Line(holder.transform, Color.white, 0.3f, "core");
            top.positionCount = 9;
            var bot = MoveFx.Line(holder.transform, Color.white, 0.3f, "core");
            bot.positionCount = 9;
            yield return MoveFx.Over(0.25f, k =>
            {
                if (!top) return;
                // The jaw gap shrinks from 2 to 0.1 along k squared, so the snap speeds up at the
                // end.
                float gap = Mathf.Lerp(2f, 0.1f, k * k);   // jaws snapping shut
                for (int i = 0; i < 9; i++)
                {
                    // Nine points run from -1.8 to 1.8 across the camera's right axis.
                    float x = (i - 4) / 4f * 1.8f;
                    // Even points are pulled 0.35 toward the middle to form fangs on both jaws.
                    float curve = (i % 2 == 0) ? 0.35f : 0f; // fangs
                    top.SetPosition(i, at + right * x + up * (gap - curve));
                    bot.SetPosition(i, at + right * x - up * (gap - curve));
                }
            });
            MoveFx.Burst(at, Color.white, c, 16, 8f, 0.35f, 0.3f, "spark");
            MoveFx.Flash(at, Color.white, 4f, 6f, 0.2f);
            MoveFx.Shake(at, 1f, 0.15f, 20f);
        }

        static IEnumerator Vortex(Vector3 at, Color a, Color b, float height, float dur, string tex)
        {
            // Three emitters share one spinning holder that is given a life of dur + 1.
            var go = MoveFx.Holder(at, dur + 1f);
            for (int layer = 0; layer < 3; layer++)
            {
                // Layers sit at heights -0.6, h/3 - 0.6 and 2h/3 - 0.6, widening from radius 1.2
                // to 2.4.
                var ps = MoveFx.Emit(go.transform, at + Vector3.up * (layer * height / 3f - 0.6f),
                    Quaternion.LookRotation(Vector3.up), new MoveFx.PS
                    { tex = tex, a = a, b = b, rate = 60f, duration = dur, life = 0.6f, speed = 1.5f,
                      ringShape = true, radius = 1.2f + layer * 0.6f, size = 0.5f, endSize = 1.4f,
                      spin = 4f, stretch = tex == "spark" });
                // Local orbital velocity makes the particles swirl around the emitter's own axis.
                var vel = ps.velocityOverLifetime;
                vel.enabled = true;
                vel.orbitalY = 6f;
                vel.space = ParticleSystemSimulationSpace.Local;
            }
            MoveFx.Flash(at, a, 3f, 10f, dur);
            // The whole holder also spins at 600° per second.
            yield return MoveFx.Over(dur, k => { if (go) go.transform.Rotate(0f, 600f * Time.deltaTime, 0f); });
        }

        static IEnumerator Column(Vector3 at, Color c, float height, float dur, float dir)
        {
            // A negative dir puts the emitter at the top, pointing down. Life is height / 20 at
            // speed 20, so particles cover the height: Waterfall's 6 gives 0.3 s.
            MoveFx.Emit(null, at + Vector3.up * (dir < 0f ? height : 0f), Quaternion.LookRotation(Vector3.up * dir),
                new MoveFx.PS { tex = "glow", a = c, b = Color.white, rate = 200f, duration = dur,
                    life = height / 20f, speed = 20f, angle = 6f, radius = 0.8f, size = 0.7f, endSize = 1.6f });
            yield break;
        }

        static IEnumerator Quake(CharacterBody user, float radius, Vector3? at = null)
        {
            // Centered on the explicit point if given, else the body's feet, else the world
            // origin.
            var where = at ?? (user ? user.footPosition : Vector3.zero);
            MoveFx.Shake(where, 4f, 0.8f, 80f);
            // Three waves 0.15 s apart. Radius 14 gives rings of 8.4, 11.9 and 15.4, with dust
            // rings spreading out further each wave.
            for (int i = 0; i < 3; i++)
            {
                MoveFx.Ring(where + Vector3.up * 0.2f, MoveFx.C("#c8a070"), 1f, radius * (0.6f + i * 0.25f), 0.7f);
                MoveFx.Emit(null, where, Quaternion.LookRotation(Vector3.up), new MoveFx.PS
                { tex = "smoke", additive = false, a = MoveFx.C("#b89a70", 0.7f), b = MoveFx.C("#8a7458", 0.6f),
                  burst = 30, duration = 0.1f, life = 1f, speed = radius * 0.8f, angle = 85f, size = 1.5f,
                  endSize = 3f, drag = 2f, ringShape = true, radius = radius * 0.3f * (i + 1) });
                MoveFx.Burst(where + Vector3.up * 0.3f, MoveFx.C("#a08a68"), MoveFx.C("#c8b28a"), 10, 8f, 0.6f, 0.9f, "rock", 3f, false);
                yield return new WaitForSeconds(0.15f);
            }
        }

        static IEnumerator Surf(CharacterBody user, CharacterBody target, Vector3 at)
        {
            if (!user) yield break;
            // The wave starts at the user's feet and reads the target only once.
            Vector3 start = user.footPosition;
            Vector3 end = MoveFx.Pos(target, at);
            // Direction is flattened to the horizontal so the wave travels along the ground.
            var dir = (end - start); dir.y = 0f; dir.Normalize();
            var go = MoveFx.Holder(start, 2f);
            var wall = MoveFx.Emit(go.transform, start, Quaternion.LookRotation(Vector3.up), new MoveFx.PS
            { tex = "glow", a = MoveFx.C("#bfe6ff"), b = MoveFx.C("#3a8aff"), rate = 400f, duration = 0.9f,
              life = 0.5f, speed = 6f, angle = 10f, radius = 4f, size = 0.9f, endSize = 2f, gravity = 1.5f });
            var wshape = wall.shape;
            // A single-sided edge of radius 5 gives a 10-unit-wide wall of spray.
            wshape.shapeType = ParticleSystemShapeType.SingleSidedEdge;
            wshape.radius = 5f;
            yield return MoveFx.Over(0.9f, k =>
            {
                if (!go) return;
                // The wall sweeps 4 units past the target over 0.9 s.
                go.transform.position = Vector3.Lerp(start, end + dir * 4f, k);
                go.transform.rotation = Quaternion.LookRotation(dir);
                wall.transform.rotation = Quaternion.LookRotation(Vector3.up, dir);
            });
            MoveFx.Burst(end, Color.white, MoveFx.C("#5aa8ff"), 50, 12f, 0.7f, 0.6f, gravity: 2f);
        }

        static IEnumerator VineWhip(CharacterBody user, CharacterBody target, Vector3 at)
        {
            if (!user) yield break;
            // The holder is placed at the user's core; the vine points are set in world positions
            // each frame.
            var go = MoveFx.Holder(user.corePosition, 1f);
            var vines = new[]
            {
                MoveFx.Line(go.transform, MoveFx.C("#4ab83a"), 0.25f, "core"),
                MoveFx.Line(go.transform, MoveFx.C("#6ad84a"), 0.22f, "core")
            };
            foreach (var v in vines) v.positionCount = 14;
            yield return MoveFx.Over(0.4f, k =>
            {
                if (!user) return;
                var end = MoveFx.Pos(target, at);
                var mouth = MoveFx.Mouth(user, end);
                // Two vines bow to opposite sides of the line toward the target.
                for (int t = 0; t < 2; t++)
                {
                    var side = Vector3.Cross((end - mouth).normalized, Vector3.up) * (t == 0 ? 1f : -1f);
                    // The envelope extends and then retracts: full reach at k = 0.5, back to the
                    // mouth at k = 1.
                    float envelope = Mathf.Sin(Mathf.Clamp01(k) * Mathf.PI);
                    for (int i = 0; i < 14; i++)
                    {
                        float f = i / 13f * envelope;
                        // A 2.5-unit sideways bow plus a vertical wave that travels with k × 10.
                        var p = Vector3.Lerp(mouth, end, f)
                            + side * Mathf.Sin(f * Mathf.PI) * 2.5f
                            + Vector3.up * Mathf.Sin(f * Mathf.PI * 2f + k * 10f) * 0.6f;
                        vines[t].SetPosition(i, p);
                    }
                }
            });
            MoveFx.Burst(MoveFx.Pos(target, at), MoveFx.C("#6ad84a"), Color.white, 14, 7f, 0.4f, 0.3f, "leaf", 0f, false);
        }

        static IEnumerator Drain(CharacterBody user, CharacterBody target, Vector3 at, Color c)
        {
            // Returns at once without a body, since the strands fly toward it.
            if (!user) yield break;
            // strands of energy flow from the target back into the user
            for (int i = 0; i < 8; i++)
            {
                // Eight strands start at random points within 1.2 units of the target, 0.05 s
                // apart.
                var from = MoveFx.Pos(target, at) + Random.insideUnitSphere * 1.2f;
                var go = MoveFx.Holder(from, 1.5f);
                MoveFx.Emit(go.transform, from, Quaternion.identity, new MoveFx.PS
                { tex = "glow", a = c, b = Color.white, rate = 30f, duration = 1f, life = 0.25f,
                  speed = 0f, sphere = true, radius = 0.05f, size = 0.6f, endSize = 0.2f });
                // Each strand takes 0.5 s to fly to the user's current core, speeding up along k
                // squared, with a 1.5-unit hop.
                Plugin.Instance.StartCoroutine(MoveFx.Over(0.5f, k =>
                {
                    if (go && user)
                        go.transform.position = Vector3.Lerp(from, user.corePosition, k * k)
                            + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.5f;
                }));
                yield return new WaitForSeconds(0.05f);
            }
            // The last strand launches at 0.35 s and lands at 0.85 s; this wait brings the loop's
            // 0.4 s up to that moment.
            yield return new WaitForSeconds(0.45f);
            if (user)
            {
                MoveFx.Burst(user.corePosition, c, Color.white, 16, 3f, 0.4f, 0.6f, "glow");
                MoveFx.Flash(user.corePosition, c, 3f, 6f, 0.4f);
            }
        }

        static IEnumerator Petals(CharacterBody user, CharacterBody target, Vector3 at)
        {
            if (!user) yield break;
            var go = MoveFx.Holder(user.corePosition, 3f);
            // A non-additive ring of petals around the user, orbiting in local space.
            var ps = MoveFx.Emit(go.transform, user.corePosition, Quaternion.LookRotation(Vector3.up), new MoveFx.PS
            { tex = "petal", additive = false, a = MoveFx.C("#ff9ad0"), b = MoveFx.C("#ffd0e8"), rate = 90f,
              duration = 1.2f, life = 1f, speed = 2f, ringShape = true, radius = 2.5f, size = 0.4f, spin = 6f,
              noise = 1f, endSize = 0.8f, endAlpha = 0.6f });
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.orbitalY = 5f;
            vel.space = ParticleSystemSimulationSpace.Local;
            // Petals circle the user for the first 40% of the time, then travel to the target; at
            // k = 0.7 they are halfway.
            yield return MoveFx.Over(1.2f, k =>
            {
                if (go && user)
                    go.transform.position = Vector3.Lerp(user.corePosition, MoveFx.Pos(target, at),
                        Mathf.Clamp01((k - 0.4f) / 0.6f));
            });
            MoveFx.Burst(MoveFx.Pos(target, at), MoveFx.C("#ff9ad0"), Color.white, 30, 7f, 0.4f, 0.6f, "petal", 0.3f, false);
        }

        static IEnumerator Crystals(Vector3 at)
        {
            // Three instant calls; yielding or starting this costs no time.
            MoveFx.Burst(at, MoveFx.C("#e6faff"), MoveFx.C("#7ad8ff"), 24, 6f, 0.7f, 0.9f, "shard", 0.5f);
            MoveFx.Ring(at + Vector3.up * 0.1f, MoveFx.C("#bff0ff"), 0.5f, 4f, 0.6f);
            MoveFx.Flash(at, MoveFx.C("#bff0ff"), 4f, 8f, 0.6f);
            yield break;
        }

        static IEnumerator Falling(Vector3 at, int count, Color c, string tex, float size)
        {
            for (int i = 0; i < count; i++)
            {
                // Each rock lands at a random spot within ±3 units of the point, starting 14 units
                // above it.
                var land = at + new Vector3(Random.Range(-3f, 3f), 0f, Random.Range(-3f, 3f));
                var top = land + Vector3.up * 14f;
                var go = MoveFx.Holder(top, 2f);
                // A single local-space particle rides on the holder as the rock.
                MoveFx.Emit(go.transform, top, Quaternion.identity, new MoveFx.PS
                { tex = tex, additive = false, a = c, b = c * 0.8f, burst = 1, duration = 0.1f, life = 2f,
                  speed = 0f, sphere = true, radius = 0.01f, size = size, endSize = 1f, endAlpha = 1f,
                  local = true, spin = 3f });
                // Each rock falls in its own coroutine, 0.07 s after the previous one.
                Plugin.Instance.StartCoroutine(FallOne(go, top, land, c));
                yield return new WaitForSeconds(0.07f);
            }
        }

        static IEnumerator FallOne(GameObject go, Vector3 top, Vector3 land, Color c)
        {
            yield return MoveFx.Over(0.35f, k =>
            {
                // Falls in 0.35 s along k squared, speeding up like gravity.
                if (go) go.transform.position = Vector3.Lerp(top, land, k * k);
            });
            MoveFx.Burst(land, c, MoveFx.C("#d8c8a8"), 10, 6f, 0.5f, 0.5f, "rock", 3f, false);
            MoveFx.Shake(land, 0.6f, 0.1f, 20f);
            // The holder is destroyed on impact, together with its rock particle.
            if (go) UnityEngine.Object.Destroy(go);
        }

        static IEnumerator Spikes(Vector3 at, Color c)
        {
            for (int i = 0; i < 6; i++)
            {
                // Six spikes 60° apart at random distances of 0.6 to 2.2, rising from 0.8 below
                // the point.
                var p = at + Quaternion.Euler(0f, i * 60f, 0f) * Vector3.forward
                    * Random.Range(0.6f, 2.2f) - Vector3.up * 0.8f;
                // Near-zero speed keeps each shard standing where it spawns while it shrinks and
                // fades.
                MoveFx.Emit(null, p, Quaternion.LookRotation(Vector3.up), new MoveFx.PS
                { tex = "shard", additive = false, a = c, b = Color.white, burst = 1, duration = 0.1f,
                  life = 0.7f, speed = 0.01f, angle = 0f, size = 2.6f, endSize = 1f, endAlpha = 0f });
                MoveFx.Burst(p, c, Color.white, 6, 5f, 0.3f, 0.4f, "rock", 2f, false);
                yield return new WaitForSeconds(0.04f);
            }
            MoveFx.Shake(at, 1.5f, 0.25f, 30f);
        }

        static IEnumerator AncientPower(CharacterBody user, CharacterBody target, Vector3 at)
        {
            if (!user) yield break;
            // A negative gravity on the debris makes it drift up from the feet.
            MoveFx.Burst(user.footPosition, MoveFx.C("#c8b48a"), Color.white, 12, 3f, 0.8f, 0.5f, "rock", -1f, false);
            MoveFx.Flash(user.corePosition, MoveFx.C("#ffe8a0"), 3f, 8f, 0.5f);
            // After a 0.3 s lift, four spinning rocks follow and this waits for them to land.
            yield return new WaitForSeconds(0.3f);
            yield return Projectiles(user, target, at, 4, 0.06f, 24f, 0.3f,
                MoveFx.C("#c8b48a"), MoveFx.C("#fff0c0"), 1f, "rock", null, true, false, true);
        }

        static IEnumerator Ripples(Vector3 at, Color c, int count, float size)
        {
            var cam = Camera.main ? Camera.main.transform : null;
            for (int i = 0; i < count; i++)
            {
                // Rings face the camera and follow each other 0.08 s apart.
                MoveFx.Ring(at, c, 0.3f, size, 0.5f, cam ? -cam.forward : Vector3.up);
                yield return new WaitForSeconds(0.08f);
            }
            MoveFx.Flash(at, c, 3f, 8f, 0.5f);
        }

        static IEnumerator Dive(CharacterBody user, Vector3 at, Color c)
        {
            if (!user) yield break;
            // air streak around the user, then the impact
            var trail = MoveFx.Emit(null, user.corePosition, Quaternion.identity, new MoveFx.PS
            { tex = "spark", stretch = true, a = c, b = Color.white, rate = 120f, duration = 0.35f,
              life = 0.25f, speed = 1f, sphere = true, radius = user.radius, size = 0.6f });
            // The spark shell follows the body for 0.35 s; the impact comes at the fixed point
            // afterward.
            yield return MoveFx.Over(0.35f, k =>
            {
                if (user && trail) trail.transform.position = user.corePosition;
            });
            MoveFx.Burst(at, c, Color.white, 30, 10f, 0.5f, 0.4f, "spark");
            MoveFx.Shake(at, 1.5f, 0.2f, 30f);
        }

        static IEnumerator SpeedLine(CharacterBody user, Vector3 at)
        {
            if (!user) yield break;
            // The lines run from where the user stood when the move started.
            var from = user.corePosition;
            var holder = MoveFx.Holder(from, 0.6f);
            for (int i = 0; i < 4; i++)
            {
                var lr = MoveFx.Line(holder.transform, new Color(1f, 1f, 1f, 0.8f), 0.12f, "spark");
                // The same random offset is added to both ends, so each line stays parallel to the
                // path.
                var off = Random.insideUnitSphere * user.radius;
                lr.SetPositions(new[] { from + off, at + off });
                Plugin.Instance.StartCoroutine(MoveFx.Over(0.3f, k =>
                {
                    // Alpha fades to 0 over 0.3 s in its own coroutine; this method itself returns
                    // at once.
                    if (lr) { var cc = lr.startColor; cc.a = 1f - k; lr.startColor = lr.endColor = cc; }
                }));
            }
            yield break;
        }

        static IEnumerator Squeeze(Vector3 at, Color c)
        {
            // bands of motion tightening around the squeezed target
            for (int i = 0; i < 3; i++)
            {
                // Three rings at heights -0.8, 0 and 0.8 each shrink from 3 to 1.
                MoveFx.Ring(at + Vector3.up * (i - 1) * 0.8f, c, 3f, 1f, 0.5f, Vector3.up);
                yield return new WaitForSeconds(0.1f);
            }
            MoveFx.Burst(at, c, Color.white, 10, 4f, 0.3f, 0.3f, "spark");
        }

        static IEnumerator Gleam(CharacterBody user)
        {
            if (!user) yield break;
            MoveFx.Flash(user.corePosition, MoveFx.C("#ffb8e8"), 10f, 25f, 0.6f);
            for (int i = 0; i < 12; i++)
            {
                // Twelve rays 30° apart in yaw, each tilted by a random pitch between -20° and
                // 40°.
                var dir = Quaternion.Euler(Random.Range(-20f, 40f), i * 30f, 0f) * Vector3.forward;
                MoveFx.Emit(null, user.corePosition, Quaternion.LookRotation(dir), new MoveFx.PS
                { tex = "spark", stretch = true, a = MoveFx.C("#ffd0f0"), b = Color.white, burst = 6,
                  duration = 0.1f, life = 0.5f, speed = 25f, angle = 2f, size = 0.6f });
            }
            // A wide ring follows the rays out to 14.
            MoveFx.Ring(user.corePosition, MoveFx.C("#ffb8e8"), 0.5f, 14f, 0.6f);
        }

        static IEnumerator TriAttack(CharacterBody user, CharacterBody target, Vector3 at)
        {
            if (!user) yield break;
            // Two side orbs arc in opposite directions (+0.25 and -0.25) and are not waited on.
            Plugin.Instance.StartCoroutine(Projectiles(user, target, at, 1, 0f, 26f, 0.25f,
                MoveFx.C("#ff7a1a"), MoveFx.C("#ffd24a"), 0.8f, "core", null));
            Plugin.Instance.StartCoroutine(Projectiles(user, target, at, 1, 0f, 26f, -0.25f,
                MoveFx.C("#9ee8ff"), Color.white, 0.8f, "core", null));
            // The straight middle orb is waited on. All three share the same distance and speed,
            // so the final burst lands as they all arrive.
            yield return Projectiles(user, target, at, 1, 0f, 26f, 0f,
                MoveFx.C("#ffe14a"), Color.white, 0.8f, "core", null);
            MoveFx.Burst(MoveFx.Pos(target, at), Color.white, MoveFx.C("#ffe14a"), 30, 10f, 0.5f, 0.4f, "glow");
        }

        static IEnumerator SwordsDance(CharacterBody user)
        {
            if (!user) yield break;
            // a ring of translucent blades orbits the user a moment, then fades
            var go = MoveFx.Holder(user.corePosition, 1.6f);
            // Six blades in a local ring around the body, just outside its radius.
            MoveFx.Emit(go.transform, user.corePosition, Quaternion.LookRotation(Vector3.up), new MoveFx.PS
            { tex = "blade", a = MoveFx.C("#dfe8ff"), b = Color.white, burst = 6, duration = 0.1f, life = 1.3f,
              speed = 0.01f, ringShape = true, radius = user.radius + 1.2f, size = 1.6f, endSize = 1f,
              endAlpha = 0f, local = true });
            MoveFx.Flash(user.corePosition, Color.white, 4f, 8f, 1.2f);
            yield return MoveFx.Over(1.3f, k =>
            {
                if (go && user)
                {
                    // The ring rises 1.5 units over 1.3 s while spinning at 540° per second.
                    go.transform.position = user.corePosition + Vector3.up * k * 1.5f;
                    go.transform.Rotate(0f, 360f * Time.deltaTime * 1.5f, 0f);
                }
            });
            if (user) MoveFx.Burst(user.corePosition, Color.white, MoveFx.C("#ffd24a"), 20, 5f, 0.4f, 0.4f, "spark");
        }

        static IEnumerator Agility(CharacterBody user)
        {
            if (!user) yield break;
            var trail = MoveFx.Emit(null, user.corePosition, Quaternion.identity, new MoveFx.PS
            { tex = "spark", stretch = true, a = new Color(0.8f, 0.95f, 1f, 0.9f), b = Color.white, rate = 80f,
              duration = 0.8f, life = 0.3f, speed = 2f, sphere = true, radius = user.radius * 1.2f, size = 0.5f });
            // The spark shell follows the body for 0.8 s.
            yield return MoveFx.Over(0.8f, k => { if (user && trail) trail.transform.position = user.corePosition; });
        }

        static IEnumerator Shine(CharacterBody user, Color c)
        {
            if (!user) yield break;
            MoveFx.Flash(user.corePosition, c, 5f, 6f, 0.5f);
            MoveFx.Burst(user.corePosition + Vector3.up * user.radius, Color.white, c, 4, 0.5f, 1.6f, 0.4f, tex: "star");
            // The ring shrinks from two radii to half a radius, closing in on the body.
            MoveFx.Ring(user.corePosition, c, user.radius * 2f, user.radius * 0.5f, 0.4f);
            yield break;
        }

        static IEnumerator Heal(CharacterBody user, Color c)
        {
            if (!user) yield break;
            // Stars rise from a ring at the feet for 0.9 s.
            MoveFx.Emit(null, user.footPosition, Quaternion.LookRotation(Vector3.up), new MoveFx.PS
            { tex = "star", a = c, b = Color.white, rate = 40f, duration = 0.9f, life = 0.9f, speed = 3f,
              ringShape = true, radius = user.radius + 0.5f, size = 0.35f, spin = 4f });
            MoveFx.Flash(user.corePosition, c, 3f, 8f, 1f);
            yield break;
        }

        static IEnumerator Rest(CharacterBody user)
        {
            if (!user) yield break;
            // Three "z" particles 0.35 s apart, each larger than the last: 0.5, 0.7, then 0.9.
            for (int i = 0; i < 3; i++)
            {
                MoveFx.Emit(null, user.corePosition + Vector3.up * user.radius, Quaternion.LookRotation(Vector3.up), new MoveFx.PS
                { tex = "z", additive = false, a = MoveFx.C("#e8f0ff"), b = Color.white, burst = 1,
                  duration = 0.1f, life = 1.2f, speed = 1.5f, angle = 15f, size = 0.5f + i * 0.2f, endSize = 1.5f });
                yield return new WaitForSeconds(0.35f);
            }
        }

        static IEnumerator SplashMove(CharacterBody user)
        {
            if (!user) yield break;
            // A 30-drop splash from the feet that falls back under gravity 2.
            MoveFx.Emit(null, user.footPosition, Quaternion.LookRotation(Vector3.up), new MoveFx.PS
            { tex = "glow", a = MoveFx.C("#bfe6ff"), b = Color.white, burst = 30, duration = 0.1f,
              life = 0.7f, speed = 6f, angle = 35f, size = 0.3f, gravity = 2f });
            yield break;
        }
    }
}
