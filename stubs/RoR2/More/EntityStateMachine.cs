// Stand-in for Risk of Rain 2's EntityStateMachine, SerializableEntityStateType and InterruptPriority; the real game can't be had here.
using System;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; set; }
        internal EntityState Instantiate() => stateType == null ? null : (EntityState)Activator.CreateInstance(stateType);
    }

    // Runs one state at a time: a pending state is entered at the next FixedUpdate; the current
    // state's FixedUpdate/Update are run from the machine's.
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        [field: NonSerialized] public EntityState state { get; private set; }
        [NonSerialized] EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject go, string name)
        {
            foreach (var m in go.GetComponents<EntityStateMachine>())
                if (m.customName == name) return m;
            return null;
        }

        void Start()
        {
            if (state == null && nextState == null)
                SetState(initialStateType.Instantiate() ?? mainStateType.Instantiate() ?? new Idle());
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        public void SetNextState(EntityState newState) { nextState = newState; }
        public void SetNextStateToMain() { SetNextState(mainStateType.Instantiate() ?? new Idle()); }
        public bool HasPendingState() => nextState != null;
        public bool CanInterruptState(InterruptPriority priority) => state == null || state.GetMinimumInterruptPriority() <= priority;

        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newState);
            return true;
        }

        void FixedUpdate()
        {
            // A body whose health runs out goes to its death state.
            if (customName == "Body" && !(state is GenericCharacterDeath) && !(nextState is GenericCharacterDeath))
            {
                var hc = GetComponent<HealthComponent>();
                // In this stub the machine itself enters the death state once health is gone; in
                // the game, CharacterDeathBehavior does that.
                if (hc && !hc.alive) SetState(new GenericCharacterDeath());
            }
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() { state?.Update(); }

        void OnDestroy() { state?.OnExit(); }
    }
}
