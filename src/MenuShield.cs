using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    // Starter-pick shield: the server gives the body hidden invincibility and, 2.5 seconds after it was switched on (or at once
    // when switched off), strips it again unless the trainer still has no starter
    public class MenuShield : MonoBehaviour
    {
        private float until;                                          // server: strip at this time

        public static void Server(CharacterBody body, bool on)
        {
            if (!NetworkServer.active || !body) return;
            (body.GetComponent<MenuShield>() ?? body.gameObject.AddComponent<MenuShield>()).until = on ? Time.time + 2.5f : 0f;
            var h = RoR2Content.Buffs.HiddenInvincibility;
            // Adds only when absent, because one RemoveBuff takes off a single stack, so a second
            // stack would outlive the strip.
            if (on && !body.HasBuff(h)) body.AddBuff(h);
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || Time.time < until) return;
            var body = GetComponent<CharacterBody>();
            var party = body && body.master ? TrainerParty.Get(body.master) : null;
            // With no party found, menu is false and the buff is stripped.
            bool menu = party && !party.hasStarter;                   // still in the pick: keep it on
            if (body && !menu && body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) body.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            Destroy(this);                                            // one-shot
        }

        // OWNER ONLY: tells the server whether any journey screen (PC, Pokedex, HUD PC, picker) is open. Sends on change,
        // plus a heartbeat once a second while open
        private static float lastSent;
        private static bool wasOpen;
        public static void Tick(CharacterBody me)
        {
            if (!me) return;
            bool open = PcUi.IsOpen || DexUi.Open || Hud.PcOpen || Journey.PickerOpen;
            // The 1s heartbeat stays under the 2.5s window, so each resend pushes until forward
            // before it lapses. A close is sent only once.
            if (open == wasOpen && (!open || Time.unscaledTime - lastSent < 1f)) return;
            wasOpen = open;
            // Unscaled time keeps the heartbeat running while timeScale is zero.
            lastSent = Time.unscaledTime;
            Net.SendToServer(new PcMsg { trainer = me.netId, act = PcMsg.Act.Shield, party = (byte)(open ? 1 : 0) });
        }
    }
}
