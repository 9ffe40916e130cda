/*
 * Entry point for the mod, loaded by BepInEx. Awake binds every setting into the static
 * ConfigEntry fields, starts each subsystem with its Init call, and subscribes handlers to RoR2
 * run, teleporter, body and scene events. Update runs once per frame on each game instance. It
 * reads keyboard, mouse and gamepad input for the local trainer and turns it into PcMsg or
 * TrainerOrderMsg messages sent through Net.SendToServer; it changes no party state directly. The
 * static helpers at the end format chat lines and find ground positions for other classes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HG;
using HG.Coroutines;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.Stats;
using R2API.Networking.Interfaces;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace PokeTrainer
{
    /// <summary>
    /// BepInEx will not load this plugin unless all five R2API modules are present. The mod with
    /// the soft dependency is not required; when it is installed, it only affects load order, so it
    /// loads first.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.bepis.r2api.items", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.prefab", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.bepis.r2api.content_management", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.Garterio.PokemonTrainer", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this GUID and names its config file after it, so
        /// changing it starts a fresh config file with every entry back at its default.
        /// </summary>
        public const string GUID = "sollavik.poketrainer";
        public const string NAME = "PokeTrainer";
        public const string VERSION = "0.7.0";

        /// <summary>
        /// Set at the start of Awake and never cleared; it stays null until BepInEx has created the
        /// plugin object.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// Points at BepInEx's logger for this plugin so static classes can log without holding the
        /// plugin instance.
        /// </summary>
        public static ManualLogSource Log;

        /// <summary>
        /// Every entry below stays null until Awake binds it, so code that reads one of them
        /// through .Value must not run before Awake.
        /// </summary>
        public static ConfigEntry<bool> SkipOakDelivery;
        public static ConfigEntry<bool> LetsGoTrainers;
        public static ConfigEntry<int> StartingBalls;
        public static ConfigEntry<bool> SpawnMart;
        public static ConfigEntry<bool> DebugKeys;
        public static ConfigEntry<bool> SpawnCenter;
        public static ConfigEntry<float> CatchRateMultiplier;
        public static ConfigEntry<bool> PokemonifyWild;
        public static ConfigEntry<float> EncounterTierSpeed;
        public static ConfigEntry<float> ShinyOdds;
        public static ConfigEntry<int> GrassPatchesPerStage;
        public static ConfigEntry<float> CryVolume;
        public static ConfigEntry<float> StingVolume;
        public static ConfigEntry<float> FinisherPower;
        public static ConfigEntry<bool> QuickSwapKeys;
        public static ConfigEntry<bool> PokemonMusic;
        public static ConfigEntry<bool> BalanceLog;
        public static ConfigEntry<bool> PcAnywhere;
        public static ConfigEntry<float> MusicVolume;
        public static ConfigEntry<float> AnnouncerVolume;
        public static ConfigEntry<KeyCode> FinisherKey;
        public static ConfigEntry<KeyCode> PcKey;
        public static ConfigEntry<KeyCode> FlyKey;
        public static ConfigEntry<KeyCode> DexKey;
        public static ConfigEntry<KeyCode> BallKey;
        public static ConfigEntry<float> FlySeconds;
        public static ConfigEntry<float> FlyCooldown;
        public static ConfigEntry<int> FinisherHits;
        public static ConfigEntry<bool> MuteMonsterVoices;
        public static ConfigEntry<bool> WildFromGrass;
        public static ConfigEntry<float> GrassRange;
        public static ConfigEntry<float> GrassEncounterChance;
        public static ConfigEntry<int> WildCap;
        public static ConfigEntry<int> WildCapMax;
        public static ConfigEntry<float> WildToughness;
        public static ConfigEntry<float> FleeSeconds;
        public static ConfigEntry<float> ExpShare;
        public static ConfigEntry<float> StampedeChance;
        public static ConfigEntry<float> LegendaryChance;
        public static ConfigEntry<bool> UseGarterioModel;
        public static ConfigEntry<float> VoiceVolume;
        public static ConfigEntry<float> VoiceFrequency;
        public static ConfigEntry<float> MoveDamageScale;
        public static ConfigEntry<float> MoveCooldownScale;
        public static ConfigEntry<float> ImmuneMultiplier;
        public static ConfigEntry<bool> AnnounceMoves;
        public static ConfigEntry<bool> ShrinesHealPokemon;
        public static ConfigEntry<float> UnitsPerMeter;
        public static ConfigEntry<float> MinPokemonHeight;
        public static ConfigEntry<float> MaxPokemonHeight;
        public static ConfigEntry<float> MaxRealMeters;
        public static ConfigEntry<float> PokemonScale;
        public static ConfigEntry<bool> ShowControls;
        public static ConfigEntry<float> LeashDistance;
        public static ConfigEntry<float> TeleportDistance;
        public static ConfigEntry<float> ProtectRadius;
        public static ConfigEntry<float> PartnerHealth;
        public static ConfigEntry<float> PartnerDamage;
        public static ConfigEntry<float> FaintRecovery;
        public static ConfigEntry<float> TrainerSize;
        public static ConfigEntry<float> PokemonSize;
        public static ConfigEntry<float> CatchWindow;
        public static ConfigEntry<float> LevelingSpeed;
        public static ConfigEntry<float> EvolutionSeconds;
        public static ConfigEntry<float> SafariSeconds;
        public static ConfigEntry<bool> SafariZone;
        public static ConfigEntry<int> StartingPotions;
        public static ConfigEntry<int> StartingRevives;
        public static ConfigEntry<float> StatusChance;
        public static ConfigEntry<bool> MoveVisuals;
        public static ConfigEntry<float> GrassLegendaryOdds;
        public static ConfigEntry<KeyCode> ControlsKey;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            OldCopies.Clean(Info.Location);

            // Config.Bind returns the value already saved in the config file under this section
            // and key, or writes the default if there is none. The key text is what gets stored,
            // so renaming a key (including its "v2"/"v3" suffix) binds a new entry at its default
            // and leaves the old saved value unused. None of these binds sets an acceptable range,
            // so a range given in a description is not enforced here.
            SkipOakDelivery = Config.Bind("Oak", "Skip Oak Delivery", false,
                "If true, trainers get a random starter instead of choosing from Oak's package.");
            StartingBalls = Config.Bind("Trainer", "Starting Poke Balls", 5,
                "Poke Balls each trainer starts the run with.");
            SpawnMart = Config.Bind("World", "Spawn Poke Mart", true,
                "Spawn a Poke Mart every stage (only when a trainer is in the run).");
            SpawnCenter = Config.Bind("World", "Spawn Pokemon Center", true,
                "Spawn a Pokemon Center every stage (only when a trainer is in the run).");
            CatchRateMultiplier = Config.Bind("Catching", "Catch Rate Multiplier", 1f,
                "Multiplies every catch chance. 2 = twice as easy.");
            // Defaults to false, so unless a player turns this on, RoR2's own spawns stay as they
            // are and wild Pokemon are added on top of them.
            PokemonifyWild = Config.Bind("Pokedex", "Wild Monsters Are Pokemon v2", false,
                "If true, RoR2's own monster spawns are turned into Pokemon too. Off: RoR2 enemies stay "
                + "RoR2 enemies, and wild Pokemon come on top (tall grass, roamers, stampedes, legendaries).");
            EncounterTierSpeed = Config.Bind("Encounters", "Tier Speed", 1f,
                "How fast better Pokemon unlock as the difficulty meter rises. 2 = twice as fast.");
            ShinyOdds = Config.Bind("Encounters", "Shiny Odds (1 in X)", 100f,
                "Chance for any wild Pokemon to be shiny.");
            GrassPatchesPerStage = Config.Bind("Encounters", "Tall Grass Patches Per Stage v2", 14,
                "Patches of tall grass placed on each stage.");
            WildFromGrass = Config.Bind("Encounters", "Wild Pokemon Come From Grass", true,
                "Wild Pokemon jump out of the nearest tall grass (within Grass Range of a player) instead "
                + "of popping up anywhere. Bosses still spawn normally.");
            GrassRange = Config.Bind("Encounters", "Grass Range", 70f,
                "How far from a player a grass patch can be to send out wild Pokemon.");
            GrassEncounterChance = Config.Bind("Encounters", "Grass Encounter Chance v2", 0.05f,
                "Chance per second of walking in tall grass to meet a wild Pokemon.");
            WildCap = Config.Bind("Encounters", "Max Wild Pokemon", 3,
                "Wild Pokemon allowed at once at the start of a run (RoR2 enemies don't count, stampedes "
                + "aside). Rises slowly with difficulty.");
            WildCapMax = Config.Bind("Encounters", "Max Wild Pokemon Late Game", 9,
                "Upper limit the cap grows to as difficulty climbs.");
            WildToughness = Config.Bind("Encounters", "Wild Toughness Per Stage v2", 0.25f,
                "Extra health for wild Pokemon per stage cleared (0.25 = +25%), on top of RoR2's normal "
                + "scaling. Stage 1 wilds are normal.");
            FleeSeconds = Config.Bind("Encounters", "Flee Seconds", 5f,
                "Run this far away (60m) from a wild Pokemon for this long and you get away safely.");
            StampedeChance = Config.Bind("Encounters", "Stampede Chance v2", 0.35f,
                "Every 5-7 minutes (from stage 2), the chance a stampede (a big themed herd) charges in. "
                + "0 = never.");
            ExpShare = Config.Bind("Party", "Exp. Share v2", 0.8f,
                "Share of each knockout that the rest of the party gets (0.8 = 80% of what the Pokemon out "
                + "earns).");
            LegendaryChance = Config.Bind("Encounters", "Legendary Chance Per Stage", 0.05f,
                "Chance per stage that a legendary shows up at some random moment (once the difficulty is "
                + "high enough). Each legendary appears once per run.");
            LetsGoTrainers = Config.Bind("Trainer", "Lets Go Trainer Models", false,
                "Experimental: wear our Let's Go trainers (Red, Blue, Misty, Green, Brock) on every skin. "
                + "Off = Garterio's trainers, with Giovanni on the Veteran skin.");
            UseGarterioModel = Config.Bind("Trainer", "Use Garterio Trainer Model", true,
                "If Garterio's Pokemon Trainer mod is installed, use its trainer model for this mod's "
                + "Trainer.");
            VoiceVolume = Config.Bind("Voice", "Voice Volume", 0.8f,
                "Volume of Ash/Oak voice lines (0-1).");
            PcAnywhere = Config.Bind("HUD", "PC Anywhere", false,
                "If true, the PC key opens the storage system anywhere. Off: use a Bill's PC terminal "
                + "(next to the Pokemon Center).");
            DebugKeys = Config.Bind("Debug", "Debug Keys", false,
                "Ctrl+F9 self-test, Ctrl+F10 Safari, Ctrl+F11 legendary cameo, Ctrl+F12 test Pokemon. "
                + "For testing only.");
            BalanceLog = Config.Bind("HUD", "Balance Log", true,
                "Writes playtest numbers ([PT-STATS]) to the BepInEx log every 30 s.");
            QuickSwapKeys = Config.Bind("HUD", "Quick Swap Keys", true,
                "Keys 1-6 instantly swap to that party slot. Alt+1-4 (or T to cycle) picks the star move.");
            PcKey = Config.Bind("HUD", "PC Box Key", KeyCode.P,
                "Opens your PC Box: swap Pokemon between party and box, release, or trade.");
            DexKey = Config.Bind("HUD", "Pokedex Key", KeyCode.X,
                "Opens your Pokedex (seen and caught, across all runs).");
            BallKey = Config.Bind("HUD", "Ball Switch Key", KeyCode.B,
                "Cycles which ball Throw Ball uses: Auto, Poke, Great, Ultra, Master.");
            FlyKey = Config.Bind("HUD", "Fly Key", KeyCode.G,
                "Ride a party Pokemon that knows Fly. Hold Jump to climb.");
            FlySeconds = Config.Bind("Moves", "Fly Seconds", 10f,
                "How long a Fly ride lasts.");
            FlyCooldown = Config.Bind("Moves", "Fly Cooldown", 45f,
                "Seconds before you can Fly again.");
            FinisherKey = Config.Bind("HUD", "Finisher Key", KeyCode.F,
                "Fires your Pokemon's finisher once the meter is full.");
            FinisherHits = Config.Bind("Moves", "Finisher Hits v2", 22,
                "Hits your Pokemon must land to charge its finisher.");
            FinisherPower = Config.Bind("Moves", "Finisher Power", 2.5f,
                "Damage multiplier of the finisher (its strongest move, supercharged).");
            PokemonMusic = Config.Bind("Music", "Pokemon Music", true,
                "Classic Kanto music (FireRed/LeafGreen) instead of RoR2's soundtrack, themed per stage.");
            MusicVolume = Config.Bind("Music", "Music Volume", 0.45f,
                "Volume of the Pokemon music (0-1).");
            AnnouncerVolume = Config.Bind("Voice", "Announcer Volume", 1f,
                "Volume of the Pokemon Stadium announcer (multiplies Voice Volume).");
            StingVolume = Config.Bind("Voice", "Battle Sting Volume", 0.6f,
                "Volume of the short music sting when a wild Pokemon jumps out (0 = off).");
            CryVolume = Config.Bind("Voice", "Pokemon Cry Volume", 0.8f,
                "Volume of Pokemon cries and anime voices (0 = off).");
            MuteMonsterVoices = Config.Bind("Voice", "Mute RoR2 Monster Voices On Pokemon", true,
                "Pokemon don't make the growls/screams of the RoR2 monster they ride on (attack sounds stay).");
            VoiceFrequency = Config.Bind("Voice", "Voice Frequency", 1f,
                "How often voice lines play. 0 = never, 1 = normal.");
            MoveDamageScale = Config.Bind("Moves", "Move Damage v3", 1.2f,
                "Multiplies all Pokemon move damage. Raise if partners feel weak.");
            MoveCooldownScale = Config.Bind("Moves", "Move Cooldowns", 1f,
                "Multiplies all move cooldowns. Lower = moves more often.");
            ImmuneMultiplier = Config.Bind("Moves", "Immune Damage", 0f,
                "Damage multiplier when the target is immune (e.g. Normal vs Ghost). 0 = no damage, "
                + "like the games.");
            AnnounceMoves = Config.Bind("Moves", "Announce Moves", true,
                "Show 'Charizard used Flamethrower! It's super effective!' in chat.");
            ShrinesHealPokemon = Config.Bind("World", "Shrine of the Woods Heals Pokemon", true,
                "Using RoR2's healing shrine also revives and heals your party.");
            UnitsPerMeter = Config.Bind("Size", "Units Per Meter", 1.15f,
                "Pokemon use their official heights. This converts meters to game size "
                + "(Ash, 1.65 m, is about 1.9 units).");
            MinPokemonHeight = Config.Bind("Size", "Min Height", 0.5f,
                "Smallest a Pokemon can be (game units), so tiny ones like Diglett stay visible.");
            MaxPokemonHeight = Config.Bind("Size", "Max Height", 8f,
                "Largest a Pokemon can be (game units). Onix is 8.8 m tall for real.");
            ShowControls = Config.Bind("HUD", "Show Controls Panel", true,
                "Show the controls and party panel while playing Ash.");
            ControlsKey = Config.Bind("HUD", "Toggle Panel Key", KeyCode.F2,
                "Key that shows/hides the controls panel.");
            // Unity runs a component's Awake inside AddComponent, so Hud's Awake runs here, before
            // the entries from LeashDistance down to ProtectRadius are bound; anything Hud reads
            // during its own Awake must come from the entries bound above this line. Hud's Update
            // only runs after this Awake has finished.
            gameObject.AddComponent<Hud>();
            LeashDistance = Config.Bind("Partner", "Leash Distance", 20f,
                "Your Pokemon runs back to you if it gets farther than this (meters), even mid-fight.");
            TeleportDistance = Config.Bind("Partner", "Teleport Distance", 55f,
                "If your Pokemon gets this far away (or stuck), it pops back to your side.");
            GrassLegendaryOdds = Config.Bind("Encounters", "Grass Legendary Odds v2 (1 in X)", 2500f,
                "Each tall-grass encounter has this tiny chance to be a legendary instead (Articuno, "
                + "Mewtwo...). Each legendary appears once per run.");
            MoveVisuals = Config.Bind("Moves", "Pokemon Move Animations", true,
                "Hand-made move visuals (Flamethrower streams, Thunderbolt bolts, charged Hyper Beams, "
                + "leaping Scratches...). Off = plain RoR2 effects.");
            StatusChance = Config.Bind("Moves", "Status Effect Chance", 0.2f,
                "Chance a partner's hit applies its type effect (Fire burns, Electric stuns, Ice freezes, "
                + "Water slows...). 0-1.");
            TrainerSize = Config.Bind("Size", "Trainer Size v2", 1.5f,
                "Scales Ash's model (1 = Garterio's original size).");
            MaxRealMeters = Config.Bind("Size", "Max Real Height (m)", 4.5f,
                "Pokemon are true size next to Ash (1.65 m). Giants taller than this (Onix 8.8 m, "
                + "Gyarados 6.5 m) are capped so they fit the maps.");
            PokemonScale = Config.Bind("Size", "Pokemon Scale v5", 1f,
                "1 = true size next to Ash. Raise to make every Pokemon bigger.");
            PokemonSize = Config.Bind("Size", "Pokemon Size v4", 2.2f,
                "Scales every Pokemon on top of its real height.");
            CatchWindow = Config.Bind("Catching", "Weakened Window Seconds", 6f,
                "Your Pokemon never knock out a wild Pokemon outright: it's left weak and dizzy this long "
                + "so you can throw a ball. 0 = off.");
            LevelingSpeed = Config.Bind("Party", "Leveling Speed", 1f,
                "How fast partners level. 1 = Charmeleon around stage 2, Charizard around stage 4-5.");
            EvolutionSeconds = Config.Bind("Party", "Evolution Seconds", 7f,
                "How long the evolution sequence lasts.");
            SafariZone = Config.Bind("Encounters", "Safari Zone", true,
                "Once per run (stage 2-4) a Safari Zone gate appears.");
            SafariSeconds = Config.Bind("Encounters", "Safari Zone Seconds", 60f,
                "How long a Safari Zone visit lasts.");
            PartnerHealth = Config.Bind("Partner", "Bonus Health", 2f,
                "Extra max health for your Pokemon (1 = +100%). Wild monsters stay normal.");
            PartnerDamage = Config.Bind("Partner", "Bonus Damage v4", 0.25f,
                "Extra damage for your Pokemon (0.5 = +50%).");
            FaintRecovery = Config.Bind("Partner", "Faint Recovery Seconds v2", 0f,
                "0 = fainted Pokemon stay fainted until a Revive, a Pokemon Center or a healing shrine "
                + "(classic). Above 0: they wake up at half health after this many seconds.");
            StartingPotions = Config.Bind("Trainer", "Starting Potions", 3,
                "Potions each trainer starts the run with.");
            StartingRevives = Config.Bind("Trainer", "Starting Revives", 1,
                "Revives each trainer starts the run with.");
            ProtectRadius = Config.Bind("Partner", "Protect Radius", 35f,
                "Your Pokemon only fights enemies within this distance of you, and goes after whatever hurt you first.");

            // All settings are bound by this point, so every Init below can read any entry's
            // Value. Each Init runs once, in the order listed, during plugin load.
            Assets.Init();
            Pokedex.Init();
            Moves.Init();
            TrainerItems.Init();
            TrainerSurvivor.Init();
            Interactables.Init();
            CaughtBall.Init();
            Encounters.Init();
            Fx.Init();
            Net.Init();
            Weaken.Init();
            Wild.Init();
            Stampede.Init();
            DropGuard.Init();
            Telemetry.Init();
            // Snd.Shutdown is called when the application quits, not at the end of a run or stage.
            Application.quitting += Snd.Shutdown;
            HiddenLegend.Init();
            Safari.Init();
            DroneIgnore.Init();
            Snorlax.Init();
            RunEnd.Init();
            Journey.Init();
            DexUi.Init();
            Cry.Init();
            Music.Init();
            // Music.InitRadio is a separate step that runs after Music.Init.
            Music.InitRadio();
            Voice.Init();
            // The handler ignores which teleporter fired the event, so it plays the stadium line
            // and Ash's reply whenever any teleporter finishes charging.
            TeleporterInteraction.onTeleporterChargedGlobal += _ =>
            {
                Voice.Say("stadium.stageclear", 1f, priority: true);
                Voice.Reply("ash.teleporter", 0.8f, 1.9f);
            };
            TeleporterInteraction.onTeleporterBeginChargingGlobal += _ => Voice.Say("stadium.tpstart", 0.8f);
            // RoR2Application.onLoad fires after the game's content has loaded, so both skin
            // renames wait until the skins exist instead of running during Awake.
            RoR2Application.onLoad += TrainerVoice.RenameSkins;
            RoR2Application.onLoad += TrainerLooks.RenameSkins;
            TrainerLooks.Init();
            // This fires only on the server. A game over can arrive with a null ending, which is
            // checked first, and the champion line plays only for a winning ending.
            Run.onServerGameOver += (run, ending) =>
            {
                if (ending != null && ending.isWin)
                    Voice.Say("stadium.champion", 1f, priority: true);
            };
            // Death, body start and scene populate handlers are hooked once here for the whole
            // session. Both handlers on onBodyStartGlobal see every body that starts, not just
            // trainer bodies. Each run start resets OakDelivery's per-run state.
            GlobalEventManager.onDeathProcServer += TrainerParty.OnCharacterDeathGlobal;
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            CharacterBody.onBodyStartGlobal += Pokedex.OnAnyBodyStart;
            SceneDirector.onPostPopulateSceneServer += Interactables.OnPostPopulateScene;
            Run.onRunStartGlobal += _ => OakDelivery.ResetForRun();
        }

        /// <summary>
        /// Pad.Tick comes first so every Pad.Down check in this frame sees this frame's gamepad
        /// state. The debug shortcuts need both DebugKeys and Ctrl held, and Ctrl+F10 also needs
        /// this instance to be the server.
        /// </summary>
        private void Update()
        {
            Pad.Tick();
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (!DebugKeys.Value) ctrl = false;
            if (ctrl && Input.GetKeyDown(KeyCode.F9)) SelfTest.Start();
            if (ctrl && Input.GetKeyDown(KeyCode.F10) && NetworkServer.active)
            {
                if (Safari.Active) Safari.DebugEnd(); else Safari.DebugStart(60f);
            }
            if (ctrl && Input.GetKeyDown(KeyCode.F11)) HiddenLegend.DebugCameo();
            if (ctrl && Input.GetKeyDown(KeyCode.F12)) SelfTest.SpawnLookers();

            CharacterBody body = LocalUserManager.GetFirstLocalUser()?.cachedBody;
            // The rest of Update only handles the local trainer. Nothing runs while there is no
            // local body, the body is not a trainer, or the game is paused.
            if (!body || !TrainerSurvivor.IsTrainerBody(body) || PauseManager.isPaused) return;

            // Don't steal plain digits or letters while typing in a text field.
            var es = UnityEngine.EventSystems.EventSystem.current;
            // The check looks up TMP_InputField by name as a Component, and each part converts
            // through UnityEngine.Object's bool operator, so a destroyed or missing object counts
            // as "not typing".
            var typing = es && es.currentSelectedGameObject
                         && es.currentSelectedGameObject.GetComponent("TMP_InputField");
            if (typing) return;
            // The frame on which PcUi closed and the frame after it are skipped as well, so the
            // key that closed the UI is not also read as game input. For example, if it closed on
            // frame 100, input is read again from frame 102.
            if (Hud.PcOpen || Journey.PickerOpen || PcUi.IsOpen || DexUi.Open || Time.frameCount <= PcUi.ClosedFrame + 1) return;

            // Alt is read once here and decides below whether number keys set move priority or
            // swap party slots.
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

            // Answering a swap prompt: number keys pick a slot, 0 declines.
            if (Hud.SwapAskActive)
            {
                // Keys 1 up to TrainerParty.MaxSize answer with a 0-based slot index, 0 or pad
                // Down sends -1, and pad Up confirms the slot currently selected in the HUD. Each
                // branch returns straight away, so the same key press cannot also trigger a quick
                // swap below.
                for (int i = 0; i < TrainerParty.MaxSize; i++)
                    if (Input.GetKeyDown(KeyCode.Alpha1 + i)) { Hud.AnswerSwap(body, i); return; }
                if (Input.GetKeyDown(KeyCode.Alpha0) || Pad.Down(Pad.B.Down)) { Hud.AnswerSwap(body, -1); return; }
                if (Pad.Down(Pad.B.Up)) { Hud.AnswerSwap(body, Hud.Selected); return; }
            }

            // Backspace cancels an evolution.
            if (Input.GetKeyDown(KeyCode.Backspace) || Pad.Down(Pad.B.Bk))
                Net.SendToServer(new PcMsg { trainer = body.netId, act = PcMsg.Act.EvoCancel });

            // The Safari branch returns at the end, so during a Safari visit no ball, swap,
            // priority, fly or finisher input is read. Pad Left and Right throw bait and rocks
            // here instead of moving the HUD selection.
            if (Hud.SafariActive)
            {
                // 1 = throw bait, 2 = throw a rock.
                if (Input.GetKeyDown(KeyCode.Alpha1) || Pad.Down(Pad.B.Left))
                    Net.SendToServer(new PcMsg { trainer = body.netId, act = PcMsg.Act.SafariBait });
                if (Input.GetKeyDown(KeyCode.Alpha2) || Pad.Down(Pad.B.Right))
                    Net.SendToServer(new PcMsg { trainer = body.netId, act = PcMsg.Act.SafariRock });
                return;
            }

            // Which ball Throw Ball uses: Auto, Poke, Great, Ultra, Master.
            if (Input.GetKeyDown(BallKey.Value)
                || (Mathf.Abs(Input.mouseScrollDelta.y) > 0.1f && Time.unscaledTime > nextBallScroll))
            {
                // The key and the scroll wheel both push the next allowed scroll time 0.18 s
                // ahead, measured in unscaled time so it still works when the game's time scale
                // changes. For example, a scroll at t = 10.00 cycles once, and further scrolling
                // is ignored until t = 10.18. Scroll deltas of 0.1 or less are ignored.
                Hud.CycleBall(body);
                nextBallScroll = Time.unscaledTime + 0.18f;
            }

            // Key N (1-6) jumps straight to that party slot.
            for (int n = 0; n < TrainerParty.MaxSize; n++)
            {
                // With Alt held, or with quick swap turned off, only keys 1-4 do something: they
                // send move priority 0-3, and keys 5 and 6 do nothing. Otherwise the HUD selection
                // changes locally right away and the server is asked to swap in the 0-based slot
                // n.
                if (!Input.GetKeyDown(KeyCode.Alpha1 + n)) continue;
                if (altHeld || !QuickSwapKeys.Value)
                {
                    if (n < 4)
                        Net.SendToServer(new TrainerOrderMsg(body.netId, TrainerOrderMsg.Order.Priority, default, (byte)n));
                }
                else
                {
                    Hud.Selected = n;
                    Net.SendToServer(new TrainerOrderMsg(body.netId, TrainerOrderMsg.Order.QuickSwap, default, (byte)n));
                }
            }
            // Pad Left and Right move the selection through the trainer's party view, wrapping at
            // both ends. The double modulo keeps the result non-negative: with Selected 0 and 3
            // members, pressing Left gives (0 - 1) % 3 = -1, then (-1 + 3) % 3 = 2. If both are
            // pressed on the same frame, Right wins. With no party view or an empty party, the
            // selection is left unchanged.
            if (Pad.Down(Pad.B.Left) || Pad.Down(Pad.B.Right))
            {
                PartyView.ByTrainer.TryGetValue(body.netId, out PartyView pv);
                int count = pv != null ? pv.members.Count : 0;
                if (count > 0)
                    Hud.Selected = ((Hud.Selected + (Pad.Down(Pad.B.Right) ? 1 : -1)) % count + count) % count;
            }
            // Pad Back also sends the evolution cancel above, so one press sends both messages.
            // The slot byte is 1-based here (Selected + 1), unlike the 0-based slot sent with
            // QuickSwap. The target is the locally marked body, or a default net id when nothing
            // is marked.
            if (Pad.Down(Pad.B.Bk))
                Net.SendToServer(new TrainerOrderMsg(body.netId, TrainerOrderMsg.Order.Finisher,
                    Hud.LocalMark ? Hud.LocalMark.netId : default, (byte)(Hud.Selected + 1)));
            // T or pad Up advances the active member's move priority in a cycle of four, for
            // example 3 goes back to (3 + 1) % 4 = 0. The index check skips this when no member is
            // active or the index is outside the member list.
            if (Pad.Down(Pad.B.Up) || Input.GetKeyDown(KeyCode.T))
            {
                if (PartyView.ByTrainer.TryGetValue(body.netId, out PartyView mine) && mine != null
                    && mine.active >= 0 && mine.active < mine.members.Count)
                {
                    int p = (mine.members[mine.active].priority + 1) % 4;
                    Net.SendToServer(new TrainerOrderMsg(body.netId, TrainerOrderMsg.Order.Priority,
                        default, (byte)p));
                }
            }
            // Pad Down and the Fly key send the same Fly order, with a default target and 0 as the
            // argument.
            if (Pad.Down(Pad.B.Down))
                Net.SendToServer(new TrainerOrderMsg(body.netId, TrainerOrderMsg.Order.Fly, default, 0));
            if (Input.GetKeyDown(FlyKey.Value))
                Net.SendToServer(new TrainerOrderMsg(body.netId, TrainerOrderMsg.Order.Fly, default, 0));

            // Matches the pad Back finisher order: the same target and the same 1-based slot.
            if (Input.GetKeyDown(FinisherKey.Value))
                Net.SendToServer(new TrainerOrderMsg(body.netId, TrainerOrderMsg.Order.Finisher,
                    Hud.LocalMark ? Hud.LocalMark.netId : default, (byte)(Hud.Selected + 1)));
        }

        /// <summary>
        /// Starts at 0, so the first scroll of the session is accepted immediately. It is an
        /// instance field because only Update uses it.
        /// </summary>
        private float nextBallScroll;

        /// <summary>
        /// Runs on the server only, and only for bodies whose master is a trainer. The party
        /// handler goes first, then the voice lines, then OakDelivery. The stage-start lines are
        /// skipped while stageClearCount is 0, so they are not heard on the first stage's spawn.
        /// </summary>
        private static void OnBodyStart(CharacterBody body)
        {
            if (!NetworkServer.active || !body || !body.master) return;
            if (!TrainerSurvivor.IsTrainer(body.master)) return;
            TrainerParty.Get(body.master).OnTrainerBodyStart(body);
            if (Run.instance && Run.instance.stageClearCount > 0)
            {
                Voice.Say("ash.stagestart", 0.5f);
                Voice.Say("oak.stagestart", 0.15f);
            }
            OakDelivery.OnTrainerBodyStart(body);
        }

        // ---------- Shared helpers ----------
        public static void Say(string text)
        {
            // Calls from a client return without doing anything. On the server the text is
            // broadcast to every player's chat as the message's token.
            if (!NetworkServer.active) return;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = text });
        }

        // Named voice lines in the chat window
        public static string Oak(string line) => "<color=#d9b26f>Professor Oak:</color> " + line;
        /// <summary>
        /// Oak and Nurse prefix a line with a coloured speaker name using Unity rich-text color
        /// tags. The result is meant to be passed to Say.
        /// </summary>
        public static string Nurse(string line) => "<color=#ff9ec7>Nurse:</color> " + line;
        /// <summary>Formats a line under the trainer's name.</summary>
        public static string Trainer(CharacterMaster m, string line)
        {
            // Falls back to "Trainer" when the master is missing, has no player controller, or has
            // no network user, as with an AI-controlled master. Only the speaker name is coloured;
            // the line itself is added unchanged.
            string who = m && m.playerCharacterMasterController && m.playerCharacterMasterController.networkUser
                ? m.playerCharacterMasterController.networkUser.userName : "Trainer";
            return "<color=#ff5a4e>" + who + ":</color> " + line;
        }

        /// <summary>Floor height under a point (for placing things that stand on the ground).</summary>
        public static Vector3 GroundAt(Vector3 pos)
        {
            // The ray starts 3 units above the point and goes 50 units down, so it only finds
            // world geometry between 3 units above and 47 units below the point. For example, with
            // pos.y = 10 and the floor at 0, the ray starts at 13 and hits at 0. With the floor at
            // -45, it would need 58 units, misses, and pos comes back unchanged.
            if (Physics.Raycast(pos + Vector3.up * 3f, Vector3.down, out RaycastHit hit,
                                50f, LayerIndex.world.mask))
                return hit.point;
            return pos;
        }
    }
}
