// Stand-in for Risk of Rain 2's body and master catalogs: any "XBody" / "XMaster" prefab is made on demand (the real game can't be had here).
using System.Collections.Generic;
using System.Text;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Only six flags are defined in this stub, while the game's DamageType has many more, so any
    /// flag outside these six does not exist here.
    /// </summary>
    public enum BodyIndex { None = -1 }

    static class Prefabs
    {
        static GameObject holder;

        // Prefabs live under an inactive holder, so they never run; Instantiate makes live copies.
        public static GameObject Make(string name)
        {
            if (!holder)
            {
                holder = new GameObject("RoR2 Prefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
            }
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform, false);
            return go;
        }

        // "BeetleGuard" -> "Beetle Guard"
        public static string Words(string s)
        {
            var b = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && char.IsUpper(s[i]) && !char.IsUpper(s[i - 1])) b.Append(' ');
                b.Append(s[i]);
            }
            return b.ToString();
        }
    }

    /// <summary>
    /// Unlike the game, whose body catalog is filled from its content at startup and gives null for
    /// an unknown name, this stub registers bodies as they are asked for, and FindBodyPrefab builds
    /// a generic prefab for any name that ends in Body and is longer than four characters.
    /// </summary>
    public static class BodyCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();
        static readonly Dictionary<string, int> byName = new Dictionary<string, int>();

        static readonly string[] flyers = { "Drone", "Wisp", "Vulture", "Jellyfish", "FlyingVermin", "RoboBallMini", "RoboBallBoss", "Vagrant", "Bell", "Gravekeeper" };
        static readonly string[] champions = { "Titan", "BeetleQueen", "Vagrant", "ImpBoss", "ClayBoss", "RoboBallBoss", "Gravekeeper", "MagmaWorm",
            "ElectricWorm", "Scav", "Grandparent", "VoidRaidCrab", "Brother", "FalseSon", "MegaConstruct", "VoidMegaCrab" };
        static readonly string[] large = { "Golem", "Bison", "BeetleGuard", "ClayBruiser", "LemurianBruiser", "Parent", "GreaterWisp", "Nullifier", "VoidJailer" };

        public static int bodyCount => prefabs.Count;

        public static BodyIndex Register(GameObject prefab)
        {
            if (!prefab) return BodyIndex.None;
            int i = prefabs.IndexOf(prefab);
            if (i < 0 && byName.TryGetValue(prefab.name, out int old) && !prefabs[old]) prefabs[i = old] = prefab;
            if (i < 0) { i = prefabs.Count; prefabs.Add(prefab); }
            byName[prefab.name] = i;
            var body = prefab.GetComponent<CharacterBody>();
            if (body) body.bodyIndex = (BodyIndex)i;
            return (BodyIndex)i;
        }

        internal static void SyncContent()
        {
            foreach (var b in R2API.ContentAddition.Bodies) if (b && !prefabs.Contains(b)) Register(b);
        }

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
        {
            if (!bodyPrefab) return BodyIndex.None;
            int i = prefabs.IndexOf(bodyPrefab);
            if (i < 0) { SyncContent(); i = prefabs.IndexOf(bodyPrefab); }
            return (BodyIndex)i;
        }

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            SyncContent();
            return byName.TryGetValue(bodyName, out int i) ? (BodyIndex)i : BodyIndex.None;
        }

        public static GameObject GetBodyPrefab(BodyIndex index) => (int)index >= 0 && (int)index < prefabs.Count ? prefabs[(int)index] : null;
        public static string GetBodyName(BodyIndex index) => GetBodyPrefab(index)?.name;

        public static GameObject FindBodyPrefab(string bodyName)
        {
            var index = FindBodyIndex(bodyName);
            if (index != BodyIndex.None && GetBodyPrefab(index)) return GetBodyPrefab(index);
            if (!bodyName.EndsWith("Body") || bodyName.Length <= 4) return null;
            var prefab = MakeBody(bodyName);
            Register(prefab);
            return prefab;
        }

        static bool Has(string[] list, string baseName)
        {
            foreach (var s in list) if (baseName == s || baseName.StartsWith(s)) return true;
            return false;
        }

        static GameObject MakeBody(string bodyName)
        {
            string baseName = bodyName.Substring(0, bodyName.Length - 4);
            var go = Prefabs.Make(bodyName);
            go.AddComponent<NetworkIdentity>();
            var body = go.AddComponent<CharacterBody>();
            go.AddComponent<TeamComponent>();
            go.AddComponent<HealthComponent>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<KinematicCharacterMotor>();
            go.AddComponent<CharacterMotor>();
            go.AddComponent<CharacterDirection>();
            go.AddComponent<HurtBox>();
            go.AddComponent<Interactor>().maxInteractionDistance = 3f;
            go.AddComponent<DeathRewards>();

            string token = baseName.ToUpperInvariant() + "_BODY_NAME";
            body.baseNameToken = token;
            Language.AddBuiltin(token, Prefabs.Words(baseName));
            body.isChampion = Has(champions, baseName);
            body.isFlying = Has(flyers, baseName);
            // Hull, radius and stats come only from the name lists above, not from each monster's
            // own data. For example, "BeetleGuardBody" has the base "BeetleGuard", which is in
            // large, so it gets the Golem hull, radius 2 and 480 base health. A name in none of
            // the lists keeps the Human hull, radius 1 and the component's default stats.
            body.hullClassification = body.isChampion ? HullClassification.BeetleQueen : Has(large, baseName) ? HullClassification.Golem : HullClassification.Human;
            body.radius = body.hullClassification == HullClassification.BeetleQueen ? 4f : body.hullClassification == HullClassification.Golem ? 2f : 1f;
            if (body.isChampion) { body.baseMaxHealth = 2100f; body.levelMaxHealth = 630f; body.baseDamage = 20f; body.levelDamage = 4f; }
            else if (body.hullClassification == HullClassification.Golem) { body.baseMaxHealth = 480f; body.levelMaxHealth = 144f; body.baseDamage = 20f; body.levelDamage = 4f; }

            var machine = go.AddComponent<EntityStateMachine>();
            machine.customName = "Body";
            machine.initialStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            machine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            var weapon = go.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.initialStateType = new SerializableEntityStateType(typeof(Idle));
            weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            go.AddComponent<SetStateOnHurt>().targetStateMachine = machine;

            var skills = go.AddComponent<SkillLocator>();
            skills.primary = AddSkill(go, "Primary");
            skills.secondary = AddSkill(go, "Secondary");
            skills.utility = AddSkill(go, "Utility");
            skills.special = AddSkill(go, "Special");

            var modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(go.transform, false);
            var model = new GameObject("mdl" + baseName);
            model.transform.SetParent(modelBase.transform, false);
            model.transform.localPosition = Vector3.down * body.radius;
            model.AddComponent<CharacterModel>().body = body;
            model.AddComponent<ModelSkinController>();
            model.AddComponent<RagdollController>();
            var locator = go.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            return go;
        }

        static GenericSkill AddSkill(GameObject go, string name)
        {
            var s = go.AddComponent<GenericSkill>();
            s.skillName = name;
            return s;
        }
    }

    /// <summary>
    /// Unlike the game, where an unknown name gives null, an unknown name here that ends in Master
    /// is built on demand. For example, "LemurianMaster" looks up or builds "LemurianBody" and gets
    /// a BaseAI with only the Strike and Chase drivers.
    /// </summary>
    public static class MasterCatalog
    {
        static readonly List<GameObject> prefabs = new List<GameObject>();
        static readonly Dictionary<string, int> byName = new Dictionary<string, int>();

        public static GameObject GetMasterPrefab(int masterIndex) => masterIndex >= 0 && masterIndex < prefabs.Count ? prefabs[masterIndex] : null;

        public static GameObject FindMasterPrefab(string masterName)
        {
            if (string.IsNullOrEmpty(masterName)) return null;
            if (byName.TryGetValue(masterName, out int i) && prefabs[i]) return prefabs[i];
            if (!masterName.EndsWith("Master") || masterName.Length <= 6) return null;
            var bodyPrefab = BodyCatalog.FindBodyPrefab(masterName.Substring(0, masterName.Length - 6) + "Body");
            if (!bodyPrefab) return null;
            var go = Prefabs.Make(masterName);
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            go.AddComponent<BaseAI>();
            // Its skill drivers: strike the current enemy up close, run it down from further off.
            var strike = go.AddComponent<AISkillDriver>();
            strike.customName = "Strike";
            strike.skillSlot = SkillSlot.Primary;
            strike.maxDistance = 8f;
            strike.aimType = AISkillDriver.AimType.AtCurrentEnemy;
            var chase = go.AddComponent<AISkillDriver>();
            chase.customName = "Chase";
            chase.skillSlot = SkillSlot.None;
            chase.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            chase.aimType = AISkillDriver.AimType.AtMoveTarget;
            chase.shouldSprint = true;
            Register(go);
            return go;
        }

        internal static GameObject MakePlayerMaster()
        {
            if (byName.TryGetValue("PlayerMaster", out int i) && prefabs[i]) return prefabs[i];
            var go = Prefabs.Make("PlayerMaster");
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            master.destroyOnBodyDeath = false;
            go.AddComponent<PlayerCharacterMasterController>();
            Register(go);
            return go;
        }

        static void Register(GameObject prefab)
        {
            int i = prefabs.Count;
            // A name that is already registered replaces the old prefab in its slot, so the prefab
            // keeps its masterIndex.
            if (byName.TryGetValue(prefab.name, out int old)) prefabs[i = old] = prefab;
            else prefabs.Add(prefab);
            byName[prefab.name] = i;
            prefab.GetComponent<CharacterMaster>().masterIndex = i;
        }
    }
}
