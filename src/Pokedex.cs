/*
 * Loads the species list from a pipe-separated text file in the config folder, writing a built-in
 * default first when the file is absent. Each row becomes an Entry indexed by name, and an
 * optional model asset bundle is loaded. Init must run before anything reads ByName, All or
 * Starters, since they stay empty until Parse fills them. On the server, OnAnyBodyStart gives each
 * newly started non-player body a species: PickWild chooses it from entries whose monster column
 * matches that body's master prefab, the result is recorded in WildTags keyed by the master, and a
 * PokemonTagMsg is broadcast. Separate helpers derive a drawn height from a species height table
 * plus the plugin's size settings, and attach the PokemonVisual that gives a body a species look.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PokeTrainer
{
    // One place that knows every Pokemon. Wild encounters, shinies, evolution and scale ask this class
    // instead of guessing.
    //
    // The list is PokeTrainer.pokedex.v3.txt in the config folder:
    //   Name | RoR2 monster | size | evolves into | at level | model | tier | rarity | flags
    // Edit it, restart the game, done. Delete it to get the built-in defaults back.
    public static class Pokedex
    {
        /// <summary>
        /// Species heights as name:decimetres pairs joined by commas. Keys are lowercase letters
        /// and digits only, matching the key built in RealHeightMeters, so "Mr. Mime" looks up
        /// mrmime and "Nidoran F" looks up nidoranf.
        /// </summary>
        const string HeightData =
            "bulbasaur:7,ivysaur:10,venusaur:20,charmander:6,charmeleon:11,charizard:17,squirtle:5,wartortle:10,blastoise:16,caterpie:3,metapod:7,butterfree:11," +
            "weedle:3,kakuna:6,beedrill:10,pidgey:3,pidgeotto:11,pidgeot:15,rattata:3,raticate:7,spearow:3,fearow:12,ekans:20,arbok:35,pikachu:4,raichu:8,sandshrew:6,sandslash:10," +
            "nidoranf:4,nidorina:8,nidoqueen:13,nidoranm:5,nidorino:9,nidoking:14,clefairy:6,clefable:13,vulpix:6,ninetales:11,jigglypuff:5,wigglytuff:10,zubat:8,golbat:16," +
            "oddish:5,gloom:8,vileplume:12,paras:3,parasect:10,venonat:10,venomoth:15,diglett:2,dugtrio:7,meowth:4,persian:10,psyduck:8,golduck:17,mankey:5,primeape:10,growlithe:7,arcanine:19," +
            "poliwag:6,poliwhirl:10,poliwrath:13,abra:9,kadabra:13,alakazam:15,machop:8,machoke:15,machamp:16,bellsprout:7,weepinbell:10,victreebel:17,tentacool:9,tentacruel:16," +
            "geodude:4,graveler:10,golem:14,ponyta:10,rapidash:17,slowpoke:12,slowbro:16,magnemite:3,magneton:10,farfetchd:8,doduo:14,dodrio:18,seel:11,dewgong:17,grimer:9,muk:12,shellder:3,cloyster:15," +
            "gastly:13,haunter:16,gengar:15,onix:88,drowzee:10,hypno:16,krabby:4,kingler:13,voltorb:5,electrode:12,exeggcute:4,exeggutor:20,cubone:4,marowak:10,hitmonlee:15,hitmonchan:14," +
            "lickitung:12,koffing:6,weezing:12,rhyhorn:10,rhydon:19,chansey:11,tangela:10,kangaskhan:22,horsea:4,seadra:12,goldeen:6,seaking:13,staryu:8,starmie:11,mrmime:13,scyther:15,jynx:14," +
            "electabuzz:11,magmar:13,pinsir:15,tauros:14,magikarp:9,gyarados:65,lapras:25,ditto:3,eevee:3,vaporeon:10,jolteon:8,flareon:9,porygon:8,omanyte:4,omastar:10,kabuto:5,kabutops:13,aerodactyl:18,snorlax:21," +
            "articuno:17,zapdos:16,moltres:20,dratini:18,dragonair:40,dragonite:22,mewtwo:20,mew:4";

        /// <summary>
        /// Lazily built cache of that table in metres. It stays null until the first
        /// RealHeightMeters call parses the table, and is reused after that.
        /// </summary>
        static Dictionary<string, float> heights;

        // Real height in metres from the species table (stored in decimetres). Unknown names get 1 m.
        public static float RealHeightMeters(string name)
        {
            // Only the first call splits and converts the table, so every later call is a single
            // dictionary lookup.
            if (heights == null)
            {
                heights = new Dictionary<string, float>();
                foreach (string pair in HeightData.Split(','))
                {
                    string[] kv = pair.Split(':');
                    // Pairs that don't split into exactly two parts, or whose value isn't an
                    // integer, are skipped. For example "pikachu:4" stores 0.4.
                    if (kv.Length == 2 && int.TryParse(kv[1], out int dm))
                        heights[kv[0]] = dm / 10f;
                }
            }
            // Same normalization as Key, except that a null name becomes an empty key, which
            // misses the table and falls through to the 1 m default.
            var key = new string((name ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            return heights.TryGetValue(key, out float m) ? m : 1f;
        }

        // How big a Pokemon should be drawn, in game units, from its real size.
        //
        //   ► Small Pokemon keep a softened step-up from their real height.
        //   ► Bigger ones blend over to plain proportional height, capped by maxRealMeters.
        //
        // Tweak: trainerSize (how tall you are here), pokemonScale and pokemonSize, min/max height.
        public static float TargetHeight(Entry e)
        {
            // Game units per real metre, taking the trainer as 1.65 m tall. With the default 1.75
            // units and a trainer size of 1, this is about 1.06.
            float unit = AshUnits / 1.65f;
            float real = RealHeightMeters(e.name);   // raw species table: Lapras 2.5 m, Venusaur 2.0 m, Pikachu 0.4 m
            // Straight proportional height. Species taller than MaxRealMeters are drawn as if they
            // were exactly that tall.
            float linear = Mathf.Min(real, Plugin.MaxRealMeters.Value) * unit * Plugin.PokemonScale.Value;
            // Softened curve: realMeters ^ 0.72, in game units.
            float scaled = Mathf.Pow(real, 0.72f)
                         * Plugin.UnitsPerMeter.Value * Plugin.PokemonSize.Value;

            // Blend by height in real meters: <= 0.8 m keeps the softened height feel, while >= 1.6 m
            // is fully proportional.
            float linearness = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(0.8f, 1.6f, real));
            // Below 0.8 m linearness is 0, so the larger of the softened and proportional heights
            // wins; above 1.6 m it is 1 and only the proportional height counts. At 1.2 m
            // InverseLerp gives 0.5 and SmoothStep of 0.5 is 0.5, so the result sits halfway
            // between the two.
            float blended = Mathf.Lerp(Mathf.Max(scaled, linear), linear, linearness);

            // The clamp applies to whatever the curve produced, so very small or very large
            // species land exactly on the configured limits.
            return Mathf.Clamp(blended, Plugin.MinPokemonHeight.Value, Plugin.MaxPokemonHeight.Value);
        }

        // The human in this game is 1.75 units tall, times the trainer size setting, unless set explicitly.
        static float ashUnits;
        /// <summary>
        /// A stored value above 0.5 overrides the default. Assigning 0.5 or less, for example 0,
        /// makes the getter fall back to 1.75 times TrainerSize again.
        /// </summary>
        public static float AshUnits { get => ashUnits > 0.5f ? ashUnits : 1.75f * Plugin.TrainerSize.Value; set => ashUnits = value; }

        /// <summary>
        /// Looked up in the BepInEx config folder. If no file by this exact name exists there,
        /// DefaultFile is written under it first.
        /// </summary>
        public const string FileName = "PokeTrainer.pokedex.v3.txt";

        /// <summary>
        /// Text written to disk when the pokedex file is missing. Parse then reads it back from
        /// disk like any user file, so its rows follow the same column rules: a trailing pipe
        /// yields an empty flags field, an empty model column falls back to Key(name), and rarity 0
        /// keeps the legendaries out of PickWild.
        /// </summary>
        public const string DefaultFile =
            "# PokeTrainer Pokedex (Gen 1)\r\n" +
            "# Columns: Name | RoR2 monster | size | evolves into | at level | model | tier | rarity | flags\r\n" +
            "#  model:  name of the prefab in your \"pokemon\" bundle. Empty = name lowercased with no spaces/symbols (Mr. Mime -> mrmime).\r\n" +
            "#          A prefab named <model>_shiny is used for shinies.\r\n" +
            "#  tier:   1-5. Wild encounters pick from tiers near the current difficulty (Easy=1 ... HAHAHAHA=5).\r\n" +
            "#  rarity: higher = more common. 0 = never random (legendaries appear at the teleporter instead).\r\n" +
            "#  evolves into: \"A/B/C\" picks one at random (Eevee).\r\n" +
            "#  flags:  legendary\r\n" +
            "\r\n" +
            "STARTERS: Charmander, Bulbasaur, Squirtle\r\n" +
            "\r\n" +
            "Bulbasaur  | BeetleMaster          | 0.9  | Ivysaur                  | 16 | | 2 | 1 |\r\n" +
            "Ivysaur    | BeetleGuardMaster     | 0.8  | Venusaur                 | 32 | | 4 | 1 |\r\n" +
            "Venusaur   | BeetleQueenMaster     | 0.6  |                          |    | | 5 | 1 |\r\n" +
            "Charmander | LemurianMaster        | 0.8  | Charmeleon               | 16 | | 2 | 1 |\r\n" +
            "Charmeleon | LemurianMaster        | 1.15 | Charizard                | 36 | | 4 | 1 |\r\n" +
            "Charizard  | LemurianBruiserMaster | 0.8  |                          |    | | 5 | 1 |\r\n" +
            "Squirtle   | LemurianMaster        | 1.0  | Wartortle                | 16 | | 2 | 1 |\r\n" +
            "Wartortle  | LemurianMaster        | 0.7  | Blastoise                | 36 | | 4 | 1 |\r\n" +
            "Blastoise  | LemurianBruiserMaster | 1.1  |                          |    | | 5 | 1 |\r\n" +
            "Caterpie   | AcidLarvaMaster       | 1.0  | Metapod                  | 7  | | 1 | 10|\r\n" +
            "Metapod    | AcidLarvaMaster       | 1.2  | Butterfree               | 10 | | 1 | 5 |\r\n" +
            "Butterfree | FlyingVerminMaster    | 1.2  |                          |    | | 2 | 4 |\r\n" +
            "Weedle     | AcidLarvaMaster       | 1.0  | Kakuna                   | 7  | | 1 | 10|\r\n" +
            "Kakuna     | AcidLarvaMaster       | 1.2  | Beedrill                 | 10 | | 1 | 5 |\r\n" +
            "Beedrill   | FlyingVerminMaster    | 1.3  |                          |    | | 2 | 4 |\r\n" +
            "Pidgey     | VultureMaster         | 0.5  | Pidgeotto                | 18 | | 1 | 10|\r\n" +
            "Pidgeotto  | VultureMaster         | 0.8  | Pidgeot                  | 36 | | 2 | 6 |\r\n" +
            "Pidgeot    | VultureMaster         | 1.2  |                          |    | | 4 | 3 |\r\n" +
            "Rattata    | VerminMaster          | 0.9  | Raticate                 | 20 | | 1 | 10|\r\n" +
            "Raticate   | VerminMaster          | 1.3  |                          |    | | 2 | 6 |\r\n" +
            "Spearow    | VultureMaster         | 0.5  | Fearow                   | 20 | | 1 | 8 |\r\n" +
            "Fearow     | VultureMaster         | 1.0  |                          |    | | 3 | 4 |\r\n" +
            "Ekans      | LemurianMaster        | 0.7  | Arbok                    | 22 | | 1 | 5 |\r\n" +
            "Arbok      | LemurianMaster        | 1.1  |                          |    | | 3 | 3 |\r\n" +
            "Pikachu    | VerminMaster          | 0.9  | Raichu                   | 30 | | 1 | 2 |\r\n" +
            "Raichu     | VerminMaster          | 1.2  |                          |    | | 3 | 1 |\r\n" +
            "Sandshrew  | VerminMaster          | 1.0  | Sandslash                | 22 | | 1 | 5 |\r\n" +
            "Sandslash  | LemurianMaster        | 1.0  |                          |    | | 3 | 3 |\r\n" +
            "Nidoran F  | VerminMaster          | 1.0  | Nidorina                 | 16 | | 1 | 6 |\r\n" +
            "Nidorina   | LemurianMaster        | 0.9  | Nidoqueen                | 36 | | 2 | 4 |\r\n" +
            "Nidoqueen  | GolemMaster           | 0.8  |                          |    | | 4 | 2 |\r\n" +
            "Nidoran M  | VerminMaster          | 1.0  | Nidorino                 | 16 | | 1 | 6 |\r\n" +
            "Nidorino   | LemurianMaster        | 0.9  | Nidoking                 | 36 | | 2 | 4 |\r\n" +
            "Nidoking   | GolemMaster           | 0.85 |                          |    | | 4 | 2 |\r\n" +
            "Clefairy   | LemurianMaster        | 0.7  | Clefable                 | 30 | | 1 | 2 |\r\n" +
            "Clefable   | LemurianMaster        | 1.0  |                          |    | | 3 | 1 |\r\n" +
            "Vulpix     | VerminMaster          | 1.0  | Ninetales                | 30 | | 2 | 3 |\r\n" +
            "Ninetales  | BisonMaster           | 0.6  |                          |    | | 4 | 1 |\r\n" +
            "Jigglypuff | GupMaster             | 0.6  | Wigglytuff               | 30 | | 1 | 3 |\r\n" +
            "Wigglytuff | GupMaster             | 0.9  |                          |    | | 3 | 2 |\r\n" +
            "Zubat      | FlyingVerminMaster    | 1.0  | Golbat                   | 22 | | 1 | 8 |\r\n" +
            "Golbat     | FlyingVerminMaster    | 1.5  |                          |    | | 3 | 5 |\r\n" +
            "Oddish     | MiniMushroomMaster    | 0.6  | Gloom                    | 21 | | 1 | 8 |\r\n" +
            "Gloom      | MiniMushroomMaster    | 0.8  | Vileplume                | 36 | | 2 | 5 |\r\n" +
            "Vileplume  | MiniMushroomMaster    | 1.1  |                          |    | | 4 | 2 |\r\n" +
            "Paras      | HermitCrabMaster      | 0.8  | Parasect                 | 24 | | 1 | 6 |\r\n" +
            "Parasect   | HermitCrabMaster      | 1.3  |                          |    | | 3 | 4 |\r\n" +
            "Venonat    | BeetleMaster          | 0.8  | Venomoth                 | 31 | | 2 | 6 |\r\n" +
            "Venomoth   | FlyingVerminMaster    | 1.4  |                          |    | | 3 | 4 |\r\n" +
            "Diglett    | MiniMushroomMaster    | 0.5  | Dugtrio                  | 26 | | 2 | 6 |\r\n" +
            "Dugtrio    | MiniMushroomMaster    | 0.8  |                          |    | | 3 | 4 |\r\n" +
            "Meowth     | LemurianMaster        | 0.7  | Persian                  | 28 | | 2 | 6 |\r\n" +
            "Persian    | BisonMaster           | 0.5  |                          |    | | 3 | 4 |\r\n" +
            "Psyduck    | LemurianMaster        | 0.7  | Golduck                  | 33 | | 2 | 6 |\r\n" +
            "Golduck    | LemurianMaster        | 1.1  |                          |    | | 3 | 4 |\r\n" +
            "Mankey     | LemurianMaster        | 0.7  | Primeape                 | 28 | | 1 | 6 |\r\n" +
            "Primeape   | LemurianMaster        | 1.0  |                          |    | | 3 | 4 |\r\n" +
            "Growlithe  | BisonMaster           | 0.4  | Arcanine                 | 32 | | 2 | 4 |\r\n" +
            "Arcanine   | BisonMaster           | 0.9  |                          |    | | 4 | 2 |\r\n" +
            "Poliwag    | HermitCrabMaster      | 0.9  | Poliwhirl                | 25 | | 2 | 6 |\r\n" +
            "Poliwhirl  | LemurianMaster        | 0.9  | Poliwrath                | 36 | | 3 | 4 |\r\n" +
            "Poliwrath  | ClayBruiserMaster     | 0.9  |                          |    | | 4 | 2 |\r\n" +
            "Abra       | ImpMaster             | 1.0  | Kadabra                  | 16 | | 2 | 4 |\r\n" +
            "Kadabra    | ImpMaster             | 1.0  | Alakazam                 | 40 | | 3 | 3 |\r\n" +
            "Alakazam   | ImpBossMaster         | 0.45 |                          |    | | 4 | 1 |\r\n" +
            "Machop     | LemurianMaster        | 0.9  | Machoke                  | 28 | | 2 | 6 |\r\n" +
            "Machoke    | ClayBruiserMaster     | 0.8  | Machamp                  | 40 | | 3 | 4 |\r\n" +
            "Machamp    | ClayBruiserMaster     | 1.1  |                          |    | | 4 | 2 |\r\n" +
            "Bellsprout | MiniMushroomMaster    | 0.6  | Weepinbell               | 21 | | 1 | 8 |\r\n" +
            "Weepinbell | MiniMushroomMaster    | 0.8  | Victreebel               | 36 | | 2 | 5 |\r\n" +
            "Victreebel | MiniMushroomMaster    | 1.1  |                          |    | | 4 | 2 |\r\n" +
            "Tentacool  | JellyfishMaster       | 1.0  | Tentacruel               | 30 | | 2 | 8 |\r\n" +
            "Tentacruel | VagrantMaster         | 0.5  |                          |    | | 4 | 3 |\r\n" +
            "Geodude    | GolemMaster           | 0.5  | Graveler                 | 25 | | 1 | 8 |\r\n" +
            "Graveler   | GolemMaster           | 0.8  | Golem                    | 40 | | 3 | 5 |\r\n" +
            "Golem      | TitanMaster           | 0.5  |                          |    | | 4 | 2 |\r\n" +
            "Ponyta     | BisonMaster           | 0.5  | Rapidash                 | 40 | | 2 | 5 |\r\n" +
            "Rapidash   | BisonMaster           | 0.8  |                          |    | | 4 | 3 |\r\n" +
            "Slowpoke   | BisonMaster           | 0.5  | Slowbro                  | 37 | | 2 | 5 |\r\n" +
            "Slowbro    | GolemMaster           | 0.7  |                          |    | | 3 | 3 |\r\n" +
            "Magnemite  | RoboBallMiniMaster    | 0.8  | Magneton                 | 30 | | 2 | 6 |\r\n" +
            "Magneton   | RoboBallBossMaster    | 0.5  |                          |    | | 3 | 4 |\r\n" +
            "Farfetch'd | VultureMaster         | 0.6  |                          |    | | 2 | 2 |\r\n" +
            "Doduo      | BisonMaster           | 0.7  | Dodrio                   | 31 | | 2 | 5 |\r\n" +
            "Dodrio     | BisonMaster           | 1.1  |                          |    | | 3 | 3 |\r\n" +
            "Seel       | HermitCrabMaster      | 1.2  | Dewgong                  | 34 | | 2 | 5 |\r\n" +
            "Dewgong    | BisonMaster           | 0.7  |                          |    | | 3 | 3 |\r\n" +
            "Grimer     | GupMaster             | 0.8  | Muk                      | 38 | | 2 | 5 |\r\n" +
            "Muk        | GupMaster             | 1.3  |                          |    | | 3 | 3 |\r\n" +
            "Shellder   | HermitCrabMaster      | 0.8  | Cloyster                 | 30 | | 2 | 5 |\r\n" +
            "Cloyster   | HermitCrabMaster      | 1.5  |                          |    | | 3 | 3 |\r\n" +
            "Gastly     | WispMaster            | 1.1  | Haunter                  | 25 | | 2 | 6 |\r\n" +
            "Haunter    | ImpMaster             | 1.0  | Gengar                   | 38 | | 3 | 4 |\r\n" +
            "Gengar     | ImpBossMaster         | 0.5  |                          |    | | 4 | 2 |\r\n" +
            "Onix       | TitanMaster           | 0.45 |                          |    | | 3 | 3 |\r\n" +
            "Drowzee    | LemurianMaster        | 0.9  | Hypno                    | 26 | | 2 | 6 |\r\n" +
            "Hypno      | ClayBruiserMaster     | 0.8  |                          |    | | 3 | 4 |\r\n" +
            "Krabby     | HermitCrabMaster      | 1.0  | Kingler                  | 28 | | 1 | 6 |\r\n" +
            "Kingler    | HermitCrabMaster      | 1.5  |                          |    | | 3 | 4 |\r\n" +
            "Voltorb    | RoboBallMiniMaster    | 0.7  | Electrode                | 30 | | 2 | 6 |\r\n" +
            "Electrode  | RoboBallMiniMaster    | 1.0  |                          |    | | 3 | 4 |\r\n" +
            "Exeggcute  | MiniMushroomMaster    | 0.6  | Exeggutor                | 30 | | 2 | 4 |\r\n" +
            "Exeggutor  | MiniMushroomMaster    | 1.4  |                          |    | | 4 | 2 |\r\n" +
            "Cubone     | LemurianMaster        | 0.7  | Marowak                  | 28 | | 2 | 4 |\r\n" +
            "Marowak    | LemurianMaster        | 1.0  |                          |    | | 3 | 3 |\r\n" +
            "Hitmonlee  | ClayBruiserMaster     | 0.8  |                          |    | | 3 | 2 |\r\n" +
            "Hitmonchan | ClayBruiserMaster     | 0.8  |                          |    | | 3 | 2 |\r\n" +
            "Lickitung  | GolemMaster           | 0.6  |                          |    | | 3 | 3 |\r\n" +
            "Koffing    | JellyfishMaster       | 0.9  | Weezing                  | 35 | | 2 | 6 |\r\n" +
            "Weezing    | JellyfishMaster       | 1.4  |                          |    | | 3 | 4 |\r\n" +
            "Rhyhorn    | BisonMaster           | 0.7  | Rhydon                   | 42 | | 2 | 5 |\r\n" +
            "Rhydon     | GolemMaster           | 0.9  |                          |    | | 4 | 3 |\r\n" +
            "Chansey    | GupMaster             | 1.0  |                          |    | | 3 | 1 |\r\n" +
            "Tangela    | MiniMushroomMaster    | 0.9  |                          |    | | 3 | 3 |\r\n" +
            "Kangaskhan | GolemMaster           | 0.8  |                          |    | | 3 | 2 |\r\n" +
            "Horsea     | HermitCrabMaster      | 0.7  | Seadra                   | 32 | | 2 | 6 |\r\n" +
            "Seadra     | JellyfishMaster       | 1.2  |                          |    | | 3 | 4 |\r\n" +
            "Goldeen    | JellyfishMaster       | 0.8  | Seaking                  | 33 | | 2 | 6 |\r\n" +
            "Seaking    | JellyfishMaster       | 1.3  |                          |    | | 3 | 4 |\r\n" +
            "Staryu     | HermitCrabMaster      | 0.9  | Starmie                  | 30 | | 2 | 5 |\r\n" +
            "Starmie    | HermitCrabMaster      | 1.4  |                          |    | | 3 | 3 |\r\n" +
            "Mr. Mime   | ClayBruiserMaster     | 0.7  |                          |    | | 3 | 2 |\r\n" +
            "Scyther    | LemurianMaster        | 1.1  |                          |    | | 3 | 2 |\r\n" +
            "Jynx       | ClayBruiserMaster     | 0.7  |                          |    | | 3 | 2 |\r\n" +
            "Electabuzz | ClayBruiserMaster     | 0.8  |                          |    | | 3 | 2 |\r\n" +
            "Magmar     | ClayBruiserMaster     | 0.8  |                          |    | | 3 | 2 |\r\n" +
            "Pinsir     | BeetleGuardMaster     | 0.7  |                          |    | | 3 | 2 |\r\n" +
            "Tauros     | BisonMaster           | 0.9  |                          |    | | 3 | 3 |\r\n" +
            "Magikarp   | HermitCrabMaster      | 0.9  | Gyarados                 | 20 | | 1 | 6 |\r\n" +
            "Gyarados   | VagrantMaster         | 0.6  |                          |    | | 4 | 2 |\r\n" +
            "Lapras     | BisonMaster           | 1.0  |                          |    | | 4 | 1 |\r\n" +
            "Ditto      | GupMaster             | 0.7  |                          |    | | 2 | 2 |\r\n" +
            "Eevee      | VerminMaster          | 1.0  | Vaporeon/Jolteon/Flareon | 25 | | 2 | 1 |\r\n" +
            "Vaporeon   | BisonMaster           | 0.6  |                          |    | | 4 | 1 |\r\n" +
            "Jolteon    | BisonMaster           | 0.6  |                          |    | | 4 | 1 |\r\n" +
            "Flareon    | BisonMaster           | 0.6  |                          |    | | 4 | 1 |\r\n" +
            "Porygon    | RoboBallMiniMaster    | 1.0  |                          |    | | 3 | 2 |\r\n" +
            "Omanyte    | HermitCrabMaster      | 0.9  | Omastar                  | 40 | | 3 | 2 |\r\n" +
            "Omastar    | HermitCrabMaster      | 1.4  |                          |    | | 4 | 1 |\r\n" +
            "Kabuto     | HermitCrabMaster      | 0.9  | Kabutops                 | 40 | | 3 | 2 |\r\n" +
            "Kabutops   | LemurianMaster        | 1.1  |                          |    | | 4 | 1 |\r\n" +
            "Aerodactyl | VultureMaster         | 1.3  |                          |    | | 4 | 1 |\r\n" +
            "Snorlax    | ParentMaster          | 0.8  |                          |    | | 4 | 1 |\r\n" +
            "Articuno   | VultureMaster         | 1.6  |                          |    | | 4 | 0 | legendary\r\n" +
            "Zapdos     | VultureMaster         | 1.6  |                          |    | | 4 | 0 | legendary\r\n" +
            "Moltres    | VultureMaster         | 1.6  |                          |    | | 4 | 0 | legendary\r\n" +
            "Dratini    | LemurianMaster        | 0.7  | Dragonair                | 30 | | 3 | 2 |\r\n" +
            "Dragonair  | GreaterWispMaster     | 0.8  | Dragonite                | 55 | | 4 | 1 |\r\n" +
            "Dragonite  | LemurianBruiserMaster | 0.9  |                          |    | | 5 | 1 |\r\n" +
            "Mewtwo     | TitanGoldMaster       | 0.5  |                          |    | | 5 | 0 | legendary\r\n" +
            "Mew        | WispMaster            | 0.9  |                          |    | | 5 | 0 | legendary\r\n";

        /// <summary>
        /// Case-insensitive lookup by the exact name column, so "pikachu" finds Pikachu but "Mr
        /// Mime" without the dot does not. A repeated name keeps the later row here, while All
        /// keeps both rows.
        /// </summary>
        public static readonly Dictionary<string, Entry> ByName = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Every parsed row in file order. PickWild walks this list, so its order decides which
        /// entry the fallback at the end of the roll returns.
        /// </summary>
        public static readonly List<Entry> All = new List<Entry>();
        /// <summary>
        /// Species assigned to spawned masters. Entries whose master has been destroyed stay until
        /// CleanTags removes them; readers skip them by checking that the key is still alive.
        /// </summary>
        public static readonly Dictionary<CharacterMaster, WildTag> WildTags = new Dictionary<CharacterMaster, WildTag>();
        /// <summary>
        /// Used only if the file has no STARTERS line. Parse then drops any name it can't find in
        /// ByName.
        /// </summary>
        public static string[] Starters = { "Charmander", "Bulbasaur", "Squirtle" };
        /// <summary>
        /// Stays null when no bundle file is found or when loading it fails.
        /// </summary>
        public static AssetBundle Bundle;

        /// <summary>
        /// One species row after parsing. The field defaults here are what a row gets when a column
        /// is missing or fails to parse.
        /// </summary>
        public class Entry
        {
            public string name, master;
            public string evolvesInto;   // null = doesn't evolve, "A/B/C" = picks one at random (Eevee)
            public string model;         // prefab in the assetbundle
            /// <summary>
            /// Localization tokens registered with LanguageAPI in Parse, e.g. POKEDEX_MRMIME and
            /// POKEDEX_MRMIME_SHINY.
            /// </summary>
            public string token, shinyToken;
            public float scale = 1f;     // size column from the pokedex file
            public int evolveLevel;      // level it evolves at, 0 = none
            public int tier = 1;         // 1-5 - how strong the Pokemon is, against how deep into the run you are
            /// <summary>
            /// Defaults to 0, so a row without a valid rarity column is never chosen by PickWild.
            /// </summary>
            public int weight;           // wild rarity: higher = more common, 0 = never appears randomly
            public bool legendary;
            /// <summary>
            /// Set only after every row is parsed, since an evolution can name a row further down
            /// the file.
            /// </summary>
            public bool isBaseForm;      // nothing evolves into it
            /// <summary>
            /// Splits the slash list, keeps only the names Get resolves, and picks one uniformly.
            /// Random.Range with int bounds excludes the upper bound, so Vaporeon/Jolteon/Flareon
            /// gives each a one-in-three chance. Returns null when nothing is listed or none of the
            /// listed names exist.
            /// </summary>
            public string PickEvolution()
            {
                if (string.IsNullOrEmpty(evolvesInto)) return null;
                var opts = evolvesInto.Split('/').Select(s => s.Trim()).Where(s => Get(s) != null).ToArray();
                return opts.Length > 0 ? opts[UnityEngine.Random.Range(0, opts.Length)] : null;
            }
        }

        /// <summary>
        /// Species identity given to one wild master. Its dex field holds the Entry name, which
        /// callers look up again with Get.
        /// </summary>
        public class WildTag
        {
            public string dex;
            public bool shiny;
        }

        #region Loading

        /// <summary>
        /// Entry point for loading. It must run once before encounters or visuals use the Pokedex,
        /// since Parse fills ByName, All and Starters.
        /// </summary>
        public static void Init()
        {
            string path = Path.Combine(Paths.ConfigPath, FileName);
            // On first run the defaults are written; after that the file is always read from disk,
            // so user edits take effect on the next restart.
            if (!File.Exists(path)) File.WriteAllText(path, DefaultFile);
            Parse(File.ReadAllLines(path));

            // The model bundle sits next to the mod; a local build folder is the fallback.
            var modelPath = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "pokemon");
            // Info.Location is the plugin DLL path, so the bundle named pokemon is expected in
            // that same folder. The user-profile build folder is tried only when it isn't there.
            if (!File.Exists(modelPath))
            {
                string built = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "PokeTrainerModels", "BundleOutput", "pokemon");
                if (File.Exists(built)) modelPath = built;
            }
            if (File.Exists(modelPath))
            {
                // LoadFromFile returns null on failure, which the Unity bool check below catches,
                // leaving Bundle null.
                Bundle = AssetBundle.LoadFromFile(modelPath);
                // Logs the asset count only when the bundle really loaded.
                if (Bundle) Plugin.Log.LogInfo($"Loaded Pokemon model bundle with {Bundle.GetAllAssetNames().Length} assets.");
            }
        }

        /// <summary>
        /// Lowercases the name and keeps only letters and digits: "Mr. Mime" becomes mrmime and
        /// "Farfetch'd" becomes farfetchd. The result serves as the default model name and as the
        /// token suffix.
        /// </summary>
        public static string Key(string s) => new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        /// <summary>
        /// Appends to ByName and All without clearing them, and registers language tokens for each
        /// row as it goes.
        /// </summary>
        static void Parse(string[] lines)
        {
            foreach (string raw in lines)
            {
                // Trimming first lets indented comment lines and whitespace-only lines be skipped.
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("STARTERS:", StringComparison.OrdinalIgnoreCase))
                {
                    // Nine is the length of "STARTERS:", so the rest of the line is the comma
                    // list. A later STARTERS line replaces an earlier one.
                    Starters = line.Substring(9).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                    continue;
                }
                // Fields are trimmed, so the spaces used to align columns don't matter. A trailing
                // pipe produces an empty final field.
                var f = line.Split('|').Select(s => s.Trim()).ToArray();
                // A row needs at least a name and a monster. Anything else, such as a stray word
                // with no pipes, is skipped silently.
                if (f.Length < 2 || f[0].Length == 0 || f[1].Length == 0) continue;

                var e = new Entry { name = f[0], master = f[1] };
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                // Invariant culture keeps "0.9" parsing as nine tenths on systems whose decimal
                // separator is a comma. An unparsable size leaves the default of 1.
                if (f.Length > 2 && float.TryParse(f[2], System.Globalization.NumberStyles.Float, inv, out float sc)) e.scale = sc;
                if (f.Length > 3 && f[3].Length > 0) e.evolvesInto = f[3];
                if (f.Length > 4 && int.TryParse(f[4], out int lv)) e.evolveLevel = lv;
                // An explicit model column wins; otherwise the prefab name is Key of the species
                // name.
                e.model = f.Length > 5 && f[5].Length > 0 ? f[5] : Key(e.name);
                // Tiers outside 1-5 are clamped rather than rejected, so 7 becomes 5 and 0 becomes
                // 1. On the next line, negative rarities become 0.
                if (f.Length > 6 && int.TryParse(f[6], out int tier)) e.tier = Mathf.Clamp(tier, 1, 5);
                if (f.Length > 7 && int.TryParse(f[7], out int rw)) e.weight = Mathf.Max(0, rw);
                // Substring match, so any flags text containing "legendary" in any letter case
                // sets it.
                if (f.Length > 8) e.legendary = f[8].IndexOf("legendary", StringComparison.OrdinalIgnoreCase) >= 0;
                e.token = "POKEDEX_" + Key(e.name).ToUpperInvariant();
                e.shinyToken = e.token + "_SHINY";
                LanguageAPI.Add(e.token, e.name);
                // The shiny display string wraps the name in a coloured star, using the same
                // colour as the shiny chat message in OnAnyBodyStart.
                LanguageAPI.Add(e.shinyToken, $"<color=#ffe066>★ {e.name}</color>");

                // Rows enter both collections in the same step, so ByName and All differ only when
                // a name repeats.
                ByName[e.name] = e;
                All.Add(e);
            }

            // a Pokemon is a base form only if nothing else evolves into it.
            var evos = new HashSet<string>(All.Where(x => x.evolvesInto != null).SelectMany(x => x.evolvesInto.Split('/')).Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
            // Matching is case-insensitive, so "vaporeon" in an evolves column still marks
            // Vaporeon as not a base form.
            foreach (var e in All) e.isBaseForm = !evos.Contains(e.name);

            // only keep starters that actually resolved to a Pokemon.
            Starters = Starters.Where(s => ByName.ContainsKey(s)).ToArray();
            Plugin.Log.LogInfo($"Pokedex loaded: {All.Count} Pokemon.");
        }

        public static Entry Get(string name)
        {
            // Null-safe and case-insensitive through ByName's comparer. An unknown name returns
            // null rather than throwing.
            return name != null && ByName.TryGetValue(name, out Entry e) ? e : null;
        }

        #endregion

        #region Encounters

        // How dangerous the wild is right now, from Easy (1) to HAHAHAHA (5).
        public static int CurrentTier()
        {
            // Outside a run, such as in menus, encounters default to the weakest tier.
            if (!Run.instance) return 1;
            float s = Run.instance.difficultyCoefficient * Plugin.EncounterTierSpeed.Value;
            // Thresholds on the scaled coefficient. A coefficient of 3 at speed 1 gives 3, which
            // is under 3.25, so tier 2; 8 gives tier 5. A higher EncounterTierSpeed reaches the
            // upper tiers earlier in the run.
            return s < 2f ? 1 : s < 3.25f ? 2 : s < 5f ? 3 : s < 7.5f ? 4 : 5;
        }

        // Pick a random wild Pokemon of this tier (or up to two tiers below).
        public static Entry PickWild(int tier, string onlyMaster = null)
        {
            // An entry is eligible if it has positive rarity, isn't legendary, sits at most two
            // tiers below the requested tier, matches the master when one is given, and names a
            // master prefab that MasterCatalog can find.
            bool Fits(Entry e) =>
                e.weight > 0 && !e.legendary && e.tier <= tier && e.tier >= tier - 2 &&
                (onlyMaster == null || string.Equals(e.master, onlyMaster, StringComparison.OrdinalIgnoreCase)) &&
                MasterCatalog.FindMasterPrefab(e.master) != null;

            var pool = All.Where(Fits).ToList();
            // Null tells callers that no species fits, for example a monster type that no row
            // uses.
            if (pool.Count == 0) return null;

            // Whatever's already standing around right now, so the same one rarely shows up twice in a
            // fight. Stale tags (a body already gone) don't count.
            var onField = new HashSet<string>(WildTags
                .Where(kv => kv.Key && kv.Key.GetBody()).Select(kv => kv.Value.dex));

            // Current tier 1.5, one step under 1, lower 0.5; species already on the field get a tenth.
            float Weight(Entry e) => e.weight *
                (e.tier == tier ? 1.5f : e.tier == tier - 1 ? 1f : 0.5f) *
                (onField.Contains(e.name) ? 0.1f : 1f);
            // Worked example at tier 3 with no master filter: Rattata (tier 1, rarity 10) weighs
            // 5, Raticate (tier 2, rarity 6) weighs 6, and Fearow (tier 3, rarity 4) weighs 6. A
            // Rattata already on the field drops to 0.5.
            float total = pool.Sum(Weight);
            // Roulette pick: r lands somewhere in the summed weights, and each entry consumes its
            // share until r reaches zero.
            float r = UnityEngine.Random.value * total;
            foreach (var e in pool)
                if ((r -= Weight(e)) <= 0f) return e;
            // Reached only when float rounding leaves r slightly above zero after the last
            // subtraction.
            return pool[pool.Count - 1];
        }

        /// <summary>
        /// With ShinyOdds at 512 the chance is 1 in 512. Values under 1 are raised to 1, so the
        /// divisor is never zero or negative.
        /// </summary>
        public static bool RollShiny() => UnityEngine.Random.value < 1f / Mathf.Max(1f, Plugin.ShinyOdds.Value);

        // The wild tag of a master, or null if it has none or is gone.
        public static WildTag TagOf(CharacterMaster m) =>
            m && WildTags.TryGetValue(m, out WildTag tag) ? tag : null;

        // Server: whenever a non-player body comes alive while a trainer is in the run, give it a
        // Pokemon identity if it has none yet and tell every client.
        public static void OnAnyBodyStart(CharacterBody body)
        {
            // Tagging happens only on the server, and only while the PokemonifyWild setting is on.
            // Clients get the result through the broadcast.
            if (!NetworkServer.active || !body || !body.master || !Plugin.PokemonifyWild.Value) return;
            // Bodies on the player team are left alone.
            if (body.teamComponent && body.teamComponent.teamIndex == TeamIndex.Player) return;
            if (!Interactables.AnyTrainerInRun()) return;
            // A master keeps its first tag, so a body that starts again under the same master is
            // not re-rolled or announced twice.
            if (WildTags.ContainsKey(body.master)) return;
            // The master prefab's name is compared against the file's monster column, so only
            // species mapped to this exact monster can be picked.
            var mp = MasterCatalog.GetMasterPrefab(body.master.masterIndex);
            string master = mp ? mp.name : null;
            if (master == null) return;
            var e = PickWild(CurrentTier(), master);
            // With no matching species, the body stays an ordinary monster with no tag.
            if (e == null) return;

            var tag = new WildTag { dex = e.name, shiny = RollShiny() };
            // The tag is stored before broadcasting, so PickWild calls for later spawns already
            // count this species as on the field.
            WildTags[body.master] = tag;
            // Clients apply the look from this message, keyed by the body's network id.
            new PokemonTagMsg { body = body.netId, dex = tag.dex, shiny = tag.shiny }.Broadcast();
            if (tag.shiny) Plugin.Say($"<color=#ffe066>★ Something shiny caught your eye... a shiny {e.name}!</color>");
            // Spawn-in cry, a moment after tagging.
            Plugin.Instance.StartCoroutine(CryWhenReady(body, Cry.Kind.Normal, 0.25f));

            // Non-boss wild Pokemon pop out of the grass.
            if (Plugin.WildFromGrass.Value && !body.isBoss && !body.isChampion)
                Plugin.Instance.StartCoroutine(Encounters.EmergeFromGrass(body));
            // Runs for every tagged body, including bosses and champions that skip the grass
            // emergence.
            Wild.Toughen(body);
        }

        // Waits a moment after spawn, then cries. No-ops if the body died right away.
        public static IEnumerator CryWhenReady(CharacterBody body, Cry.Kind kind, float chance)
        {
            // The wait is fixed. The chance argument is handed through to Cry.Server unchanged.
            yield return new WaitForSeconds(0.8f);
            // The Unity bool check fails once the body object is destroyed, so a body that died
            // during the wait gets no cry.
            if (body) Cry.Server(body, kind, chance);
        }

        public static void CleanTags()
        {
            // Destroyed masters compare as false under Unity's object check. The keys are copied
            // to a list first because a dictionary can't be changed while it is being enumerated.
            foreach (var k in WildTags.Keys.Where(k => !k).ToList()) WildTags.Remove(k);
        }

        #endregion

        #region Visual

        // One line for the chat token / pokedex entry.
        public static string Describe(Entry e)
        {
            // A null entry yields an empty string rather than throwing.
            if (e == null) return "";
            string line = $"{e.name}!";
            // Pikachu gives "Pikachu! Evolves at Lv. 30.". A species with an evolution but no
            // level gives only the name line.
            if (e.evolvesInto != null && e.evolveLevel > 0) line += $" Evolves at Lv. {e.evolveLevel}.";
            return line;
        }

        // THE one place that makes a body look like a Pokemon: adds or reuses its PokemonVisual.
        public static void Apply(CharacterBody body, Entry e, bool shiny)
        {
            if (!body || e == null) return;
            var pv = body.GetComponent<PokemonVisual>();
            // Reusing an existing component means that applying a new species or shiny state to
            // the same body replaces the look instead of stacking components.
            if (!pv) pv = body.gameObject.AddComponent<PokemonVisual>();
            pv.Apply(body, e, shiny);
        }

        // The body sometimes exists a couple of frames after the master. Keep retrying for
        // a moment instead of dropping the tag forever.
        public static IEnumerator TagWhenReady(CharacterMaster master, string dex, bool shiny)
        {
            // Unknown species names are never sent to clients.
            if (Get(dex) == null) yield break;
            // Polls every 0.1 s for up to about 3 s, stopping early when the body appears or the
            // master is destroyed.
            for (float t = 0f; t < 3f && master && !master.GetBody(); t += 0.1f) yield return new WaitForSeconds(0.1f);
            var b = master ? master.GetBody() : null;
            // If the body never appeared in time, nothing is sent.
            if (b) new PokemonTagMsg { body = b.netId, dex = dex, shiny = shiny }.Broadcast();
        }

        // Long Pokemon whose listed size is their length.
        public static bool LengthIsHeight(string name) => name != null && Serpents.Contains(name);

        /// <summary>
        /// The default HashSet comparer is case-sensitive, so names must match the dex spelling
        /// exactly.
        /// </summary>
        static readonly HashSet<string> Serpents = new HashSet<string> { "Dratini", "Dragonair", "Ekans", "Arbok", "Onix", "Gyarados" };

        #endregion
    }
}
