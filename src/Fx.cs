/*
 * Plays server-side effects and turns healing-shrine use into a party revive for trainers. Play
 * spawns a networked effect only on the server, and HealBurst fires it over the shrine and, where
 * they exist, over the trainer and the active Pokemon. Init hooks every interaction, and
 * OnInteraction acts only on healing shrines used by a trainer's body.
 */
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    // Small server-spawned effects, such as the shrine healing sparkles.
    public static class Fx
    {
        /// <summary>
        /// Candidate effect names are handed in order to MoveExec.Find.
        /// </summary>
        public static GameObject Find(params string[] names) => MoveExec.Find(names);

        public static void Play(GameObject prefab, Vector3 pos, float scale)
        {
            if (!prefab || !NetworkServer.active) return;
            // Passing true transmits the effect so clients see it too.
            EffectManager.SpawnEffect(prefab, new EffectData { origin = pos, scale = scale, rotation = Quaternion.identity }, true);
        }

        // A healing burst over the trainer and their active Pokemon.
        public static void HealBurst(Vector3 pos, TrainerParty party)
        {
            var ward = Find("ShrineHealingEffect", "MedkitHealEffect", "HealingWardPulse", "OmniImpactVFX");
            // Large burst 1.5 units above the shrine at scale 4; the trainer and active Pokemon
            // get smaller bursts at their core positions.
            Play(ward, pos + Vector3.up * 1.5f, 4f);
            var trainerBody = (party && party.trainer) ? party.trainer.GetBody() : null;
            if (trainerBody) Play(ward, trainerBody.corePosition, 2f);
            var activeBody = (party && party.activeMaster) ? party.activeMaster.GetBody() : null;
            if (activeBody) Play(ward, activeBody.corePosition, 2f);
            RoR2.Util.PlaySound("Play_item_proc_TPhealingNova",
                (party && party.trainer && party.trainer.GetBody()) ? party.trainer.GetBody().gameObject : null);
        }

        public static void Init()
        {
            GlobalEventManager.OnInteractionsGlobal += OnInteraction;
        }

        static void OnInteraction(Interactor interactor, IInteractable interactable, GameObject go)
        {
            // With the config toggle off, shrines work as normal and Pokemon are untouched.
            if (!NetworkServer.active || !go || !interactor || !Plugin.ShrinesHealPokemon.Value) return;
            // Healing shrines only.
            if (!go.name.StartsWith("ShrineHealing")) return;
            var body = interactor.GetComponent<CharacterBody>();
            if (!body || !TrainerSurvivor.IsTrainer(body.master)) return;
            var party = TrainerParty.Get(body.master);
            // Revive every party member to at least half health.
            foreach (var m in party.members)
            {
                m.fainted = false;
                // Health is a fraction here: a member at 0.2 rises to 0.5, one at 0.8 keeps 0.8,
                // and fainted members come back.
                m.hp = Mathf.Max(m.hp, 0.5f);
            }
            var active = party.activeMaster ? party.activeMaster.GetBody() : null;
            // The Pokemon that is out is also healed by half its full health in the game's own
            // health component.
            if (active && active.healthComponent) active.healthComponent.HealFraction(0.5f, default);
            // Everyone was down? Put a Pokemon out.
            if (!party.activeMaster && party.members.Count > 0) party.SendOut(party.NextHealthy(-1), announce: true);
            HealBurst(go.transform.position, party);
            Plugin.Say("<color=#8fd16a>The shrine's warmth revives your Pokemon!</color>");
        }
    }
}
