/*
 * Runs a partner's move: Execute passes signature moves to Signature and all others to ExecuteRaw,
 * which either resolves the move at once with the user planted or starts the Choreo coroutine that
 * charges, dashes and then resolves. Resolve chooses the delivery by the move's shape string,
 * checks terrain between user and target, and sends damage through Hit and Area, which apply type
 * effectiveness, statuses, popups and on-hit events. Every coroutine runs on Plugin.Instance.
 * Static dictionaries hold plant deadlines, popup cooldowns and a cache of effect prefabs by name.
 */
using System.Linq;
using RoR2;
using RoR2.Orbs;
using System.Collections;
using System.Collections.Generic;
using RoR2.CharacterAI;
using KinematicCharacterController;
using UnityEngine;

namespace PokeTrainer
{
    // A partner's move: facing, a short plant or charge animation, then the hit itself.
    public static class MoveExec
    {
        /// <summary>
        /// Same factor as Reach, times 16: power 40 gives 80/40 = 2, clamped to 1.8, so 28.8; power
        /// 100 or more gives 16.
        /// </summary>
        public static float NovaRadius(Moves.MoveDef mv) => 16f * Mathf.Clamp(80f / Mathf.Max(20, mv.power), 1f, 1.8f);
        /// <summary>
        /// Weaker moves reach farther. Power at or below 20 gives 80/20 = 4, clamped to 1.8; power
        /// 60 gives about 1.33; power 80 or more gives 1.
        /// </summary>
        private static float Reach(Moves.MoveDef mv) => Mathf.Clamp(80f / Mathf.Max(20, mv.power), 1f, 1.8f);

        // Returns the type effectiveness.
        public static float Execute(Moves.MoveDef mv, CharacterBody user, CharacterBody target, string[] userTypes)
        {
            // The signature test is repeated below, so facing starts before the cry for signature
            // moves only; ExecuteRaw does its own facing.
            if (user && Signature.Handles(mv.name)) Face(user, target, 0.8f);
            if (user) Cry.Server(user, Cry.Kind.Normal, 0.3f);
            // Signature moves own their full presentation.
            if (user && Signature.Handles(mv.name))
            {
                MoveFxMsg.Play(mv, user, target, 1);
                // The caller gets whatever effectiveness Signature.Run reports; the move's hit is
                // handled there.
                return Signature.Run(mv, user, target, userTypes);
            }
            // A null user still reaches ExecuteRaw, and Resolve then returns 1 without acting.
            return ExecuteRaw(mv, user, target, userTypes);
        }

        // A body is yaw-only, so the facing is flattened and turned toward the target's core.
        public static void Face(CharacterBody user, CharacterBody target, float seconds = 0.8f)
        {
            // Facing yourself would make a zero direction, and without Plugin.Instance there is
            // nothing to run the coroutine on.
            if (!user || !target || user == target || !user.characterDirection || !Plugin.Instance) return;
            Plugin.Instance.StartCoroutine(FaceRoutine(user, target, seconds));
        }

        private static System.Collections.IEnumerator FaceRoutine(CharacterBody user, CharacterBody target,
            float seconds)
        {
            // Runs once per rendered frame for the given seconds, and stops early if either body
            // or the direction component is destroyed.
            for (float t = 0; t < seconds && user && target && user.characterDirection; t += Time.deltaTime)
            {
                Vector3 d = target.corePosition - user.corePosition;
                d.y = 0;
                // Snaps straight to the target each frame; a gap under 0.1 m (squared 0.01) is
                // skipped so normalizing a near-zero vector can't make a bad heading.
                if (d.sqrMagnitude > 0.01f) user.characterDirection.forward = d.normalized;
                yield return null;
            }
        }

