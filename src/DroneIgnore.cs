using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;

namespace PokeTrainer
{
    // Player drones won't acquire wild Pokémon as targets.
    public static class DroneIgnore
    {
        public static void Init()
        {
            // Post-filter: ask the vanilla search, but if it picks a wild Pokémon, search again
            // skipping wild candidates, with the same range, angle and line-of-sight settings.
            On.RoR2.CharacterAI.BaseAI.FindEnemyHurtBox += (orig, self, maxDistance, full360Vision, filterByLoS) =>
            {
                // The vanilla result is returned unchanged whenever the retry below does not
                // apply, so non-player AIs behave as before.
                var first = orig(self, maxDistance, full360Vision, filterByLoS);

                try
                {
                    if (!first || !self || !self.body || !self.master
                        || !self.body.teamComponent || self.body.teamComponent.teamIndex != TeamIndex.Player)
                    {
                        return first;
                    }

                    // Masters driven by PartnerMoves keep their target.
                    if (self.master.GetComponent<PartnerMoves>()) { return first; }

                    if (!IsWild(first.healthComponent ? first.healthComponent.body : null)) { return first; }

                    // Retry, skipping wild candidates.
                    var body = self.body;

                    var search = new BullseyeSearch
                    {
                        viewer = body,
                        teamMaskFilter = TeamMask.GetEnemyTeams(TeamIndex.Player),
                        sortMode = BullseyeSearch.SortMode.Distance,
                        maxDistanceFilter = maxDistance
                    };

                    search.searchOrigin = body.inputBank ? body.inputBank.aimOrigin : body.corePosition;
                    search.searchDirection = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
                    // The angle is measured from the search direction: 180 covers every direction,
                    // 90 only the forward half.
                    search.maxAngleFilter = full360Vision ? 180f : 90f;
                    search.filterByLoS = filterByLoS;
                    search.RefreshCandidates();

                    // If every candidate in range is wild, this yields null, so the drone gets no
                    // target rather than the wild one.
                    return search.GetResults().FirstOrDefault(h =>
                        h && h.healthComponent && !IsWild(h.healthComponent.body));
                }
                catch
                {
                    // Any failure falls back to the vanilla pick.
                    return first;
                }
            };
        }

        // A wild Pokémon: a non-player body with a Pokémon visual and a Pokédex tag on its master
        public static bool IsWild(CharacterBody b)
        {
            // Player-team bodies are never wild, even with a Pokémon visual and tag.
            return b && b.master && b.teamComponent && b.teamComponent.teamIndex != TeamIndex.Player
                && b.GetComponent<PokemonVisual>()
                && Pokedex.TagOf(b.master) != null;
        }
    }
}
