/*
 * A purchase hands this object and the buyer's body to Safari.Enter.
 */
using RoR2;

namespace PokeTrainer
{
    public class SafariGate : TrainerInteractable
    {
        protected override void Purchased(CharacterBody body)
        {
            Safari.Enter(gameObject, body);
        }
    }
}