        // The move itself. Charged and contact moves run their choreography first; the rest land at once
        // with the user planted.
        public static float ExecuteRaw(Moves.MoveDef mv, CharacterBody user, CharacterBody target, string[] userTypes)
        {
            Face(user, target, 0.8f);
            // Worked out now because the choreographed branch returns before Resolve runs, so this
            // is the value its caller sees.
            float effect = target ? Moves.Effectiveness(mv.type, Moves.TypesOf(target)) : 1f;
            float charge = MoveAnims.ChargeTime(mv.name);
            bool contact = target && MoveAnims.IsContact(mv.name);
            // A move waits for choreography when it has a charge time, or when it is a contact
            // move with a target to dash at.
            if (user && (charge > 0f || contact))
            {
                // Phase 0 marks the wind-up; Choreo sends phase 1 when the hit lands.
                MoveFxMsg.Play(mv, user, target, 0);
                Plugin.Instance.StartCoroutine(Choreo(mv, user, target, userTypes, charge, contact));
                // The damage comes later from the coroutine, and Resolve's own return value is
                // then discarded.
                return effect;
            }
            MoveFxMsg.Play(mv, user, target, 1);
            // Channeled moves hold the user for 1.1 s, all others for 0.5 s.
            Plant(user, target, Channel(mv) ? 1.1f : 0.5f);
            return Resolve(mv, user, target, userTypes);
        }

        // Channeled moves hold their wind-up pose while they land; everything else plants only briefly.
        private static bool Channel(Moves.MoveDef mv) => mv.shape == "beam" || mv.shape == "rain"
            || mv.shape == "chain" || mv.shape == "drain" || mv.shape == "nova"
            || mv.name.Contains("thrower") || mv.name.Contains("Pump") || mv.name.Contains("Beam")
            || mv.name.Contains("Thunder") || mv.name.Contains("Surf") || mv.name.Contains("Psychic");

        // Position lock and facing. The body's AI is switched off for the duration and restored afterwards.
        private static readonly Dictionary<CharacterBody, float> plantedUntil
            = new Dictionary<CharacterBody, float>();

        /// <summary>
        /// Only runs on the server. A second call during an active plant only pushes the deadline
        /// out and starts no second routine: planted until 5 s, then Plant for 1.1 s at 4.5 s keeps
        /// 5; at 4.95 s it becomes 6.05.
        /// </summary>
        public static void Plant(CharacterBody user, CharacterBody target, float seconds)
        {
            if (!user || !Plugin.Instance || !UnityEngine.Networking.NetworkServer.active) return;
            bool already = plantedUntil.TryGetValue(user, out float until) && Time.time < until;
            // When the old deadline has passed, it is treated as 0, so the new one is now plus
            // seconds.
            plantedUntil[user] = Mathf.Max(already ? until : 0f, Time.time + seconds);
            // Entries stay after their deadline, so once more than 64 bodies are held, entries
            // whose bodies were destroyed are dropped.
            if (plantedUntil.Count > 64)
                foreach (CharacterBody gone in plantedUntil.Keys.Where(k => !k).ToList())
                    plantedUntil.Remove(gone);
            if (!already) Plugin.Instance.StartCoroutine(PlantRoutine(user, target));
        }

        private static System.Collections.IEnumerator PlantRoutine(CharacterBody user, CharacterBody target)
        {
            // Only the AI components enabled right now are collected, so the restore at the end
            // turns back on only what this routine turned off.
            List<BaseAI> ais = user.master
                ? user.master.GetComponents<BaseAI>().Where(a => a.enabled).ToList()
                : new List<BaseAI>();
            foreach (var a in ais) a.enabled = false;
            var wait = new WaitForFixedUpdate();
            // Reads the deadline every physics step, so extensions from later Plant calls lengthen
            // the hold while it runs.
            while (user && plantedUntil.TryGetValue(user, out float until) && Time.time < until)
            {
                if (user.inputBank) user.inputBank.moveVector = Vector3.zero;
                if (user.characterMotor)
                {
                    Vector3 v = user.characterMotor.velocity;
                    // Horizontal speed is cleared but vertical kept, so a user planted in the air
                    // still falls.
                    user.characterMotor.velocity = new Vector3(0f, v.y, 0f);
                }
                if (target && user.characterDirection)
                {
                    Vector3 d = target.corePosition - user.corePosition;
                    d.y = 0;
                    if (d.sqrMagnitude > 0.01f)
                        user.characterDirection.forward = Vector3.RotateTowards(user.characterDirection.forward,
                            d.normalized, 6f * Time.fixedDeltaTime, 0f);
                }
                yield return wait;
            }
            // The null check skips AIs destroyed while the user was held.
            foreach (var a in ais) if (a) a.enabled = true;
        }

