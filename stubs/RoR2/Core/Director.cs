// Stand-in for Risk of Rain 2's directors, spawn cards, summoning and the teleporter (the real game can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.CharacterAI;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, ApproximateSimple, NearestNode, Random }
        public PlacementMode placementMode;
        public Transform spawnOnTarget;
        public Vector3? position;
        public float minDistance, maxDistance = 30f;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public TeamIndex? teamIndexOverride;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public bool sendOverNetwork;
        public HullClassification hullSize;
        public MapNodeGroup.GraphType nodeGraphType;
        public NodeFlags requiredFlags, forbiddenFlags;
        public int directorCreditCost;
        public bool occupyPosition;

        public virtual GameObject DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
        {
            var go = Instantiate(prefab, position, rotation);
            if (sendOverNetwork) NetworkServer.Spawn(go);
            return go;
        }
    }

    public class InteractableSpawnCard : SpawnCard
    {
        public bool orientToFloor;
        public bool skipSpawnWhenSacrificeArtifactEnabled;
    }

    public class CharacterSpawnCard : SpawnCard
    {
        public override GameObject DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
        {
            var master = new MasterSummon { masterPrefab = prefab, position = position, rotation = rotation, ignoreTeamMemberLimit = true, teamIndexOverride = request.teamIndexOverride }.Perform();
            return master ? master.gameObject : null;
        }
    }

    // Places spawn cards on the stage's flat ground.
    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        public static float stageRadius = 100f;

        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        /// <summary>
        /// Unlike the game's director, which picks a node from the stage's node graph to suit the
        /// card's hull size and node flags, this stub ignores those card fields and always places
        /// the spawn on the plane y = 0. Direct puts it at the centre, and Random puts it anywhere
        /// in a square of half-width stageRadius. Every other mode puts it at a random angle,
        /// between minDistance and maxDistance from the centre.
        /// </summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            var card = request.spawnCard;
            if (!card || !card.prefab) return null;
            var rule = request.placementRule ?? new DirectorPlacementRule();
            var rng = request.rng ?? new Xoroshiro128Plus((ulong)UnityEngine.Random.Range(1, int.MaxValue));
            Vector3 pos;
            Vector3 center = rule.spawnOnTarget ? rule.spawnOnTarget.position : rule.position ?? Vector3.zero;
            switch (rule.placementMode)
            {
                case DirectorPlacementRule.PlacementMode.Direct:
                    pos = center;
                    break;
                case DirectorPlacementRule.PlacementMode.Random:
                    pos = new Vector3(rng.RangeFloat(-stageRadius, stageRadius), 0f, rng.RangeFloat(-stageRadius, stageRadius));
                    break;
                default:
                    float angle = rng.RangeFloat(0f, 360f), dist = rng.RangeFloat(rule.minDistance, Mathf.Max(rule.minDistance, rule.maxDistance));
                    pos = center + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * dist;
                    break;
            }
            pos.y = 0f;
            return card.DoSpawn(pos, Quaternion.Euler(0f, rng.RangeFloat(0f, 360f), 0f), request);
        }
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public bool ignoreTeamMemberLimit;
        public TeamIndex? teamIndexOverride;
        public Inventory inventoryToCopy;
        public Func<ItemIndex, bool> inventoryItemCopyFilter;

        public CharacterMaster Perform()
        {
            if (!masterPrefab || !masterPrefab.GetComponent<CharacterMaster>()) return null;
            var summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            var go = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            var master = go.GetComponent<CharacterMaster>();
            master.teamIndex = teamIndexOverride ?? (summoner && summoner.teamComponent ? summoner.teamComponent.teamIndex : master.teamIndex);
            if (inventoryToCopy && master.inventory) master.inventory.CopyItemsFrom(inventoryToCopy, inventoryItemCopyFilter);
            if (summonerBodyObject)
                foreach (var ai in go.GetComponents<BaseAI>()) ai.leader.gameObject = summonerBodyObject;
            NetworkServer.Spawn(go);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    // Now and then brings a monster in near a player; a teleporter's boss director brings its boss once.
    public class CombatDirector : MonoBehaviour
    {
        public static string[] monsterMasters = { "LemurianMaster", "BeetleMaster", "WispMaster", "ImpMaster", "JellyfishMaster", "GolemMaster" };
        public static string[] bossMasters = { "BeetleQueenMaster", "TitanMaster", "VagrantMaster" };

        public float spawnInterval = 20f;
        public int maxMonsters = 4;
        public bool isBoss;
        public CharacterMaster spawnedBoss;
        float timer;

        void Awake() { timer = spawnInterval; }

        /// <summary>
        /// The game's combat director buys monsters with credits from its spawn cards. This stub
        /// instead waits spawnInterval seconds, and then it spawns one random name from
        /// monsterMasters 20 to 40 units from a random player's feet. It does so only while fewer
        /// than maxMonsters living bodies are on the Monster team.
        /// </summary>
        void FixedUpdate()
        {
            if (isBoss || !Run.instance) return;
            timer -= Time.fixedDeltaTime;
            if (timer > 0f) return;
            timer = spawnInterval;
            int alive = CharacterBody.readOnlyInstancesList.Count(b => b && b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Monster
                && b.healthComponent && b.healthComponent.alive);
            if (alive >= maxMonsters) return;
            var players = PlayerCharacterMasterController.instances.Select(p => p ? p.body : null).Where(b => b).ToList();
            if (players.Count == 0) return;
            var near = players[UnityEngine.Random.Range(0, players.Count)];
            Spawn(monsterMasters[UnityEngine.Random.Range(0, monsterMasters.Length)], near.footPosition, 20f, 40f);
        }

        internal CharacterMaster Spawn(string masterName, Vector3 around, float minDistance, float maxDistance)
        {
            var prefab = MasterCatalog.FindMasterPrefab(masterName);
            if (!prefab) return null;
            var dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            var pos = around + dir * UnityEngine.Random.Range(minDistance, maxDistance);
            pos.y = 0f;
            var master = new MasterSummon { masterPrefab = prefab, position = pos, rotation = Quaternion.LookRotation(-dir), teamIndexOverride = TeamIndex.Monster }.Perform();
            var rewards = master && master.GetBody() ? master.GetBody().GetComponent<DeathRewards>() : null;
            // The gold reward is the run's difficulty-scaled cost of 10, or of 60 for a boss, and
            // it is at least 1.
            if (rewards && Run.instance) rewards.goldReward = (uint)Mathf.Max(1, Run.instance.GetDifficultyScaledCost(isBoss ? 60 : 10));
            if (master && isBoss)
            {
                master.isBoss = true;
                spawnedBoss = master;
            }
            return master;
        }

        internal void SpawnBoss(Vector3 around)
        {
            if (enabled && !spawnedBoss) Spawn(bossMasters[UnityEngine.Random.Range(0, bossMasters.Length)], around, 15f, 25f);
        }
    }

    public class TeleporterInteraction : MonoBehaviour, IInteractable
    {
        public enum ActivationState { Idle, IdleToCharging, Charging, Charged, Finished }

        public static TeleporterInteraction instance { get; private set; }
        public static Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;
        public static Action<TeleporterInteraction> onTeleporterChargedGlobal;
        public static Action<TeleporterInteraction> onTeleporterFinishGlobal;

        public ActivationState activationState;
        public float chargeDuration = 90f;
        public float chargeFraction;
        public CombatDirector bossDirector;
        float finishedFor;

        public bool isIdle => activationState == ActivationState.Idle;
        public bool isCharging => activationState == ActivationState.Charging;
        public bool isCharged => activationState >= ActivationState.Charged;
        public bool isInFinalSequence => activationState == ActivationState.Finished;
        bool bossAlive => bossDirector && bossDirector.spawnedBoss && bossDirector.spawnedBoss.GetBody()
            && bossDirector.spawnedBoss.GetBody().healthComponent.alive;

        void Awake()
        {
            instance = this;
            bossDirector = gameObject.AddComponent<CombatDirector>();
            bossDirector.isBoss = true;
        }

        void OnDestroy() { if (instance == this) instance = null; }

        public string GetContextString(Interactor activator) => isIdle ? "Activate Teleporter...?" : "Enter Teleporter";
        public bool ShouldShowOnScanner() => true;

        public Interactability GetInteractability(Interactor activator) => On.RoR2.TeleporterInteraction.Call_GetInteractability(this, activator, GetInteractabilityCore);

        static Interactability GetInteractabilityCore(TeleporterInteraction self, Interactor activator)
        {
            switch (self.activationState)
            {
                case ActivationState.Idle: return Interactability.Available;
                case ActivationState.Charged: return self.bossAlive ? Interactability.ConditionsNotMet : Interactability.Available;
                default: return Interactability.Disabled;
            }
        }

        public void OnInteractionBegin(Interactor activator) => On.RoR2.TeleporterInteraction.Call_OnInteractionBegin(this, activator, OnInteractionBeginCore);

        static void OnInteractionBeginCore(TeleporterInteraction self, Interactor activator)
        {
            if (self.activationState == ActivationState.Idle)
            {
                self.activationState = ActivationState.Charging;
                Chat.AddMessage("<style=cEvent>The Teleporter is charging...</style>");
                onTeleporterBeginChargingGlobal?.Invoke(self);
                self.bossDirector.SpawnBoss(self.transform.position);
            }
            else if (self.activationState == ActivationState.Charged)
            {
                self.activationState = ActivationState.Finished;
                onTeleporterFinishGlobal?.Invoke(self);
            }
        }

        void FixedUpdate()
        {
            if (activationState == ActivationState.Charging)
            {
                // Charging ignores where the players are, while in the game the charge only
                // advances while players stand in the teleporter's zone. With a chargeDuration of
                // 90, each fixed step adds fixedDeltaTime / 90, so it is full after 90 seconds.
                chargeFraction = Mathf.Min(1f, chargeFraction + Time.fixedDeltaTime / chargeDuration);
                if (chargeFraction >= 1f)
                {
                    activationState = ActivationState.Charged;
                    Chat.AddMessage("<style=cEvent>The Teleporter has finished charging.</style>");
                    onTeleporterChargedGlobal?.Invoke(this);
                }
            }
            else if (activationState == ActivationState.Finished)
            {
                finishedFor += Time.fixedDeltaTime;
                // The second test makes NextStage run only on the one step where finishedFor first
                // reaches 2 seconds, not on every step after it.
                if (finishedFor >= 2f && finishedFor - Time.fixedDeltaTime < 2f) GameFlow.NextStage();
            }
        }
    }

    public static class TeleportHelper
    {
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfVehicle)
        {
            if (!body) return;
            body.transform.position = targetFootPosition + (body.corePosition - body.footPosition);
            if (body.characterMotor) body.characterMotor.velocity = Vector3.zero;
        }
    }
}
