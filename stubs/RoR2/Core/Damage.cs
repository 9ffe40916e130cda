// Stand-in for Risk of Rain 2's damage records and global combat events (the real game can't be had here).
using System;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1 << 0,
        BypassArmor = 1 << 1,
        BypassOneShotProtection = 1 << 2,
        Silent = 1 << 3,
        IgniteOnHit = 1 << 4,
        Stun1s = 1 << 5,
    }

    public enum DamageColorIndex { Default, Poison, Heal, Item, WeakPoint, Bleed, Count }

    public struct ProcChainMask
    {
        public uint mask;
    }

    /// <summary>
    /// The game's DamageInfo carries more than these fields; only these exist in this stub.
    /// </summary>
    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public float procCoefficient = 1f;
        public DamageType damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly TeamIndex attackerTeamIndex;
        public readonly float damageDealt;
        public readonly float combinedHealthBeforeDamage;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            this.combinedHealthBeforeDamage = combinedHealthBeforeDamage;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            attacker = damageInfo.attacker ? damageInfo.attacker : null;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }

        public static Action<DamageReport> onServerDamageDealt;
        public static Action<DamageReport> onCharacterDeathGlobal;
        public static Action<DamageReport> onDeathProcServer;
        public static Action<Interactor, IInteractable, GameObject> OnInteractionsGlobal;

        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        // On-hit item procs: no item here procs.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }

        internal static void RaiseInteraction(Interactor interactor, IInteractable interactable, GameObject go) => OnInteractionsGlobal?.Invoke(interactor, interactable, go);

        internal static void ServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);

        internal static void CharacterDeath(DamageReport report)
        {
            onCharacterDeathGlobal?.Invoke(report);
            onDeathProcServer?.Invoke(report);
        }
    }
}