        // Holds the user still through the charge; contact moves then hop and dash toward the target
        // before the move resolves.
        private static System.Collections.IEnumerator Choreo(Moves.MoveDef mv, CharacterBody user,
            CharacterBody target, string[] userTypes, float charge, bool contact)
        {
            var fixedWait = new WaitForFixedUpdate();
            // Counts in fixed steps, so the charge lasts about the charge time in physics time;
            // all velocity, vertical included, is zeroed throughout.
            for (float t = 0; t < charge && user; t += Time.fixedDeltaTime)
            {
                Hold(user, Vector3.zero);
                yield return fixedWait;
            }
            if (contact)
            {
                bool hopped = false;
                // The dash lasts at most 0.22 s and stops as soon as the user is within touching
                // range.
                for (float t = 0; t < 0.22f && user && target; t += Time.fixedDeltaTime)
                {
                    Vector3 d = target.corePosition - user.corePosition;
                    float gap = user.radius + target.radius + 1.2f;
                    // The gap is both radii plus 1.2 m. Already closer, or more than 7 m past
                    // that, means no dash, so a far target is hit from where the user stands.
                    if (d.magnitude <= gap || d.magnitude > gap + 7f) break;
                    // Dash speed is 2.2 times move speed, kept between 12 and 18: move speed 7
                    // gives 15.4; move speed 4 gives 8.8, raised to 12.
                    Vector3 v = d.normalized * Mathf.Min(18f, Mathf.Max(12f, user.moveSpeed * 2.2f));
                    if (!hopped && user.characterMotor && user.characterMotor.isGrounded)
                    {
                        hopped = true;
                        // The motor is forced off the ground for 0.1 s so the upward push isn't
                        // cancelled by ground snapping; it happens once per dash.
                        user.characterMotor.Motor.ForceUnground(0.1f);
                        v.y = Mathf.Max(v.y, 4f);
                    }
                    Hold(user, v);
                    // Faces along the raw gap vector, so the user can tilt toward a target above
                    // or below.
                    if (user.characterDirection) user.characterDirection.forward = d;
                    yield return fixedWait;
                }
                // Zeroes the leftover dash velocity so the user doesn't slide through the target.
                if (user) Hold(user, Vector3.zero);
            }
            // A user that died or vanished during the wind-up never lands the move.
            if (!user || !user.healthComponent || !user.healthComponent.alive) yield break;
            MoveFxMsg.Play(mv, user, target, 1);
            Resolve(mv, user, target, userTypes);
            // Contact moves add a small blast at the target's core.
            if (contact && target && user.teamComponent)
                new BlastAttack {
                    attacker = user.gameObject, inflictor = user.gameObject, teamIndex = user.teamComponent.teamIndex,
                    position = target.corePosition, radius = 4.5f, falloffModel = BlastAttack.FalloffModel.None,
                    baseDamage = user.damage * mv.power / 45f * Plugin.MoveDamageScale.Value * 0.35f,
                    baseForce = 300f, procCoefficient = 0.3f, crit = false, damageColorIndex = DamageColorIndex.Default,
                    attackerFiltering = AttackerFiltering.NeverHitSelf, losType = BlastAttack.LoSType.NearestHit
                }.Fire();
        }

        /// <summary>
        /// Sets velocity on the motor if the body has one, else on its rigidbody; bodies with
        /// neither are not moved.
        /// </summary>
        private static void Hold(CharacterBody b, Vector3 v)
        {
            if (b.characterMotor) b.characterMotor.velocity = v;
            else if (b.rigidbody) b.rigidbody.velocity = v;
        }

