// Stand-in for Risk of Rain 2's RoR2.CharacterAI (BaseAI, AISkillDriver); the real game can't be had here.
// Monsters don't think: the AI only keeps a current enemy, picked through FindEnemyHurtBox.
using System.Linq;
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
        float retargetTimer;

        public CharacterMaster master => cachedMaster ? cachedMaster : (cachedMaster = GetComponent<CharacterMaster>());
        public CharacterBody body => master ? master.GetBody() : null;

        void Awake() { skillDrivers = GetComponents<AISkillDriver>(); }

        void FixedUpdate()
        {
            var me = body;
            if (!me) return;
            enemyAttention -= Time.fixedDeltaTime;
            retargetTimer -= Time.fixedDeltaTime;
            if (retargetTimer > 0f) return;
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
