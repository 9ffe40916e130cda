using System.Collections.Generic;
using UnityEngine.Networking;

namespace PokeTrainer
{
    // What a client knows of a trainer's party: built by TrainerParty.BuildView, carried by PartySyncMsg
    public class PartyView
    {
        // Keyed by the trainer body's netId
        public static readonly Dictionary<NetworkInstanceId, PartyView> ByTrainer = new Dictionary<NetworkInstanceId, PartyView>();

        public int active = -1;                 // slot that is out, -1 = none
        public readonly List<Slot> members = new List<Slot>();
        public readonly List<Slot> box = new List<Slot>();
        public readonly float[] moveReady = new float[4];   // 0..1 per move slot
        public NetworkInstanceId mark = NetworkInstanceId.Invalid;   // marked target
        public float combo;                     // tag-team gauge 0..1

        public class Slot
        {
            public string dex;
            public int level;
            public float hp = 1f;
            public bool fainted, shiny, saved;
            public int priority;
        }
    }
}