        /// <summary>
        /// Returns type effectiveness against the target, or 1 when the move hits terrain, has no
        /// user, or needs a target it lacks.
        /// </summary>
        private static float Resolve(Moves.MoveDef mv, CharacterBody user, CharacterBody target, string[] userTypes)
        {
            if (!user) return 1f;
            // Same-type bonus: a move whose type is among the user's types deals 1.5 times.
            float stab = userTypes != null && userTypes.Contains(mv.type) ? 1.5f : 1f;
            // Base coefficient is power over 45: power 90 with the bonus is 2 × 1.5 = 3, before
            // the config and stage factors.
            float coef = (mv.power / 45f) * stab * Plugin.MoveDamageScale.Value * Signature.StageScale(user);
            float effect = target ? Moves.Effectiveness(mv.type, Moves.TypesOf(target)) : 1f;
            // Only self-targeted shapes and splash go on without a target, so every case below
            // that reads the target has one.
            if (mv.shape != "buff" && mv.shape != "guard" && mv.shape != "heal" && mv.shape != "splash" && !target) return 1f;
            // Ranged moves stop at terrain between the user and the target.
            if ((mv.shape == "proj" || mv.shape == "drain" || mv.shape == "beam" || mv.shape == "chain"
                 || mv.shape == "sleep" || mv.shape == "confuse" || mv.shape == "paralyze")
                && target && Blocked(user.corePosition, target.corePosition, out Vector3 at))
            {
                Tracer(mv.type, mv.shape == "beam", user.corePosition, at);
                Fx(Impact(mv.type, false), at, 2f);
                // A blocked move shows its tracer and impact at the wall, deals nothing, and skips
                // AfterMove.
                return 1f;
            }

            switch (mv.shape)
            {
                case "sleep": case "confuse": case "paralyze":
                    Tracer(mv.type, false, user.corePosition, target.corePosition);
                    // Spores and powders spread over everything close to the victim.
                    if (mv.name.Contains("Powder") || mv.name.Contains("Spore"))
                    {
                        // Iterates over a copy of the body list, since afflicting may change it.
                        foreach (var b in CharacterBody.readOnlyInstancesList.ToList())
                            if (b && b.teamComponent && b.teamComponent.teamIndex != user.teamComponent.teamIndex
                                && (b.corePosition - target.corePosition).sqrMagnitude < 36f)
                                Status.Afflict(b, mv.shape, user, true);
                    }
                    else Status.Afflict(target, mv.shape, user, true);
                    break;
                case "strike":
                    // The effect is drawn at the base radius, while Area widens its hit radius by
                    // half: power 60 gives 3.5 × 1.33 ≈ 4.67 drawn and 7 hit.
                    Fx(Impact(mv.type, true), target.corePosition, 3.5f * Reach(mv));
                    Area(user, target.corePosition, 3.5f * Reach(mv), coef, mv);
                    break;
                case "drain": case "proj":
                {
                    Tracer(mv.type, false, user.corePosition, target.corePosition);
                    Fx(Impact(mv.type, false), target.corePosition, 2f);
                    // Hit returns the damage it sent, or 0 if the victim was dead or immune.
                    float dealt = Hit(user, target, coef, mv);
                    // Weaker moves also splash around the victim.
                    float splash = mv.power < 70 ? 2.5f * Reach(mv) : 0f;
                    if (splash > 0f) Area(user, target.corePosition, splash, coef * 0.5f, mv, target);
                    if (mv.shape == "drain" && dealt > 0f)
                        user.healthComponent.Heal(dealt * 0.5f, default, true);
                    break;
                }
                case "beam":
                    Tracer(mv.type, true, user.corePosition, target.corePosition);
                    Fx(Impact(mv.type, true), target.corePosition, 4f);
                    Hit(user, target, coef, mv);
                    // A beam also splashes around the target at 60% of its coefficient, again
                    // skipping the main victim.
                    Area(user, target.corePosition, 4f, coef * 0.6f, mv, target);
                    break;
                case "nova":
                    Fx(Impact(mv.type, true), user.corePosition, NovaRadius(mv));
                    Area(user, user.corePosition, NovaRadius(mv), coef, mv);
                    break;
                case "rain":
                    // The rain lands later in its own coroutine; effectiveness is still returned
                    // now.
                    Plugin.Instance.StartCoroutine(Rain(mv, user, target.corePosition, 7f * Reach(mv), coef));
                    break;
                case "chain": // Chain lightning between targets, like Ukulele.
                {
                    // An immune target stops the chain outright instead of bouncing it on to
                    // others.
                    if (effect <= 0f) break;
                    var orb = new LightningOrb {
                        origin = user.corePosition,
                        damageValue = user.damage * coef * effect,
                        isCrit = user.RollCrit(),
                        bouncesRemaining = mv.power < 70 ? 4 : 2,
                        teamIndex = user.teamComponent.teamIndex,
                        attacker = user.gameObject,
                        procCoefficient = ProcFor(mv) * 0.8f,
                        lightningType = LightningOrb.LightningType.Ukulele,
                        damageColorIndex = effect >= 2f ? DamageColorIndex.WeakPoint : DamageColorIndex.Default,
                        range = 25f,
                        bouncedObjects = new List<HealthComponent>(),
                        target = target.mainHurtBox
                    };
                    OrbManager.instance.AddOrb(orb);
                    break;
                }
                case "buff":
                    // The move's power is used as the duration in seconds.
                    user.AddTimedBuff(RoR2Content.Buffs.WarCryBuff, mv.power);
                    Fx(Find("WarCryEffect", "TeamWarCryActivation", "OmniImpactVFX"), user.corePosition, 3f);
                    break;
                case "guard":
                    user.AddTimedBuff(RoR2Content.Buffs.ArmorBoost, mv.power);
                    Fx(Find("OmniImpactVFX"), user.corePosition, 3f);
                    break;
                case "heal":
                    // Heals power percent of the maximum, so power 50 restores half.
                    user.healthComponent.HealFraction(mv.power / 100f, default);
                    Fx(Find("MedkitHealEffect", "OmniImpactVFX"), user.corePosition, 3f);
                    // Rest also stuns the user for 3 s and tells its PartnerMoves it is resting,
                    // with a forced sleep callout.
                    if (mv.name == "Rest")
                    {
                        var d = user.GetComponent<SetStateOnHurt>();
                        if (d) d.SetStun(3f);
                        var pm = user.master ? user.master.GetComponent<PartnerMoves>() : null;
                        if (pm) pm.Rest(3f);
                        Popup(user, "sleep", true);
                        MoveFxMsg.PlaySpecial("__status", "sleep|3", user);
                    }
                    break;
            }
            // Moves that were blocked or needed a target they lacked return early and never reach
            // this call.
            Signature.AfterMove(mv, user);
            return effect;
        }

