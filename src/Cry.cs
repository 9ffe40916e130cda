/*
 * Plays per-species Pokémon sound files from a "voices" folder beside the plugin and, once Init
 * hooks the game's sound calls, silences the other sounds of Pokémon bodies. On the host, Server
 * checks and throttles each cry, plays it at once and relays it to clients as a CryMsg; each peer
 * then calls PlayLocal, which picks a file and starts PlayRoutine. PlayRoutine loads the file,
 * places it relative to the listener unless it is flat, and plays it. Init must run first, because
 * it sets the root folder that every path is built from.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    /// <summary>
    /// Per-species Pokémon sounds played from the "voices" folder next to the plugin
    /// (anime/&lt;dex&gt;.ogg and cries/&lt;dex&gt;.ogg). The game's own voice sounds of Pokémon
    /// bodies are muted by hooking Util.PlaySound; hits, steps and UI sounds stay audible.
    /// </summary>
    public static class Cry
    {
        /// <summary>
        /// Stored as a byte in CryMsg.kind and cast back on receipt; it picks both the file and the
        /// pitch in PlayLocal.
        /// </summary>
        public enum Kind : byte
        {
            Normal = 0,
            Faint = 1,
            Name = 2
        }

        /// <summary>
        /// Set only by Init; PlayLocal and PlaySting build every path on it.
        /// </summary>
        private static string root;
        /// <summary>
        /// Last cry time per network id, read by Server for its throttle.
        /// </summary>
        private static readonly Dictionary<NetworkInstanceId, float> lastCry = new Dictionary<NetworkInstanceId, float>();
        /// <summary>
        /// Starts far in the past so the first sting is never held back by the 9 second gap.
        /// </summary>
        private static float lastSting = -99f;

        /// <summary>
        /// A muted sound returns 0 without calling the original, so it never starts.
        /// </summary>
        public static void Init()
        {
            root = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "voices");
            On.RoR2.Util.PlaySound_string_GameObject += (orig, snd, go) =>
                Muted(snd, go) ? 0u : orig(snd, go);
            On.RoR2.Util.PlayAttackSpeedSound += (orig, snd, go, rate) =>
                Muted(snd, go) ? 0u : orig(snd, go, rate);
        }

        /// <summary>Host only: plays the cry locally and relays it to clients.</summary>
        public static void Server(CharacterBody body, Kind kind, float chance = 1f)
        {
            // Random.value lies in [0, 1], so the default chance of 1 always passes and 0.3 plays
            // about 30% of calls.
            if (!NetworkServer.active || !body || UnityEngine.Random.value > chance) return;
            var vis = body.GetComponent<PokemonVisual>();
            // Bodies without PokemonVisual, or species that map to a dex of 0 or less, make no
            // sound.
            int dex = vis ? Species.Dex(vis.SpeciesName) : 0;
            if (dex <= 0) return;
            float now = Time.time;
            // Faints always sound; other cries of the same body are throttled.
            if (kind != Kind.Faint && lastCry.TryGetValue(body.netId, out var at) && now - at < 2.5f) return;
            // Faints also record a time, so a normal cry within 2.5 s after a faint is skipped; a
            // cry at 10.0 s blocks one at 11.5 s but not one at 12.6 s.
            lastCry[body.netId] = now;
            // Emptied in one step once it holds more than 200 ids, which also drops every
            // throttle.
            if (lastCry.Count > 200) lastCry.Clear();
            CryMsg msg = new CryMsg {
                body = body.netId, dex = (short)dex, kind = (byte)kind, pos = body.corePosition };
            // The host plays its copy directly, and CryMsg.OnReceived ignores the message on the
            // server, so the host hears each cry once.
            msg.OnReceivedLocal();
            if (!RoR2Application.isInSinglePlayer) msg.Send(NetworkDestination.Clients);
        }

        public static void PlayLocal(int dex, Kind kind, Vector3 pos, CharacterBody follow)
        {
            // A volume of zero or less turns cries off locally, whatever the host sends.
            if (Plugin.CryVolume.Value <= 0f || !Plugin.Instance) return;
            string anime = Path.Combine(root, "anime", dex + ".ogg");
            string cries = Path.Combine(root, "cries", dex + ".ogg");
            bool hasAnime = File.Exists(anime);
            // Name prefers the anime clip, Faint always uses the cry, and Normal uses the anime
            // clip half the time when one exists.
            string file = kind == Kind.Name ? (hasAnime ? anime : cries)
                : kind == Kind.Faint ? cries
                : hasAnime && UnityEngine.Random.value < 0.5f ? anime : cries;
            if (!File.Exists(file)) return;
            // Faints are pitched well down; other cries vary by ±3% so repeats sound less alike.
            float pitch = kind == Kind.Faint ? 0.78f : UnityEngine.Random.Range(0.97f, 1.03f);
            Plugin.Instance.StartCoroutine(PlayRoutine(file, pitch, pos, follow, Plugin.CryVolume.Value, false));
        }

        /// <summary>
        /// Polls the load task once per frame. The flat flag skips distance and pan, which stings
        /// use.
        /// </summary>
        private static IEnumerator PlayRoutine(string file, float pitch, Vector3 pos,
            CharacterBody follow, float volume, bool flat)
        {
            var task = Snd.Load(file);
            while (!task.IsCompleted) yield return null;
            if (task.Result == null) yield break;
            float vol = 1f, pan = 0f;
            if (!flat)
                Snd.At(follow ? follow.corePosition : pos, 90f, out vol, out pan);
            if (vol <= 0.01f) yield break;
            // The final volume is setting × distance factor × game SFX volume, so 0.8 × 0.5 × 1
            // gives 0.4.
            Snd.Play(task.Result, volume * vol * Snd.GameVolume("volume_sfx"), pan, pitch, false);
        }

        public static void PlaySting(string name)
        {
            if (Plugin.StingVolume.Value <= 0f || !Plugin.Instance) return;
            // The required gap for "legendary" is 0, so it always passes; every other sting needs
            // 9 s of unscaled time, which pause and time scale do not affect.
            if (Time.unscaledTime - lastSting < (name == "legendary" ? 0f : 9f)) return;
            string file = Path.Combine(root, "sting", name + ".ogg");
            if (!File.Exists(file)) return;
            // The time is stored only after the file is found, so a missing sting starts no
            // cooldown.
            lastSting = Time.unscaledTime;
            Plugin.Instance.StartCoroutine(PlayRoutine(
                file, 1f, Vector3.zero, null, Plugin.StingVolume.Value, true));
        }

        private static readonly string[] Vocal =
        {
            "idle", "spawn", "death", "_die", "_vo", "vo_", "voice", "pain", "hurt",
            "roar", "growl", "chirp", "screech", "bark", "squeal", "shriek", "chatter"
        };

        /// <summary>
        /// Only PokemonVisual bodies qualify, so trainers and pets keep their voices. Sounds
        /// matching these keys stay audible; everything else such a body plays is muted.
        /// </summary>
        private static readonly string[] Keep =
        {
            "impact", "hit", "explo", "footstep", "step", "land", "jump",
            "ui_", "item", "proc", "teleporter", "elite"
        };

        /// <summary>
        /// Matching ignores case and finds substrings, and GetComponentInParent also catches child
        /// objects of a Pokémon body; "play_x_idle" is muted, but "play_x_footstep" stays audible
        /// through "step".
        /// </summary>
        private static bool Muted(string snd, GameObject go)
        {
            if (!Plugin.MuteMonsterVoices.Value) return false;
            if (string.IsNullOrEmpty(snd) || !go) return false;
            if (!go.GetComponentInParent<PokemonVisual>()) return false;
            string a = snd.ToLowerInvariant();
            foreach (string k in Keep)
                if (a.Contains(k)) return false;
            return true;
        }
    }
}
