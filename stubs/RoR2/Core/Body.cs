// Stand-in for Risk of Rain 2's characters: bodies, masters, health, teams, motor, input and model parts (the real game can't be had here).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void, Count }

    public struct TeamMask
    {
        public byte a;
        public static readonly TeamMask none = default;
        public static readonly TeamMask all = new TeamMask { a = 0b11111 };
        public static readonly TeamMask allButNeutral = new TeamMask { a = 0b11110 };
        public bool HasTeam(TeamIndex t) => t >= 0 && t < TeamIndex.Count && (a & (1 << (int)t)) != 0;
        public void AddTeam(TeamIndex t) { if (t >= 0 && t < TeamIndex.Count) a |= (byte)(1 << (int)t); }
        public void RemoveTeam(TeamIndex t) { if (t >= 0 && t < TeamIndex.Count) a &= (byte)~(1 << (int)t); }
        public static TeamMask GetEnemyTeams(TeamIndex t) { var m = allButNeutral; m.RemoveTeam(t); return m; }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
        public CharacterBody body => GetComponent<CharacterBody>();

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) =>
            CharacterBody.readOnlyInstancesList.Where(b => b && b.teamComponent && b.teamComponent.teamIndex == team)
                .Select(b => b.teamComponent).ToList().AsReadOnly();
    }

    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint { None = 0, IgnoreFallDamage = 1, Mechanical = 2, ImmuneToExecutes = 4, Masterless = 8 }

        static readonly List<CharacterBody> instancesList = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instancesList.AsReadOnly();
        public static Action<CharacterBody> onBodyStartGlobal;

        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public BodyFlags bodyFlags;
        public BodyIndex bodyIndex = BodyIndex.None;
        public HullClassification hullClassification;
        public uint skinIndex;
        public bool isChampion, isElite, isPlayerControlled;
        public bool isFlying;
        public float radius = 1f;
        public VehicleSeat currentVehicle;

        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f;
        public float baseDamage = 12f, levelDamage = 2.4f, baseArmor, levelArmor, baseCrit = 1f;
        public float baseMoveSpeed = 7f, sprintingSpeedMultiplier = 1.45f, baseJumpPower = 15f, baseAttackSpeed = 1f;
        public float level = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float damage { get; private set; }
        public float armor { get; private set; }
        public float crit { get; private set; }
        public float moveSpeed { get; private set; }
        public float attackSpeed { get; private set; }
        public float jumpPower { get; private set; }

        bool sprinting;
        public bool isSprinting { get => sprinting; set { if (sprinting != value) { sprinting = value; RecalculateStats(); } } }

        CharacterMaster masterLink;
        public CharacterMaster master { get => masterLink ? masterLink : null; internal set => masterLink = value; }
        public Inventory inventory => master ? master.inventory : null;
        public bool isBoss => master && master.isBoss;

        public HealthComponent healthComponent { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public HurtBox mainHurtBox { get; private set; }
        public Rigidbody rigidbody { get; private set; }
        /// <summary>
        /// Always true in this stub, so every body acts as if this process controls it. In the
        /// game, only the owning client has effective authority, or the server for a body that no
        /// client owns.
        /// </summary>
        public bool hasEffectiveAuthority => true;

        /// <summary>
        /// In this stub these three points come from the object's origin and radius. With radius 1
        /// at y 1, the foot is at 0 and the aim origin at 1.5. The game derives them from the
        /// body's core and aim-origin transforms and the character's collider.
        /// </summary>
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position - Vector3.up * radius;
        public Vector3 aimOrigin => transform.position + Vector3.up * (radius * 0.5f);

        int[] buffs = new int[0];
        List<(BuffIndex buff, float end)> timedBuffs = new List<(BuffIndex, float)>();

        void Awake()
        {
            buffs = new int[0];
            timedBuffs = new List<(BuffIndex, float)>();
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            inputBank = GetComponent<InputBankTest>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            modelLocator = GetComponent<ModelLocator>();
            skillLocator = GetComponent<SkillLocator>();
            mainHurtBox = GetComponent<HurtBox>();
            rigidbody = GetComponent<Rigidbody>();
            RecalculateStats();
        }

        void OnEnable() { if (!instancesList.Contains(this)) instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }
        void OnDestroy() { instancesList.Remove(this); }

        void Start()
        {
            RecalculateStats();
            if (healthComponent && healthComponent.health <= 0f && !healthComponent.died) healthComponent.health = maxHealth;
            // The model wears the skin the body spawned with.
            var skins = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<ModelSkinController>() : null;
            if (skins) skins.ApplySkin((int)skinIndex);
            onBodyStartGlobal?.Invoke(this);
        }

        void FixedUpdate()
        {
            bool changed = false;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                if (timedBuffs[i].end > Time.fixedTime) continue;
                var b = timedBuffs[i].buff;
                timedBuffs.RemoveAt(i);
                if ((int)b < buffs.Length && buffs[(int)b] > 0) { buffs[(int)b]--; changed = true; }
            }
            if (changed) RecalculateStats();
        }

        /// <summary>
        /// Unlike the game, only a few things count here: level, the BoostHp and BoostDamage items
        /// at 10% per stack, and the ArmorBoost, WarCryBuff and Slow80 buffs. No other item or buff
        /// changes a stat, and crit, jump power and attack speed ignore level. Example: level 3
        /// with 2 BoostHp gives (100 + 30 × 2) × 1.2 = 192 max health.
        /// </summary>
        public void RecalculateStats()
        {
            var inv = inventory;
            float lv = Mathf.Max(1f, level) - 1f;
            int hp = inv ? inv.GetItemCountPermanent(RoR2Content.Items.BoostHp) : 0;
            int dmg = inv ? inv.GetItemCountPermanent(RoR2Content.Items.BoostDamage) : 0;
            float oldMax = maxHealth;
            maxHealth = (baseMaxHealth + levelMaxHealth * lv) * (1f + 0.1f * hp);
            regen = baseRegen + levelRegen * lv;
            damage = (baseDamage + levelDamage * lv) * (1f + 0.1f * dmg);
            armor = baseArmor + levelArmor * lv + (HasBuff(RoR2Content.Buffs.ArmorBoost) ? 200f : 0f);
            crit = baseCrit;
            attackSpeed = baseAttackSpeed * (HasBuff(RoR2Content.Buffs.WarCryBuff) ? 2f : 1f);
            jumpPower = baseJumpPower;
            float speed = baseMoveSpeed * (sprinting ? sprintingSpeedMultiplier : 1f);
            if (HasBuff(RoR2Content.Buffs.WarCryBuff)) speed *= 1.5f;
            if (HasBuff(RoR2Content.Buffs.Slow80)) speed *= 0.2f;
            moveSpeed = speed;
            if (healthComponent && healthComponent.alive && oldMax > 0f && maxHealth > oldMax) healthComponent.health += maxHealth - oldMax;
            if (healthComponent && healthComponent.health > maxHealth) healthComponent.health = maxHealth;
        }

        public int GetBuffCount(BuffIndex index) => (int)index >= 0 && (int)index < buffs.Length ? buffs[(int)index] : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffIndex index) => GetBuffCount(index) > 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        public void AddBuff(BuffIndex index)
        {
            if ((int)index < 0) return;
            if ((int)index >= buffs.Length) Array.Resize(ref buffs, Math.Max(BuffCatalog.buffCount, (int)index + 1));
            var def = BuffCatalog.GetBuffDef(index);
            if (def && !def.canStack && buffs[(int)index] > 0) return;
            buffs[(int)index]++;
            RecalculateStats();
        }
        public void AddBuff(BuffDef def) { if (def) AddBuff(def.buffIndex); }

        public void RemoveBuff(BuffIndex index)
        {
            if (GetBuffCount(index) <= 0) return;
            buffs[(int)index]--;
            RecalculateStats();
        }
        public void RemoveBuff(BuffDef def) { if (def) RemoveBuff(def.buffIndex); }

        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def) return;
            float end = Time.fixedTime + duration;
            if (!def.canStack)
            {
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].buff == def.buffIndex) { if (timedBuffs[i].end < end) timedBuffs[i] = (def.buffIndex, end); return; }
                if (HasBuff(def)) return;
            }
            timedBuffs.Add((def.buffIndex, end));
            AddBuff(def);
        }

        /// <summary>
        /// Rolls against crit with no luck applied; the game's roll goes through the master and its
        /// luck.
        /// </summary>
        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;

        public string GetDisplayName() => Language.GetString(baseNameToken);

        public string GetUserName()
        {
            var user = master && master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null;
            return user ? user.userName : GetDisplayName();
        }
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public int masterIndex = -1;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public uint money;
        public bool isBoss;
        public bool destroyOnBodyDeath = true;

        CharacterBody body;
        public Inventory inventory { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController { get; private set; }

        void Awake()
        {
            body = null;
            inventory = GetComponent<Inventory>();
            playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
        }

        public CharacterBody GetBody() => body ? body : null;
        public GameObject GetBodyObject() => body ? body.gameObject : null;
        public bool hasBody => body;

        public void GiveMoney(uint amount) { money += amount; }

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (body) return body;
            if (!playerCharacterMasterController) playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
            if (!bodyPrefab) return null;
            var go = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            var b = go.GetComponent<CharacterBody>();
            b.master = this;
            body = b;
            if (b.teamComponent) b.teamComponent.teamIndex = teamIndex;
            b.isPlayerControlled = playerCharacterMasterController;
            if (b.isPlayerControlled) b.skinIndex = GameFlow.skinIndex;
            if (b.characterDirection) b.characterDirection.forward = rotation * Vector3.forward;
            b.RecalculateStats();
            if (b.healthComponent) b.healthComponent.health = b.maxHealth;
            NetworkServer.Spawn(go);
            return b;
        }

        internal void OnBodyDeath(CharacterBody dead)
        {
            if (dead != body) return;
            if (playerCharacterMasterController)
            {
                bool anyAlive = PlayerCharacterMasterController.instances.Any(p => p && p.master && p.master.GetBody()
                    && p.master.GetBody().healthComponent && p.master.GetBody().healthComponent.alive);
                if (!anyAlive && Run.instance) Run.instance.ScheduleGameOver(RoR2Content.GameEndings.StandardLoss, 3f);
            }
            else if (destroyOnBodyDeath)
            {
                UnityEngine.Object.Destroy(gameObject, 1f);
            }
        }

        internal void OnBodyDestroyed(CharacterBody gone) { if (body == gone) body = null; }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public float shield, barrier;
        public bool godMode;
        public GameObject lastHitAttacker;
        float lastHitTime = float.NegativeInfinity;
        internal bool died;
        float deadFor;

        public CharacterBody body { get; private set; }

        void Awake() { body = GetComponent<CharacterBody>(); died = false; deadFor = 0f; }

        public float fullHealth => body ? body.maxHealth : health;
        /// <summary>
        /// Fixed at 0 in this stub; the game returns the body's max shield.
        /// </summary>
        public float fullShield => 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public float combinedHealthFraction => fullCombinedHealth > 0f ? combinedHealth / fullCombinedHealth : 0f;
        public bool alive => health > 0f;
        public float timeSinceLastHit => Time.fixedTime - lastHitTime;
        public float Networkhealth { get => health; set => health = value; }

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.Call_TakeDamage(this, damageInfo, TakeDamageCore);

        static void TakeDamageCore(HealthComponent self, DamageInfo di)
        {
            if (!self.alive || di.rejected || self.godMode) return;
            var body = self.body;
            if (body && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) { di.rejected = true; return; }
            float before = self.combinedHealth;
            float amount = di.damage;
            if (di.crit) amount *= 2f;
            if ((di.damageType & DamageType.BypassArmor) == 0 && body)
            {
                float armor = body.armor;
                amount *= armor >= 0f ? 1f - armor / (100f + armor) : 2f - 100f / (100f - armor);
            }
            amount = Mathf.Max(0f, amount);
            if ((di.damageType & DamageType.NonLethal) != 0 && amount >= self.health) amount = Mathf.Max(0f, self.health - 1f);
            // Only health takes the damage. Shield and barrier, which the game drains first, are
            // left untouched here, though the report's before value counts them.
            self.health = Mathf.Max(0f, self.health - amount);
            self.lastHitTime = Time.fixedTime;
            if (di.attacker) self.lastHitAttacker = di.attacker;
            var report = new DamageReport(di, self, amount, before);
            GlobalEventManager.ServerDamageDealt(report);
            if (!self.alive) self.Die(report);
        }

        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask, true);

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageType damageType = DamageType.Generic)
        {
            if (!alive) return;
            float before = combinedHealth;
            var di = new DamageInfo { damage = before, position = transform.position, damageType = damageType, procCoefficient = 1f, attacker = killerOverride, inflictor = inflictorOverride };
            health = 0f;
            Die(new DamageReport(di, this, di.damage, before));
        }

        void Die(DamageReport report)
        {
            if (died) return;
            died = true;
            GlobalEventManager.CharacterDeath(report);
            var rewards = GetComponent<DeathRewards>();
            if (rewards && rewards.goldReward > 0 && report.attackerTeamIndex == TeamIndex.Player)
                foreach (var p in PlayerCharacterMasterController.instances)
                    if (p && p.master) p.master.GiveMoney(rewards.goldReward);
            if (body && body.master) body.master.OnBodyDeath(body);
        }

        void FixedUpdate()
        {
            if (alive)
            {
                if (body && body.regen > 0f && health < fullHealth) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
                return;
            }
            if (!died) return;
            deadFor += Time.fixedDeltaTime;
            if (deadFor >= 2f && deadFor - Time.fixedDeltaTime < 2f) UnityEngine.Object.Destroy(gameObject);
        }

        void OnDestroy() { if (body && body.master) body.master.OnBodyDestroyed(body); }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public bool isBullseye = true;

        void Awake() { healthComponent = GetComponentInParent<HealthComponent>(); }

        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent
            ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            bool wasDown;
            public bool justPressed => down && !wasDown;
            public bool justReleased => !down && wasDown;
            public void PushState(bool newState) { wasDown = down; down = newState; }
        }

        public Vector3 moveVector;
        public Vector3 aimDirection = Vector3.forward;
        public ButtonState skill1, skill2, skill3, skill4, interact, jump, sprint, activateEquipment, ping;

        public Vector3 aimOrigin
        {
            get { var b = GetComponent<CharacterBody>(); return b ? b.aimOrigin : transform.position; }
        }

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    // Walks the body by its input on a flat ground at height 0, with gravity and jumps.
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public Vector3 rootMotion;
        public float airControl = 0.25f;
        public bool disableAirControlUntilCollision;
        public float gravity = -30f;
        public bool isGrounded { get; private set; }
        public KinematicCharacterController.KinematicCharacterMotor Motor { get; private set; }

        CharacterBody body;

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            Motor = GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            if (!Motor) Motor = gameObject.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
        }

        void FixedUpdate()
        {
            if (!body) return;
            float dt = Time.fixedDeltaTime;
            var input = body.inputBank;
            Vector3 move = input ? input.moveVector : Vector3.zero;
            move.y = 0f;
            if (move.sqrMagnitude > 1f) move.Normalize();
            bool alive = !body.healthComponent || body.healthComponent.alive;
            if (!alive) move = Vector3.zero;
            Vector3 want = move * body.moveSpeed;
            float control = isGrounded || body.isFlying ? 1f : (disableAirControlUntilCollision ? 0f : airControl);
            velocity.x = Mathf.Lerp(velocity.x, want.x, Mathf.Clamp01(control * 20f * dt));
            velocity.z = Mathf.Lerp(velocity.z, want.z, Mathf.Clamp01(control * 20f * dt));
            if (alive && input && input.jump.justPressed && isGrounded) { velocity.y = body.jumpPower; isGrounded = false; }
            if (!body.isFlying && !isGrounded) velocity.y += gravity * dt;
            if (body.isFlying && !(input && input.jump.down)) velocity.y = Mathf.MoveTowards(velocity.y, 0f, 20f * dt);

            Vector3 pos = transform.position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            float floor = body.radius;
            // Unlike the game's collision-based motor, the only ground here is the plane at y 0. A
            // body's centre settles at its radius above it, so height 1 for radius 1. The
            // kinematic motor is consulted only through MustUnground.
            if (pos.y <= floor && velocity.y <= 0f && !body.isFlying && !(Motor && Motor.MustUnground()))
            {
                pos.y = floor;
                velocity.y = 0f;
                isGrounded = true;
                disableAirControlUntilCollision = false;
            }
            else if (pos.y > floor + 0.05f || velocity.y > 0f) isGrounded = false;
            if (pos.y < floor && body.isFlying) pos.y = floor;
            transform.position = pos;
            if (move.sqrMagnitude > 0.01f && body.characterDirection) body.characterDirection.forward = move;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward
        {
            get { return transform.forward; }
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(value.normalized, Vector3.up);
            }
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public bool ignoreOverlays;
            public bool hideOnDeath;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public int invisibilityCount;
    }

    /// <summary>
    /// Empty in this stub; the game's RagdollController holds the model's bones and ragdolls them
    /// when the body dies.
    /// </summary>
    public class RagdollController : MonoBehaviour { }

    // The drop pod's seat: it holds its passenger for the landing, then lets it step out in front of the pod.
    public class VehicleSeat : MonoBehaviour
    {
        CharacterBody passenger;
        float exitAt;

        internal static void Land(CharacterBody body, float seconds)
        {
            var seat = new GameObject("SurvivorPod").AddComponent<VehicleSeat>();
            seat.transform.position = body.footPosition;
            seat.transform.rotation = body.transform.rotation;
            seat.passenger = body;
            seat.exitAt = Time.fixedTime + seconds;
            body.currentVehicle = seat;
        }

        void FixedUpdate()
        {
            if (!passenger) return;
            if (Time.fixedTime < exitAt) { passenger.transform.position = transform.position + Vector3.up * passenger.radius; return; }
            passenger.currentVehicle = null;
            TeleportHelper.TeleportBody(passenger, transform.position + transform.forward * 2f, false);
            passenger = null;
        }
    }
}
