using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    // Placed on an adopted pokemon. It shadows its trainer like a bodyguard (BaseAI pointed
    // at the trainer) but keeps its own brain: it looks after its trainer by doing what a
    // player's minion does — hitting whatever last dealt its master damage and whatever
    // threatens the master. If its trainer has marked a target, it prioritises that.
    public class Bodyguard : MonoBehaviour
    {
        /// <summary>
        /// The adopted pokemon's own BaseAI gets its leader repointed here every tick, and its
        /// target is chosen on a 0.4 s cycle.
        /// </summary>
        public CharacterMaster trainer;

        CharacterMaster master;
        BaseAI ai;
        bool driversSet;
        float thinkTimer;
        float stuckTimer;
        float stuckCheck;
        float nextTeleport;
        AISkillDriver runBackDriver;
        float blockedFor;             // seconds continuously being in the way of walking
        int unstickSide = 1;
        public static int Unsticks;
        public static int Teleports;
        Vector3 lastPos;

        void Awake()
        {
            master = GetComponent<CharacterMaster>();
            ai = GetComponent<BaseAI>();
        }

        // Stuck: leap sideways off whatever we're standing on to get clear.
        void Unstick(CharacterBody me)
        {
            Vector3 f = me.inputBank ? me.inputBank.moveVector : me.transform.forward;
            f.y = 0;
            if (f.sqrMagnitude < 0.01f) f = me.transform.forward;
            f.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, f) * unstickSide;
            // If a wall lies within 4 m on the chosen side, leap the other way instead.
            if (Physics.Raycast(me.corePosition, side, 4f, RoR2.LayerIndex.world.mask)) side = -side;
            // Alternate sides on each unstick, so repeated unsticks don't keep throwing it into
            // the same spot.
            unstickSide = -unstickSide;
            // A proper leap: off the deck with forward momentum, never just a straight-up pop.
            Vector3 boost = side * 9f + f * 3f + Vector3.up * 13f;
            try
            {
                if (me.characterMotor)
                {
                    // Ungrounding first stops the grounded motor from snapping it straight back
                    // onto the floor, so the leap velocity takes effect.
                    me.characterMotor.Motor.ForceUnground(0.1f);
                    me.characterMotor.velocity = boost;
                }
                else if (me.rigidbody)
                    me.rigidbody.velocity = boost * 0.8f;
            }
            catch { }
            Unsticks++;
        }

        void FixedUpdate()
        {
            // This runs only on the server, and only while master, AI and trainer all exist.
            if (!NetworkServer.active || !master || !ai || !trainer) return;
            CharacterBody me = master.GetBody();
            CharacterBody trainerBody = trainer.GetBody();
            if (!me || !trainerBody) return;

            // Drivers are added once, on the first tick when both bodies exist.
            if (!driversSet)
            {
                AddDrivers();
                driversSet = true;
            }

            // The leader is re-set whenever the trainer's body object changes, so the follow
            // drivers always chase the current body.
            if (ai.leader.gameObject != trainerBody.gameObject)
                ai.leader.gameObject = trainerBody.gameObject;

            float dist = Vector3.Distance(me.corePosition, trainerBody.corePosition);

            // Stuck: pushing towards the trainer but barely moving → blast it clear.
            stuckCheck += Time.fixedDeltaTime;
            // Movement is sampled over one-second windows, so stuckTimer and blockedFor count
            // whole seconds.
            if (stuckCheck >= 1f)
            {
                stuckCheck = 0f;
                bool pushing = me.inputBank && me.inputBank.moveVector.sqrMagnitude > 0.05f;
                // The far-away line follows the run-back driver's distance, which widens 2.5x
                // while the trainer's mark is near.
                bool farAway = dist > (runBackDriver ? runBackDriver.minDistance : Plugin.LeashDistance.Value);
                // Being slow only counts while the AI is pushing; standing still on purpose never
                // counts as stuck.
                bool slow = pushing && Vector3.Distance(me.corePosition, lastPos) < 1f;
                stuckTimer = (farAway && slow) ? stuckTimer + 1f : 0f;
                // Blocked for a while (pushed against a wall, corner or its own body): pop it
                // clear and lift it out of the way so it can get back into the fight.
                if (slow) { blockedFor += 1f; if (blockedFor >= 2f && (int)blockedFor % 2 == 0) Unstick(me); }
                else blockedFor = 0f;
                lastPos = me.corePosition;
            }

            // Pull them back only as a LAST resort — when they've drifted far off, are visibly
            // stuck far away, or have fallen away into the pit — and warp close.
            float teleportDist = Mathf.Max(Plugin.TeleportDistance.Value, (runBackDriver ? runBackDriver.minDistance : 0f) + 15f);
            // With a leash of 20 widened to 50, a warp needs at least 65 m, so a widened leash
            // never triggers it at once.
            bool fellAway = me.corePosition.y < trainerBody.corePosition.y - 25f;
            if (Time.time > nextTeleport && (dist > teleportDist || stuckTimer >= 6f || fellAway))
            {
                // Land 2.5 m to a random side of the trainer and 1.5 m behind.
                Vector3 offset = trainerBody.transform.right * (Random.value < 0.5f ? -2.5f : 2.5f) - trainerBody.transform.forward * 1.5f;
                Vector3 dest = Plugin.GroundAt(trainerBody.footPosition + offset);
                // Never travel into a different storey (e.g. back up the stairs to the way-back).
                if (Mathf.Abs(dest.y - trainerBody.footPosition.y) > 2.5f) dest = trainerBody.footPosition;
                // Lift it half a metre so it doesn't land inside the ground.
                TeleportHelper.TeleportBody(me, dest + Vector3.up * 0.5f, false);
                stuckTimer = 0f;
                // Warps are at least 4 s apart. lastPos moves to the landing point so the jump
                // doesn't count as movement in the next stuck check.
                nextTeleport = Time.time + 4f;
                lastPos = dest;
                Teleports++;
            }

            // Anything hands off is dropped — don't keep fighting it.
            CharacterBody target = ai.currentEnemy.characterBody;
            // Checked on every tick, not only on think ticks, so a hands-off target is dropped at
            // once.
            if (target && Weaken.HandsOffAuto(target))
            {
                ai.currentEnemy.Reset();
                ai.enemyAttention = 0f;
                // Zeroing the timer makes it pick a new target on this same tick.
                thinkTimer = 0f;
            }

            thinkTimer -= Time.fixedDeltaTime;
            if (thinkTimer > 0f) return;
            thinkTimer = 0.4f;
            PickTarget(me, trainerBody);
        }

        /// <summary>
        /// Priority order: the trainer's mark within 2.5r, a boss within 2r, whoever hit the
        /// trainer in the last 5 s within 1.5r, the current fight within r, and then the nearest
        /// enemy within r. If none qualifies, the enemy is cleared.
        /// </summary>
        void PickTarget(CharacterBody me, CharacterBody trainerBody)
        {
            float radius = Plugin.ProtectRadius.Value;

            CharacterBody aggressor = null;

            // If the trainer's current battle target is still alive and roughly at
            // hand, fight that — keep the trainer's target.
            var trainerParty = trainer.GetComponent<TrainerParty>();
            CharacterBody trainerTarget = trainerParty ? trainerParty.markedTarget : null;
            // The mark is tested with HandsOff, not the HandsOffAuto used for everything else.
            if (trainerTarget && Weaken.HandsOff(trainerTarget)) trainerTarget = null;
            bool nearbyTrainerTarget = trainerTarget && trainerTarget.healthComponent && trainerTarget.healthComponent.alive
                && Vector3.Distance(trainerTarget.corePosition, trainerBody.corePosition) < radius * 2.5f;

            // While the trainer's target is at hand, the pokemon may roam further to stay
            // with the battle.
            if (runBackDriver)
                runBackDriver.minDistance = nearbyTrainerTarget
                    ? Plugin.LeashDistance.Value * 2.5f
                    : Plugin.LeashDistance.Value;
            // The mark outranks everything, even a nearby boss.
            if (nearbyTrainerTarget)
            {
                if (ai.currentEnemy.gameObject != trainerTarget.gameObject)
                {
                    ai.currentEnemy.gameObject = trainerTarget.gameObject;
                    ai.currentEnemy.bestHurtBox = trainerTarget.mainHurtBox;
                }
                ai.enemyAttention = 1f;
                return;
            }

            // 1. Drop everything else and go for a nearby boss.
            CharacterBody nearBoss = CharacterBody.readOnlyInstancesList.FirstOrDefault(b =>
                b && (b.isBoss || b.isChampion) && b.healthComponent && b.healthComponent.alive
                && b.teamComponent && b.teamComponent.teamIndex != TeamIndex.Player
                && !Weaken.HandsOffAuto(b)
                && Vector3.Distance(b.corePosition, trainerBody.corePosition) < radius * 2f);
            if (nearBoss)
            {
                if (ai.currentEnemy.gameObject != nearBoss.gameObject)
                {
                    ai.currentEnemy.gameObject = nearBoss.gameObject;
                    ai.currentEnemy.bestHurtBox = nearBoss.mainHurtBox;
                }
                ai.enemyAttention = 1f;
                return;
            }

            // 2. Did something attack its trainer? Help its trainer right back.
            var health = trainerBody.healthComponent;
            GameObject lastAttacker = health ? health.lastHitAttacker : null;
            var ac = lastAttacker ? lastAttacker.GetComponent<CharacterBody>() : null;
            if (ac && ac.healthComponent && ac.healthComponent.alive && ac.teamComponent
                && ac.teamComponent.teamIndex != trainerBody.teamComponent.teamIndex
                && health.timeSinceLastHit < 5f && !Weaken.HandsOffAuto(ac)
                && Vector3.Distance(ac.corePosition, trainerBody.corePosition) < radius * 1.5f)
                aggressor = ac;

            // Stick with a fight already in progress.
            CharacterBody current = ai.currentEnemy.characterBody;
            if (current && Weaken.HandsOffAuto(current)) current = null;
            // A fresh attacker on the trainer overrides the fight already in progress.
            if (!aggressor && current && current.healthComponent && current.healthComponent.alive
                && Vector3.Distance(current.corePosition, trainerBody.corePosition) < radius)
                return;

            if (!aggressor)
            {
                // Line of sight is off, so enemies behind walls still count. The search is centred
                // on the trainer, not on the pokemon.
                var search = new BullseyeSearch
                {
                    searchOrigin = trainerBody.corePosition,
                    maxDistanceFilter = radius,
                    teamMaskFilter = TeamMask.GetEnemyTeams(trainerBody.teamComponent.teamIndex),
                    sortMode = BullseyeSearch.SortMode.Distance,
                    filterByLoS = false
                };
                search.RefreshCandidates();
                var hit = search.GetResults()
                    .FirstOrDefault(h => h && h.healthComponent && h.healthComponent.alive
                        && !Weaken.HandsOffAuto(h.healthComponent.body));
                aggressor = hit ? hit.healthComponent.body : null;
            }

            if (aggressor)
            {
                if (ai.currentEnemy.gameObject != aggressor.gameObject)
                {
                    ai.currentEnemy.gameObject = aggressor.gameObject;
                    ai.currentEnemy.bestHurtBox = aggressor.mainHurtBox;
                }
                ai.enemyAttention = 1f;
            }
            else if (ai.currentEnemy.gameObject)
            {
                // With nothing to fight, the enemy is cleared so the follow drivers take over.
                ai.currentEnemy.Reset();
            }
        }

        void AddDrivers()
        {
            // Drivers are tried in list order. Run-back comes first so it overrides combat past
            // the leash. Follow and hold come last and apply only when no combat driver does.
            var runBack = runBackDriver = MakeDriver("PT_ReturnToTrainer", Plugin.LeashDistance.Value, float.PositiveInfinity, true, AISkillDriver.MovementType.ChaseMoveTarget);
            var follow = MakeDriver("PT_FollowTrainer", 6f, float.PositiveInfinity, false, AISkillDriver.MovementType.ChaseMoveTarget);
            var hold = MakeDriver("PT_StayByTrainer", 0f, 6f, false, AISkillDriver.MovementType.Stop);

            // Drop any earlier PT_ drivers, keep the body's own combat drivers.
            var combat = ai.skillDrivers.Where(d => d && !d.customName.StartsWith("PT_")).ToArray();
            ai.skillDrivers = new[] { runBack }
                .Concat(combat)
                .Concat(new[] { follow, hold })
                .ToArray();
        }

        AISkillDriver MakeDriver(string name, float minDist, float maxDist, bool sprint, AISkillDriver.MovementType move)
        {
            var d = gameObject.AddComponent<AISkillDriver>();
            d.customName = name;
            d.skillSlot = SkillSlot.None;
            d.requireSkillReady = false;
            d.moveTargetType = AISkillDriver.TargetType.CurrentLeader;
            d.minDistance = minDist;
            d.maxDistance = maxDist;
            d.movementType = move;
            d.aimType = AISkillDriver.AimType.MoveDirection;
            d.shouldSprint = sprint;
            d.moveInputScale = 1f;
            d.ignoreNodeGraph = false;
            d.driverUpdateTimerOverride = 0.3f;
            // Open-ended health bounds mean a driver is never skipped over anyone's health.
            d.minUserHealthFraction = float.NegativeInfinity;
            d.maxUserHealthFraction = float.PositiveInfinity;
            d.minTargetHealthFraction = float.NegativeInfinity;
            d.maxTargetHealthFraction = float.PositiveInfinity;
            // -1 lets a driver be selected any number of times.
            d.maxTimesSelected = -1;
            return d;
        }
    }
}