        // Rain that builds: the marker, a beat, then the storm lands at the target.
        private static System.Collections.IEnumerator Rain(Moves.MoveDef mv, CharacterBody user, Vector3 pos,
            float radius, float coef)
        {
            // The marker is drawn at half the storm's radius.
            Fx(Find("TeleporterBeaconEffect", "OmniImpactVFX"), pos, radius * 0.5f);
            yield return new WaitForSeconds(0.45f);
            // If the user is gone after the 0.45 s pause, the storm never lands.
            if (!user) yield break;
            Fx(Impact(mv.type, true), pos, radius);
            // Area widens the radius by half again: power 60 gives 7 × 1.33 ≈ 9.33, hitting out to
            // 14.
            Area(user, pos, radius, coef, mv);
        }

        // Proc coefficient scales with the move's power.
        public static float ProcFor(Moves.MoveDef mv)
            => mv == null ? 1f : Mathf.Clamp(mv.power / 60f, 0.7f, 1.5f);

        private static float Hit(CharacterBody user, CharacterBody victim, float coef, Moves.MoveDef mv)
        {
            if (!victim || !victim.healthComponent || !victim.healthComponent.alive) return 0f;
            // Worked out again per victim, so splash and nova damage follows each victim's own
            // types.
            float effect = Moves.Effectiveness(mv.type, Moves.TypesOf(victim));
            // No effect: immune, bubble, no damage.
            if (effect <= 0f) {
                Popup(victim, "immune", false, user);
                return 0f;
            }
            var di = new DamageInfo {
                attacker = user.gameObject,
                inflictor = user.gameObject,
                damage = user.damage * coef * effect,
                crit = user.RollCrit(),
                position = victim.corePosition,
                force = Vector3.zero,
                procCoefficient = ProcFor(mv),
                damageColorIndex = effect >= 2f ? DamageColorIndex.WeakPoint : DamageColorIndex.Default,
                procChainMask = default
            };
            // Statuses, popups and combo come only after the damage, so they see the crit roll and
            // final damage figure.
            victim.healthComponent.TakeDamage(di);
            Status.TryApply(user, victim, mv.type, di.damage);
            // Super-effective beats weak, which beats crit; a plain hit passes null and shows
            // nothing.
            Popup(victim, effect >= 2f ? "super" : (effect < 1f ? "weak" : (di.crit ? "crit" : null)), false, user);
            Status.Secondary(user, victim, mv.name);
            var pm = user.master ? user.master.GetComponent<PartnerMoves>() : null;
            // The combo counter goes up on every landed hit, splash included, except while the
            // party is in its finishing state.
            if (pm && pm.party && !pm.finishing) pm.party.AddCombo();
            // These global hooks let on-hit item effects fire for move damage as they do for
            // normal attacks.
            GlobalEventManager.instance.OnHitEnemy(di, victim.gameObject);
            GlobalEventManager.instance.OnHitAll(di, victim.gameObject);
            // This is the damage sent before the victim's own reductions.
            return di.damage;
        }

