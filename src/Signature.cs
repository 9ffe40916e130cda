/*
 * Carries out the few moves whose effects are scripted by hand rather than described by data.
 * Handles names them, Run dispatches on the move name, and AfterMove adds the recharge penalty for
 * the two beam moves. The timed effects (detonation, Transform, Leech Seed, Dig and Fly) start as
 * coroutines on Plugin.Instance, so Run returns before they finish, and each coroutine re-checks
 * its bodies after every wait. Run returns 1 except in two cases: Metronome passes on the result
 * of the move it draws, and a one-hit KO against a boss or champion returns 0.
 */
using System.Collections;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    /// <summary>
    /// The named moves no effect table can voice.
    /// </summary>
    public static class Signature
    {
        /// Damage scale from the user's species: legendaries first, then evolution stage.
        public static float StageScale(CharacterBody user)
        {
            // Bodies without a PokemonVisual, or whose species is not in the Pokedex, get the
            // neutral 1.
            PokemonVisual pv = user ? user.GetComponent<PokemonVisual>() : null;
            var e = pv ? Pokedex.Get(pv.SpeciesName) : null;
            if (e == null) return 1f;
            if (e.legendary) return 1.8f;
            // Evolved forms step up a notch per stage.
            int depth = 0;
            // Walks back through pre-evolutions: each pass finds a species whose slash-separated
            // evolvesInto list names cur, so depth ends as the stage number, capped at 3. A base
            // form stops at depth 1 (1x), a middle form at 2 (1.20x), and a species with two
            // ancestors reaches 3 (1.45x).
            for (var cur = e; cur != null && depth < 3; depth++)
                cur = Pokedex.All.FirstOrDefault(x => x.evolvesInto != null
                    && x.evolvesInto.Split('/').Any(n => n.Trim() == cur.name));
            return depth > 1 ? (depth == 2 ? 1.20f : 1.45f) : 1f;
        }

        /// <summary>
        /// Must list the same names as Run's switch; any other name falls through Run and only
        /// returns 1.
        /// </summary>
        public static bool Handles(string move) =>
            move == "Teleport" || move == "Self-Destruct" || move == "Explosion" ||
            move == "Metronome" || move == "Transform" || move == "Leech Seed" ||
            move == "Horn Drill" || move == "Fissure" || move == "Dig" || move == "Fly";

        public static float Run(Moves.MoveDef mv, CharacterBody user, CharacterBody target, string[] types)
        {
            switch (mv.name)
            {
                case "Teleport":
                    Teleport(user); return 1f;
                case "Self-Destruct":
                case "Explosion":
                    // The blast lands 0.9 seconds later, so the returned 1 says nothing about
                    // whether it hits.
                    Plugin.Instance.StartCoroutine(Boom(mv, user, types)); return 1f;
                case "Metronome":
                    return Metronome(user, target, types);
                case "Transform":
                    Transform(user, target); return 1f;
                case "Leech Seed":
                    // Without a target there is nothing to drain, so the move does nothing but
                    // still reports 1.
                    if (target) Plugin.Instance.StartCoroutine(LeechSeed(user, target));
                    return 1f;
                case "Horn Drill":
                case "Fissure":
                    return OneHitKo(mv, user, target);
                case "Dig":
                case "Fly":
                    Plugin.Instance.StartCoroutine(Vanish(mv, user, target, types)); return 1f;
            }
            return 1f;
        }

        /// <summary>The Hyper Beam / Giga Impact recovery turn.</summary>
        public static void AfterMove(Moves.MoveDef mv, CharacterBody user)
        {
            // Called for every move; only the two beam moves pay the cost.
            if (!user || (mv.name != "Hyper Beam" && mv.name != "Giga Impact")) return;
            // The slow and the PartnerMoves rest both last 2.5 seconds, so they end together.
            user.AddTimedBuff(RoR2Content.Buffs.Slow80, 2.5f);
            PartnerMoves pm = user.master ? user.master.GetComponent<PartnerMoves>() : null;
            if (pm) pm.Rest(2.5f);
            MoveExec.Popup(user, "recharge", true, null);
        }

        // — Teleport ————————————————————————————————————————————————
        static void Teleport(CharacterBody user)
        {
            PartnerMoves pm = user.master ? user.master.GetComponent<PartnerMoves>() : null;
            // The partner hops back to its trainer when a trainer body can be reached through
            // PartnerMoves; otherwise it hops somewhere near where it stands.
            CharacterBody tr = pm && pm.party && pm.party.trainer ? pm.party.trainer.GetBody() : null;
            // Flat drops the vertical part of a point inside the unit sphere, giving a horizontal
            // offset of at most 3 units around the trainer or 20 around the user.
            Vector3 away = tr ? tr.footPosition + Flat(Random.insideUnitSphere) * 3f
                              : user.footPosition + Flat(Random.insideUnitSphere) * 20f;
            MoveFxMsg.PlaySpecial("__blink", "", user);
            // The chosen point is snapped to the ground and lifted half a unit above it.
            TeleportHelper.TeleportBody(user, Plugin.GroundAt(away) + Vector3.up * 0.5f, false);
            user.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 1.2f);
            user.healthComponent.HealFraction(0.1f, default(ProcChainMask));
            MoveFxMsg.PlaySpecial("__blink", "", user);
        }

        // — Detonations ————————————————————————————————————
        static IEnumerator Boom(Moves.MoveDef mv, CharacterBody user, string[] types)
        {
            MoveFxMsg.PlaySpecial("__boom", mv.name, user);
            yield return new WaitForSeconds(0.9f);                               // wind-up tell
            // The user may have died or been destroyed during the wind-up; then there is neither a
            // blast nor a self-KO.
            if (!user || !user.healthComponent || !user.healthComponent.alive) yield break;

            float radius = mv.name == "Explosion" ? 16f : 12f;
            // Damage is the user's damage times move power over 45, times StageScale, times the
            // MoveDamageScale config. For example, damage 12, power 200 and a middle-stage species
            // give 12 * 200 / 45 * 1.2 = 64 before the config factor. NeverHitSelf keeps the blast
            // off the user, whose death comes from the Suicide call.
            new BlastAttack
            {
                attacker = user.gameObject, inflictor = user.gameObject,
                teamIndex = user.teamComponent.teamIndex,
                position = user.corePosition, radius = radius,
                baseDamage = (user.damage * mv.power / 45f) * StageScale(user) * Plugin.MoveDamageScale.Value,
                falloffModel = BlastAttack.FalloffModel.SweetSpot, baseForce = 3000f,
                crit = user.RollCrit(), procCoefficient = 1f, damageColorIndex = DamageColorIndex.Default,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            }.Fire();
            Fx.Play(Fx.Find("BehemothVFX", "OmniExplosionVFX", "OmniImpactVFX"), user.corePosition, radius);
            // Self-KO — the defining (and crippling) cost.
            user.healthComponent.Suicide(user.gameObject, null);
        }

        // — Metronome ———————————————————————————————————————————————
        static float Metronome(CharacterBody user, CharacterBody target, string[] types)
        {
            // Leaving out Metronome keeps it from drawing itself; Transform and splash-shaped
            // moves are left out as well.
            var all = Moves.ByName.Values.Where(m => m.name != "Metronome" && m.name != "Transform"
                && m.shape != "splash").ToList();
            if (all.Count == 0) return 1f;
            // Integer Random.Range excludes its upper bound, so each remaining move is equally
            // likely.
            var pick = all[Random.Range(0, all.Count)];
            MoveExec.Popup(user, "metronome", true);
            Plugin.Say("<color=#ffd24d>Metronome → " + pick.name + "!</color>");
            // The drawn move's result becomes Metronome's own return value.
            return MoveExec.Execute(pick, user, target, types);
        }

        // — Transform —————————————————————————————————————————
        static void Transform(CharacterBody user, CharacterBody target)
        {
            PokemonVisual tv = target ? target.GetComponent<PokemonVisual>() : null;
            PartnerMoves pm = user.master ? user.master.GetComponent<PartnerMoves>() : null;
            // Nothing happens unless the target shows a species and the user has PartnerMoves with
            // a party member.
            if (!tv || !pm || pm.member == null) return;
            string sp = tv.SpeciesName;
            // Unknown species are ignored, and so is copying the member's own species.
            if (Pokedex.Get(sp) == null || sp == pm.member.dex) return;
            Plugin.Instance.StartCoroutine(TransformFor(user, pm, sp, 25f));
        }

        static IEnumerator TransformFor(CharacterBody user, PartnerMoves pm, string into, float seconds)
        {
            MoveFxMsg.PlaySpecial("__blink", "", user);
            // Only the species tag changes; the member keeps its own shiny flag.
            new PokemonTagMsg { body = user.netId, dex = into, shiny = pm.member.shiny }.Broadcast();
            pm.overrideDex = into;
            Plugin.Say("<color=#c8a2ff>" + pm.member.DisplayName + " transformed into " + into + "!</color>");
            yield return new WaitForSeconds(seconds);
            // If the body or its PartnerMoves is gone after the wait, nothing is reverted.
            if (!user || !pm) yield break;
            pm.overrideDex = null;
            new PokemonTagMsg { body = user.netId, dex = pm.member.dex, shiny = pm.member.shiny }.Broadcast();
            MoveFxMsg.PlaySpecial("__blink", "", user);
        }

        // — Leech Seed ————————————————————————————————————————
        static IEnumerator LeechSeed(CharacterBody user, CharacterBody target)
        {
            MoveExec.Popup(target, "seeded", true);
            // At most 8 ticks, one per second, stopping early once either body is gone or the
            // target dies.
            for (int i = 0; i < 8 && user && target && target.healthComponent && target.healthComponent.alive; i++)
            {
                yield return new WaitForSeconds(1f);
                if (!user || !target || !target.healthComponent.alive) yield break;
                // 4% of the host's max HP a tick, capped at a few hits of our damage.
                float amt = Mathf.Min(target.healthComponent.fullCombinedHealth * 0.04f, user.damage * 3f);
                // Each tick takes the smaller of 4% of full combined health and three times the
                // user's damage. A target with 1000 health gives 40, but a user with 12 damage
                // caps it at 36. A proc coefficient of 0 keeps the ticks from triggering on-hit
                // items.
                target.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = user.gameObject, inflictor = user.gameObject,
                    damage = amt, position = target.corePosition, procCoefficient = 0f,
                    damageColorIndex = DamageColorIndex.WeakPoint,
                });
                // The user heals by amt itself, not by whatever damage the target actually took.
                if (user.healthComponent) user.healthComponent.Heal(amt, default(ProcChainMask), true);
                MoveFx.Burst(target.corePosition, new Color(0.4f, 0.9f, 0.3f), Color.white, 6,
                             -3f, 0.3f, 0.4f, "glow");
            }
        }

        // — OHKO ——————————————————————————————————
        static float OneHitKo(Moves.MoveDef mv, CharacterBody user, CharacterBody target)
        {
            if (!target || !target.healthComponent) return 1f;
            // Bosses and champions are immune, and this is the only path where Run reports 0.
            if (target.isBoss || target.isChampion)
            {
                MoveExec.Popup(target, "immune", true);
                return 0f;
            }
            // A Random.value above 0.30 is a miss, so the move lands about 30% of the time.
            if (Random.value > 0.30f)
            {
                MoveExec.Popup(target, "miss", true);
                return 1f;
            }
            MoveExec.Popup(target, "ohko", true);
            Fx.Play(Fx.Find("BeetleGuardGroundSlam", "OmniExplosionVFX", "OmniImpactVFX"), target.corePosition, 6f);
            // Deals twice the target's full combined health with armor bypassed.
            target.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = user.gameObject, inflictor = user.gameObject,
                damage = target.healthComponent.fullCombinedHealth * 2f,
                position = target.corePosition, procCoefficient = 1f,
                damageType = DamageType.BypassArmor,
            });
            return 1f;
        }

        // — Dig / Fly: vanish a beat, strike from the right place ———————
        static IEnumerator Vanish(Moves.MoveDef mv, CharacterBody user, CharacterBody target, string[] types)
        {
            bool fly = mv.name == "Fly";
            MoveFxMsg.PlaySpecial("__vanish", fly ? "fly" : "dig", user);
            // The 1.4-second invincibility covers the 1.1-second disappearance plus the
            // 0.15-second pause after reappearing.
            user.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 1.4f);
            if (fly && user.characterMotor)
            {
                // Get off the ground first so the lift is real. ForceUnground drops the
                // kinematic motor's own grounded flag too.
                user.characterMotor.Motor.ForceUnground(0.1f);
                user.characterMotor.velocity = Vector3.up * 30f;
            }
            yield return new WaitForSeconds(1.1f);
            // If the target is gone, the user reappears where it is and does not strike.
            if (!user || !target || !target.healthComponent || !target.healthComponent.alive)
            { if (user) MoveFxMsg.PlaySpecial("__appearfx", "", user); yield break; }

            // Appear from above, or underfoot - and come *down* in a Fly.
            Vector3 pos = fly ? target.corePosition + Vector3.up * 6f : target.footPosition;
            TeleportHelper.TeleportBody(user, pos, false);
            if (fly && user.characterMotor) user.characterMotor.velocity = Vector3.down * 40f;
            MoveFxMsg.PlaySpecial("__appearfx", fly ? "fly" : "dig", user);
            yield return new WaitForSeconds(0.15f);
            // Only the user is re-checked here. The move is then re-issued through ExecuteRaw as a
            // copy that keeps name, type, power and cooldown but forces the strike shape, so it
            // hits from the new position.
            if (!user) yield break;
            // Execute it as a strike against the thing it was hunting.
            MoveExec.ExecuteRaw(new Moves.MoveDef { name = mv.name, type = mv.type, power = mv.power,
                                                    shape = "strike", cooldown = mv.cooldown },
                                user, target, types);
        }

        /// <summary>
        /// The Vector3 is received by value, so zeroing y changes only the returned copy, not the
        /// caller's vector.
        /// </summary>
        static Vector3 Flat(this Vector3 v) { v.y = 0; return v; }
    }
}
