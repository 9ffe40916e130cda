using System;
using System.Collections.Generic;
using System.Globalization;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    public static class Weaken
    {
        // catch window: until when the wild one stays weak
        static readonly Dictionary<CharacterBody, float> until = new Dictionary<CharacterBody, float>();
        // held: until when the player's side may not hurt it
        static readonly Dictionary<CharacterBody, float> held = new Dictionary<CharacterBody, float>();
        public static readonly HashSet<CharacterBody> Unkillable = new HashSet<CharacterBody>();

        public static void Init()
        {
            On.RoR2.HealthComponent.TakeDamage += OnTakeDamage;
        }
        public static bool IsWeak(CharacterBody b) => b && until.TryGetValue(b, out float end) && Time.time < end;

        // Keep the player's side off this body for a while; a longer hold
        // already set is kept.
        public static void Hold(CharacterBody b, float seconds)
        {
            if (!b) return;
            // Past 64 entries, destroyed bodies are pruned; the keys are copied first so the
            // dictionary is not changed while iterated.
            if (held.Count > 64)
                foreach (var k in new List<CharacterBody>(held.Keys)) if (!k) held.Remove(k);
            // The later end wins, so a short hold never cuts a longer one.
            held[b] = Mathf.Max(held.TryGetValue(b, out float end) ? end : 0f, Time.time + seconds);
        }

        // hands off: weak or held
        public static bool HandsOff(CharacterBody b) => IsWeak(b) || IsHeld(b);

        // hands off, and also peaceful roamers and roaming legends
        public static bool HandsOffAuto(CharacterBody b) =>
            HandsOff(b) || Roamer.IsPeaceful(b) || HiddenLegend.IsRoaming(b);
        public static bool IsHeld(CharacterBody b)
        {
            return b && ((held.TryGetValue(b, out float end) && Time.time < end)
                               || Capture.InProgress(b));
        }

        static void OnTakeDamage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo di)
        {
            // A legend bound to one trainer can be hurt only by that trainer
            // or by their partner.
            if (NetworkServer.active && self && di != null && self.body)
            {
                CharacterMaster owner = HiddenLegend.BoundTo(self.body);
                if (owner)
                {
                    CharacterBody attacker = di.attacker
                        ? di.attacker.GetComponent<CharacterBody>() : null;
                    // Hits with no attacker, or from anyone but the bound trainer and their
                    // partner, are rejected; orig still runs with the rejected hit.
                    if (Voice.OwnerOf(attacker) != owner) { di.rejected = true; orig(self, di); return; }
                }
            }

            // The unkillable ones cannot be killed at all: every hit is
            // non-lethal, and once weak they take no damage.
            if (NetworkServer.active && self && di != null && self.body && Unkillable.Contains(self.body))
            {
                if (IsWeak(self.body)) { di.rejected = true; orig(self, di); return; }
                // stop one hit from taking it past the point of being caught
                di.damageType |= DamageType.NonLethal;
                orig(self, di);
                // Below 3% of combined health it starts a window with no party; while weak, every
                // hit is rejected.
                if (self.alive && self.combinedHealthFraction < 0.03f)
                    Begin(self.body, null);
                return;
            }

            // the player's side may not touch something held
            if (NetworkServer.active && self && di != null && IsHeld(self.body)
                && di.attacker)
            {
                var ac = di.attacker.GetComponent<CharacterBody>();
                // Only attackers on the player team are kept off; others still hurt a held body.
                if (ac && ac.teamComponent && ac.teamComponent.teamIndex == TeamIndex.Player)
                { di.rejected = true; orig(self, di); return; }
            }

            // a wild one the trainer wants, hit by the trainer's partner while
            // the trainer has a ball, can be brought down to weak
            CharacterBody victim = null;
            TrainerParty party = null;
            // A catch window of 0 turns this off.
            if (NetworkServer.active && Plugin.CatchWindow.Value > 0f && self && di != null && di.attacker)
            {
                victim = self.body;
                party = PartyOfPartner(di.attacker);
                if (!Catchable(victim) || party == null || !party.HasBalls
                    || !Wanted(victim, party))
                    { victim = null; party = null; }
            }
            // Outside the catch path, a weak body still takes no damage.
            if (victim == null) { if (self && di != null && IsWeak(self.body)) di.rejected = true; orig(self, di); return; }

            // An entry outlives its window: after it, hits land in full and this path never makes
            // the body weak again.
            if (until.TryGetValue(victim, out float end))
            {
                // during the window the Pokemon cannot be damaged at all
                if (Time.time < end) { di.rejected = true; orig(self, di); return; }
                orig(self, di); return;
            }
            // non-lethal, so the hit leaves it weak instead of dead
            di.damageType |= DamageType.NonLethal;
            orig(self, di);
            if (self.alive && self.combinedHealthFraction < 0.03f)
                Begin(victim, party);
        }

        // Knock the thing out the way a landed hit would have, but without
        // anyone needing to land one.
        public static void Daze(CharacterBody b)
        {
            if (b) Begin(b, null);
        }

        static void Begin(CharacterBody victim, TrainerParty party)
        {
            if (until.Count > 64)
                foreach (var k in new List<CharacterBody>(until.Keys)) if (!k) until.Remove(k);
            float window = Plugin.CatchWindow.Value;
            // Measured in game time, the same clock IsWeak checks against.
            until[victim] = Time.time + window;
            var ssoh = victim.GetComponent<SetStateOnHurt>();
            // The stun lasts as long as the window, and only on bodies that can be stunned.
            if (ssoh && ssoh.canBeStunned) ssoh.SetStun(window);
            Cry.Server(victim, Cry.Kind.Normal, 1f);
            // Invariant culture keeps the decimal point, so 2.5 never goes out as 2,5.
            MoveFxMsg.PlaySpecial("__weak", window.ToString(CultureInfo.InvariantCulture), victim);
            string wildName = Language.GetString(victim.baseNameToken);
            Plugin.Say($"<color=#ffe27a>The wild {wildName.ToUpperInvariant()} is weak! Throw a Poke Ball!</color>");
        }

        static bool Wanted(CharacterBody b, TrainerParty party)
        {
            Pokedex.WildTag tag = Pokedex.TagOf(b.master);
            if (tag == null) return false;
            // Shiny, elite and legendary ones are wanted even when the party or box already has
            // that dex number.
            if (tag.shiny || b.isElite) return true;
            Pokedex.Entry e = Pokedex.Get(tag.dex);
            if (e != null && e.legendary) return true;
            foreach (PartyMember m in party.members) if (m != null && m.dex == tag.dex) return false;
            foreach (PartyMember m in party.box) if (m != null && m.dex == tag.dex) return false;
            return true;
        }

        static bool Catchable(CharacterBody b) =>
            b && b.master && b.teamComponent
            && b.teamComponent.teamIndex != TeamIndex.Player
            && Pokedex.TagOf(b.master) != null;

        // The party whose active partner the attacker is, or whose trainer it
        // is while riding.
        static TrainerParty PartyOfPartner(GameObject attacker)
        {
            var ac = attacker.GetComponent<CharacterBody>();
            var master = ac ? ac.master : null;
            if (!master) return null;
            foreach (TrainerParty p in TrainerParty.All)
            {
                if (!p) continue;
                if (p.activeMaster == master) return p;
                // The trainer counts as the attacker only while riding.
                if (p.trainer == master && ac.GetComponent<Ride>()) return p;
            }
            return null;
        }
    }
}