        // Callout bubble over a pawn it hits, so you can read the exchange.

        // Local cooldown per pawn, with the map bounded.
        private static readonly Dictionary<CharacterBody, float> lastPop = new Dictionary<CharacterBody, float>();
        /// <summary>
        /// Shows a callout over the victim and may have a trainer voice it.
        /// </summary>
        public static void Popup(CharacterBody victim, string kind, bool force = false, CharacterBody by = null)
        {
            if (kind == null || !victim) return;
            // A victim gets at most one popup per 0.9 s unless forced; forced popups still restart
            // that window.
            if (!force && lastPop.TryGetValue(victim, out float last) && Time.time - last < 0.9f) return;
            // Instead of pruning, the whole cooldown map is cleared once it holds over 100 bodies.
            if (lastPop.Count > 100) lastPop.Clear();
            lastPop[victim] = Time.time;

            MoveFxMsg.PlaySpecial("__pop", kind, victim);
            // Every branch builds "stadium." plus the kind.
            string tip = kind == "super" ? "stadium.super" : kind == "weak" ? "stadium.weak"
                : kind == "immune" ? "stadium.immune" : kind == "crit" ? "stadium.crit" : "stadium." + kind;
            // The attacker's owner calls it out first, else the victim's.
            bool yelp = kind != "super" && kind != "weak" && kind != "immune" && kind != "crit";
            // The attacker's owner speaks when there is one; a victim with no owner either means
            // no voice line.
            CharacterMaster who = Voice.OwnerOf(by) ?? Voice.OwnerOf(victim);
            if (!who) return;
            Voice.Say(tip, yelp ? 0.7f : (kind == "crit" ? 0.2f : 0.5f), false, who);
            if (kind == "super") Voice.Reply("ash.cheer", 0.3f, 1.7f, who);
        }

        private static void Area(CharacterBody user, Vector3 pos, float radius, float coef, Moves.MoveDef mv,
            CharacterBody skip = null)
        {
            // Splash is widened by half.
            radius *= 1.5f;
            // Matches against precise entity hurtboxes, keeps only enemies of the user's team, and
            // keeps one hurtbox per entity so no body is hit twice in one blast.
            var search = new SphereSearch {
                origin = pos,
                radius = radius,
                mask = LayerIndex.entityPrecise.mask
            };
            var candidates = search
                .RefreshCandidates()
                .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(user.teamComponent.teamIndex))
                .FilterCandidatesByDistinctHurtBoxEntities()
                .GetHurtBoxes();
            foreach (var h in candidates)
            {
                var b = h.healthComponent ? h.healthComponent.body : null;
                // Splash respects terrain too: a pawn behind a wall is not in the move.
                if (b && b != skip && !Blocked(pos, b.corePosition, out _))
                    Hit(user, b, coef, mv);
            }
        }

