/*
 * A dash skill state: on entry it fixes a flat direction and a speed, and for 0.2 s of fixed
 * updates the authority drives the motor's horizontal velocity with them, then leaves at normal
 * run speed and returns to the main state.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace PokeTrainer.SkillStates
{
    // A short burst along the way the trainer is moving (straight ahead when standing still).
    public class Dash : BaseSkillState
    {
        const float Duration = 0.2f, MinSpeed = 26f, SpeedFactor = 3.5f;

        Vector3 dir;
        float speed;

        public override void OnEnter()
        {
            base.OnEnter();
            var body = base.characterBody;
            Vector3 move = body.inputBank ? body.inputBank.moveVector : Vector3.zero;
            move.y = 0f;
            if (move.sqrMagnitude < 0.01f)
                move = body.characterDirection ? body.characterDirection.forward : body.transform.forward;
            move.y = 0f;
            // A near-zero facing falls back to world forward.
            dir = move.sqrMagnitude > 0.0001f ? move.normalized : Vector3.forward;
            // With moveSpeed 7 the product is 24.5, so the floor of 26 applies; with moveSpeed 10
            // the dash runs at 35.
            speed = Mathf.Max(MinSpeed, body.moveSpeed * SpeedFactor);
            if (body.characterDirection) body.characterDirection.forward = dir;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;
            var motor = base.characterBody.characterMotor;
            if (fixedAge < Duration)
            {
                // Upward speed is kept, but any fall is zeroed for the length of the burst.
                if (motor) motor.velocity = new Vector3(dir.x * speed, Mathf.Max(0f, motor.velocity.y), dir.z * speed);
                return;
            }
            // Out of the burst at running pace, not dead still.
            if (motor) motor.velocity = new Vector3(dir.x, 0f, dir.z) * base.characterBody.moveSpeed + Vector3.up * motor.velocity.y;
            outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
