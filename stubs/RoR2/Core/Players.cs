// Stand-in for Risk of Rain 2's local player, network users, player control, chat, language, console and application (the real game can't be had here).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class RoR2Application
    {
        public static Action onLoad;
        public static bool isInSinglePlayer => NetworkUser.readOnlyInstancesList.Count <= 1;
    }

    public static class Language
    {
        static readonly Dictionary<string, string> builtin = new Dictionary<string, string>();

        internal static void AddBuiltin(string token, string text) { builtin[token] = text; }

        public static string GetString(string token)
        {
            if (string.IsNullOrEmpty(token)) return token ?? "";
            if (R2API.LanguageAPI.Strings.TryGetValue(token, out var s)) return s;
            return builtin.TryGetValue(token, out s) ? s : token;
        }
    }

    public static class Chat
    {
        public abstract class ChatMessageBase
        {
            public abstract string ConstructChatString();
        }

        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            public override string ConstructChatString()
            {
                string s = Language.GetString(baseToken);
                if (paramTokens == null || paramTokens.Length == 0) return s;
                var args = new object[paramTokens.Length];
                for (int i = 0; i < args.Length; i++) args[i] = Language.GetString(paramTokens[i]);
                try { return string.Format(s, args); } catch (FormatException) { return s; }
            }
        }

        static readonly List<string> log = new List<string>();
        public static readonly ReadOnlyCollection<string> readOnlyLog = log.AsReadOnly();

        public static void AddMessage(string message)
        {
            log.Add(message);
            System.Console.WriteLine("[Chat] " + message);
        }

        public static void AddMessage(ChatMessageBase message) => AddMessage(message.ConstructChatString());

        /// <summary>
        /// This stub only adds the message to the local log, unlike the game, where the server
        /// broadcasts it to every client.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message) => AddMessage(message);
    }

    public class Console : MonoBehaviour
    {
        public class BaseConVar
        {
            public readonly string name;
            string value;
            public BaseConVar(string name, string value) { this.name = name; this.value = value; }
            public string GetString() => value;
            public void SetString(string newValue) { value = newValue; }
        }

        public static Console instance { get; private set; }
        readonly Dictionary<string, BaseConVar> convars = new Dictionary<string, BaseConVar>();

        void Awake()
        {
            instance = this;
            // Only these three convars exist here, each starting at 100, while the game registers
            // many more; FindConVar gives null for any other name.
            foreach (var n in new[] { "volume_master", "volume_sfx", "volume_msx" }) convars[n] = new BaseConVar(n, "100");
        }

        void OnDestroy() { if (instance == this) instance = null; }

        public BaseConVar FindConVar(string name) => convars.TryGetValue(name, out var c) ? c : null;
    }

    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        static readonly List<NetworkUser> localPlayers = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyLocalPlayersList = localPlayers.AsReadOnly();

        public string userName = "Player";
        public LocalUser localUser;
        public CharacterMaster master;
        SurvivorDef survivorPreference;

        public bool isLocalPlayer => localUser != null;
        public SurvivorDef GetSurvivorPreference() => survivorPreference;
        public void SetSurvivorPreferenceClient(SurvivorDef survivor) { survivorPreference = survivor; }

        void OnEnable()
        {
            if (!instances.Contains(this)) instances.Add(this);
            if (isLocalPlayer && !localPlayers.Contains(this)) localPlayers.Add(this);
        }

        void OnDisable() { instances.Remove(this); localPlayers.Remove(this); }
    }

    public class LocalUser
    {
        public readonly Rewired.Player inputPlayer = new Rewired.Player();
        public NetworkUser currentNetworkUser;
        public CharacterMaster cachedMaster => currentNetworkUser && currentNetworkUser.master ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();

        public static LocalUser GetFirstLocalUser() => users.Count > 0 ? users[0] : null;

        internal static LocalUser AddLocalUser(string userName)
        {
            var user = new LocalUser();
            users.Add(user);
            Renew(user, userName);
            return user;
        }

        // The user's network side, made again when the world was cleared.
        internal static void Renew(LocalUser user, string userName)
        {
            var go = new GameObject("NetworkUser");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.SetActive(false);
            var nu = go.AddComponent<NetworkUser>();
            nu.userName = userName;
            nu.localUser = user;
            user.currentNetworkUser = nu;
            go.SetActive(true);
        }
    }

    // Turns the player's keyboard and mouse into the body's input, as the game's default bindings do.
    public class PlayerCharacterMasterController : MonoBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = list.AsReadOnly();

        public NetworkUser networkUser;
        CharacterMaster cachedMaster;
        public CharacterMaster master => cachedMaster ? cachedMaster : (cachedMaster = GetComponent<CharacterMaster>());
        public CharacterBody body => master ? master.GetBody() : null;

        void OnEnable() { if (!list.Contains(this)) list.Add(this); }
        void OnDisable() { list.Remove(this); }

        void Update() => On.RoR2.PlayerCharacterMasterController.Call_Update(this, UpdateCore);

        static void UpdateCore(PlayerCharacterMasterController self)
        {
            var b = self.body;
            if (!b || !b.inputBank || !self.networkUser || !self.networkUser.isLocalPlayer) return;
            var ib = b.inputBank;
            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += Vector3.forward;
            if (Input.GetKey(KeyCode.S)) move += Vector3.back;
            if (Input.GetKey(KeyCode.D)) move += Vector3.right;
            if (Input.GetKey(KeyCode.A)) move += Vector3.left;
            ib.moveVector = move.sqrMagnitude > 1f ? move.normalized : move;
            // Aim follows the move direction here, unlike the game, where the camera sets the aim.
            if (move.sqrMagnitude > 0f) ib.aimDirection = move.normalized;
            ib.skill1.PushState(Input.GetKey(KeyCode.Mouse0));
            ib.skill2.PushState(Input.GetKey(KeyCode.Mouse1));
            ib.skill3.PushState(Input.GetKey(KeyCode.LeftShift));
            ib.skill4.PushState(Input.GetKey(KeyCode.R));
            ib.interact.PushState(Input.GetKey(KeyCode.E));
            ib.jump.PushState(Input.GetKey(KeyCode.Space));
            ib.sprint.PushState(Input.GetKey(KeyCode.LeftControl));
            ib.activateEquipment.PushState(Input.GetKey(KeyCode.Q));
            if (ib.sprint.justPressed) b.isSprinting = !b.isSprinting;
            if (b.isSprinting && move.sqrMagnitude == 0f) b.isSprinting = false;
            if (ib.interact.justPressed)
            {
                var interactor = b.GetComponent<Interactor>();
                if (interactor) interactor.AttemptInteraction(interactor.FindBestInteractableObject());
            }
        }
    }

    public static class PauseManager
    {
        public static bool isPaused;
    }
}
