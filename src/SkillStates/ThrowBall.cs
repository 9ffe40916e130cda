using EntityStates;
using RoR2;
using UnityEngine;

namespace PokeTrainer.SkillStates
{
    // Throw a ball at a wild Pokemon. A tap throws at the best one ahead; held, the ball
    // follows the crosshair, the one aimed at is held (the partner keeps off it), and a
    // steady aim makes a better throw. The host decides the catch.
    public class ThrowBall : BaseSkillState
    {
        const float TapTime = 0.25f, MaxAim = 4f, SteadyFull = 1.5f, HoldEvery = 0.5f;

        CharacterBody target;
        float steady, nextHold;
        bool thrown;

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(GetAimRay(), 2f, false);
            if (!isAuthority) return;
            target = Aim.FindPokemon(this, 60f, 30f);
            HoldTarget();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || thrown) return;

            var bank = base.characterBody.inputBank;
            bool held = bank && bank.skill2.down;
            if (held && fixedAge < MaxAim)
            {
                if (fixedAge < TapTime) return;
                // Aiming: the one under the crosshair takes over; with none there the last stays.
                StartAimMode(GetAimRay(), 1f, false);
                CharacterBody under = Aim.FindPokemon(this, 80f, 8f);
                if (under && under != target) { target = under; steady = 0f; nextHold = 0f; }
                else if (under) steady += Time.fixedDeltaTime;
                HoldTarget();
                return;
            }

            Throw();
            outer.SetNextStateToMain();
        }

        // Tell the host we're on this one, now and then while aiming.
        void HoldTarget()
        {
            if (!target || fixedAge < nextHold) return;
            nextHold = fixedAge + HoldEvery;
            Net.SendToServer(new AimHoldMsg(target.netId));
        }

        void Throw()
        {
            thrown = true;
            if (!target || !Aim.IsWildPokemon(target))
            {
                Hud.Toast("<color=#aaaaaa>No wild Pokémon to throw at.</color>", 2f);
                return;
            }
            float bonus = 1f + Mathf.Clamp01(steady / SteadyFull);
            Net.SendToServer(new CaptureRequestMsg(base.characterBody.netId, target.netId, bonus, Hud.BallPick));
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
