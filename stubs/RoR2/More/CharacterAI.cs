// Stand-in for Risk of Rain 2's RoR2.CharacterAI (BaseAI, AISkillDriver); the real game can't be had here.
// The AI keeps a current enemy, picked through FindEnemyHurtBox, and each fixed step does what its first fitting
// skill driver says: walks its body straight at, around or away from the driver's target, aims, and uses the skill.
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            GameObject go;
            public HurtBox bestHurtBox;
            public CharacterBody characterBody { get; private set; }

            public GameObject gameObject
            {
                get => go ? go : null;
                set { go = value; characterBody = value ? value.GetComponent<CharacterBody>() : null; }
            }

            public void Reset() { gameObject = null; bestHurtBox = null; }
        }

        // Each AI keeps its own targets; a copy of a prefab doesn't share them.
        [System.NonSerialized] public Target currentEnemy = new Target();
        [System.NonSerialized] public Target leader = new Target();
        public float enemyAttention;
        public AISkillDriver[] skillDrivers = new AISkillDriver[0];
        CharacterMaster cachedMaster;
        float retargetTimer, attackTimer;

        public CharacterMaster master => cachedMaster ? cachedMaster : (cachedMaster = GetComponent<CharacterMaster>());
        public CharacterBody body => master ? master.GetBody() : null;

        void Awake() { skillDrivers = GetComponents<AISkillDriver>(); }

        void FixedUpdate()
        {
            var me = body;
            if (!me) return;
            enemyAttention -= Time.fixedDeltaTime;
            retargetTimer -= Time.fixedDeltaTime;
            attackTimer -= Time.fixedDeltaTime;
            if (retargetTimer <= 0f) Retarget();
            Drive(me);
        }

        void Retarget()
        {
            retargetTimer = 0.5f;
            var cur = currentEnemy.characterBody;
            bool curAlive = cur && cur.healthComponent && cur.healthComponent.alive;
            if (curAlive && enemyAttention > 0f) return;
            var hb = FindEnemyHurtBox(60f, true, true);
            if (hb && hb.healthComponent)
            {
                currentEnemy.gameObject = hb.healthComponent.gameObject;
                currentEnemy.bestHurtBox = hb;
            }
            else if (!curAlive) currentEnemy.Reset();
        }

        /// <summary>
        /// Only CurrentEnemy and CurrentLeader give a target. A driver set to
        /// NearestFriendlyInSkillRange or Custom gets null, and Holds then rejects it, while the
        /// game's BaseAI searches for those targets.
        /// </summary>
        CharacterBody TargetOf(AISkillDriver d) => d.moveTargetType == AISkillDriver.TargetType.CurrentEnemy ? currentEnemy.characterBody
            : d.moveTargetType == AISkillDriver.TargetType.CurrentLeader ? leader.characterBody : null;

        static float HealthFraction(CharacterBody b) => b.healthComponent.combinedHealthFraction;

        GenericSkill SkillIn(CharacterBody me, SkillSlot slot)
        {
            var sl = me.skillLocator;
            return !sl ? null : slot == SkillSlot.Primary ? sl.primary : slot == SkillSlot.Secondary ? sl.secondary
                : slot == SkillSlot.Utility ? sl.utility : slot == SkillSlot.Special ? sl.special : null;
        }

        // A skill with a definition is ready when it can run; a monster's own attack when its last one is over.
        bool Ready(CharacterBody me, SkillSlot slot)
        {
            var skill = SkillIn(me, slot);
            return skill && skill.skillDef ? skill.CanExecute() : attackTimer <= 0f;
        }

        bool Holds(AISkillDriver d, CharacterBody me, CharacterBody target)
        {
            if (!target || !target.healthComponent.alive) return false;
            float dist = Vector3.Distance(me.corePosition, target.corePosition);
            return dist >= d.minDistance && dist <= d.maxDistance
                && HealthFraction(me) >= d.minUserHealthFraction && HealthFraction(me) <= d.maxUserHealthFraction
                && HealthFraction(target) >= d.minTargetHealthFraction && HealthFraction(target) <= d.maxTargetHealthFraction
                && (!d.requireSkillReady || d.skillSlot == SkillSlot.None || Ready(me, d.skillSlot));
        }

        // The body moves and uses skills as its input bank says, as the player's does; a stunned or dead body doesn't.
        void Drive(CharacterBody me)
        {
            var ib = me.inputBank;
            if (!ib) return;
            var machine = EntityStateMachine.FindByCustomName(me.gameObject, "Body");
            bool free = me.healthComponent.alive && (!machine || machine.state is GenericCharacterMain);
            AISkillDriver driver = null;
            CharacterBody target = null;
            // The first driver whose conditions hold is picked anew on every step, and
            // maxTimesSelected, driverUpdateTimerOverride and ignoreNodeGraph are never read. The
            // game instead counts how often a driver is selected, keeps a chosen driver until its
            // update timer runs out and paths over the node graph.
            if (free)
                foreach (var d in skillDrivers)
                    if (d && Holds(d, me, target = TargetOf(d))) { driver = d; break; }
            var slot = driver ? driver.skillSlot : SkillSlot.None;
            ib.skill1.PushState(slot == SkillSlot.Primary);
            ib.skill2.PushState(slot == SkillSlot.Secondary);
            ib.skill3.PushState(slot == SkillSlot.Utility);
            ib.skill4.PushState(slot == SkillSlot.Special);
            ib.moveVector = Vector3.zero;
            if (!driver) { me.isSprinting = false; return; }

            Vector3 to = target.corePosition - me.corePosition;
            to.y = 0f;
            to = to.sqrMagnitude > 0.01f ? to.normalized : Vector3.zero;
            Vector3 move = driver.movementType == AISkillDriver.MovementType.ChaseMoveTarget ? to
                : driver.movementType == AISkillDriver.MovementType.FleeMoveTarget ? -to
                : driver.movementType == AISkillDriver.MovementType.StrafeMovetarget ? Vector3.Cross(Vector3.up, to) : Vector3.zero;
            ib.moveVector = move * driver.moveInputScale;
            me.isSprinting = driver.shouldSprint && move != Vector3.zero;

            var enemy = currentEnemy.characterBody;
            var aimAt = driver.aimType == AISkillDriver.AimType.AtMoveTarget ? target
                : driver.aimType == AISkillDriver.AimType.AtCurrentEnemy ? enemy
                : driver.aimType == AISkillDriver.AimType.AtCurrentLeader ? leader.characterBody : null;
            if (aimAt) ib.aimDirection = (aimAt.corePosition - ib.aimOrigin).normalized;
            else if (driver.aimType == AISkillDriver.AimType.MoveDirection && move != Vector3.zero) ib.aimDirection = move;

            // A slot with a skill runs it from the pressed button; a monster's own attack hits its current enemy here.
            var skill = SkillIn(me, slot);
            if (slot == SkillSlot.None || (skill && skill.skillDef) || attackTimer > 0f || target != enemy) return;
            attackTimer = 1f / me.attackSpeed;
            enemy.healthComponent.TakeDamage(new DamageInfo
            {
                attacker = me.gameObject, inflictor = me.gameObject, damage = me.damage, position = enemy.corePosition,
            });
        }

        public HurtBox FindEnemyHurtBox(float maxDistance, bool full360Vision, bool filterByLoS)
            => On.RoR2.CharacterAI.BaseAI.RunFindEnemyHurtBox(OrigFindEnemyHurtBox, this, maxDistance, full360Vision, filterByLoS);

        static HurtBox OrigFindEnemyHurtBox(BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS)
        {
            var me = self.body;
            if (!me || !me.teamComponent) return null;
            var search = new BullseyeSearch
            {
                viewer = me,
                teamMaskFilter = TeamMask.GetEnemyTeams(me.teamComponent.teamIndex),
                sortMode = BullseyeSearch.SortMode.Distance,
                maxDistanceFilter = maxDistance,
                maxAngleFilter = full360Vision ? 180f : 90f,
                filterByLoS = filterByLoS,
                searchOrigin = me.inputBank ? me.inputBank.aimOrigin : me.corePosition,
                searchDirection = me.inputBank ? me.inputBank.aimDirection : me.transform.forward,
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(me.gameObject);
            return search.GetResults().FirstOrDefault();
        }
    }

    public class AISkillDriver : MonoBehaviour
    {
        public enum TargetType { CurrentEnemy, NearestFriendlyInSkillRange, CurrentLeader, Custom }
        public enum MovementType { Stop, ChaseMoveTarget, StrafeMovetarget, FleeMoveTarget }
        public enum AimType { None, AtMoveTarget, AtCurrentEnemy, AtCurrentLeader, MoveDirection }

        public string customName;
        public SkillSlot skillSlot;
        public bool requireSkillReady;
        public TargetType moveTargetType;
        public float minDistance;
        public float maxDistance = float.PositiveInfinity;
        public MovementType movementType;
        public AimType aimType;
        public bool shouldSprint;
        public float moveInputScale = 1f;
        public bool ignoreNodeGraph;
        public float driverUpdateTimerOverride = -1f;
        public float minUserHealthFraction = float.NegativeInfinity;
        public float maxUserHealthFraction = float.PositiveInfinity;
        public float minTargetHealthFraction = float.NegativeInfinity;
        public float maxTargetHealthFraction = float.PositiveInfinity;
        public int maxTimesSelected = -1;
    }
}
