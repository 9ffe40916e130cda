using RoR2;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    /// <summary>
    /// Moveset for a partner: up to four ranged moves, picked automatically while it fights.
    /// </summary>
    public class PartnerMoves : MonoBehaviour
    {
        public TrainerParty party;
        public PartyMember member;
        readonly float[] readyAt = new float[4];
        int last = -1;
        private CharacterMaster master;
        float globalReady, announceReady;
        /// <summary>Per-slot cooldown length, for the HUD readiness bars.</summary>
        readonly float[] cdLength = { 1f, 1f, 1f, 1f };
        /// <summary>Transform target: while set, the partner plays as this dex.</summary>
        public string overrideDex;
        public bool finishing;

        void Awake()
        {
            master = GetComponent<CharacterMaster>();
            // Holds off all moves for 1.5 s after spawning.
            globalReady = Time.time + 1.5f;
        }

        /// <summary>The active moveset — the transform target if set, else the assigned mon.</summary>
        Moves.Moveset Set => Moves.SetFor(overrideDex ?? member?.dex);

        /// <summary>Pause for seconds (counter freeze, sleep, confusion).</summary>
        public void Rest(float seconds) => globalReady = Mathf.Max(globalReady, Time.time + seconds);

        /// <summary>How recovered a move is as a 0..1 fraction (1 = ready) for the HUD readiness bars.</summary>
        public float ReadyFraction(int i)
        {
            if (i < 0 || i > 3) return 1f;
            float left = readyAt[i] - Time.time;
            // The 0.01 floor avoids dividing by zero for a zero-length cooldown. For example, an 8
            // s cooldown with 2 s left gives 0.75.
            return left <= 0f ? 1f : Mathf.Clamp01(1f - left / Mathf.Max(0.01f, cdLength[i]));
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active || member == null || !master) return;
            var body = master.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            float now = Time.time;
            if (now < globalReady || finishing) return;
            var target = FindTarget(body);
            var set = Set;
            int pick = -1;
            // An out-of-range priority is clamped into the moveset. With an empty moveset, Usable
            // rejects any slot, so pick stays -1.
            int intent = Mathf.Clamp(member.priority, 0, set.moves.Length - 1);
            if (Usable(intent, body, target, now)) pick = intent;
            else
            {
                // Fallback picks randomly among usable slots other than the one just used, so it
                // avoids back-to-back repeats. The priority slot is exempt because it is tried
                // first. With a single move, it can then only fire through the priority check.
                var options = Enumerable.Range(0, set.moves.Length).Where(i => i != last && Usable(i, body, target, now)).ToList();
                if (options.Count > 0) pick = options[Random.Range(0, options.Count)];
            }
            // When nothing is usable, wait 0.25 s before re-evaluating instead of scanning on
            // every physics step.
            if (pick >= 0) Use(pick, body, target, false);
            else globalReady = now + 0.25f;
        }

        /// <summary>
        /// The finishing blow — keyed to the partner's type(s), falling back to Hyper Beam.
        /// A huge scaled-up hit with its own cinematic; unlocks at Lv. 15.
        /// </summary>
        static readonly Dictionary<string, string> PowerMove = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Normal", "Hyper Beam" }, { "Fire", "Fire Blast" }, { "Water", "Hydro Pump" },
            { "Electric", "Thunder" }, { "Grass", "Solar Beam" }, { "Ice", "Blizzard" },
            { "Fighting", "High Jump Kick" }, { "Poison", "Sludge Bomb" }, { "Ground", "Earthquake" },
            { "Flying", "Sky Attack" }, { "Psychic", "Psychic" }, { "Bug", "Bug Buzz" },
            { "Rock", "Stone Edge" }, { "Dragon", "Outrage" }, { "Steel", "Iron Tail" },
            { "Fairy", "Moonblast" }, { "Ghost", "Hyper Beam" }, { "Dark", "Hyper Beam" }
        };

        /// <summary>The partner's type-appropriate power move, or Hyper Beam if none matches.</summary>
        static Moves.MoveDef PowerMoveFor(string[] types)
        {
            if (types != null)
                foreach (string t in types)
                    if (t != null && PowerMove.TryGetValue(t.Trim(), out string nm) && Moves.ByName.TryGetValue(nm, out var m)) return m;
            // Returns null if Hyper Beam itself is unknown, and UseFinisher then declines.
            return Moves.ByName.TryGetValue("Hyper Beam", out var neutral) ? neutral : null;
        }

        public bool UseFinisher(CharacterBody target)
        {
            if (member == null || !master) return false;
            var body = master.GetBody();
            if (!body || !body.healthComponent || !body.healthComponent.alive) return false;
            var set = Set;
            if (member.level < 15)
            {
                Plugin.Say($"<color=#aaaaaa>{member.DisplayName} isn't experienced enough for a finisher yet (needs Lv. 15).</color>");
                return false;
            }
            var mv = PowerMoveFor(set.types);
            if (mv == null) return false;
            // A given target is kept unless it is gone or hands-off. Otherwise the partner's own
            // search runs, and it may return null.
            target = target && !Weaken.HandsOff(target) ? target : FindTarget(body);
            // Power grows with level; legendaries and fully-evolved base forms get an extra bump.
            Pokedex.Entry data = Pokedex.Get(member.dex);
            // Level scales from 0.7 to 1.3 and is capped at level 100, e.g. Lv. 15 gives 0.79 and
            // Lv. 50 gives 1.0. The legendary and base-form bonuses never stack; legendary wins.
            float powerScale = 0.7f + 0.6f * Mathf.Clamp01(member.level / 100f);
            if (data != null && data.legendary) powerScale *= 1.25f;
            else if (data != null && string.IsNullOrEmpty(data.evolvesInto) && data.isBaseForm) powerScale *= 1.15f;
            // A new MoveDef is built so the shared definition in Moves keeps its power.
            // FinisherPower below 1 counts as 1. For example, power 120 at Lv. 100 for a legendary
            // gives 120 × 1.625 = 195.
            var scaled = new Moves.MoveDef { name = mv.name, type = mv.type, shape = mv.shape, cooldown = mv.cooldown,
                power = Mathf.RoundToInt(mv.power * Mathf.Max(1f, Plugin.FinisherPower.Value) * powerScale) };
            MoveFxMsg.PlaySpecial("__finisher", mv.type + "|" + mv.name, body);  // name rides in detail
            Cry.Server(body, Cry.Kind.Name, 1f);
            Voice.Say("stadium.finisher", 1f, true, Voice.OwnerOf(body));
            Plugin.Say($"<color=#ffd24d><size=115%>{member.DisplayName.ToUpperInvariant()} unleashed {mv.name.ToUpperInvariant()}!</size></color>");
            // Blocks ordinary moves through the 0.6 s build-up; after that the finishing flag
            // holds them.
            globalReady = Time.time + 1.5f;
            StartCoroutine(FinisherAfter(scaled, body, target));
            return true;
        }

        IEnumerator FinisherAfter(Moves.MoveDef mv, CharacterBody body, CharacterBody target)
        {
            yield return new WaitForSeconds(0.6f);  // let the build-up effect play first
            // The body may have been destroyed during the build-up wait.
            if (!body) yield break;
            finishing = true;
            // Types are read at execution time, so a transform that changes during the wait
            // changes the types used.
            MoveExec.Execute(mv, body, target, Set.types);
            yield return new WaitForSeconds(2.5f);  // the cinematic owns the body meanwhile
            finishing = false;                      // resume full AI
        }

        /// <summary>Fire the combat priority move NOW. Without a given target, the partner's own
        /// target search is used.</summary>
        public void UsePriorityNow(CharacterBody target)
        {
            if (member == null || !master) return;
            var body = master.GetBody();
            if (!body) return;
            int i = Mathf.Clamp(member.priority, 0, Set.moves.Length - 1);
            // Intent commands bypass shape safety filters (that's the player's call, as with Watch).
            if (Time.time < readyAt[i]) return;   // on cooldown: no cast
            Use(i, body, target ? target : FindTarget(body), true);
        }

        bool Usable(int i, CharacterBody body, CharacterBody target, float now)
        {
            var set = Set;
            if (i < 0 || i >= set.moves.Length || now < readyAt[i]) return false;
            var mv = set.moves[i];
            switch (mv.shape)
            {
                case "heal": return body.healthComponent.combinedHealthFraction < 0.6f;
                // Buff, splash and guard need only some target to exist, at any range.
                case "buff": return target;                // always ready to back a fight
                case "splash": return target;
                case "sleep": case "confuse": case "paralyze":
                    return target && Vector3.Distance(body.corePosition, target.corePosition) <= 32f && Status.CanAfflict(target, mv.shape);
                case "teleport":
                    return body.healthComponent.combinedHealthFraction < 0.5f
                        || (target && Vector3.Distance(body.corePosition, target.corePosition) < 7f);
                // Besides the 9 m range, this needs either low health or a 4% roll on each check.
                case "boom": return target && Vector3.Distance(body.corePosition, target.corePosition) < 9f
                    && (body.healthComponent.combinedHealthFraction < 0.35f || Random.value < 0.04f);
                case "guard": return target;
                case "seed": case "metronome": case "dig": case "fly":
                    return target && Vector3.Distance(body.corePosition, target.corePosition) <= 40f;
                // Not while already transformed, and only into a target that has a PokemonVisual.
                case "transform": return target && overrideDex == null && target.GetComponent<PokemonVisual>();
                case "ohko": return target && !target.isBoss && !target.isChampion && Vector3.Distance(body.corePosition, target.corePosition) <= 14f;
                default:
                    if (!target) return false;
                    float d = Vector3.Distance(body.corePosition, target.corePosition);
                    return mv.shape switch { "strike" => d <= 10f, "nova" => d <= MoveExec.NovaRadius(mv) + 2f, _ => d <= 65f };
            }
        }

        void Use(int i, CharacterBody body, CharacterBody target, bool commanded)
        {
            var mv = Set.moves[i];
            float now = Time.time;
            // cdLength stores the same scaled length, so the HUD fraction matches the real wait.
            // For example, cooldown 8 at scale 0.5 gives 4 s.
            readyAt[i] = now + mv.cooldown * Plugin.MoveCooldownScale.Value;
            cdLength[i] = mv.cooldown * Plugin.MoveCooldownScale.Value;
            globalReady = now + 1.2f;  // a short gap between ANY two moves, so they trickle out rather than fire in a burst
            last = i;
            float eff = MoveExec.Execute(mv, body, target, Set.types);
            if (!Plugin.AnnounceMoves.Value) return;
            // Only commanded moves, the priority move, non-neutral matchups and Splash are
            // announced.
            bool flavor = commanded || i == member.priority || eff != 1f || mv.shape == "splash";
            // A line blocked by the 3 s limit is dropped, not queued.
            if (!flavor || now < announceReady) return;
            announceReady = now + 3f;  // rate-limit the readout
            string line = $"{member.DisplayName} used {mv.name}!";
            if (mv.shape == "splash") line += " But nothing happened!";
            else if (target && eff == 0f) line += $" It doesn't affect {target.GetDisplayName()}...";
            else if (eff >= 2f) line += " <color=#ff9933>It's super effective!</color>";
            else if (eff > 0f && eff < 1f) line += " <color=#999999>It's not very effective...</color>";
            Plugin.Say(line);
        }

        /// <summary>
        /// The party's marked target first, then the AI's current enemy, then the nearest visible
        /// enemy; hands-off entities are skipped.
        /// </summary>
        private CharacterBody FindTarget(CharacterBody body)
        {
            // The marked target is checked with HandsOff, while the AI enemy and the search use
            // HandsOffAuto.
            if (party && party.markedTarget && party.markedTarget.healthComponent &&
                party.markedTarget.healthComponent.alive && !Weaken.HandsOff(party.markedTarget))
                return party.markedTarget;
            // The first BaseAI with a live, allowed enemy wins.
            foreach (var ai in GetComponents<RoR2.CharacterAI.BaseAI>())
            {
                var go = ai.currentEnemy?.gameObject;
                var b = go ? go.GetComponent<CharacterBody>() : null;
                if (b && b.healthComponent && b.healthComponent.alive && !Weaken.HandsOffAuto(b)) return b;
            }
            var search = new BullseyeSearch
            {
                searchOrigin = body.corePosition, maxDistanceFilter = 45f,
                teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent.teamIndex),
                sortMode = BullseyeSearch.SortMode.Distance, filterByLoS = true
            };
            search.RefreshCandidates();
            // Results are sorted by distance, so this is the nearest enemy within 45 m in line of
            // sight.
            var hit = search.GetResults().FirstOrDefault(h => h && h.healthComponent && !Weaken.HandsOffAuto(h.healthComponent.body));
            return hit && hit.healthComponent ? hit.healthComponent.body : null;
        }
    }
}
