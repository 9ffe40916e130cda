// Stand-in for Risk of Rain 2's run, stages, scenes and random numbers (the real game can't be had here).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard }
    public enum SceneType { Invalid = -1, Menu, Stage, Cutscene, Intermission, UntitledScene }

    // xoroshiro128+, seeded with splitmix64 as the game does.
    public class Xoroshiro128Plus
    {
        ulong s0, s1;

        public Xoroshiro128Plus(ulong seed)
        {
            ulong x = seed;
            s0 = SplitMix(ref x);
            s1 = SplitMix(ref x);
        }

        static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        static ulong RotL(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a;
                s0 = RotL(a, 55) ^ b ^ (b << 14);
                s1 = RotL(b, 36);
                return result;
            }
        }

        public uint nextUint => (uint)(nextUlong >> 32);
        public bool nextBool => (nextUlong & 1UL) != 0;
        public float nextNormalizedFloat => (nextUlong >> 40) * (1f / (1UL << 24));
        public float RangeFloat(float min, float max) => min + (max - min) * nextNormalizedFloat;
        public int RangeInt(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
    }

    public class GameEndingDef : ScriptableObject
    {
        public bool isWin;
        public string cachedName;

        internal static GameEndingDef Make(string name, bool win)
        {
            var def = CreateInstance<GameEndingDef>();
            def.name = def.cachedName = name;
            def.isWin = win;
            return def;
        }
    }

    public class RunReport
    {
        public GameEndingDef gameEnding;
        public int stageClearCount;
        public float runStopwatchValue;
        public string sceneName;
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public string baseSceneName => cachedName;
        public SceneType sceneType = SceneType.Stage;
        public string nameToken;
    }

    public static class SceneCatalog
    {
        static readonly Dictionary<string, SceneDef> defs = new Dictionary<string, SceneDef>();
        static readonly Dictionary<string, SceneType> kinds = new Dictionary<string, SceneType>
        {
            { "title", SceneType.Menu }, { "lobby", SceneType.Menu }, { "splash", SceneType.Menu }, { "intro", SceneType.Cutscene },
            { "outro", SceneType.Cutscene }, { "bazaar", SceneType.Intermission }, { "arena", SceneType.Intermission },
        };

        public static SceneDef mostRecentSceneDef { get; internal set; }

        // Any scene name is known: a stage unless it is one of the menus or intermissions.
        public static SceneDef FindSceneDef(string name)
        {
            // Any name gives a SceneDef. It is made and cached on first use, with a MAP_..._TITLE
            // token built from the name and a type from the table above. The game's catalog
            // instead returns null for a scene name it doesn't hold.
            if (!defs.TryGetValue(name, out var def) || !def)
            {
                def = ScriptableObject.CreateInstance<SceneDef>();
                def.name = def.cachedName = name;
                def.nameToken = "MAP_" + name.ToUpperInvariant() + "_TITLE";
                def.sceneType = kinds.TryGetValue(name, out var k) ? k : SceneType.Stage;
                defs[name] = def;
            }
            return def;
        }
    }

    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }

        public static Action<Run> onRunStartGlobal;
        public static Action<Run> onRunDestroyGlobal;
        public static Action<Run, GameEndingDef> onServerGameOver;
        public static Action<Run, RunReport> onClientGameOverGlobal;

        public ulong seed;
        public Xoroshiro128Plus runRNG, nextStageRng, stageRng;
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public int stageClearCount;
        public int participatingPlayerCount = 1;
        public uint startingMoney = 15;
        public bool isGameOverServer { get; private set; }

        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        public List<PickupIndex> availableEquipmentDropList = new List<PickupIndex>();

        float stopwatch;
        bool forcePauseStopwatch;

        public bool isRunStopwatchPaused => forcePauseStopwatch || PauseManager.isPaused;
        public float GetRunStopwatch() => stopwatch;
        public void SetForcePauseRunStopwatch(bool paused) { forcePauseStopwatch = paused; }

        public float difficultyCoefficient
        {
            get
            {
                int scaling = selectedDifficulty == DifficultyIndex.Easy ? 1 : selectedDifficulty == DifficultyIndex.Hard ? 3 : 2;
                float playerFactor = 1f + 0.3f * (participatingPlayerCount - 1);
                float timeFactor = 0.0506f * scaling * Mathf.Pow(participatingPlayerCount, 0.2f);
                return (playerFactor + timeFactor * (stopwatch / 60f)) * Mathf.Pow(1.15f, stageClearCount);
            }
        }

        public int GetDifficultyScaledCost(int baseCost) => (int)(baseCost * Mathf.Pow(difficultyCoefficient, 1.25f));

        /// <summary>
        /// Every expansion counts as enabled here and the argument is ignored. In the game this
        /// checks whether the run has that expansion switched on, which keeps the items of a
        /// disabled expansion out of the drop lists.
        /// </summary>
        public bool IsExpansionEnabled(ExpansionDef expansion) => true;

        GameEndingDef pendingEnding;
        float pendingEndingAt;

        void FixedUpdate()
        {
            if (instance == this && !isRunStopwatchPaused && !isGameOverServer) stopwatch += Time.fixedDeltaTime;
            if (pendingEnding && Time.time >= pendingEndingAt) { var e = pendingEnding; pendingEnding = null; BeginGameOver(e); }
        }

        internal void ScheduleGameOver(GameEndingDef ending, float delay)
        {
            if (isGameOverServer || pendingEnding) return;
            pendingEnding = ending;
            pendingEndingAt = Time.time + delay;
        }

        public void BuildDropTable() => On.RoR2.Run.Call_BuildDropTable(this, BuildDropTableCore);

        static void BuildDropTableCore(Run self)
        {
            self.availableTier1DropList.Clear();
            self.availableTier2DropList.Clear();
            self.availableTier3DropList.Clear();
            self.availableEquipmentDropList.Clear();
            // Only the three item tiers are filled. The equipment list is cleared but stays empty,
            // and there are no lunar, boss or void lists, whereas the game fills all of these from
            // its item and equipment catalogs.
            foreach (var def in ItemCatalog.allItemDefs)
            {
                if (!def || def.hidden || def.ContainsTag(ItemTag.WorldUnique) || !self.IsExpansionEnabled(def.requiredExpansion)) continue;
                var list = def.tier == ItemTier.Tier1 ? self.availableTier1DropList : def.tier == ItemTier.Tier2 ? self.availableTier2DropList
                    : def.tier == ItemTier.Tier3 ? self.availableTier3DropList : null;
                list?.Add(PickupCatalog.FindPickupIndex(def.itemIndex));
            }
        }

        internal void Begin(ulong runSeed)
        {
            instance = this;
            seed = runSeed;
            runRNG = new Xoroshiro128Plus(seed);
            nextStageRng = new Xoroshiro128Plus(runRNG.nextUlong);
            BuildDropTable();
            onRunStartGlobal?.Invoke(this);
        }

        internal void BeginStage()
        {
            stageRng = new Xoroshiro128Plus(nextStageRng.nextUlong);
        }

        public void BeginGameOver(GameEndingDef ending)
        {
            if (isGameOverServer) return;
            isGameOverServer = true;
            onServerGameOver?.Invoke(this, ending);
            var report = new RunReport
            {
                gameEnding = ending,
                stageClearCount = stageClearCount,
                runStopwatchValue = stopwatch,
                sceneName = SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.cachedName : null,
            };
            onClientGameOverGlobal?.Invoke(this, report);
            new GameObject("GameEndReportPanel").AddComponent<RoR2.UI.GameEndReportPanelController>();
        }

        void OnDestroy()
        {
            if (instance != this) return;
            instance = null;
            onRunDestroyGlobal?.Invoke(this);
        }
    }

    public class Stage : MonoBehaviour
    {
        public static Stage instance { get; private set; }
        public static Action<Stage> onServerStageBegin;
        public static Action<Stage> onServerStageComplete;

        public SceneDef sceneDef;
        public float entryTime;

        internal void Begin(SceneDef def)
        {
            instance = this;
            sceneDef = def;
            entryTime = Time.time;
            onServerStageBegin?.Invoke(this);
        }

        internal void Complete() => onServerStageComplete?.Invoke(this);

        void OnDestroy() { if (instance == this) instance = null; }
    }

    // Places the stage's teleporter, a Shrine of the Woods and a broken drone to buy, and fires the populate event the mod listens to.
    public class SceneDirector : MonoBehaviour
    {
        public static Action<SceneDirector> onPostPopulateSceneServer;
        public Xoroshiro128Plus rng;
        public Vector3 teleporterPosition = new Vector3(60f, 0f, 60f);

        internal void PopulateScene()
        {
            // A fixed set is placed at fixed positions: a teleporter, a Shrine of the Woods and a
            // broken drone. The rng is seeded from the stage rng but not used to choose anything,
            // whereas the game's director spends interactable credits on randomly chosen spawn
            // cards at random nodes.
            rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : 0UL);
            var tp = new GameObject("Teleporter1(Clone)");
            tp.transform.position = teleporterPosition;
            tp.AddComponent<TeleporterInteraction>();
            Place("ShrineHealing", new Vector3(-10f, 0f, -6f));
            // Bought, the drone is repaired: a drone master joins the buyer's team.
            var drone = Place("Drone1Broken", new Vector3(14f, 0f, -10f));
            drone.costType = CostTypeIndex.Money;
            drone.cost = Run.instance.GetDifficultyScaledCost(40);
            drone.onDetailedPurchaseServer.AddListener((context, _) =>
            {
                new MasterSummon { masterPrefab = MasterCatalog.FindMasterPrefab("Drone1Master"), position = drone.transform.position, summonerBodyObject = context.activator }.Perform();
                Destroy(drone.gameObject);
            });
            onPostPopulateSceneServer?.Invoke(this);
        }

        static PurchaseInteraction Place(string name, Vector3 position)
        {
            var go = new GameObject(name + "(Clone)");
            go.transform.position = position;
            return go.AddComponent<PurchaseInteraction>();
        }
    }
}
