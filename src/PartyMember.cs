using RoR2;

namespace PokeTrainer
{
    // One Pokemon in a trainer's party or PC box (server side).
    public class PartyMember
    {
        public string dex;            // Pokedex name; null for a caught non-Pokemon
        public string rawMaster;      // the master prefab it was caught from
        public bool isStarter;
        public int level = 1;
        public int kills;             // XP total, see TrainerParty.LevelFor
        public bool shiny;
        public bool saved;            // already in the journey's PC
        public bool savedThisRun;     // put there by this run (taken back out if withdrawn)
        public bool fainted;
        public float faintedAt;       // Time.time of the faint
        public float hp = 1f;         // 0..1 of full health, kept while it's in the ball
        public int priority;          // star move slot 0..3
        public float bankXp;          // fractions of a kill not yet counted
        public float shareExp;        // Exp. Share fractions not yet counted
        public int noEvolveBelow;     // a cancelled evolution waits for the next level
        public EquipmentIndex elite = EquipmentIndex.None;   // a caught elite keeps its aspect

        public Pokedex.Entry Entry => Pokedex.Get(dex);

        // The master to summon: the species' own, else the one it was caught from.
        public string MasterName => Entry?.master ?? rawMaster;

        // The name shown in chat: the species, or the monster it was caught as.
        public string DisplayName
        {
            get
            {
                var e = Entry;
                if (e != null) return e.name;
                // A dex with no Pokedex entry still shows its raw name.
                if (dex != null) return dex;
                if (string.IsNullOrEmpty(rawMaster)) return "???";
                // Strips "(Clone)" and a trailing "Master": "BeetleMaster(Clone)" shows as
                // "Beetle".
                string n = rawMaster.Replace("(Clone)", "");
                // The length test keeps a bare "Master" from becoming an empty name.
                if (n.EndsWith("Master") && n.Length > 6) n = n.Substring(0, n.Length - 6);
                return n;
            }
        }
    }
}
