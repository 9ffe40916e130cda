using EntityStates;
using RoR2;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace PokeTrainer.SkillStates
{
    // Flick the head-up display at whoever you are looking at, or at a
    // Pokemon nearby when there is no one.
    public class MarkTarget : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(GetAimRay(), 1.5f, false);
            if (!isAuthority) return;

            // Only when nothing is under the aim does it fall back to a Pokemon nearby; a miss
            // sends an empty id as the target.
            CharacterBody hit = Aim.FindTarget(this, 150f, 10f) ?? Aim.FindPokemon(this, 80f, 25f);
            Hud.LocalMark = hit;   // immediate local feedback
            Net.SendToServer(new TrainerOrderMsg(base.characterBody.netId,
                TrainerOrderMsg.Order.Target, hit ? hit.netId : default(NetworkInstanceId), 0));
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority moves the state machine on, a quarter second in.
            if (fixedAge >= 0.25f && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
