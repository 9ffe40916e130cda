/*
 * Puts a sleeping Snorlax beside the teleporter on the stage numbered HiddenLegend.GiftStage and
 * keeps the teleporter unusable until it wakes or dies. Init hooks stage start, teleporter
 * interaction and server damage. Place spawns the body and disables its AI, Snore repeats the
 * sleep effect, and the first damage to the body runs Wake. The static body and awake fields are
 * shared by all of these and reset at each stage start.
 */
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.CharacterAI;
using R2API.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    /// <summary>SNORLAX after the teleporter: sleeping, and the route is blocked until it's woken up.</summary>
    public static class Snorlax
    {
        static CharacterBody body;
        static bool awake;

        /// <summary>
        /// Also false once the body is gone or dead, so killing it without waking it clears the
        /// block too.
        /// </summary>
        public static bool Blocking => !awake && body && body.healthComponent && body.healthComponent.alive;

        public static void Init()
        {
            Stage.onServerStageBegin += s =>
            {
                body = null; awake = false;
                if (!Run.instance || !Interactables.AnyTrainerInRun()) return;
                // stageClearCount + 1 is the current stage's number counting from 1; after two
                // clears this is stage 3.
                if (Run.instance.stageClearCount + 1 == HiddenLegend.GiftStage)
                    Plugin.Instance.StartCoroutine(Place());
            };

            // Can't finish the stage while it's asleep.
            On.RoR2.TeleporterInteraction.GetInteractability += (orig, self, activator) =>
                Blocking && self && self.isIdle ? Interactability.ConditionsNotMet : orig(self, activator);
            // Only an idle teleporter is refused, so one that is charging or done is unaffected.
            // The interactability hook above greys it out, and this one stops a direct interaction
            // with a message.
            On.RoR2.TeleporterInteraction.OnInteractionBegin += (orig, self, activator) =>
            {
                if (Blocking && self && self.isIdle)
                {
                    Plugin.Say("<color=#aaaaaa>A sleeping Pokemon blocks the way! (Wake SNORLAX up first.)</color>");
                    return;
                }
                orig(self, activator);
            };

            GlobalEventManager.onServerDamageDealt += r =>
            {
                // Damage from any source wakes it, and awake makes later hits skip Wake.
                if (!awake && body && r != null && r.victimBody == body) Wake();
            };
        }

        static IEnumerator Place()
        {
            yield return new WaitForSeconds(10f);
            if (!NetworkServer.active) yield break;
            // Polls every 0.5 s for up to 10 s for the teleporter to exist.
            float t = 0; while (t < 10f && !TeleporterInteraction.instance) { yield return new WaitForSeconds(0.5f); t += 0.5f; }
            var tele = TeleporterInteraction.instance;
            var entry = Pokedex.Get("Snorlax");
            if (!tele || entry == null || !MasterCatalog.FindMasterPrefab(entry.master)) yield break;

            // Horizontal direction from the teleporter toward the world origin; if the teleporter
            // sits within 1 unit of the vertical axis through the origin, its own forward is used
            // instead. The body spawns 7 units along this direction and faces back toward the
            // teleporter.
            var dir = Vector3.ProjectOnPlane(-tele.transform.position, Vector3.up);
            if (dir.sqrMagnitude < 1f) dir = tele.transform.forward;
            var at = Plugin.GroundAt(tele.transform.position + dir.normalized * 7f) + Vector3.up;
            var m = Encounters.SpawnWild(entry, at, Pokedex.RollShiny(), false);
            if (!m) yield break;
            t = 0; while (t < 3f && m && !m.GetBody()) { yield return new WaitForSeconds(0.1f); t += 0.1f; }
            body = m ? m.GetBody() : null;
            if (!body) yield break;

            // Sleep: no AI until something hits him.
            foreach (var ai in m.GetComponents<BaseAI>()) ai.enabled = false;
            if (body.characterDirection) body.characterDirection.forward = -dir.normalized;
            Plugin.Instance.StartCoroutine(Snore());

            Plugin.Say(Plugin.Oak("Hmm? My readings show a huge, sleeping Pokemon right by the teleporter. You'll have to wake it up to get past!"));
        }

        static IEnumerator Snore()
        {
            while (body && !awake && body.healthComponent && body.healthComponent.alive)
            {
                MoveFxMsg.PlaySpecial("__status", "sleep|4", body);
                yield return new WaitForSeconds(4f);
            }
        }

        static void Wake()
        {
            // Set before the null check so a missing master still ends the block and the snore
            // loop.
            awake = true;
            if (!body || !body.master) return;
            foreach (var ai in body.master.GetComponents<BaseAI>()) ai.enabled = true;
            Cry.Server(body, Cry.Kind.Normal);                       // awake cry
            Plugin.Say("<color=#ffd24d><size=120%>SNORLAX woke up! It attacked in a grumpy rage!</size></color>");
            MoveFxMsg.PlaySpecial("__battle", "battle_wild", body);
        }
    }
}
