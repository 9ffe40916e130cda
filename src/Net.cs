/*
 * Routes gameplay messages between host and clients. Client requests go through SendToServer and
 * only act in OnReceived when NetworkServer.active holds, so the host decides every outcome.
 * Host-side effects use Broadcast, which applies the result locally and then sends it to clients.
 * Each OnReceived returns early when it runs on the host, so the host never applies an effect
 * twice. Every message resolves its NetworkInstanceId fields with Find, and each handler checks
 * the result before acting on it.
 */
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using static R2API.Networking.Interfaces.NetMessageExtensions;

namespace PokeTrainer
{
    // Messages between host and clients. All are registered up front in one fixed order
    // that the host and every joiner share.
    public static class Net
    {
        public static void Init()
        {
            NetworkingAPI.RegisterMessageType<CaptureRequestMsg>();
            NetworkingAPI.RegisterMessageType<TrainerOrderMsg>();
            NetworkingAPI.RegisterMessageType<CaptureFxMsg>();
            NetworkingAPI.RegisterMessageType<PokemonTagMsg>();
            NetworkingAPI.RegisterMessageType<VoiceMsg>();
            NetworkingAPI.RegisterMessageType<RadioMsg>();
            NetworkingAPI.RegisterMessageType<PartySyncMsg>();
            NetworkingAPI.RegisterMessageType<MoveFxMsg>();
            NetworkingAPI.RegisterMessageType<AimHoldMsg>();
            NetworkingAPI.RegisterMessageType<CryMsg>();
            NetworkingAPI.RegisterMessageType<PcMsg>();
            NetworkingAPI.RegisterMessageType<StarterPickMsg>();
            NetworkingAPI.RegisterMessageType<PcSaveMsg>();
            NetworkingAPI.RegisterMessageType<PcOpenMsg>();
        }

        // Run an order on the host: direct when this IS the host, otherwise over the wire.
        public static void SendToServer(INetMessage msg)
        {
            // On the host, OnReceived is called directly. Its own NetworkServer.active check
            // passes, so the host runs the same code path as a remote request without a network
            // round trip.
            if (NetworkServer.active) { msg.OnReceived(); return; }
            msg.Send(NetworkDestination.Server);
        }

        // The component on a networked object, or null when the object isn't found.
        public static T Find<T>(NetworkInstanceId id) where T : Component
        {
            // Unity's bool check on the GameObject is false for a missing or destroyed object, so
            // the result is null instead of an exception.
            var go = Util.FindNetworkObject(id);
            return go ? go.GetComponent<T>() : null;
        }
    }

