// Stand-in for Risk of Rain 2's searches and area damage (BullseyeSearch, SphereSearch, BlastAttack), orbs
// (RoR2.Orbs) and on-hit helpers (SetStateOnHurt, DeathRewards); the real game can't be had here.
// Everything runs over the live CharacterBody list; line of sight is not checked; orbs land at once.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    static class LiveBodies
    {
        public static IEnumerable<CharacterBody> Alive() => CharacterBody.readOnlyInstancesList
            .Where(b => b && b.healthComponent && b.healthComponent.alive && b.mainHurtBox).ToList();

        public static TeamIndex TeamOf(CharacterBody b) => b.teamComponent ? b.teamComponent.teamIndex : TeamIndex.None;
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public TeamMask teamMaskFilter = TeamMask.all;
        public SortMode sortMode = SortMode.Distance;
        public bool filterByLoS = true;
        List<HurtBox> candidates = new List<HurtBox>();

        float AngleTo(Vector3 p) => searchDirection == Vector3.zero ? 0f : Vector3.Angle(searchDirection, p - searchOrigin);

        public void RefreshCandidates()
        {
            var found = LiveBodies.Alive().Where(b =>
            {
                if (!teamMaskFilter.HasTeam(LiveBodies.TeamOf(b))) return false;
                float d = Vector3.Distance(searchOrigin, b.corePosition);
                return d >= minDistanceFilter && d <= maxDistanceFilter && AngleTo(b.corePosition) <= maxAngleFilter;
            });
            switch (sortMode)
            {
                case SortMode.Distance: found = found.OrderBy(b => Vector3.Distance(searchOrigin, b.corePosition)); break;
                case SortMode.Angle: found = found.OrderBy(b => AngleTo(b.corePosition)); break;
                case SortMode.DistanceAndAngle: found = found.OrderBy(b => Vector3.Distance(searchOrigin, b.corePosition) * (1f + AngleTo(b.corePosition) / 180f)); break;
            }
            candidates = found.Select(b => b.mainHurtBox).ToList();
        }

        public void FilterOutGameObject(GameObject go)
        {
            candidates.RemoveAll(h => !h || !h.healthComponent || h.healthComponent.gameObject == go);
        }

        public IEnumerable<HurtBox> GetResults() => candidates.Where(h => h);
    }

    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        List<HurtBox> candidates = new List<HurtBox>();

        /// <summary>
        /// Each live body whose core position lies within the radius adds its main hurt box, and
        /// the mask is ignored. The game's SphereSearch instead overlaps colliders on that layer
        /// mask and can find several hurt boxes on one body.
        /// </summary>
        public SphereSearch RefreshCandidates()
        {
            candidates = LiveBodies.Alive().Where(b => Vector3.Distance(origin, b.corePosition) <= radius)
                .Select(b => b.mainHurtBox).ToList();
            return this;
        }

        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask mask)
        {
            candidates.RemoveAll(h => !h.healthComponent || !mask.HasTeam(LiveBodies.TeamOf(h.healthComponent.body)));
            return this;
        }

        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities()
        {
            candidates = candidates.GroupBy(h => h.healthComponent).Select(g => g.First()).ToList();
            return this;
        }

        public HurtBox[] GetHurtBoxes() => candidates.ToArray();
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public enum LoSType { None, NearestHit }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public bool crit;
        public float procCoefficient = 1f;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public DamageColorIndex damageColorIndex;
        public AttackerFiltering attackerFiltering;
        public LoSType losType;

        // Damages every live body of another team within the radius.
        public void Fire()
        {
            foreach (var b in LiveBodies.Alive())
            {
                if (LiveBodies.TeamOf(b) == teamIndex) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && attacker && b.gameObject == attacker) continue;
                float d = Vector3.Distance(position, b.corePosition);
                if (d > radius) continue;
                float t = radius > 0f ? d / radius : 0f;
                float scale = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(t)
                    : falloffModel == FalloffModel.SweetSpot ? (t > 0.5f ? 0.5f : 1f) : 1f;
                b.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = attacker,
                    inflictor = inflictor,
                    damage = baseDamage * scale,
                    crit = crit,
                    position = b.corePosition,
                    force = (b.corePosition - position).normalized * baseForce * scale,
                    procCoefficient = procCoefficient,
                    damageColorIndex = damageColorIndex,
                });
            }
        }
    }

    // Stuns by putting the body's state machine into a stand-still state.
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public bool canBeStunned = true;

        class Stunned : EntityStates.BaseState
        {
            public float duration;
            public override void FixedUpdate()
            {
                base.FixedUpdate();
                if (inputBank) inputBank.moveVector = Vector3.zero;
                if (fixedAge >= duration) outer.SetNextStateToMain();
            }
            public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Stun;
        }

        EntityStateMachine Machine => targetStateMachine ? targetStateMachine : EntityStateMachine.FindByCustomName(gameObject, "Body");

        public void SetStun(float duration)
        {
            var machine = Machine;
            if (machine) machine.SetInterruptState(new Stunned { duration = duration }, InterruptPriority.Stun);
        }

        // Ends a stun early.
        public void Cleanse()
        {
            var machine = Machine;
            if (machine && machine.state is Stunned) machine.SetNextStateToMain();
        }
    }

    /// <summary>
    /// These fields only hold the amounts: nothing here pays out gold or experience when the body
    /// dies, which the game's DeathRewards does on a kill on the server.
    /// </summary>
    public class DeathRewards : MonoBehaviour
    {
        public uint goldReward;
        public uint expReward;
    }
}

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        public abstract void OnArrival();
    }

    public class OrbManager
    {
        public static readonly OrbManager instance = new OrbManager();
        public void AddOrb(Orb orb) => orb.OnArrival();
    }

    // Hits its target, then bounces to the nearest unhit enemy in range.
    public class LightningOrb : Orb
    {
        public enum LightningType { Ukulele, Tesla, BFG, CrocoDisease, HuntressGlaive, Loader, RazorWire, LunarSeal }

        public float damageValue;
        public bool isCrit;
        public int bouncesRemaining;
        public TeamIndex teamIndex;
        public GameObject attacker;
        public float procCoefficient = 1f;
        public LightningType lightningType;
        public DamageColorIndex damageColorIndex;
        public float range = 20f;
        public List<HealthComponent> bouncedObjects;

        public override void OnArrival()
        {
            var hc = target ? target.healthComponent : null;
            if (!hc) return;
            hc.TakeDamage(new DamageInfo
            {
                attacker = attacker,
                inflictor = attacker,
                damage = damageValue,
                crit = isCrit,
                position = target.transform.position,
                procCoefficient = procCoefficient,
                damageColorIndex = damageColorIndex,
            });
            if (bouncesRemaining <= 0) return;
            bouncedObjects ??= new List<HealthComponent>();
            bouncedObjects.Add(hc);
            var search = new BullseyeSearch
            {
                searchOrigin = target.transform.position,
                maxDistanceFilter = range,
                teamMaskFilter = TeamMask.GetEnemyTeams(teamIndex),
                sortMode = BullseyeSearch.SortMode.Distance,
                filterByLoS = false,
            };
            search.RefreshCandidates();
            var next = search.GetResults().FirstOrDefault(h => h.healthComponent && !bouncedObjects.Contains(h.healthComponent));
            if (!next) return;
            var bounce = (LightningOrb)MemberwiseClone();
            bounce.origin = target.transform.position;
            bounce.target = next;
            bounce.bouncesRemaining = bouncesRemaining - 1;
            OrbManager.instance.AddOrb(bounce);
        }
    }
}
