/*
 * Lets a trainer ride one of their own Pokémon through the air for a few seconds. ServerStart
 * picks the first healthy party member whose move set has "Fly" and protects the trainer from fall
 * damage. It broadcasts a "__ride" special carrying species, shiny flag and duration, then runs a
 * swoop coroutine that fires Wing Attack. If the flyer was the active Pokémon, it is recalled and
 * sent back out when the ride ends. Begin parses that argument into a Ride component on the body.
 * FixedUpdate steers the motor only where the body has authority, LateUpdate keeps the model under
 * the rider's feet on every machine, and End tears everything down.
 */
using R2API.Networking.Interfaces;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace PokeTrainer
{
    /// <summary>A Flying-type Pokémon carries you on its back for a while. The rider keeps
    /// full control while the mount swoops around auto-attacking.</summary>
    public class Ride : MonoBehaviour
    {
        CharacterBody body;
        GameObject mount;
        Animator anim;
        /// <summary>
        /// endAt bounds the ride and drives the end-of-ride blinking; startAt gives takeoff a grace
        /// period; oldAirControl holds the motor's value to restore in End.
        /// </summary>
        float endAt, startAt, oldAirControl;
        /// <summary>
        /// storedAir makes sure oldAirControl is captured only once, so a second Setup on the same
        /// body does not save the boosted 1 as the value to restore.
        /// </summary>
        bool authority, ended, storedAir;
        string dex;
        /// <summary>
        /// Height of the scaled model's top above its pivot, used by LateUpdate to hang the model
        /// under the feet.
        /// </summary>
        float mountDrop;

        /// <summary>
        /// Returns the dex of the first party member that is present, not fainted and knows Fly, or
        /// null when none does; it uses the same filter ServerStart applies.
        /// </summary>
        public static string FlyerIn(TrainerParty party)
        {
            return party.members.Where(m => m != null && !m.fainted && m.dex != null && Knows(m.dex)).Select(m => m.dex).FirstOrDefault();
        }
        /// <summary>
        /// True only if the species' move set contains a move named exactly "Fly".
        /// </summary>
        public static bool Knows(string dex)
        {
            return Moves.SetFor(dex).moves.Any(mv => mv.name == "Fly");
        }

        public static void ServerStart(CharacterBody trainer, TrainerParty party)
        {
            PartyMember flyer = null;
            foreach (PartyMember m in party.members)
                if (m != null && !m.fainted && m.dex != null && Knows(m.dex)) { flyer = m; break; }
            if (flyer == null) return;
            // Duration has a floor of 2 s, so a configured 0.5 still gives 2; it is sent as
            // invariant-culture text so Begin parses the same number on every machine.
            float secs = Mathf.Max(2f, Plugin.FlySeconds.Value);
            trainer.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            // The flag is cleared 4 s after the planned end, and ClearFallFlag keeps postponing
            // the clear while a Ride is still on the body.
            Plugin.Instance.StartCoroutine(ClearFallFlag(trainer, secs + 4f));
            // The rider gets put onto the mount by Begin(), which runs on every machine when this message lands.
            MoveFxMsg.PlaySpecial("__ride", flyer.dex + "|" + (flyer.shiny ? 1 : 0) + "|" + secs.ToString(CultureInfo.InvariantCulture), trainer);
            Plugin.Say(Plugin.Trainer(trainer.master, flyer.DisplayName + ", use Fly!"));
            Plugin.Instance.StartCoroutine(Swoops(trainer, party, flyer, secs));
            int idx = party.members.IndexOf(flyer);
            // Only when the flyer is the Pokémon currently out is it pulled back for the ride, and
            // only then is it sent back out afterwards.
            if (idx == party.activeIndex && party.activeMaster)
            {
                party.Recall();
                Plugin.Instance.StartCoroutine(BackOut(party, idx, secs + 0.6f));
            }
        }
        static System.Collections.IEnumerator BackOut(TrainerParty party, int idx, float t)
        {
            yield return new WaitForSeconds(t);
            // Skips the return if something else was sent out meanwhile, the index is no longer in
            // the list, or the member fainted.
            if (party != null && !party.activeMaster && idx < party.members.Count && !party.members[idx].fainted)
                party.SendOut(idx, false);
        }

        /// <summary>While the ride lasts, the mount fires Wing Attack at the marked target or the nearest monster.</summary>
        static System.Collections.IEnumerator Swoops(CharacterBody trainer, TrainerParty party, PartyMember m, float secs)
        {
            // The 1.6 s cooldown matches the wait after each shot below.
            Moves.MoveDef wing = new Moves.MoveDef { name = "Wing Attack", type = "Flying", shape = "proj", power = 60, cooldown = 1.6f };
            string[] types = Moves.SetFor(m.dex).types;
            float end = Time.time + secs;
            yield return new WaitForSeconds(1f);
            // The loop also stops as soon as the Ride component is gone, so landing early ends the
            // attacks too.
            while (trainer && Time.time < end && trainer.GetComponent<Ride>())
            {
                // The marked target is used only while alive and within 45 units; otherwise the
                // nearest living monster within 35 units is picked, and with none in range nothing
                // fires.
                CharacterBody target = (party.markedTarget && party.markedTarget.healthComponent && party.markedTarget.healthComponent.alive &&
                    (party.markedTarget.corePosition - trainer.corePosition).sqrMagnitude < 45f * 45f) ? party.markedTarget : null;
                if (!target)
                {
                    float best = 35f * 35f;
                    foreach (TeamComponent tc in TeamComponent.GetTeamMembers(TeamIndex.Monster))
                    {
                        CharacterBody b = tc ? tc.body : null;
                        if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                        float d = (b.corePosition - trainer.corePosition).sqrMagnitude;
                        if (d < best) { best = d; target = b; }
                    }
                }
                if (target)
                {
                    // A failing attack is logged instead of thrown, so one bad swoop does not stop
                    // the coroutine.
                    try { MoveExec.Execute(wing, trainer, target, types); }
                    catch (Exception e) { Plugin.Log.LogWarning("Fly swoop: " + e.Message); }
                    yield return new WaitForSeconds(1.6f);
                }
                else yield return new WaitForSeconds(0.4f);
            }
        }

        /// <summary>Mid-air has no ground, so fall damage would otherwise hurt on the way down.</summary>
        static System.Collections.IEnumerator ClearFallFlag(CharacterBody b, float t)
        {
            yield return new WaitForSeconds(t);
            // While a ride is still active the check retries every 2 s, so the flag outlives
            // extended or repeated rides.
            if (b && !b.GetComponent<Ride>()) b.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
            else if (b) Plugin.Instance.StartCoroutine(ClearFallFlag(b, 2f));
        }

        public static void Begin(CharacterBody b, string arg)
        {
            if (!b) return;
            // A null or partial argument still works: the species is then empty or whatever
            // precedes the first '|', shiny is false, and the duration falls back to 10 s.
            string[] p = (arg ?? "").Split('|');
            float secs = 10f;
            if (p.Length > 2 && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)) secs = parsed;
            // An existing Ride is reused, so a second Begin restarts the ride instead of stacking
            // two components.
            Ride r = b.GetComponent<Ride>() ?? b.gameObject.AddComponent<Ride>();
            r.Setup(b, p[0], p.Length > 1 && p[1] == "1", secs);
        }

        void Setup(CharacterBody b, string species, bool shiny, float secs)
        {
            body = b;
            dex = species;
            ended = false;
            startAt = Time.time;
            endAt = Time.time + secs;
            // Re-setup replaces the previous model rather than leaving it floating.
            if (mount) Destroy(mount);
            Pokedex.Entry entry = Pokedex.Get(species);
            GameObject prefab = null;
            if (Pokedex.Bundle && entry != null && !string.IsNullOrEmpty(entry.model))
            {
                // A missing shiny asset falls back to the normal model.
                if (shiny) prefab = Pokedex.Bundle.LoadAsset<GameObject>(entry.model + "_shiny");
                if (!prefab) prefab = Pokedex.Bundle.LoadAsset<GameObject>(entry.model);
            }
            if (prefab)
            {
                mount = UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.identity);
                // Colliders are removed so the model cannot block or push the rider it is attached
                // to.
                foreach (Collider cc in mount.GetComponentsInChildren<Collider>(true)) Destroy(cc);
                // Sized to the rider, then measured so it can sit just below the feet.
                Assets.FixMaterials(mount);
                Renderer[] rs = mount.GetComponentsInChildren<Renderer>(true);
                if (rs.Length > 0)
                {
                    Bounds bnd = rs[0].bounds;
                    foreach (Renderer rr in rs) bnd.Encapsulate(rr.bounds);
                    float ext = Mathf.Max(bnd.size.x, bnd.size.y, bnd.size.z);
                    // Scales the longest side to 3.2 × max(1, size × 0.8): a model 6 units long at
                    // size 1 gets factor 3.2/6 ≈ 0.53; at size 2 its longest side becomes 5.12.
                    if (ext > 0.001f) mount.transform.localScale *= 3.2f * Mathf.Max(1f, Plugin.PokemonSize.Value * 0.8f) / ext;
                    // Bounds are measured again after scaling, since mountDrop must match the new
                    // size.
                    rs = mount.GetComponentsInChildren<Renderer>(true);
                    bnd = rs[0].bounds;
                    foreach (Renderer rr in rs) bnd.Encapsulate(rr.bounds);
                    mountDrop = bnd.max.y - mount.transform.position.y;
                }
                anim = mount.GetComponentInChildren<Animator>();
                // AlwaysAnimate keeps it flapping even off-screen, and root motion is off so the
                // animation cannot move the model away from where LateUpdate puts it.
                if (anim) { anim.cullingMode = AnimatorCullingMode.AlwaysAnimate; anim.applyRootMotion = false; }
            }
            int dexN = Species.Dex(species);
            if (dexN > 0) Cry.PlayLocal(dexN, Cry.Kind.Name, body.corePosition, body);
            Fx.Play(Fx.Find("OmniImpactVFXLarge", "OmniImpactVFX"), body.footPosition, 2f);
            if (body.hasEffectiveAuthority) Hud.Banner("FLY!  Hold Jump to climb", new Color(0.6f, 0.85f, 1f), 2f);
            // Only the machine with effective authority over a body that has a motor steers it;
            // the others only show the model.
            authority = body.hasEffectiveAuthority && body.characterMotor;
            if (authority)
            {
                CharacterMotor m = body.characterMotor;
                if (!storedAir) { oldAirControl = m.airControl; storedAir = true; }
                m.airControl = 1f;
                m.disableAirControlUntilCollision = false;
                // Ungrounding first keeps the motor from snapping back to the floor, so the 16
                // upward speed actually lifts the rider.
                m.Motor.ForceUnground(0.1f);
                // Straight up into the air, then under your own control (WASD + hold Jump to climb).
                m.velocity = new Vector3(m.velocity.x, 16f, m.velocity.z);
            }
        }

        void FixedUpdate()
        {
            if (!body || ended) return;
            // Timeout or death ends the ride on every machine, not only the one with authority.
            if (Time.time >= endAt || !body.healthComponent || !body.healthComponent.alive) { End(); return; }
            if (!authority) return;
            CharacterMotor m = body.characterMotor;
            if (!m) return;
            // Landing ends the ride.
            if (m.isGrounded && Time.time > startAt + 0.5f)
            {
                if (!(body.inputBank && body.inputBank.jump.down)) { End(); return; }
            }
            Vector3 v = m.velocity;
            bool climb = body.inputBank && body.inputBank.jump.down;
            // Climbing eases vertical speed toward 11 at 60 per second (1.2 per 0.02 s step);
            // otherwise falling is capped at −2.5, giving a slow glide.
            v.y = climb ? Mathf.MoveTowards(v.y, 11f, 60f * Time.fixedDeltaTime) : Mathf.Max(v.y, -2.5f);
            if (body.inputBank)
            {
                // Noticeably faster than walking.
                Vector3 want = body.inputBank.moveVector * body.moveSpeed * 1.5f;
                // Horizontal speed approaches the target at 40 units per second² per axis, so
                // turns are smooth rather than instant.
                v.x = Mathf.MoveTowards(v.x, want.x, 40f * Time.fixedDeltaTime);
                v.z = Mathf.MoveTowards(v.z, want.z, 40f * Time.fixedDeltaTime);
            }
            m.velocity = v;
        }

        void LateUpdate()
        {
            if (!body || !mount) return;
            Vector3 fwd = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            fwd.y = 0f;
            // A near-vertical or zero heading falls back to world forward so LookRotation gets a
            // usable vector.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            // Hover under the rider, tracking the feet.
            float bob = Mathf.Sin(Time.time * 4f) * 0.12f;
            // The model's pivot sits at feet − mountDrop + 0.15 + bob, which puts the top of its
            // bounds 0.15 above the feet, plus a ±0.12 bob; with mountDrop 2 the pivot is 1.85
            // below the feet.
            mount.transform.position = body.footPosition - Vector3.up * (mountDrop - 0.15f - bob);
            // Mounts face -Z, so turn 180° onto the heading.
            mount.transform.rotation = Quaternion.LookRotation(fwd) * Quaternion.Euler(0f, 180f, 0f);
            if (anim)
            {
                // Always fly, and match the flapping to the horizontal speed.
                Vector3 hv = body.characterMotor ? body.characterMotor.velocity : Vector3.zero;
                hv.y = 0f;
                // Only drive these when the controller actually HAS the parameter.
                bool hasFlying = anim.parameters.Any(p => p.name == "Flying");
                if (hasFlying) anim.SetBool("Flying", true);
                // Speed is horizontal speed / 3 clamped to 0–2.5, so 6 units/s gives 2;
                // controllers without "Flying" get a fixed 2.5.
                if (anim.parameters.Any(p => p.name == "Speed")) anim.SetFloat("Speed", hasFlying ? Mathf.Clamp(hv.magnitude / 3f, 0f, 2.5f) : 2.5f);
            }
            if (endAt - Time.time < 2f)
                foreach (Renderer r in mount.GetComponentsInChildren<Renderer>()) r.enabled = Mathf.Repeat(Time.time * 8f, 1f) > 0.3f;
        }

        void End()
        {
            // End is idempotent; air control is restored only where it was changed, and destroying
            // the component also runs OnDestroy.
            if (ended) return;
            ended = true;
            if (authority && body && body.characterMotor) body.characterMotor.airControl = oldAirControl;
            if (mount) { Fx.Play(Fx.Find("OmniImpactVFX"), mount.transform.position, 1.5f); Destroy(mount); }
            Destroy(this);
        }
        /// <summary>
        /// Removes the model however the component goes away, not only through End.
        /// </summary>
        void OnDestroy() { if (mount) Destroy(mount); }
    }
}
