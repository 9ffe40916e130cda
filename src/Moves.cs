/*
 * Loads move definitions and per-species movesets from an editable text file in the BepInEx config
 * folder, then answers two questions for the rest of the plugin: which types and moves a species
 * has, and how strongly an attacking type hits a list of defending types. Init must run first. It
 * writes DefaultFile when the file is missing, parses MOVE lines into ByName and POKEMON lines
 * into Sets, and builds Fallback from whatever moves were loaded. SetFor and TypesOf read those
 * tables, and TypesOf also maps vanilla monster prefab names to types through a prefix table.
 * Effectiveness multiplies entries from a static type chart that is built when the class is first
 * used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;

namespace PokeTrainer
{
    // Move/movepool data file in the BepInEx config folder — written once, then yours to edit
    // (lines that don't parse or name unknown moves are skipped). Gen-1 specific by design.
    public static class Moves
    {
        /// <summary>
        /// One parsed MOVE line. Init creates a new instance per line, and the arrays in each
        /// Moveset hold references to these same objects.
        /// </summary>
        public class MoveDef
        {
            /// <summary>
            /// name keeps the spelling from the MOVE line. type is stored as written, without
            /// checking it against the type chart. shape is lowercased by Init, so "Strike" and
            /// "strike" read the same.
            /// </summary>
            public string name, type, shape;
            /// <summary>
            /// Falls back to 40 when the power field is not an integer.
            /// </summary>
            public int power;
            /// <summary>
            /// Seconds, per the file header. Falls back to 5 when the field does not parse as a
            /// float.
            /// </summary>
            public float cooldown;
        }
        /// <summary>
        /// types comes from splitting the POKEMON line's type field on '/'. moves holds one to four
        /// known moves in the order the line lists them, so the array can be shorter than four.
        /// </summary>
        public class Moveset { public string[] types; public MoveDef[] moves; }

        /// <summary>
        /// Case-insensitive, so a POKEMON line may write "tackle" and still find the "Tackle" MOVE.
        /// Two MOVE lines whose names differ only in case share one entry, and the later line
        /// replaces the earlier one.
        /// </summary>
        public static readonly Dictionary<string, MoveDef> ByName = new Dictionary<string, MoveDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a species name to its moveset, also case-insensitively. SetFor and TypesOf look
        /// species up here.
        /// </summary>
        public static readonly Dictionary<string, Moveset> Sets = new Dictionary<string, Moveset>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Null until Init runs. Afterwards it is a Normal-type set made of whichever of four basic
        /// moves were loaded.
        /// </summary>
        public static Moveset Fallback;
        /// <summary>
        /// Init looks for exactly this file name. With a different name, an existing file is not
        /// read and a fresh copy of DefaultFile is written next to it.
        /// </summary>
        public const string FileName = "PokeTrainer.moves.v7.txt";

        /// <summary>
        /// Written only when the file does not exist, so changes to this text reach players who
        /// have no file yet and leave an existing file untouched. All MOVE lines come before the
        /// POKEMON lines. This matters because Init resolves move names only against moves already
        /// read further up.
        /// </summary>
        public const string DefaultFile =
            "# PokeTrainer moves. MOVE lines: Name | Type | Power | Shape | Cooldown(s)\r\n" +
            "# Shapes: strike (melee burst on target), proj (shot), beam (heavy shot + splash), nova (blast around the user),\r\n" +
            "#         rain (delayed blast on the target), chain (lightning that jumps), drain (shot that heals),\r\n" +
            "#         buff (attack speed+damage), guard (armor), heal (power = % healed), splash (nothing happens),\r\n" +
            "#         sleep / confuse / paralyze (status moves; Powder and Spore moves cover an area),\r\n" +
            "#         teleport, boom (Self-Destruct/Explosion: user faints), metronome, transform, seed (Leech Seed), ohko (Horn Drill/Fissure), dig, fly\r\n" +
            "# POKEMON lines: Name | Types | 4 moves (in order: keys 1-4)\r\n" +
            "\r\n" +
            "MOVE | Tackle | Normal | 40 | strike | 3\r\n" +
            "MOVE | Scratch | Normal | 40 | strike | 3\r\n" +
            "MOVE | Pound | Normal | 40 | strike | 3\r\n" +
            "MOVE | Quick Attack | Normal | 40 | strike | 2\r\n" +
            "MOVE | Body Slam | Normal | 85 | strike | 7\r\n" +
            "MOVE | Take Down | Normal | 90 | strike | 8\r\n" +
            "MOVE | Double-Edge | Normal | 120 | strike | 10\r\n" +
            "MOVE | Slash | Normal | 70 | strike | 5\r\n" +
            "MOVE | Headbutt | Normal | 70 | strike | 5\r\n" +
            "MOVE | Hyper Fang | Normal | 80 | strike | 6\r\n" +
            "MOVE | Hyper Beam | Normal | 150 | beam | 16\r\n" +
            "MOVE | Swift | Normal | 60 | proj | 4\r\n" +
            "MOVE | Tri Attack | Normal | 80 | proj | 7\r\n" +
            "MOVE | Egg Bomb | Normal | 100 | rain | 9\r\n" +
            "MOVE | Mega Punch | Normal | 80 | strike | 6\r\n" +
            "MOVE | Strength | Normal | 80 | strike | 6\r\n" +
            "MOVE | Thrash | Normal | 120 | nova | 12\r\n" +
            "MOVE | Skull Bash | Normal | 130 | strike | 12\r\n" +
            "MOVE | Wrap | Normal | 35 | strike | 4\r\n" +
            "MOVE | Slam | Normal | 80 | strike | 7\r\n" +
            "MOVE | Stomp | Normal | 65 | strike | 5\r\n" +
            "MOVE | Horn Attack | Normal | 65 | strike | 5\r\n" +
            "MOVE | Fury Swipes | Normal | 45 | strike | 3\r\n" +
            "MOVE | Fury Attack | Normal | 45 | strike | 3\r\n" +
            "MOVE | Extreme Speed | Normal | 80 | strike | 4\r\n" +
            "MOVE | Flail | Normal | 60 | strike | 4\r\n" +
            "MOVE | Struggle | Normal | 50 | strike | 4\r\n" +
            "MOVE | Splash | Normal | 0 | splash | 6\r\n" +
            "MOVE | Sing | Normal | 0 | sleep | 16\r\n" +
            "MOVE | Hypnosis | Psychic | 0 | sleep | 16\r\n" +
            "MOVE | Sleep Powder | Grass | 0 | sleep | 15\r\n" +
            "MOVE | Spore | Grass | 0 | sleep | 18\r\n" +
            "MOVE | Lovely Kiss | Normal | 0 | sleep | 16\r\n" +
            "MOVE | Confuse Ray | Ghost | 0 | confuse | 12\r\n" +
            "MOVE | Supersonic | Normal | 0 | confuse | 12\r\n" +
            "MOVE | Thunder Wave | Electric | 0 | paralyze | 12\r\n" +
            "MOVE | Stun Spore | Grass | 0 | paralyze | 12\r\n" +
            "MOVE | Glare | Normal | 0 | paralyze | 12\r\n" +
            "MOVE | Teleport | Psychic | 0 | teleport | 10\r\n" +
            "MOVE | Self-Destruct | Normal | 200 | boom | 30\r\n" +
            "MOVE | Explosion | Normal | 250 | boom | 40\r\n" +
            "MOVE | Metronome | Normal | 0 | metronome | 9\r\n" +
            "MOVE | Transform | Normal | 0 | transform | 30\r\n" +
            "MOVE | Leech Seed | Grass | 0 | seed | 12\r\n" +
            "MOVE | Horn Drill | Normal | 0 | ohko | 30\r\n" +
            "MOVE | Fissure | Ground | 0 | ohko | 30\r\n" +
            "MOVE | Swords Dance | Normal | 8 | buff | 15\r\n" +
            "MOVE | Agility | Normal | 8 | buff | 14\r\n" +
            "MOVE | Harden | Normal | 8 | guard | 12\r\n" +
            "MOVE | Amnesia | Psychic | 8 | guard | 14\r\n" +
            "MOVE | Recover | Normal | 50 | heal | 18\r\n" +
            "MOVE | Soft-Boiled | Normal | 50 | heal | 16\r\n" +
            "MOVE | Moonlight | Fairy | 50 | heal | 18\r\n" +
            "MOVE | Rest | Psychic | 100 | heal | 28\r\n" +
            "MOVE | Ember | Fire | 40 | proj | 3\r\n" +
            "MOVE | Flamethrower | Fire | 90 | beam | 8\r\n" +
            "MOVE | Fire Blast | Fire | 110 | rain | 12\r\n" +
            "MOVE | Fire Spin | Fire | 60 | nova | 7\r\n" +
            "MOVE | Fire Punch | Fire | 75 | strike | 6\r\n" +
            "MOVE | Water Gun | Water | 40 | proj | 3\r\n" +
            "MOVE | Bubble | Water | 40 | proj | 3\r\n" +
            "MOVE | Bubble Beam | Water | 65 | proj | 5\r\n" +
            "MOVE | Surf | Water | 90 | nova | 9\r\n" +
            "MOVE | Hydro Pump | Water | 110 | beam | 12\r\n" +
            "MOVE | Waterfall | Water | 80 | strike | 7\r\n" +
            "MOVE | Crabhammer | Water | 100 | strike | 8\r\n" +
            "MOVE | Clamp | Water | 35 | strike | 4\r\n" +
            "MOVE | Thunder Shock | Electric | 40 | chain | 3\r\n" +
            "MOVE | Thunderbolt | Electric | 90 | chain | 8\r\n" +
            "MOVE | Thunder | Electric | 110 | rain | 12\r\n" +
            "MOVE | Thunder Punch | Electric | 75 | strike | 6\r\n" +
            "MOVE | Spark | Electric | 65 | strike | 5\r\n" +
            "MOVE | Vine Whip | Grass | 45 | strike | 3\r\n" +
            "MOVE | Razor Leaf | Grass | 55 | proj | 4\r\n" +
            "MOVE | Solar Beam | Grass | 120 | beam | 14\r\n" +
            "MOVE | Mega Drain | Grass | 40 | drain | 5\r\n" +
            "MOVE | Petal Dance | Grass | 120 | nova | 12\r\n" +
            "MOVE | Ice Beam | Ice | 90 | beam | 8\r\n" +
            "MOVE | Blizzard | Ice | 110 | rain | 12\r\n" +
            "MOVE | Aurora Beam | Ice | 65 | beam | 6\r\n" +
            "MOVE | Ice Punch | Ice | 75 | strike | 6\r\n" +
            "MOVE | Powder Snow | Ice | 40 | nova | 4\r\n" +
            "MOVE | Karate Chop | Fighting | 50 | strike | 3\r\n" +
            "MOVE | Low Kick | Fighting | 50 | strike | 4\r\n" +
            "MOVE | Submission | Fighting | 80 | strike | 7\r\n" +
            "MOVE | Seismic Toss | Fighting | 80 | strike | 7\r\n" +
            "MOVE | High Jump Kick | Fighting | 130 | strike | 11\r\n" +
            "MOVE | Jump Kick | Fighting | 100 | strike | 8\r\n" +
            "MOVE | Double Kick | Fighting | 60 | strike | 4\r\n" +
            "MOVE | Rolling Kick | Fighting | 60 | strike | 5\r\n" +
            "MOVE | Cross Chop | Fighting | 100 | strike | 8\r\n" +
            "MOVE | Aura Sphere | Fighting | 80 | proj | 7\r\n" +
            "MOVE | Poison Sting | Poison | 30 | proj | 2\r\n" +
            "MOVE | Sludge | Poison | 65 | proj | 5\r\n" +
            "MOVE | Acid | Poison | 40 | proj | 3\r\n" +
            "MOVE | Sludge Bomb | Poison | 90 | rain | 9\r\n" +
            "MOVE | Smog | Poison | 30 | nova | 4\r\n" +
            "MOVE | Poison Jab | Poison | 80 | strike | 6\r\n" +
            "MOVE | Earthquake | Ground | 100 | nova | 10\r\n" +
            "MOVE | Dig | Ground | 80 | dig | 8\r\n" +
            "MOVE | Bone Club | Ground | 65 | strike | 5\r\n" +
            "MOVE | Bonemerang | Ground | 100 | proj | 8\r\n" +
            "MOVE | Gust | Flying | 40 | proj | 3\r\n" +
            "MOVE | Wing Attack | Flying | 60 | strike | 4\r\n" +
            "MOVE | Peck | Flying | 35 | strike | 2\r\n" +
            "MOVE | Drill Peck | Flying | 80 | strike | 6\r\n" +
            "MOVE | Fly | Flying | 90 | fly | 9\r\n" +
            "MOVE | Sky Attack | Flying | 140 | strike | 14\r\n" +
            "MOVE | Confusion | Psychic | 50 | proj | 3\r\n" +
            "MOVE | Psybeam | Psychic | 65 | beam | 5\r\n" +
            "MOVE | Psychic | Psychic | 90 | beam | 8\r\n" +
            "MOVE | Psywave | Psychic | 60 | proj | 5\r\n" +
            "MOVE | Leech Life | Bug | 40 | drain | 3\r\n" +
            "MOVE | Twineedle | Bug | 50 | proj | 3\r\n" +
            "MOVE | Pin Missile | Bug | 50 | proj | 4\r\n" +
            "MOVE | Fury Cutter | Bug | 40 | strike | 2\r\n" +
            "MOVE | X-Scissor | Bug | 80 | strike | 6\r\n" +
            "MOVE | Bug Buzz | Bug | 90 | nova | 8\r\n" +
            "MOVE | Rock Throw | Rock | 50 | proj | 4\r\n" +
            "MOVE | Rock Slide | Rock | 75 | rain | 7\r\n" +
            "MOVE | Stone Edge | Rock | 100 | rain | 10\r\n" +
            "MOVE | Ancient Power | Rock | 60 | proj | 6\r\n" +
            "MOVE | Lick | Ghost | 30 | strike | 3\r\n" +
            "MOVE | Night Shade | Ghost | 60 | proj | 4\r\n" +
            "MOVE | Shadow Ball | Ghost | 80 | proj | 7\r\n" +
            "MOVE | Dragon Rage | Dragon | 60 | proj | 5\r\n" +
            "MOVE | Dragon Claw | Dragon | 80 | strike | 6\r\n" +
            "MOVE | Outrage | Dragon | 120 | nova | 12\r\n" +
            "MOVE | Twister | Dragon | 40 | nova | 4\r\n" +
            "MOVE | Bite | Dark | 60 | strike | 4\r\n" +
            "MOVE | Crunch | Dark | 80 | strike | 6\r\n" +
            "MOVE | Flash Cannon | Steel | 80 | beam | 7\r\n" +
            "MOVE | Iron Tail | Steel | 100 | strike | 9\r\n" +
            "MOVE | Moonblast | Fairy | 95 | proj | 8\r\n" +
            "MOVE | Dazzling Gleam | Fairy | 80 | nova | 7\r\n" +
            "\r\n" +
            "POKEMON | Bulbasaur | Grass/Poison | Tackle, Vine Whip, Leech Seed, Razor Leaf\r\n" +
            "POKEMON | Ivysaur | Grass/Poison | Vine Whip, Razor Leaf, Leech Seed, Sludge Bomb\r\n" +
            "POKEMON | Venusaur | Grass/Poison | Razor Leaf, Solar Beam, Sludge Bomb, Leech Seed\r\n" +
            "POKEMON | Charmander | Fire | Scratch, Ember, Dragon Rage, Slash\r\n" +
            "POKEMON | Charmeleon | Fire | Ember, Slash, Flamethrower, Dragon Rage\r\n" +
            "POKEMON | Charizard | Fire/Flying | Flamethrower, Fire Blast, Fly, Dragon Claw\r\n" +
            "POKEMON | Squirtle | Water | Tackle, Water Gun, Bubble, Bite\r\n" +
            "POKEMON | Wartortle | Water | Water Gun, Bubble Beam, Bite, Skull Bash\r\n" +
            "POKEMON | Blastoise | Water | Hydro Pump, Surf, Ice Beam, Skull Bash\r\n" +
            "POKEMON | Caterpie | Bug | Tackle, Fury Cutter, Leech Life, Struggle\r\n" +
            "POKEMON | Metapod | Bug | Tackle, Harden, Leech Life, Fury Cutter\r\n" +
            "POKEMON | Butterfree | Bug/Flying | Fly, Psybeam, Sleep Powder, Bug Buzz\r\n" +
            "POKEMON | Weedle | Bug/Poison | Poison Sting, Fury Cutter, Leech Life, Struggle\r\n" +
            "POKEMON | Kakuna | Bug/Poison | Poison Sting, Harden, Fury Cutter, Leech Life\r\n" +
            "POKEMON | Beedrill | Bug/Poison | Twineedle, Pin Missile, Poison Jab, Agility\r\n" +
            "POKEMON | Pidgey | Normal/Flying | Tackle, Gust, Quick Attack, Wing Attack\r\n" +
            "POKEMON | Pidgeotto | Normal/Flying | Fly, Quick Attack, Wing Attack, Agility\r\n" +
            "POKEMON | Pidgeot | Normal/Flying | Wing Attack, Fly, Hyper Beam, Quick Attack\r\n" +
            "POKEMON | Rattata | Normal | Tackle, Quick Attack, Hyper Fang, Bite\r\n" +
            "POKEMON | Raticate | Normal | Quick Attack, Hyper Fang, Crunch, Hyper Beam\r\n" +
            "POKEMON | Spearow | Normal/Flying | Peck, Fury Attack, Quick Attack, Wing Attack\r\n" +
            "POKEMON | Fearow | Normal/Flying | Drill Peck, Fly, Agility, Hyper Beam\r\n" +
            "POKEMON | Ekans | Poison | Glare, Poison Sting, Bite, Acid\r\n" +
            "POKEMON | Arbok | Poison | Bite, Glare, Sludge Bomb, Crunch\r\n" +
            "POKEMON | Pikachu | Electric | Thunder Shock, Quick Attack, Thunderbolt, Thunder Wave\r\n" +
            "POKEMON | Raichu | Electric | Thunderbolt, Thunder, Quick Attack, Thunder Punch\r\n" +
            "POKEMON | Sandshrew | Ground | Scratch, Slash, Dig, Fury Swipes\r\n" +
            "POKEMON | Sandslash | Ground | Slash, Dig, Earthquake, Fury Swipes\r\n" +
            "POKEMON | Nidoran F | Poison | Scratch, Poison Sting, Double Kick, Bite\r\n" +
            "POKEMON | Nidorina | Poison | Bite, Double Kick, Poison Sting, Fury Swipes\r\n" +
            "POKEMON | Nidoqueen | Poison/Ground | Earthquake, Sludge Bomb, Body Slam, Crunch\r\n" +
            "POKEMON | Nidoran M | Poison | Peck, Poison Sting, Double Kick, Horn Attack\r\n" +
            "POKEMON | Nidorino | Poison | Horn Attack, Double Kick, Poison Jab, Fury Attack\r\n" +
            "POKEMON | Nidoking | Poison/Ground | Earthquake, Sludge Bomb, Thrash, Poison Jab\r\n" +
            "POKEMON | Clefairy | Fairy | Sing, Metronome, Moonblast, Moonlight\r\n" +
            "POKEMON | Clefable | Fairy | Moonblast, Dazzling Gleam, Metronome, Moonlight\r\n" +
            "POKEMON | Vulpix | Fire | Ember, Quick Attack, Fire Spin, Flamethrower\r\n" +
            "POKEMON | Ninetales | Fire | Flamethrower, Fire Blast, Fire Spin, Quick Attack\r\n" +
            "POKEMON | Jigglypuff | Normal/Fairy | Sing, Body Slam, Double-Edge, Rest\r\n" +
            "POKEMON | Wigglytuff | Normal/Fairy | Sing, Body Slam, Dazzling Gleam, Rest\r\n" +
            "POKEMON | Zubat | Poison/Flying | Leech Life, Bite, Wing Attack, Supersonic\r\n" +
            "POKEMON | Golbat | Poison/Flying | Fly, Bite, Confuse Ray, Poison Jab\r\n" +
            "POKEMON | Oddish | Grass/Poison | Mega Drain, Sleep Powder, Sludge, Razor Leaf\r\n" +
            "POKEMON | Gloom | Grass/Poison | Mega Drain, Sleep Powder, Sludge Bomb, Petal Dance\r\n" +
            "POKEMON | Vileplume | Grass/Poison | Petal Dance, Solar Beam, Sludge Bomb, Stun Spore\r\n" +
            "POKEMON | Paras | Bug/Grass | Spore, Leech Life, Fury Cutter, Slash\r\n" +
            "POKEMON | Parasect | Bug/Grass | Slash, X-Scissor, Leech Life, Spore\r\n" +
            "POKEMON | Venonat | Bug/Poison | Tackle, Confusion, Leech Life, Psybeam\r\n" +
            "POKEMON | Venomoth | Bug/Poison | Psybeam, Psychic, Bug Buzz, Stun Spore\r\n" +
            "POKEMON | Diglett | Ground | Scratch, Dig, Slash, Earthquake\r\n" +
            "POKEMON | Dugtrio | Ground | Dig, Slash, Earthquake, Fissure\r\n" +
            "POKEMON | Meowth | Normal | Scratch, Bite, Fury Swipes, Slash\r\n" +
            "POKEMON | Persian | Normal | Slash, Bite, Fury Swipes, Swift\r\n" +
            "POKEMON | Psyduck | Water | Scratch, Water Gun, Confusion, Fury Swipes\r\n" +
            "POKEMON | Golduck | Water | Hydro Pump, Confusion, Psychic, Surf\r\n" +
            "POKEMON | Mankey | Fighting | Scratch, Low Kick, Karate Chop, Fury Swipes\r\n" +
            "POKEMON | Primeape | Fighting | Karate Chop, Low Kick, Seismic Toss, Thrash\r\n" +
            "POKEMON | Growlithe | Fire | Ember, Bite, Take Down, Flamethrower\r\n" +
            "POKEMON | Arcanine | Fire | Flamethrower, Fire Blast, Crunch, Extreme Speed\r\n" +
            "POKEMON | Poliwag | Water | Bubble, Water Gun, Pound, Body Slam\r\n" +
            "POKEMON | Poliwhirl | Water | Water Gun, Bubble Beam, Body Slam, Pound\r\n" +
            "POKEMON | Poliwrath | Water/Fighting | Surf, Submission, Seismic Toss, Hydro Pump\r\n" +
            "POKEMON | Abra | Psychic | Teleport, Confusion, Psywave, Swift\r\n" +
            "POKEMON | Kadabra | Psychic | Teleport, Psybeam, Psychic, Recover\r\n" +
            "POKEMON | Alakazam | Psychic | Psychic, Shadow Ball, Teleport, Recover\r\n" +
            "POKEMON | Machop | Fighting | Low Kick, Karate Chop, Seismic Toss, Submission\r\n" +
            "POKEMON | Machoke | Fighting | Karate Chop, Seismic Toss, Submission, Strength\r\n" +
            "POKEMON | Machamp | Fighting | Cross Chop, Submission, Seismic Toss, Earthquake\r\n" +
            "POKEMON | Bellsprout | Grass/Poison | Vine Whip, Sleep Powder, Acid, Razor Leaf\r\n" +
            "POKEMON | Weepinbell | Grass/Poison | Vine Whip, Acid, Razor Leaf, Stun Spore\r\n" +
            "POKEMON | Victreebel | Grass/Poison | Razor Leaf, Solar Beam, Sludge Bomb, Slam\r\n" +
            "POKEMON | Tentacool | Water/Poison | Poison Sting, Bubble Beam, Acid, Supersonic\r\n" +
            "POKEMON | Tentacruel | Water/Poison | Hydro Pump, Surf, Sludge Bomb, Poison Jab\r\n" +
            "POKEMON | Geodude | Rock/Ground | Tackle, Rock Throw, Rock Slide, Self-Destruct\r\n" +
            "POKEMON | Graveler | Rock/Ground | Rock Throw, Rock Slide, Earthquake, Self-Destruct\r\n" +
            "POKEMON | Golem | Rock/Ground | Rock Slide, Earthquake, Stone Edge, Explosion\r\n" +
            "POKEMON | Ponyta | Fire | Ember, Stomp, Fire Spin, Take Down\r\n" +
            "POKEMON | Rapidash | Fire | Flamethrower, Fire Blast, Stomp, Agility\r\n" +
            "POKEMON | Slowpoke | Water/Psychic | Tackle, Water Gun, Confusion, Headbutt\r\n" +
            "POKEMON | Slowbro | Water/Psychic | Surf, Psychic, Headbutt, Amnesia\r\n" +
            "POKEMON | Magnemite | Electric/Steel | Thunder Shock, Spark, Flash Cannon, Thunder Wave\r\n" +
            "POKEMON | Magneton | Electric/Steel | Thunderbolt, Flash Cannon, Tri Attack, Spark\r\n" +
            "POKEMON | Farfetch'd | Normal/Flying | Fly, Fury Cutter, Slash, Swords Dance\r\n" +
            "POKEMON | Doduo | Normal/Flying | Peck, Fury Attack, Drill Peck, Agility\r\n" +
            "POKEMON | Dodrio | Normal/Flying | Drill Peck, Tri Attack, Fly, Agility\r\n" +
            "POKEMON | Seel | Water | Headbutt, Water Gun, Aurora Beam, Powder Snow\r\n" +
            "POKEMON | Dewgong | Water/Ice | Aurora Beam, Ice Beam, Surf, Headbutt\r\n" +
            "POKEMON | Grimer | Poison | Pound, Sludge, Acid, Poison Jab\r\n" +
            "POKEMON | Muk | Poison | Sludge Bomb, Sludge, Body Slam, Poison Jab\r\n" +
            "POKEMON | Shellder | Water | Tackle, Water Gun, Clamp, Aurora Beam\r\n" +
            "POKEMON | Cloyster | Water/Ice | Ice Beam, Blizzard, Clamp, Hydro Pump\r\n" +
            "POKEMON | Gastly | Ghost/Poison | Lick, Night Shade, Shadow Ball, Confuse Ray\r\n" +
            "POKEMON | Haunter | Ghost/Poison | Hypnosis, Night Shade, Shadow Ball, Sludge Bomb\r\n" +
            "POKEMON | Gengar | Ghost/Poison | Shadow Ball, Sludge Bomb, Thunderbolt, Hypnosis\r\n" +
            "POKEMON | Onix | Rock/Ground | Rock Throw, Slam, Rock Slide, Dig\r\n" +
            "POKEMON | Drowzee | Psychic | Hypnosis, Confusion, Headbutt, Psybeam\r\n" +
            "POKEMON | Hypno | Psychic | Psychic, Psybeam, Hypnosis, Shadow Ball\r\n" +
            "POKEMON | Krabby | Water | Bubble, Water Gun, Stomp, Crabhammer\r\n" +
            "POKEMON | Kingler | Water | Crabhammer, Surf, Stomp, Slam\r\n" +
            "POKEMON | Voltorb | Electric | Tackle, Spark, Thunder Shock, Self-Destruct\r\n" +
            "POKEMON | Electrode | Electric | Thunderbolt, Spark, Thunder, Explosion\r\n" +
            "POKEMON | Exeggcute | Grass/Psychic | Egg Bomb, Confusion, Mega Drain, Hypnosis\r\n" +
            "POKEMON | Exeggutor | Grass/Psychic | Egg Bomb, Solar Beam, Psychic, Sleep Powder\r\n" +
            "POKEMON | Cubone | Ground | Headbutt, Bone Club, Bonemerang, Dig\r\n" +
            "POKEMON | Marowak | Ground | Bonemerang, Bone Club, Earthquake, Thrash\r\n" +
            "POKEMON | Hitmonlee | Fighting | Double Kick, Rolling Kick, Jump Kick, High Jump Kick\r\n" +
            "POKEMON | Hitmonchan | Fighting | Fire Punch, Ice Punch, Thunder Punch, Mega Punch\r\n" +
            "POKEMON | Lickitung | Normal | Lick, Stomp, Slam, Hyper Beam\r\n" +
            "POKEMON | Koffing | Poison | Tackle, Smog, Sludge, Sludge Bomb\r\n" +
            "POKEMON | Weezing | Poison | Smog, Sludge, Sludge Bomb, Flamethrower\r\n" +
            "POKEMON | Rhyhorn | Ground/Rock | Horn Attack, Stomp, Horn Drill, Rock Slide\r\n" +
            "POKEMON | Rhydon | Ground/Rock | Earthquake, Rock Slide, Horn Drill, Stone Edge\r\n" +
            "POKEMON | Chansey | Normal | Pound, Double-Edge, Egg Bomb, Soft-Boiled\r\n" +
            "POKEMON | Tangela | Grass | Vine Whip, Mega Drain, Slam, Solar Beam\r\n" +
            "POKEMON | Kangaskhan | Normal | Mega Punch, Bite, Body Slam, Earthquake\r\n" +
            "POKEMON | Horsea | Water | Bubble, Water Gun, Twister, Bubble Beam\r\n" +
            "POKEMON | Seadra | Water | Water Gun, Bubble Beam, Twister, Hydro Pump\r\n" +
            "POKEMON | Goldeen | Water | Peck, Horn Attack, Waterfall, Fury Attack\r\n" +
            "POKEMON | Seaking | Water | Horn Attack, Waterfall, Fury Attack, Surf\r\n" +
            "POKEMON | Staryu | Water | Tackle, Water Gun, Swift, Recover\r\n" +
            "POKEMON | Starmie | Water/Psychic | Hydro Pump, Psychic, Swift, Recover\r\n" +
            "POKEMON | Mr. Mime | Psychic/Fairy | Confusion, Psybeam, Psychic, Dazzling Gleam\r\n" +
            "POKEMON | Scyther | Bug/Flying | Fly, Slash, X-Scissor, Swords Dance\r\n" +
            "POKEMON | Jynx | Ice/Psychic | Lovely Kiss, Ice Punch, Psychic, Blizzard\r\n" +
            "POKEMON | Electabuzz | Electric | Thunder Shock, Thunder Punch, Thunderbolt, Thunder\r\n" +
            "POKEMON | Magmar | Fire | Ember, Fire Punch, Flamethrower, Fire Blast\r\n" +
            "POKEMON | Pinsir | Bug | Seismic Toss, Slash, X-Scissor, Swords Dance\r\n" +
            "POKEMON | Tauros | Normal | Tackle, Stomp, Take Down, Thrash\r\n" +
            "POKEMON | Magikarp | Water | Splash, Tackle, Flail, Struggle\r\n" +
            "POKEMON | Gyarados | Water/Flying | Waterfall, Crunch, Fly, Hyper Beam\r\n" +
            "POKEMON | Lapras | Water/Ice | Surf, Ice Beam, Body Slam, Blizzard\r\n" +
            "POKEMON | Ditto | Normal | Transform, Tackle, Swift, Struggle\r\n" +
            "POKEMON | Eevee | Normal | Tackle, Quick Attack, Bite, Swift\r\n" +
            "POKEMON | Vaporeon | Water | Water Gun, Surf, Hydro Pump, Aurora Beam\r\n" +
            "POKEMON | Jolteon | Electric | Thunder Shock, Thunderbolt, Pin Missile, Thunder\r\n" +
            "POKEMON | Flareon | Fire | Ember, Flamethrower, Fire Spin, Fire Blast\r\n" +
            "POKEMON | Porygon | Normal | Tackle, Psybeam, Tri Attack, Recover\r\n" +
            "POKEMON | Omanyte | Rock/Water | Water Gun, Bite, Ancient Power, Rock Throw\r\n" +
            "POKEMON | Omastar | Rock/Water | Hydro Pump, Ancient Power, Rock Slide, Crunch\r\n" +
            "POKEMON | Kabuto | Rock/Water | Scratch, Mega Drain, Ancient Power, Slash\r\n" +
            "POKEMON | Kabutops | Rock/Water | Slash, Ancient Power, Waterfall, Rock Slide\r\n" +
            "POKEMON | Aerodactyl | Rock/Flying | Fly, Bite, Rock Slide, Hyper Beam\r\n" +
            "POKEMON | Snorlax | Normal | Headbutt, Body Slam, Crunch, Rest\r\n" +
            "POKEMON | Articuno | Ice/Flying | Ice Beam, Blizzard, Fly, Sky Attack\r\n" +
            "POKEMON | Zapdos | Electric/Flying | Thunderbolt, Thunder, Fly, Sky Attack\r\n" +
            "POKEMON | Moltres | Fire/Flying | Flamethrower, Fire Blast, Fly, Sky Attack\r\n" +
            "POKEMON | Dratini | Dragon | Wrap, Twister, Dragon Rage, Slam\r\n" +
            "POKEMON | Dragonair | Dragon | Twister, Dragon Rage, Slam, Dragon Claw\r\n" +
            "POKEMON | Dragonite | Dragon/Flying | Dragon Claw, Outrage, Fly, Hyper Beam\r\n" +
            "POKEMON | Mewtwo | Psychic | Psychic, Shadow Ball, Swift, Recover\r\n" +
            "POKEMON | Mew | Psychic | Transform, Psychic, Metronome, Aura Sphere\r\n";

        /// <summary>
        /// Reads the file line by line in one pass, so a POKEMON line can only use moves defined on
        /// earlier lines. Entries are added or replaced and the dictionaries are not cleared first,
        /// so a second call layers the file over what the first call loaded.
        /// </summary>
        public static void Init()
        {
            // Paths.ConfigPath is BepInEx's config folder.
            var path = Path.Combine(Paths.ConfigPath, FileName);
            // An existing file is not overwritten here, even if it is empty. An empty file yields
            // no moves or sets, and Fallback then has an empty moves array.
            if (!File.Exists(path)) File.WriteAllText(path, DefaultFile);
            // ReadAllLines splits on either "\r\n" or "\n", so a file saved with either line
            // ending parses the same.
            foreach (var raw in File.ReadAllLines(path))
            {
                // Trimming first lets an indented '#' still count as a comment and drops stray
                // spaces around the line.
                var line = raw.Trim();
                // A line of only whitespace becomes empty after the trim and is skipped along with
                // the comments.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // String.Split always yields at least one part, so p[0] exists, and the length
                // checks below guard the other indexes. Example: "MOVE | Ember | Fire | 40 | proj
                // | 3" gives the six parts "MOVE", "Ember", "Fire", "40", "proj", "3".
                var p = line.Split('|').Select(s => s.Trim()).ToArray();
                // The keyword must be exactly "MOVE" in upper case. A MOVE line with fewer than
                // six parts drops through to the POKEMON test, fails it, and is skipped. Parts
                // beyond the sixth are ignored.
                if (p[0] == "MOVE" && p.Length >= 6)
                {
                    // Parsing the cooldown with the invariant culture keeps "2.5" meaning two and
                    // a half seconds on systems whose locale uses a comma as the decimal
                    // separator. NumberStyles.Float also accepts exponents such as "1e1".
                    var inv = CultureInfo.InvariantCulture;
                    // Traced for the Ember line: name "Ember", type "Fire", power 40, shape
                    // "proj", cooldown 3. With a power of "high" and a cooldown of "soon", the
                    // move still loads, with power 40 and cooldown 5. A repeated move name
                    // replaces the dictionary entry, but movesets built from earlier lines keep
                    // the old object.
                    ByName[p[1]] = new MoveDef { name = p[1], type = p[2],
                        power = int.TryParse(p[3], out var pw) ? pw : 40, shape = p[4].ToLowerInvariant(),
                        cooldown = float.TryParse(p[5], NumberStyles.Float, inv, out var cd) ? cd : 5f };
                }
                else if (p[0] == "POKEMON" && p.Length >= 4)
                {
                    // Unknown names are dropped before Take(4), so a later valid name can fill a
                    // slot: "Foo, Tackle, Ember, Bite, Scratch" gives Tackle, Ember, Bite,
                    // Scratch. A name listed twice is kept twice.
                    var moves = p[3].Split(',').Select(s => s.Trim()).Where(ByName.ContainsKey).Select(s => ByName[s]).Take(4).ToArray();
                    // A line with no known moves is skipped, leaving any earlier set for that
                    // species in place. Otherwise a later line for the same species replaces the
                    // earlier one. "Grass/Poison" becomes the types array ["Grass", "Poison"],
                    // with no check against the chart.
                    if (moves.Length > 0) Sets[p[1]] = new Moveset { types = p[2].Split('/').Select(s => s.Trim()).ToArray(), moves = moves };
                }
            }
            // Built after the loop, so it uses the final definitions of these moves. Missing moves
            // are filtered out and the rest close up: if Headbutt is absent, keys 1-3 hold Tackle,
            // Body Slam and Take Down. Each call to Init replaces Fallback with a new object.
            Fallback = new Moveset { types = new[] { "Normal" }, moves = new[] { "Tackle", "Headbutt", "Body Slam", "Take Down" }.Where(ByName.ContainsKey).Select(s => ByName[s]).ToArray() };
            // Counts are of distinct keys, so duplicate or case-variant lines count once.
            Plugin.Log.LogInfo("Moves loaded: " + ByName.Count + " moves, " + Sets.Count + " movesets.");
        }

        /// <summary>
        /// A null or unknown species name gets Fallback, which is still null if Init has not run.
        /// The stored Moveset itself is returned, so changes to its arrays are seen by every later
        /// caller.
        /// </summary>
        public static Moveset SetFor(string dex) => dex != null && Sets.TryGetValue(dex, out var s) ? s : Fallback;

        // ── types ─────────────────────────────────────────────────────────
        private static readonly Dictionary<string, Dictionary<string, float>> Chart = BuildChart();
        /// <summary>
        /// Rows are attacking types and columns are defending types. Any pair not listed has no
        /// entry, and Effectiveness treats it as 1. The chart is one-directional: Normal on Ghost
        /// and Ghost on Normal are separate entries.
        /// </summary>
        private static Dictionary<string, Dictionary<string, float>> BuildChart()
        {
            // Case-insensitive at the top level, and Set gives each row the same comparer, so
            // "fire" and "Fire" match at both levels.
            var t = new Dictionary<string, Dictionary<string, float>>(StringComparer.OrdinalIgnoreCase);
            // Creates a row on the first call for an attacking type, then writes the multiplier
            // for each comma-separated defender after trimming it. A later call naming the same
            // pair overwrites the earlier value.
            void Set(string atk, string list, float m) { if (!t.TryGetValue(atk, out var d)) t[atk] = d = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase); foreach (var x in list.Split(',')) { d[x.Trim()] = m; } }
            // Type names here must match the type fields in the moves file, ignoring case. A type
            // missing from this chart makes Effectiveness return 1 when it attacks, and is skipped
            // when it defends.
            Set("Normal", "Rock,Steel", .5f);  Set("Normal", "Ghost", 0f);
            Set("Fire", "Fire,Water,Rock,Dragon", .5f);  Set("Fire", "Grass,Ice,Bug,Steel", 2f);
            Set("Water", "Water,Grass,Dragon", .5f);  Set("Water", "Fire,Ground,Rock", 2f);
            // Electric is a row with all three kinds of entry. On Water or Flying it doubles, and
            // on Ground it is 0, which Effectiveness swaps for the configured immunity value.
            Set("Electric", "Electric,Grass,Dragon", .5f);  Set("Electric", "Water,Flying", 2f);  Set("Electric", "Ground", 0f);
            Set("Grass", "Fire,Grass,Poison,Flying,Bug,Dragon,Steel", .5f);  Set("Grass", "Water,Ground,Rock", 2f);
            Set("Ice", "Fire,Water,Ice,Steel", .5f);  Set("Ice", "Grass,Ground,Flying,Dragon", 2f);
            Set("Fighting", "Poison,Flying,Psychic,Bug,Fairy", .5f);  Set("Fighting", "Normal,Ice,Rock,Dark,Steel", 2f);  Set("Fighting", "Ghost", 0f);
            Set("Poison", "Poison,Ground,Rock,Ghost", .5f);  Set("Poison", "Grass,Fairy", 2f);  Set("Poison", "Steel", 0f);
            Set("Ground", "Grass,Bug", .5f);  Set("Ground", "Fire,Electric,Poison,Rock,Steel", 2f);  Set("Ground", "Flying", 0f);
            Set("Flying", "Electric,Rock,Steel", .5f);  Set("Flying", "Grass,Fighting,Bug", 2f);
            Set("Psychic", "Psychic,Steel", .5f);  Set("Psychic", "Fighting,Poison", 2f);  Set("Psychic", "Dark", 0f);
            Set("Bug", "Fire,Fighting,Poison,Flying,Ghost,Steel,Fairy", .5f);  Set("Bug", "Grass,Psychic,Dark", 2f);
            Set("Rock", "Fighting,Ground,Steel", .5f);  Set("Rock", "Fire,Ice,Flying,Bug", 2f);
            // This 0 against Normal mirrors the Normal row's 0 against Ghost, but each is its own
            // entry and must be changed separately.
            Set("Ghost", "Dark", .5f);  Set("Ghost", "Psychic,Ghost", 2f);  Set("Ghost", "Normal", 0f);
            Set("Dragon", "Steel", .5f);  Set("Dragon", "Dragon", 2f);  Set("Dragon", "Fairy", 0f);
            Set("Dark", "Fighting,Dark,Fairy", .5f);  Set("Dark", "Psychic,Ghost", 2f);
            Set("Steel", "Fire,Water,Electric,Steel", .5f);  Set("Steel", "Ice,Rock,Fairy", 2f);
            Set("Fairy", "Fire,Poison,Steel", .5f);  Set("Fairy", "Fighting,Dragon,Dark", 2f);
            return t;
        }
        /// <summary>
        /// Multiplies the attacking type's entry for each defending type, starting from 1. Electric
        /// against ["Water", "Flying"] is 2 × 2 = 4. Fire against ["Water", "Grass"] is 0.5 × 2 =
        /// 1. Water against ["Fire", "Flying"] is 2, since the Water row has no Flying entry.
        /// </summary>
        public static float Effectiveness(string atk, string[] def)
        {
            // A null defender list, or an attacking type the chart lacks, gives a neutral 1. atk
            // must not be null, because Dictionary.TryGetValue throws on a null key.
            float m = 1f; if (def == null || !Chart.TryGetValue(atk, out var row)) return m;
            // A 0 entry is replaced by Plugin.ImmuneMultiplier.Value rather than zeroing the
            // product, so Ground against ["Rock", "Flying"] gives 2 times that setting. A type
            // listed twice in def is applied twice.
            foreach (var d in def) if (row.TryGetValue(d, out var v)) m *= v == 0 ? Plugin.ImmuneMultiplier.Value : v;
            return m;
        }

        /// <summary>
        /// Resolves a body's types in a fixed order. It tries a Pokedex tag on the body's master,
        /// then a trainer party whose active master is that same master, then a prefix of the
        /// vanilla prefab name. It returns null when none of these applies.
        /// </summary>
        public static string[] TypesOf(CharacterBody b)
        {
            // This is Unity's object truth test, so a null or destroyed body returns null at once.
            if (!b) return null;
            // When TagOf gives a non-null tag, its dex name chooses the moveset through SetFor, so
            // an unknown name yields Fallback's types.
            var w = Pokedex.TagOf(b.master);
            if (w != null) return SetFor(w.dex).types;
            // The first party wins if its activeMaster passes Unity's truth test, equals this
            // body's master, and has an Active member. Testing activeMaster first keeps a
            // destroyed master from being matched.
            foreach (var p in TrainerParty.All)
                if (p.activeMaster && p.activeMaster == b.master && p.Active != null) return SetFor(p.Active.dex).types;
            // A body without a master uses its own object name. Otherwise the master prefab's name
            // is used, or "" when the catalog returns no prefab. The empty string keeps StartsWith
            // off a null and matches no prefix.
            var n = !b.master ? b.name : (MasterCatalog.GetMasterPrefab(b.master.masterIndex)?.name ?? "");
            // The first matching prefix wins, which is why longer names sit ahead of shorter ones
            // they begin with. A name starting with "BeetleQueen" must meet that entry before
            // "Beetle", and the same holds for "TitanGold" before "Titan", "ImpBoss" before "Imp",
            // "ClayBoss" before "Clay" and "LemurianBruiser" before "Lemurian". The match is
            // case-sensitive, and the table's own array is returned.
            foreach (var (prefix, types) in RoR2Types)
                if (n.StartsWith(prefix)) return types;
            // Callers get null for an untyped body. Passed to Effectiveness as the defender list,
            // null gives a neutral 1.
            return null;
        }

        // Vanilla monsters get types from their prefab name — one rule for all their difficulty variants.
        private static readonly (string, string[])[] RoR2Types = new[] {
            ("LemurianBruiser", new[]{"Fire","Dragon"}), ("Lemurian", new[]{"Fire"}),
            ("BeetleQueen", new[]{"Bug","Ground"}), ("BeetleGuard", new[]{"Bug","Fighting"}), ("Beetle", new[]{"Bug"}),
            ("GreaterWisp", new[]{"Fire","Ghost"}), ("LunarWisp", new[]{"Psychic","Ghost"}), ("Wisp", new[]{"Fire","Ghost"}),
            ("TitanGold", new[]{"Rock","Steel"}), ("Titan", new[]{"Rock","Ground"}), ("LunarGolem", new[]{"Rock","Psychic"}), ("Golem", new[]{"Rock"}),
            ("Jellyfish", new[]{"Electric","Water"}), ("Vagrant", new[]{"Electric","Psychic"}),
            ("ImpBoss", new[]{"Dark","Ghost"}), ("Imp", new[]{"Dark"}), ("Vulture", new[]{"Flying","Steel"}),
            ("HermitCrab", new[]{"Ground","Water"}), ("MiniMushroom", new[]{"Grass"}), ("Bison", new[]{"Normal"}),
            ("Bell", new[]{"Steel"}), ("RoboBall", new[]{"Steel","Electric"}), ("GrandParent", new[]{"Fire","Psychic"}),
            ("Parent", new[]{"Normal"}), ("Gup", new[]{"Poison"}), ("Geep", new[]{"Poison"}), ("Gip", new[]{"Poison"}),
            ("ClayBoss", new[]{"Ground"}), ("Clay", new[]{"Ground"}), ("Gravekeeper", new[]{"Grass","Ghost"}),
            ("ElectricWorm", new[]{"Electric","Dragon"}), ("MagmaWorm", new[]{"Fire","Dragon"}),
            ("Scav", new[]{"Normal"}), ("Brother", new[]{"Psychic","Dark"}), ("VoidRaidCrab", new[]{"Ghost","Dark"}),
            ("Nullifier", new[]{"Dark"}), ("VoidJailer", new[]{"Dark","Ghost"}),
            ("Vermin", new[]{"Normal"}), ("FlyingVermin", new[]{"Bug","Flying"}), ("AcidLarva", new[]{"Poison","Bug"}),
            ("MinorConstruct", new[]{"Steel"}), ("MegaConstruct", new[]{"Steel","Psychic"}), ("Child", new[]{"Fire"}), ("Halcyonite", new[]{"Steel","Fairy"}),
        };
    }
}
