/*
 * Each patch lists itself in Active while enabled and, on the server, does two checks once a
 * second. TickRoamers drops dead roamers, marks the patch visited once a trainer stands inside,
 * and may then spawn one wild Pokemon in the middle of the patch, either adopted by the safari or
 * given a Roamer component. FixedUpdate looks for a trainer player inside the patch who moved more
 * than one unit since the last check and, on a chance roll, rustles for 0.75 seconds before
 * calling Encounters.WildEncounter. A patch gives at most four such encounters, at least 18
 * seconds apart.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    // A clump of swaying grass. Trainers moving through it may trigger a wild
    // encounter, and wild Pokemon roam inside it.
    public class GrassPatch : MonoBehaviour
    {
        /// <summary>
        /// Enabled patches; EmergeFromGrass searches this list for somewhere to drop a Pokemon.
        /// </summary>
        public static readonly List<GrassPatch> Active = new();
        /// <summary>
        /// Horizontal reach from the centre; both checks also require the trainer within 4 units
        /// vertically.
        /// </summary>
        public const float Radius = 7f;
        /// <summary>
        /// Once set, it stays set, so roamers keep coming after the trainer leaves.
        /// </summary>
        public bool visited;
        public bool safari;
        /// <summary>
        /// Holds at most one entry, since a new roamer is only spawned when the list is empty.
        /// </summary>
        public readonly List<CharacterMaster> roamers = new(); // wild Pokemon drifting through the grass
        /// <summary>
        /// roamTimer limits the roamer logic to once a second; roamCooldown counts down every
        /// physics step.
        /// </summary>
        float roamTimer, roamCooldown;
        void TickRoamers()
        {
            roamCooldown -= Time.fixedDeltaTime;
            roamTimer -= Time.fixedDeltaTime;
            if (roamTimer > 0f) return;
            roamTimer = 1f;
            // Forget the dead, and wait at least 8 seconds before the next one.
            if (roamers.RemoveAll(m => !m || !m.GetBody() || !m.GetBody().healthComponent.alive) > 0)
                roamCooldown = Mathf.Max(roamCooldown, 8f);

            // A roamer drifts in once any trainer has been in the patch.
            float near = float.MaxValue;
            foreach (var p in TrainerParty.All)
            {
                var b = (p && p.trainer) ? p.trainer.GetBody() : null;
                if (!b) continue;
                var d = b.footPosition - transform.position; d.y = 0;
                near = Mathf.Min(near, d.magnitude);
                if (d.magnitude < Radius && Mathf.Abs(b.footPosition.y - transform.position.y) < 4)
                    visited = true;
            }
            // near still at its maximum means no trainer had a body this pass.
            if (!visited || near == float.MaxValue) return;
            // One roamer per patch, cooldown elapsed, and fewer than 16 Roamer instances in total.
            if (roamers.Count >= 1 || roamCooldown > 0f || Roamer.Count >= 16) return;
            // In a safari the resident wild Pokemon wander through.
            bool inSafari = Safari.Active;
            var entry = inSafari ? Safari.PickEntry() : Pokedex.PickWild(Pokedex.CurrentTier(), null);
            if (entry == null) return;
            var off = Random.insideUnitCircle * Radius * 0.5f; // they walk the middle of the patch
            // Casts from 4 units above the patch down 12 units onto world geometry; with no hit
            // the spawn waits for the next one-second tick.
            if (!Physics.Raycast(transform.position + new Vector3(off.x, 4f, off.y), Vector3.down,
                                 out var hit, 12f, LayerIndex.world.mask)) return;
            var pos = hit.point + Vector3.up * 1f;
            var m = Encounters.SpawnWild(entry, pos, inSafari ? Safari.RollShiny() : Pokedex.RollShiny(), false);
            if (!m) return;
            if (inSafari)
            {
                Safari.Adopt(m, pos);
                roamers.Add(m);
                roamCooldown = 2f; // a steady stream of prizes while you hunt
                Shake();
                return;
            }
            var r = m.gameObject.AddComponent<Roamer>();
            r.patch = this;
            // Timid is taken from the species name; the Roamer component uses the flag.
            r.timid = Timid.Contains(entry.name);
            roamers.Add(m);
            // Four seconds before a replacement can spawn in an ordinary patch.
            roamCooldown = 4f;
            Shake();
        }

        // Species whose roamers are timid.
        static readonly HashSet<string> Timid = new()
        { "Pidgey", "Rattata", "Caterpie", "Weedle", "Abra", "Oddish", "Paras", "Diglett", "Ponyta",
          "Eevee", "Chansey", "Exeggcute", "Spearow", "Doduo", "Nidoran F", "Nidoran M", "Meowth",
          "Vulpix", "Farfetch'd", "Ditto" };
        void OnEnable() => Active.Add(this);
        void OnDisable() => Active.Remove(this);

        /// <summary>
        /// Three dust puffs within 60% of the radius, up to 4.2 units out, plus a sway rustle; the
        /// puffs appear only on the server.
        /// </summary>
        public void Shake()
        {
            var dust = Fx.Find("GenericFootstepDust", "GenericHugeFootstepDust", "OmniImpactVFX");
            for (int i = 0; i < 3; i++)
                Fx.Play(dust, transform.position + Random.insideUnitSphere * Radius * 0.6f, 1.6f);
            var sway = GetComponent<GrassSway>();
            if (sway) sway.Rustle();
        }
        /// <summary>
        /// Encounter budget for this patch; roamers keep coming after it reaches zero.
        /// </summary>
        int encountersLeft = 4;
        /// <summary>
        /// Set to 18 seconds after each encounter.
        /// </summary>
        float cooldown;
        float checkTimer;
        /// <summary>
        /// Last sampled foot position per trainer body; a body's first sample counts as not moved,
        /// so the first check after entering never triggers.
        /// </summary>
        readonly Dictionary<CharacterBody, Vector3> lastPos = new();

        /// <summary>
        /// Three dust puffs at the trainer's feet, 0.25 seconds apart; if the trainer disappears
        /// midway, no encounter happens.
        /// </summary>
        IEnumerator Rustle(CharacterBody trainer)
        {
            var dust = Fx.Find("GenericFootstepDust", "GenericHugeFootstepDust", "OmniImpactVFX");
            for (int i = 0; i < 3 && trainer; i++)
            {
                Fx.Play(dust, trainer.footPosition + Random.insideUnitSphere * 1.5f, 1.5f);
                yield return new WaitForSeconds(0.25f);
            }
            if (trainer) Encounters.WildEncounter(trainer);
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            TickRoamers();
            if (encountersLeft <= 0) return;
            cooldown -= Time.fixedDeltaTime;
            checkTimer -= Time.fixedDeltaTime;
            if (checkTimer > 0f) return;
            checkTimer = 1f;
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                if (!pcmc || !TrainerSurvivor.IsTrainer(pcmc.master)) continue;
                var b = pcmc.master.GetBody();
                if (!b) continue;
                var pos = b.footPosition;
                bool moved = lastPos.TryGetValue(b, out var last) && (pos - last).sqrMagnitude > 1f;
                lastPos[b] = pos;
                var flat = pos - transform.position; flat.y = 0;
                if (flat.sqrMagnitude > Radius * Radius || Mathf.Abs(pos.y - transform.position.y) > 4) continue;
                // No encounter while the patch has a roamer or the trainer stood still.
                if (!moved || cooldown > 0f || roamers.Count > 0) continue;
                if (roamCooldown > 0f) continue; // one encounter a time
                // Rolled per trainer per check: a chance of 0.1 gives 10% each second a moving
                // trainer is inside.
                if (Random.value >= Plugin.GrassEncounterChance.Value) continue;
                if (Wild.AliveWild() >= Wild.Cap()) continue;
                StartCoroutine(Rustle(b));
                encountersLeft--;
                cooldown = 18f;
                // Only one trainer can trigger an encounter per check.
                break;
            }
        }
    }
}
