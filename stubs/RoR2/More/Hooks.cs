// Stand-in for MMHOOK's On.* hook events over the RoR2/EntityStates stand-ins in this folder; the real hook
// library can't be had here. Each hooked stand-in method runs through its subscribers, the last added outermost.
using System.Collections.Generic;

namespace On.RoR2.CharacterAI
{
    public static class BaseAI
    {
        public delegate global::RoR2.HurtBox orig_FindEnemyHurtBox(global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS);
        public delegate global::RoR2.HurtBox hook_FindEnemyHurtBox(orig_FindEnemyHurtBox orig, global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS);

        static readonly List<hook_FindEnemyHurtBox> findEnemyHurtBox = new List<hook_FindEnemyHurtBox>();
        public static event hook_FindEnemyHurtBox FindEnemyHurtBox { add => findEnemyHurtBox.Add(value); remove => findEnemyHurtBox.Remove(value); }

        /// <summary>
        /// Subscribers run only on calls routed through here, with orig innermost; under MMHOOK the
        /// game's FindEnemyHurtBox is detoured, so its subscribers run on each call to it.
        /// </summary>
        internal static global::RoR2.HurtBox RunFindEnemyHurtBox(orig_FindEnemyHurtBox orig, global::RoR2.CharacterAI.BaseAI self, float maxDistance, bool full360Vision, bool filterByLoS)
        {
            var call = orig;
            foreach (var hook in findEnemyHurtBox.ToArray())
            {
                var inner = call;
                call = (s, d, v, l) => hook(inner, s, d, v, l);
            }
            return call(self, maxDistance, full360Vision, filterByLoS);
        }
    }
}

namespace On.EntityStates
{
    public static class GenericCharacterDeath
    {
        public delegate void orig_OnEnter(global::EntityStates.GenericCharacterDeath self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.GenericCharacterDeath self);

        static readonly List<hook_OnEnter> onEnter = new List<hook_OnEnter>();
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }

        internal static void RunOnEnter(orig_OnEnter orig, global::EntityStates.GenericCharacterDeath self)
        {
            var call = orig;
            foreach (var hook in onEnter.ToArray())
            {
                var inner = call;
                call = s => hook(inner, s);
            }
            call(self);
        }
    }
}
