using EntityStates;
using RoR2;
using UnityEngine;

namespace PokeTrainer
{
    // What the trainer is pointing at. A body counts when it is within range, within `cone`
    // degrees of the aim (its size widens that a little) and not behind terrain.
    public static class Aim
    {
        // The enemy the trainer is looking at: the one nearest the crosshair.
        public static CharacterBody FindTarget(BaseSkillState state, float range, float cone)
        {
            // Without the skill's state machine there is no body to aim from, so no target is
            // found.
            var me = state.outer ? state.outer.GetComponent<CharacterBody>() : null;
            if (!me) return null;
            return Best(me, range, cone, b => IsEnemy(me, b), 0f);
        }

        // A wild Pokemon nearby, ahead of the trainer: close to the crosshair and close by both
        // count, and a weakened one, ready for a ball, comes first.
        public static CharacterBody FindPokemon(BaseSkillState state, float range, float cone)
        {
            var me = state.outer ? state.outer.GetComponent<CharacterBody>() : null;
            if (!me) return null;
            return Best(me, range, cone, IsWildPokemon, 1f);
        }

        // A live Pokemon that belongs to no trainer: tagged wild on the host, or dressed as a
        // Pokemon on a client, and not on the players' side.
        public static bool IsWildPokemon(CharacterBody b)
        {
            if (!b || !b.healthComponent || !b.healthComponent.alive) return false;
            if (b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Player) return false;
            if (Capture.InProgress(b)) return false;
            return Pokedex.TagOf(b.master) != null || b.GetComponent<PokemonVisual>();
        }

        static bool IsEnemy(CharacterBody me, CharacterBody b)
        {
            if (!b || b == me || !b.healthComponent || !b.healthComponent.alive || !b.teamComponent) return false;
            var team = b.teamComponent.teamIndex;
            if (team == TeamIndex.Neutral) return false;
            return !me.teamComponent || team != me.teamComponent.teamIndex;
        }

        // Lowest score wins: the angle off the crosshair as a share of the cone, plus (by
        // nearWeight) the distance as a share of the range.
        static CharacterBody Best(CharacterBody me, float range, float cone, System.Func<CharacterBody, bool> ok, float nearWeight)
        {
            Vector3 origin, dir;
            if (me.inputBank) { origin = me.inputBank.aimOrigin; dir = me.inputBank.aimDirection; }
            else { origin = me.corePosition; dir = me.characterDirection ? me.characterDirection.forward : me.transform.forward; }
            // A zero aim direction gives no usable angle, so nothing is picked.
            if (dir.sqrMagnitude < 0.0001f) return null;
            dir.Normalize();

            CharacterBody best = null;
            float bestScore = float.MaxValue;
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                if (!b || b == me || !ok(b)) continue;
                Vector3 to = b.corePosition - origin;
                float dist = to.magnitude;
                // Adding the radius lets a large body count when only its edge is in range. A body
                // sitting on the aim origin has no direction and is skipped.
                if (dist > range + b.radius || dist < 0.01f) continue;
                // Subtracts the body's angular half-width in degrees. For example, radius 1 at
                // distance 10 is about 5.7°, so a body 20° off the aim counts as 14.3°.
                float angle = Vector3.Angle(dir, to) - Mathf.Atan2(b.radius, dist) * 57.29578f;
                if (angle > cone) continue;
                // The ray stops 0.5 short so terrain right at the target does not hide it. Bodies
                // within 1 unit skip the check.
                if (dist > 1f && Physics.Raycast(origin, to / dist, dist - 0.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // Both shares are divided by at least 1, so a zero cone or range never divides by
                // zero. For example, angle 5 in a 10° cone plus distance 20 of 40 at weight 1
                // scores 1.0.
                float score = Mathf.Max(0f, angle) / Mathf.Max(1f, cone) + nearWeight * dist / Mathf.Max(1f, range);
                // Only FindPokemon passes a positive weight, so only it ranks weakened bodies
                // first.
                if (nearWeight > 0f && Weaken.IsWeak(b)) score -= 0.5f;
                if (score < bestScore) { bestScore = score; best = b; }
            }
            return best;
        }
    }
}
