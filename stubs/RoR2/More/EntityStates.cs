// Stand-in for Risk of Rain 2's EntityStates namespace (EntityState and the stock states the mod uses); the real game can't be had here.
using RoR2;
using UnityEngine;

namespace EntityStates
{
    /// <summary>
    /// PlayAnimation and StartAimMode have empty bodies in this stub, so nothing is animated and
    /// the aim mode is not changed, unlike the game's states, which drive the model's animator and
    /// the character's aim direction.
    /// </summary>
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public float age;

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        public CharacterBody characterBody => Get<CharacterBody>();
        public CharacterMotor characterMotor => Get<CharacterMotor>();
        public InputBankTest inputBank => Get<InputBankTest>();
        public HealthComponent healthComponent => Get<HealthComponent>();
        public SkillLocator skillLocator => Get<SkillLocator>();
        public ModelLocator modelLocator => Get<ModelLocator>();
        public bool isAuthority => characterBody ? characterBody.hasEffectiveAuthority : UnityEngine.Networking.NetworkServer.active;

        T Get<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public void PlayAnimation(string layerName, string animationStateName) { }
        public void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration) { }
    }

    public class BaseState : EntityState
    {
        public float damageStat => characterBody ? characterBody.damage : 0f;

        public Ray GetAimRay()
        {
            var ib = inputBank;
            if (ib) return new Ray(ib.aimOrigin, ib.aimDirection);
            return new Ray(transform.position, transform.forward);
        }

        public void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false) { }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;

        public bool IsKeyDownAuthority()
        {
            var sl = skillLocator;
            var ib = inputBank;
            if (!sl || !ib || !activatorSkillSlot) return false;
            if (activatorSkillSlot == sl.primary) return ib.skill1.down;
            if (activatorSkillSlot == sl.secondary) return ib.skill2.down;
            if (activatorSkillSlot == sl.utility) return ib.skill3.down;
            if (activatorSkillSlot == sl.special) return ib.skill4.down;
            return false;
        }
    }

    public class Idle : EntityState { }

    // The body's main state: turns held skill buttons into skill use. A press seen in a frame is kept
    // until the next fixed step, so a short tap isn't lost between two of them.
    public class GenericCharacterMain : BaseState
    {
        readonly bool[] pressed = new bool[4];

        public override void Update()
        {
            base.Update();
            var ib = inputBank;
            if (!ib) return;
            pressed[0] |= ib.skill1.justPressed; pressed[1] |= ib.skill2.justPressed;
            pressed[2] |= ib.skill3.justPressed; pressed[3] |= ib.skill4.justPressed;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var sl = skillLocator;
            var ib = inputBank;
            if (!isAuthority || !sl || !ib) return;
            Use(sl.primary, ib.skill1.down, ib.skill1.justPressed || pressed[0]);
            Use(sl.secondary, ib.skill2.down, ib.skill2.justPressed || pressed[1]);
            Use(sl.utility, ib.skill3.down, ib.skill3.justPressed || pressed[2]);
            Use(sl.special, ib.skill4.down, ib.skill4.justPressed || pressed[3]);
            System.Array.Clear(pressed, 0, 4);
        }

        static void Use(GenericSkill slot, bool down, bool justPressed)
        {
            if (!slot || !(down || justPressed) || !slot.skillDef) return;
            if (slot.skillDef.mustKeyPress && !justPressed) return;
            slot.ExecuteIfReady();
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        public override void OnEnter() => On.EntityStates.GenericCharacterDeath.RunOnEnter(s => s.BaseOnEnter(), this);
        void BaseOnEnter() => base.OnEnter();
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
