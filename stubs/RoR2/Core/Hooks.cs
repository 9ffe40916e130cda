// Stand-in for MMHOOK's On.RoR2.* hook events over this folder's stand-ins (the real hook library can't be had here).
// Each hooked stand-in method runs through its subscribers, the last added outermost.
using System.Collections.Generic;
using UnityEngine;

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);

        static readonly List<hook_TakeDamage> takeDamage = new List<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }

        /// <summary>
        /// Subscribers run only on calls made through this method, with the given orig as the
        /// innermost step; with MMHOOK the game's own TakeDamage is detoured, so its subscribers
        /// run on every call to it.
        /// </summary>
        internal static void Call_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo, orig_TakeDamage orig)
        {
            var call = orig;
            foreach (var hook in takeDamage.ToArray()) { var inner = call; call = (s, d) => hook(inner, s, d); }
            call(self, damageInfo);
        }
    }

    public static class Util
    {
        public delegate uint orig_PlaySound_string_GameObject(string soundString, GameObject gameObject);
        public delegate uint hook_PlaySound_string_GameObject(orig_PlaySound_string_GameObject orig, string soundString, GameObject gameObject);
        public delegate uint orig_PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat);
        public delegate uint hook_PlayAttackSpeedSound(orig_PlayAttackSpeedSound orig, string soundString, GameObject gameObject, float attackSpeedStat);

        static readonly List<hook_PlaySound_string_GameObject> playSound = new List<hook_PlaySound_string_GameObject>();
        static readonly List<hook_PlayAttackSpeedSound> playAttackSpeedSound = new List<hook_PlayAttackSpeedSound>();
        public static event hook_PlaySound_string_GameObject PlaySound_string_GameObject { add => playSound.Add(value); remove => playSound.Remove(value); }
        public static event hook_PlayAttackSpeedSound PlayAttackSpeedSound { add => playAttackSpeedSound.Add(value); remove => playAttackSpeedSound.Remove(value); }

        /// <summary>
        /// As with TakeDamage, subscribers to these sound events run only when a call goes through
        /// Call_PlaySound_string_GameObject or Call_PlayAttackSpeedSound, not on every call to the
        /// game's Util methods as under MMHOOK.
        /// </summary>
        internal static uint Call_PlaySound_string_GameObject(string soundString, GameObject gameObject, orig_PlaySound_string_GameObject orig)
        {
            var call = orig;
            foreach (var hook in playSound.ToArray()) { var inner = call; call = (s, g) => hook(inner, s, g); }
            return call(soundString, gameObject);
        }

        internal static uint Call_PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat, orig_PlayAttackSpeedSound orig)
        {
            var call = orig;
            foreach (var hook in playAttackSpeedSound.ToArray()) { var inner = call; call = (s, g, r) => hook(inner, s, g, r); }
            return call(soundString, gameObject, attackSpeedStat);
        }
    }

    public static class TeleporterInteraction
    {
        public delegate global::RoR2.Interactability orig_GetInteractability(global::RoR2.TeleporterInteraction self, global::RoR2.Interactor activator);
        public delegate global::RoR2.Interactability hook_GetInteractability(orig_GetInteractability orig, global::RoR2.TeleporterInteraction self, global::RoR2.Interactor activator);
        public delegate void orig_OnInteractionBegin(global::RoR2.TeleporterInteraction self, global::RoR2.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.TeleporterInteraction self, global::RoR2.Interactor activator);

        static readonly List<hook_GetInteractability> getInteractability = new List<hook_GetInteractability>();
        static readonly List<hook_OnInteractionBegin> onInteractionBegin = new List<hook_OnInteractionBegin>();
        public static event hook_GetInteractability GetInteractability { add => getInteractability.Add(value); remove => getInteractability.Remove(value); }
        public static event hook_OnInteractionBegin OnInteractionBegin { add => onInteractionBegin.Add(value); remove => onInteractionBegin.Remove(value); }

        /// <summary>
        /// The teleporter, Run and PlayerCharacterMasterController hooks here work the same way:
        /// they wrap only calls routed through their Call_ methods.
        /// </summary>
        internal static global::RoR2.Interactability Call_GetInteractability(global::RoR2.TeleporterInteraction self, global::RoR2.Interactor activator, orig_GetInteractability orig)
        {
            var call = orig;
            foreach (var hook in getInteractability.ToArray()) { var inner = call; call = (s, a) => hook(inner, s, a); }
            return call(self, activator);
        }

        internal static void Call_OnInteractionBegin(global::RoR2.TeleporterInteraction self, global::RoR2.Interactor activator, orig_OnInteractionBegin orig)
        {
            var call = orig;
            foreach (var hook in onInteractionBegin.ToArray()) { var inner = call; call = (s, a) => hook(inner, s, a); }
            call(self, activator);
        }
    }

    public static class Run
    {
        public delegate void orig_BuildDropTable(global::RoR2.Run self);
        public delegate void hook_BuildDropTable(orig_BuildDropTable orig, global::RoR2.Run self);

        static readonly List<hook_BuildDropTable> buildDropTable = new List<hook_BuildDropTable>();
        public static event hook_BuildDropTable BuildDropTable { add => buildDropTable.Add(value); remove => buildDropTable.Remove(value); }

        internal static void Call_BuildDropTable(global::RoR2.Run self, orig_BuildDropTable orig)
        {
            var call = orig;
            foreach (var hook in buildDropTable.ToArray()) { var inner = call; call = s => hook(inner, s); }
            call(self);
        }
    }

    public static class PlayerCharacterMasterController
    {
        public delegate void orig_Update(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.PlayerCharacterMasterController self);

        static readonly List<hook_Update> update = new List<hook_Update>();
        public static event hook_Update Update { add => update.Add(value); remove => update.Remove(value); }

        internal static void Call_Update(global::RoR2.PlayerCharacterMasterController self, orig_Update orig)
        {
            var call = orig;
            foreach (var hook in update.ToArray()) { var inner = call; call = s => hook(inner, s); }
            call(self);
        }
    }
}