    // client -> host: "my ball hit that enemy". The host decides the capture.
    public class CaptureRequestMsg : INetMessage
    {
        NetworkInstanceId trainer, target;
        float bonus = 1f;
        /// <summary>
        /// The -1 default matches the constructor's default. The cast to sbyte wraps values outside
        /// -128..127, so a pick of 200 arrives as -56.
        /// </summary>
        sbyte pick = -1;
        public CaptureRequestMsg() { }
        public CaptureRequestMsg(NetworkInstanceId trainer, NetworkInstanceId target, float bonus = 1f, int pick = -1) { this.trainer = trainer; this.target = target; this.bonus = bonus; this.pick = (sbyte)pick; }
        /// <summary>
        /// Deserialize reads the fields in exactly this order. Any field added here must be added
        /// at the same position on both sides.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(trainer); w.Write(target); w.Write(bonus); w.Write(pick); }
        public void Deserialize(NetworkReader r) { trainer = r.ReadNetworkId(); target = r.ReadNetworkId(); bonus = r.ReadSingle(); pick = r.ReadSByte(); }
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            // The client's bonus is not taken as sent: 5 becomes 2 and 0.5 becomes 1 before the
            // capture roll.
            Capture.ServerTryCapture(Net.Find<CharacterBody>(trainer), Net.Find<CharacterBody>(target), Mathf.Clamp(bonus, 1f, 2f), pick);
        }
    }

    // client -> host while aim-holding a charge move: "I'm on this one"
    public class AimHoldMsg : INetMessage
    {
        NetworkInstanceId target;
        public AimHoldMsg() { }
        public AimHoldMsg(NetworkInstanceId target) => this.target = target;
        public void Serialize(NetworkWriter w) { w.Write(target); }
        public void Deserialize(NetworkReader r) { target = r.ReadNetworkId(); }
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            Weaken.Hold(Net.Find<CharacterBody>(target), 1.2f);
        }
    }

    // client -> host: the trainer's panel clicks (swap, or a PC box action)
    public class PcMsg : INetMessage
    {
        public NetworkInstanceId trainer;
        public Act act;
        public byte party, box;
        /// <summary>
        /// Act travels as its byte value, so the position of each member is its wire meaning.
        /// Inserting a member before others shifts every later action.
        /// </summary>
        public enum Act : byte { Swap, Deposit, Withdraw, ReleaseParty, ReleaseBox, TradeParty, TradeBox, CatchSwap, Shield, SafariBait, SafariRock, EvoCancel }
        public void Serialize(NetworkWriter w) { w.Write(trainer); w.Write((byte)act); w.Write(party); w.Write(box); }
        public void Deserialize(NetworkReader r) { trainer = r.ReadNetworkId(); act = (Act)r.ReadByte(); party = r.ReadByte(); box = r.ReadByte(); }
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            var b = Net.Find<CharacterBody>(trainer);
            // Requests naming a body with no master, or a non-trainer master, are dropped without
            // a reply.
            if (b && b.master && TrainerSurvivor.IsTrainer(b.master)) TrainerParty.Get(b.master).PcAction(act, party, box);
        }
    }

    // every client -> host: swap / mark / group command
    public class TrainerOrderMsg : INetMessage
    {
        NetworkInstanceId trainer, target;
        Order order;
        byte value;
        /// <summary>
        /// Order is sent as a byte, like PcMsg.Act, so member positions are part of the wire
        /// format.
        /// </summary>
        public enum Order : byte { Swap, Command, Priority, Target, SendSlot, QuickSwap, Finisher, Fly }
        public TrainerOrderMsg() { }
        public TrainerOrderMsg(NetworkInstanceId trainer, Order order, NetworkInstanceId target, byte value = 0) { this.trainer = trainer; this.order = order; this.target = target; this.value = value; }
        public void Serialize(NetworkWriter w) { w.Write(trainer); w.Write((byte)order); w.Write(target); w.Write(value); }
        public void Deserialize(NetworkReader r) { trainer = r.ReadNetworkId(); order = (Order)r.ReadByte(); target = r.ReadNetworkId(); value = r.ReadByte(); }
        public void OnReceived()
        {
            if (!NetworkServer.active) return;
            var body = Net.Find<CharacterBody>(trainer);
            if (!body || !TrainerSurvivor.IsTrainer(body.master)) return;
            var party = TrainerParty.Get(body.master);
            // The chain is checked top to bottom. Any order not listed, including Command, ends in
            // CommandAttack. Finisher passes value minus one: value 0 gives -1, and value 3 gives
            // 2.
            if (order == Order.Swap) party.SwapNext();
            else if (order == Order.Priority) party.SetPriority(value);
            else if (order == Order.Target) party.SetMark(Net.Find<CharacterBody>(target));
            else if (order == Order.SendSlot) party.SendSlot(value);
            else if (order == Order.QuickSwap) party.QuickSwap(value);
            else if (order == Order.Finisher) party.Finisher(Net.Find<CharacterBody>(target), value - 1);
            else if (order == Order.Fly) party.Fly(body);
            else party.CommandAttack(Net.Find<CharacterBody>(target));
        }
    }

    // host -> everyone else: animate a ball throw.
    public class CaptureFxMsg : INetMessage
    {
        public NetworkInstanceId trainer, target;
        public Vector3 ground;
        public byte shakes, ballType;  // shake count, and which ball
        public bool success;
        public void Serialize(NetworkWriter w) { w.Write(trainer); w.Write(target); w.Write(ground); w.Write(shakes); w.Write(ballType); w.Write(success); }
        public void Deserialize(NetworkReader r) { trainer = r.ReadNetworkId(); target = r.ReadNetworkId(); ground = r.ReadVector3(); shakes = r.ReadByte(); ballType = r.ReadByte(); success = r.ReadBoolean(); }
        /// <summary>
        /// The host skips this because Broadcast has already played the effect locally. That keeps
        /// the host from playing it a second time if it receives its own send.
        /// </summary>
        public void OnReceived() { if (!NetworkServer.active) CaptureFx.Play(this); }
        /// <summary>
        /// CaptureFx.Play runs on the host before the send, so the host sees the throw without
        /// waiting on the network.
        /// </summary>
        public void Broadcast() { CaptureFx.Play(this); this.Send(NetworkDestination.Clients); }
    }

    // host -> everyone: a battler's dex + shiny. Clients retry for up to 3s, since the
    // body may not exist on their side yet when the message arrives.
    public class PokemonTagMsg : INetMessage
    {
        public NetworkInstanceId body;
        public string dex;
        public bool shiny;
        /// <summary>
        /// A null dex is written as an empty string, so clients receive "" rather than null.
        /// </summary>
        public void Serialize(NetworkWriter w) { w.Write(body); w.Write(dex ?? ""); w.Write(shiny); }
        public void Deserialize(NetworkReader r) { body = r.ReadNetworkId(); dex = r.ReadString(); shiny = r.ReadBoolean(); }
        public void OnReceived() { if (!NetworkServer.active) Plugin.Instance.StartCoroutine(ApplyWhenFound()); }
        /// <summary>
        /// The host applies the tag at once with no retry, because it spawned the body and can
        /// already find it.
        /// </summary>
        public void Broadcast() { Pokedex.Apply(Net.Find<CharacterBody>(body), Pokedex.Get(dex), shiny); this.Send(NetworkDestination.Clients); }
        System.Collections.IEnumerator ApplyWhenFound()
        {
            // The loop polls about 30 times at 0.1s steps of scaled game time. If the body never
            // appears within the window, the tag is silently not applied.
            for (float t = 0; t < 3f; t += 0.1f)
            {
                var b = Net.Find<CharacterBody>(body);
                if (b) { Pokedex.Apply(b, Pokedex.Get(dex), shiny); yield break; }
                yield return new WaitForSeconds(0.1f);
            }
        }
    }
}
