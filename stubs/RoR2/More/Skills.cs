// Stand-in for Risk of Rain 2's skills (RoR2.Skills SkillDef/SkillFamily; GenericSkill, SkillLocator, SkillSlot,
// ViewablesCatalog.Node); the real game can't be had here. A skill puts its activation state on its state machine.
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public bool fullRestockOnAssign = true;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    using RoR2.Skills;

    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public Node(string name, bool isFolder) { this.name = name; this.isFolder = isFolder; }
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        SkillFamily _skillFamily;
        public int stock;
        public float rechargeStopwatch;
        SkillDef assigned;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get { Sync(); return assigned; } }
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public float cooldownRemaining => stock >= maxStock || !skillDef ? 0f : System.Math.Max(0f, skillDef.baseRechargeInterval - rechargeStopwatch);
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        // The family's default skill is taken on when it changes (the family may be set from outside).
        void Sync()
        {
            var def = _skillFamily ? _skillFamily.defaultSkillDef : null;
            if (def == assigned) return;
            assigned = def;
            rechargeStopwatch = 0f;
            stock = def && def.fullRestockOnAssign ? def.baseMaxStock : System.Math.Min(stock, def ? def.baseMaxStock : 0);
        }

        public bool CanExecute()
        {
            var def = skillDef;
            var m = stateMachine;
            return def && m && stock >= def.requiredStock && !m.HasPendingState() && m.CanInterruptState(def.interruptPriority);
        }

        /// <summary>
        /// Only stock and the target machine's interrupt priority are checked here. Flags such as
        /// cancelSprintingOnActivation, beginSkillCooldownOnSkillEnd, canceledFromSprinting and
        /// isCombatSkill are ignored in this stub, though the game acts on them.
        /// </summary>
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            var def = skillDef;
            var state = def.activationState.Instantiate();
            if (state is EntityStates.BaseSkillState skillState) skillState.activatorSkillSlot = this;
            stateMachine.SetInterruptState(state, def.interruptPriority);
            stock -= def.stockToConsume;
            return true;
        }

        public void RemoveAllStocks()
        {
            stock = 0;
            rechargeStopwatch = 0f;
        }

        void FixedUpdate()
        {
            var def = skillDef;
            if (!def || stock >= def.baseMaxStock || def.rechargeStock <= 0) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch < def.baseRechargeInterval) return;
            rechargeStopwatch = 0f;
            stock = System.Math.Min(def.baseMaxStock, stock + def.rechargeStock);
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;
        public GenericSkill[] allSkills => GetComponents<GenericSkill>();
    }
}
