// Stand-in for Risk of Rain 2's smaller namespaces (RoR2.UI, RoR2.Projectile, RoR2.Stats, RoR2.ContentManagement,
// RoR2.Networking) as far as the mod touches them; the real game can't be had here.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2.UI
{
    public class MPEventSystem : MonoBehaviour
    {
        static readonly List<MPEventSystem> instances = new List<MPEventSystem>();
        public static readonly ReadOnlyCollection<MPEventSystem> readOnlyInstancesList = instances.AsReadOnly();
        public int cursorOpenerCount { get; set; }
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
    }

    /// <summary>
    /// These are empty here, unlike the game's menu controllers.
    /// </summary>
    public class CharacterSelectController : MonoBehaviour { }
    public class LoadoutPanelController : MonoBehaviour { }
    public class GameEndReportPanelController : MonoBehaviour { }
}

// The mod imports these namespaces without using anything from them.
namespace RoR2.Projectile { public class ProjectileController : MonoBehaviour { } }
namespace RoR2.Stats { public class StatSheet { } }
namespace RoR2.ContentManagement { public class ContentPack { } }
namespace RoR2.Networking { public class NetworkManagerSystem : MonoBehaviour { } }