        // From creature to target, world geometry only.
        private static bool Blocked(Vector3 from, Vector3 to, out Vector3 at)
        {
            // On a clear path, at stays the target point.
            at = to;
            Vector3 d = to - from;
            float dist = d.magnitude;
            // Points within 0.5 m count as open, so no ray is cast.
            if (dist < 0.5f) return false;
            // The ray stops 0.4 m short, so geometry right at the target's own point doesn't count
            // as blocking; triggers are ignored.
            if (Physics.Raycast(from, d / dist, out RaycastHit hit, Mathf.Max(0f, dist - 0.4f),
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            { at = hit.point; return true; }
            return false;
        }

        /// <summary>
        /// Cached values may be null for names that were never found.
        /// </summary>
        private static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();
        // Effect prefabs by name; the first one found wins, and misses are cached too.
        public static GameObject Find(params string[] names)
        {
            foreach (string n in names)
            {
                // A name already missed is skipped without scanning the catalog again.
                if (cache.TryGetValue(n, out var g))
                {
                    if (g) return g;
                    continue;
                }
                GameObject found = null;
                // Linear scan over the whole effect catalog by prefab name, done at most once per
                // name.
                for (int i = 0; i < EffectCatalog.effectCount; i++)
                {
                    var def = EffectCatalog.GetEffectDef((EffectIndex)i);
                    if (def != null && def.prefab && def.prefab.name == n) { found = def.prefab; break; }
                }
                cache[n] = found;
                if (found) return found;
            }
            return null;
        }

        // ------------------------------------------------------------------ per-type presentation
        private static GameObject Impact(string type, bool big)
        {
            // Each type lists fallbacks; the big flag picks a heavier first choice for Fire, Rock
            // and Ground, and the default case.
            switch (type)
            {
                case "Fire": return Find(big ? "OmniExplosionVFX" : "OmniExplosionVFXQuick",
                    "OmniExplosionVFXQuick", "OmniImpactVFX");
                case "Electric": return Find("LightningStrikeImpact", "OmniImpactVFXLightning", "OmniImpactVFX");
                case "Ice": return Find("AffixWhiteExplosion", "MuzzleflashMageIce", "OmniImpactVFX");
                case "Rock": case "Ground": return Find(big ? "ParentSlamEffect" : "OmniImpactVFXLarge",
                    "OmniImpactVFXLarge", "OmniImpactVFX");
                case "Poison": return Find("CrocoDiseaseImpactEffect", "OmniImpactVFX"); // the green burst
                case "Dark": case "Dragon": case "Psychic": case "Ghost":
                    return Find("SojournExplosionVFX", "OmniExplosionVFXQuick", "OmniImpactVFX");
                case "Bug": case "Flying": return Find("MercSwordFinisherSlash", "OmniImpactVFXLarge", "OmniImpactVFX");
                default: return Find(big ? "OmniImpactVFXLarge" : "OmniImpactVFX", "OmniImpactVFX");
            }
        }

        // Ranged moves fly a visible tracer from attacker to victim, typed by element.
        private static void Tracer(string type, bool beam, Vector3 from, Vector3 to)
        {
            // Spawns nothing while the MoveVisuals setting is true.
            if (Plugin.MoveVisuals.Value) return;
            GameObject t;
            // Beams use the first name for Psychic, Ghost and Dragon and TracerGolem for the rest,
            // with the Commando tracer as fallback.
            if (beam) t = Find(type == "Psychic" || type == "Ghost" || type == "Dragon"
                ? "TracerVoidRaidCrabTripleBeam" : "TracerGolem", "TracerCommandoDefault");
            else switch (type)
            {
                case "Fire": t = Find("TracerClayBruiserMinigun", "TracerCommandoDefault"); break;
                case "Water": case "Ice": t = Find("TracerHuntressSnipe", "TracerCommandoDefault"); break;
                case "Ghost": case "Psychic": case "Dragon": t = Find("TracerVoidRaidCrabTripleBeam",
                    "TracerCommandoDefault"); break;
                case "Normal": t = Find("TracerCommandoShotgun", "TracerCommandoDefault"); break;
                default: t = Find("TracerCommandoDefault"); break;
            }
            if (!t) return;
            // The effect data runs from start at the user to origin at the victim.
            EffectManager.SpawnEffect(t, new EffectData { origin = to, start = from }, true);
        }

        private static void Fx(GameObject prefab, Vector3 pos, float scale)
        {
            // Same MoveVisuals check as Tracer, so both kinds of visuals follow one setting.
            if (Plugin.MoveVisuals.Value) return;
            if (!prefab) return;
            // Scale is the radius the caller hit with, or its base radius before Area's widening.
            EffectManager.SpawnEffect(prefab, new EffectData { origin = pos, scale = scale,
                rotation = Quaternion.identity }, true);
        }
    }
}
