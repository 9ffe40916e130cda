// Stand-in for R2API's submodule plugins and its R2API.Utils attributes (R2API can't be had here).
// The submodules are plugins in their own right, so the chainloader finds the mod's hard dependencies loaded.
using BepInEx;

namespace R2API
{
    [BepInPlugin("com.bepis.r2api.items", "R2API.Items", "1.0.0")] public class ItemsPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.language", "R2API.Language", "1.0.0")] public class LanguagePlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.prefab", "R2API.Prefab", "1.0.0")] public class PrefabPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.networking", "R2API.Networking", "1.0.0")] public class NetworkingPlugin : BaseUnityPlugin { }
    [BepInPlugin("com.bepis.r2api.content_management", "R2API.ContentManagement", "1.0.0")] public class ContentManagementPlugin : BaseUnityPlugin { }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [System.AttributeUsage(System.AttributeTargets.Assembly | System.AttributeTargets.Class)]
    public class NetworkCompatibility : System.Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion) { }
    }
}
