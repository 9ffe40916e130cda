using EntityStates;
using RoR2;
using UnityEngine;

namespace PokeTrainer.SkillStates
{
    // Go!: send out the party member picked in the party bar; picking the one that's
    // already out calls it back. The host does the swap.
    public class Swap : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (!isAuthority) return;

            var body = base.characterBody;
            int slot = Mathf.Max(0, Hud.Selected);
            if (PartyView.ByTrainer.TryGetValue(body.netId, out PartyView view) && view != null && view.members.Count > 0)
                slot = Mathf.Min(slot, view.members.Count - 1);
            Net.SendToServer(new TrainerOrderMsg(body.netId, TrainerOrderMsg.Order.SendSlot, default, (byte)slot));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= 0.25f && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
