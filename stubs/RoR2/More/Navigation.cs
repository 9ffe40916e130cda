// Stand-in for Risk of Rain 2's RoR2.Navigation node-graph types and HullClassification; the real game can't be had here.
namespace RoR2.Navigation
{
    public class MapNodeGroup : UnityEngine.MonoBehaviour
    {
        public enum GraphType { Ground, Air, Rail }
    }

    [System.Flags]
    public enum NodeFlags : byte
    {
        None = 0,
        NoCeiling = 1,
        TeleporterOK = 2,
        NoCharacterSpawn = 4,
        NoChestSpawn = 8,
        NoShrineSpawn = 16,
    }
}

namespace RoR2
{
    public enum HullClassification { Human, Golem, BeetleQueen }
}
