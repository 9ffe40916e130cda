using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using RoR2.Skills;

namespace PokeTrainer
{
    // Every client plays the same effect for a move - server-authoritative, so
    // FX always match what actually happened
    public class MoveFxMsg : INetMessage, ISerializableObject
    {
        public string move, type;
        public byte phase;     // 0 self start, 1 self release, 2 target impact
        public NetworkInstanceId user, target;
        public Vector3 at;

        public static void Play(Moves.MoveDef mv, CharacterBody user, CharacterBody target, byte phase)
        {
            // Nothing plays or gets sent when move visuals are off or the move or user is missing.
            if (!Plugin.MoveVisuals.Value || mv == null || !user) return;
            // With no target, the effect is anchored 8 units ahead of the user's core instead of
            // at a body.
            var msg = new MoveFxMsg { move = mv.name, type = mv.type, phase = phase, user = user.netId,
                target = target ? target.netId : NetworkInstanceId.Invalid,
                at = target ? target.corePosition : user.corePosition + user.transform.forward * 8f };
            // The sender plays the effect here itself. OnReceived skips the server so the host
            // never plays it twice.
            MoveAnims.Play(msg.move, msg.type, phase, user, target, msg.at);
            if (phase == 1) Cry.Server(user, Cry.Kind.Normal, 0.3f);
            // The voice key drops spaces and hyphens and lowercases the name, so "Hyper Beam"
            // becomes "stadium.move.hyperbeam".
            if (phase == 1 && NetworkServer.active)      // the announcer calls the move
                Voice.Say("stadium.move." + mv.name.ToLowerInvariant().Replace(" ", "").Replace("-", ""), 0.3f, false, Voice.OwnerOf(user) ?? (target ? Voice.OwnerOf(target) : null));
            // Single player has no clients, so there is nothing to send.
            if (!RoR2Application.isInSinglePlayer) msg.Send(R2API.Networking.NetworkDestination.Clients);
        }

        // Stadium-wide visuals for events like a Safari throw (no move involved)
        public static void PlaySpecial(string name, string arg, CharacterBody user)
        {
            if (!user) return;
            var msg = new MoveFxMsg { move = name, type = arg, phase = 0, user = user.netId, target = NetworkInstanceId.Invalid, at = user.corePosition };
            MoveAnims.Play(msg.move, msg.type, 0, user, null, msg.at);
            if (!RoR2Application.isInSinglePlayer) msg.Send(R2API.Networking.NetworkDestination.Clients);
        }

        // Special FX anchored at a given spot,
        // so the stadium sees the same spot even if the client's aim snapshot was a tick off
        public static void PlaySpecialAt(string name, string arg, CharacterBody user, Vector3 at)
        {
            if (!user) return;
            var msg = new MoveFxMsg { move = name, type = arg, phase = 0, user = user.netId, target = NetworkInstanceId.Invalid, at = at };
            MoveAnims.Play(msg.move, msg.type, 0, user, null, msg.at);
            if (!RoR2Application.isInSinglePlayer) msg.Send(R2API.Networking.NetworkDestination.Clients);
        }

        /// <summary>
        /// Null strings go out as empty strings. Deserialize must read the fields in exactly this
        /// order.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(move ?? ""); w.Write(type ?? ""); w.Write(phase); w.Write(user); w.Write(target); w.Write(at); }
        public void Deserialize(NetworkReader r) { move = r.ReadString(); type = r.ReadString(); phase = r.ReadByte(); user = r.ReadNetworkId(); target = r.ReadNetworkId(); at = r.ReadVector3(); }
        public void OnReceived()
        {
            // The server already played this locally when it sent the message.
            if (NetworkServer.active) return;
            // An invalid target id means no target, so no lookup is made for it.
            MoveAnims.Play(move, type, phase, Net.Find<CharacterBody>(user),
                target == NetworkInstanceId.Invalid ? null : Net.Find<CharacterBody>(target), at);
        }
    }
}
