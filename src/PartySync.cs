/*
 * Carries one trainer's party view from the server to clients. Each client stores it under the
 * trainer's network id, replacing any earlier view. Serialize and Deserialize must keep exactly
 * the same field order and widths, or every field after a mismatch is misread. The host ignores
 * its own message, since it already has the data.
 */
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking.Interfaces;
using RoR2;

namespace PokeTrainer
{
    // Server tells every client about every trainer's party so HUDs can show them
    public class PartySyncMsg : INetMessage, ISerializableObject
    {
        public NetworkInstanceId trainer;
        public PartyView view;

        public void Serialize(NetworkWriter w)
        {
            w.Write(trainer);
            // active travels as a signed byte, and members, levels and priorities as bytes, so
            // they are truncated to those ranges on the wire.
            w.Write((sbyte)view.active);
            w.Write((byte)view.members.Count);
            foreach (var s in view.members)
            {
                w.Write(s.dex ?? ""); w.Write((byte)s.level); w.Write(s.hp); w.Write(s.fainted); w.Write(s.shiny); w.Write(s.saved);
                w.Write((byte)s.priority);
            }
            // Exactly four moveReady values are always sent, and the reader reads four back.
            for (int i = 0; i < 4; i++) w.Write(view.moveReady[i]);
            w.Write(view.mark);
            w.Write(view.combo);
            // The box is capped at 240 entries so its count fits in one byte. Box slots carry only
            // dex, level and shiny.
            int bn = Mathf.Min(view.box.Count, 240);
            w.Write((byte)bn);
            for (int i = 0; i < bn; i++) { var s = view.box[i]; w.Write(s.dex ?? ""); w.Write((byte)s.level); w.Write(s.shiny); }
        }

        public void Deserialize(NetworkReader r)
        {
            trainer = r.ReadNetworkId();
            view = new PartyView { active = r.ReadSByte() };
            int n = r.ReadByte();
            for (int i = 0; i < n; i++) view.members.Add(new PartyView.Slot { dex = r.ReadString(), level = r.ReadByte(), hp = r.ReadSingle(), fainted = r.ReadBoolean(), shiny = r.ReadBoolean(), saved = r.ReadBoolean(),
                priority = r.ReadByte() });
            for (int i = 0; i < 4; i++) view.moveReady[i] = r.ReadSingle();
            view.mark = r.ReadNetworkId();
            view.combo = r.ReadSingle();
            int bn = r.ReadByte();
            for (int i = 0; i < bn; i++) view.box.Add(new PartyView.Slot { dex = r.ReadString(), level = r.ReadByte(), shiny = r.ReadBoolean() });
        }

        public void OnReceived()
        {
            if (NetworkServer.active) return;
            // Overwrites the whole cached view for this trainer instead of merging it.
            PartyView.ByTrainer[trainer] = view;
        }
    }
}
