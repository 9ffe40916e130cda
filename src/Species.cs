/*
 * Maps species names to a Pokedex number and two stride lengths taken from one packed constant
 * string. The table is parsed into a dictionary on the first lookup. Each public method normalizes
 * the name with Key before looking it up and returns a fixed default for names that are not in the
 * table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using R2API.Networking;
using UnityEngine;

namespace PokeTrainer
{
    /// <summary>
    /// Per-species walking and running strides for the 151, looked up by name.
    /// The position in the list is the species' Pokedex number.
    /// </summary>
    public static class Species
    {
        // name:walkStride:runStride, in Pokedex order. Keys match Key(name): lowercased, letters and digits only.
        const string StrideData =
            "bulbasaur:0.28:1.62,ivysaur:0.20:1.08,venusaur:0.34:2.40," +
            "charmander:0.41:2.01,charmeleon:0.40:1.09,charizard:0.22:0.69," +
            "squirtle:0.45:2.65,wartortle:0.31:1.14,blastoise:0.23:0.64," +
            "caterpie:0.41:1.86,metapod:0.41:1.86,butterfree:0.41:1.86,weedle:0.41:1.86,kakuna:0.41:1.86,beedrill:0.41:1.86," +
            "pidgey:0.41:1.86,pidgeotto:0.41:1.86,pidgeot:0.41:1.86,rattata:0.41:1.86,raticate:0.41:1.86,spearow:0.41:1.86,fearow:0.41:1.86," +
            "ekans:1.23:4.01,arbok:0.28:0.71,pikachu:0.41:1.86,raichu:0.73:5.10,sandshrew:0.39:2.46,sandslash:0.32:2.45," +
            "nidoranf:0.41:1.86,nidorina:0.41:1.86,nidoqueen:0.41:1.86,nidoranm:0.41:1.86,nidorino:0.41:1.86,nidoking:0.41:1.86," +
            "clefairy:0.55:2.36,clefable:0.40:1.32,vulpix:0.38:2.11,ninetales:0.32:1.89,jigglypuff:0.29:1.72,wigglytuff:0.25:0.82," +
            "zubat:0.41:1.86,golbat:0.41:1.86,oddish:0.39:2.32,gloom:0.73:3.66,vileplume:0.99:2.47," +
            "paras:0.41:1.86,parasect:0.41:1.86,venonat:0.22:1.66,venomoth:0.24:1.00,diglett:0.84:4.96,dugtrio:0.28:1.65," +
            "meowth:0.45:2.68,persian:0.30:2.07,psyduck:0.27:1.16,golduck:0.52:1.04,mankey:0.56:2.32,primeape:0.41:1.45," +
            "growlithe:0.49:2.01,arcanine:0.41:2.28,poliwag:0.59:1.94,poliwhirl:0.44:1.83,poliwrath:0.40:2.21," +
            "abra:0.41:1.86,kadabra:0.41:1.86,alakazam:0.41:1.86,machop:0.41:1.86,machoke:0.41:1.86,machamp:0.41:1.86," +
            "bellsprout:0.36:2.14,weepinbell:0.82:1.63,victreebel:0.45:0.89," +
            "tentacool:0.41:1.86,tentacruel:0.41:1.86,geodude:0.75:3.25,graveler:0.21:1.27,golem:0.25:1.28," +
            "ponyta:0.41:1.86,rapidash:0.41:1.86,slowpoke:0.16:0.95,slowbro:0.17:0.81,magnemite:1.05:3.11,magneton:1.03:2.02," +
            "farfetchd:0.41:1.86,doduo:0.72:3.02,dodrio:0.62:3.12,seel:0.36:2.18,dewgong:0.42:2.50," +
            "grimer:0.17:1.04,muk:0.67:1.55,shellder:1.55:3.80,cloyster:0.55:1.08,gastly:0.65:1.28,haunter:0.45:0.88,gengar:0.26:2.02," +
            "onix:0.41:1.86,drowzee:0.45:1.27,hypno:1.18:2.75,krabby:0.41:1.86,kingler:0.41:1.86,voltorb:1.42:2.34,electrode:0.69:1.38,"+
            "exeggcute:2.19:4.36,exeggutor:0.24:1.04,cubone:0.41:1.86,marowak:0.41:1.86,hitmonlee:0.36:1.08,hitmonchan:0.32:1.33," +
            "lickitung:0.41:1.86,koffing:0.68:1.86,weezing:0.61:1.52,rhyhorn:0.60:4.99,rhydon:0.63:3.17,chansey:0.55:2.72," +
            "tangela:0.41:1.86,kangaskhan:0.41:1.86,horsea:1.81:2.97,seadra:0.67:1.33,goldeen:0.41:1.86,seaking:0.41:1.86," +
            "staryu:0.41:1.86,starmie:0.41:1.86,mrmime:0.41:1.86,scyther:0.80:3.72,jynx:0.41:1.86,electabuzz:0.26:1.16,magmar:0.38:1.59," +
            "pinsir:0.41:1.86,tauros:0.17:1.87,magikarp:2.18:4.37,gyarados:1.30:2.97,lapras:0.14:0.55,ditto:0.57:3.37,eevee:0.54:5.31," +
            "vaporeon:0.27:1.82,jolteon:0.40:2.18,flareon:0.24:1.47,porygon:1.03:1.77,omanyte:0.41:1.86,omastar:0.41:1.86,kabuto:0.41:1.86,"+
            "kabutops:0.41:1.86,aerodactyl:0.41:1.86,snorlax:0.20:1.16,articuno:0.23:1.27,zapdos:0.24:1.29,moltres:0.16:0.89," +
            "dratini:0.25:1.46,dragonair:0.17:0.64,dragonite:0.22:0.71,mewtwo:0.24:1.97,mew:1.77:3.48";

        /// <summary>
        /// Built once by Load. The key is the normalized name, dex is the entry's 1-based position
        /// in StrideData, and walk and run are its two numbers.
        /// </summary>
        static Dictionary<string, (int dex, float walk, float run)> map;

        /// <summary>
        /// Lowercases and drops every character that is not a letter or digit, so "Mr. Mime"
        /// becomes "mrmime", "Nidoran M" becomes "nidoranm" and null becomes an empty string.
        /// </summary>
        public static string Key(string name) =>
            new string((name ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

        static void Load()
        {
            // Parsing runs only on the first lookup; later calls reuse the dictionary.
            if (map != null) return;
            map = new Dictionary<string, (int, float, float)>();
            var parts = StrideData.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                // Each entry splits on ':' into name, walk and run, so "bulbasaur:0.28:1.62" at
                // position 1 gives (1, 0.28, 1.62). A repeated name would overwrite the earlier
                // entry and keep the later position.
                var f = parts[i].Split(':');
                // Parsed with the invariant culture so the '.' decimals read the same under any
                // system locale.
                map[f[0]] = (i + 1,
                    float.Parse(f[1], CultureInfo.InvariantCulture),
                    float.Parse(f[2], CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Returns 0 for unknown names, a value no table entry gets because positions start at 1.
        /// </summary>
        public static int Dex(string name)
        { Load(); return map.TryGetValue(Key(name), out var v) ? v.dex : 0; }

        /// <summary>Walking gait. Falls back to 0.41 for unknown names.</summary>
        public static float WalkStride(string name)
        { Load(); return map.TryGetValue(Key(name), out var v) ? v.walk : 0.41f; }

        /// <summary>Jogging/running gait. Falls back to 1.86 for unknown names.</summary>
        public static float RunStride(string name)
        { Load(); return map.TryGetValue(Key(name), out var v) ? v.run : 1.86f; }
    }
}
