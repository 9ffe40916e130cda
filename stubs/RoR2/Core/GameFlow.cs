// The game's own flow around the mod, as the host runs it: boot and content load, a run with the local player,
// stages one after another, and the run's end. Stand-in for what Risk of Rain 2's game and network managers do.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public static class GameFlow
    {
        public static readonly string[][] stageScenes =
        {
            new[] { "golemplains", "blackbeach" }, new[] { "goolake", "foggyswamp" }, new[] { "frozenwall", "wispgraveyard" },
            new[] { "dampcavesimple", "shipgraveyard" }, new[] { "skymeadow" },
        };

        // Where the players' bodies appear on each stage.
        public static Vector3 spawnPoint = Vector3.zero;
        public static bool spawnMonsters = true;
        // The loadout's skin the players' bodies spawn with.
        public static uint skinIndex;

        // Before any plugin loads: the game's own objects, content and the one local player.
        public static void Init(string userName = "Player")
        {
            Addressables.Provider = FindAsset;
            RoR2Content.Load();
            if (!GlobalEventManager.instance) Keep(new GameObject("GlobalEventManager").AddComponent<GlobalEventManager>());
            if (!Console.instance) Keep(new GameObject("Console").AddComponent<Console>());
            var user = LocalUserManager.GetFirstLocalUser();
            if (user == null) LocalUserManager.AddLocalUser(userName);
            else if (!user.currentNetworkUser) LocalUserManager.Renew(user, userName);
        }

        // After the plugins' Awake: the content they added is taken in, RoR2Application.onLoad fires, and the lobby opens.
        public static void Boot()
        {
            Init();
            BodyCatalog.SyncContent();
            RoR2Application.onLoad?.Invoke();
            EnterLobby();
        }

        public static void SelectSurvivor(SurvivorDef survivor)
        {
            var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
            if (user) user.SetSurvivorPreferenceClient(survivor);
        }

        public static Run StartRun(SurvivorDef survivor, string sceneName = "golemplains", ulong seed = 0)
        {
            Init();
            if (Run.instance) { EndRun(); LeaveRun(); }
            SelectSurvivor(survivor);
            var runObject = Keep(new GameObject("ClassicRun(Clone)"));
            var run = runObject.AddComponent<Run>();
            foreach (var user in NetworkUser.readOnlyLocalPlayersList)
            {
                var masterObject = Keep(UnityEngine.Object.Instantiate(MasterCatalog.MakePlayerMaster()));
                var master = masterObject.GetComponent<CharacterMaster>();
                master.bodyPrefab = survivor ? survivor.bodyPrefab : BodyCatalog.FindBodyPrefab("CommandoBody");
                masterObject.GetComponent<PlayerCharacterMasterController>().networkUser = user;
                master.money = run.startingMoney;
                user.master = master;
                NetworkServer.Spawn(masterObject);
            }
            run.Begin(seed != 0 ? seed : (ulong)DateTime.UtcNow.Ticks);
            LoadStage(sceneName);
            return run;
        }

        public static void NextStage(string sceneName = null)
        {
            var run = Run.instance;
            if (!run) return;
            if (Stage.instance) Stage.instance.Complete();
            run.stageClearCount++;
            if (string.IsNullOrEmpty(sceneName))
            {
                var choices = stageScenes[run.stageClearCount % stageScenes.Length];
                sceneName = choices[run.nextStageRng.RangeInt(0, choices.Length)];
            }
            LoadStage(sceneName);
        }

        // The run ends with the win or the loss ending; its game-over report stays up until LeaveRun.
        public static void EndRun(bool win = false)
        {
            var run = Run.instance;
            if (run && !run.isGameOverServer) run.BeginGameOver(win ? RoR2Content.GameEndings.MainEnding : RoR2Content.GameEndings.StandardLoss);
        }

        // Out of the run (and its game-over report) to the lobby.
        public static void LeaveRun()
        {
            var run = Run.instance;
            if (!run) return;
            foreach (var p in PlayerCharacterMasterController.instances.ToArray())
                if (p) UnityEngine.Object.DestroyImmediate(p.gameObject);
            UnityEngine.Object.DestroyImmediate(run.gameObject);
            EnterLobby();
        }

        static void EnterLobby()
        {
            ChangeScene("lobby");
            new GameObject("CharacterSelectUI").AddComponent<RoR2.UI.CharacterSelectController>();
        }

        static void ChangeScene(string sceneName)
        {
            SceneCatalog.mostRecentSceneDef = SceneCatalog.FindSceneDef(sceneName);
            SceneManager.LoadScene(sceneName);
        }

        static void LoadStage(string sceneName)
        {
            var run = Run.instance;
            ChangeScene(sceneName);
            run.BeginStage();
            var stageObject = new GameObject("Director");
            stageObject.AddComponent<DirectorCore>();
            var stage = stageObject.AddComponent<Stage>();
            var director = stageObject.AddComponent<SceneDirector>();
            stageObject.AddComponent<CombatDirector>().enabled = spawnMonsters && SceneCatalog.mostRecentSceneDef.sceneType == SceneType.Stage;
            director.PopulateScene();
            stage.Begin(SceneCatalog.mostRecentSceneDef);
            int i = 0;
            foreach (var p in PlayerCharacterMasterController.instances.ToArray())
            {
                var body = p && p.master ? p.master.SpawnBody(spawnPoint + Vector3.right * 2f * i++, Quaternion.identity) : null;
                // The run's first stage is reached in a drop pod.
                if (body && run.stageClearCount == 0) VehicleSeat.Land(body, 5f);
            }
        }

        // The game's assets asked for by address: bodies, masters and displays by name, chest drop tables.
        static UnityEngine.Object FindAsset(string key, Type type)
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(key.Replace('\\', '/').Split('/').Last());
            if (type == typeof(GameObject))
            {
                if (name.EndsWith("Body")) return BodyCatalog.FindBodyPrefab(name);
                if (name.EndsWith("Master")) return MasterCatalog.FindMasterPrefab(name);
                if (name.EndsWith("Display"))
                {
                    var body = BodyCatalog.FindBodyPrefab(name.Substring(0, name.Length - 7) + "Body");
                    var locator = body ? body.GetComponent<ModelLocator>() : null;
                    if (locator && locator.modelTransform)
                    {
                        var display = UnityEngine.Object.Instantiate(locator.modelTransform.gameObject, body.transform.parent);
                        display.name = name;
                        display.transform.localPosition = Vector3.zero;
                        return display;
                    }
                }
            }
            if (typeof(PickupDropTable).IsAssignableFrom(type))
            {
                var table = ScriptableObject.CreateInstance<PickupDropTable>();
                table.name = name;
                return table;
            }
            return null;
        }

        static T Keep<T>(T obj) where T : UnityEngine.Object
        {
            UnityEngine.Object.DontDestroyOnLoad(obj);
            return obj;
        }
    }
}
