// Stand-in for Risk of Rain 2's interactable side (IInteractable, Interactor, PurchaseInteraction, costs,
// EntityLocator, GenericDisplayNameProvider, Highlight); the real game can't be had here. Paying in gold takes the
// interactor's master money.
using UnityEngine;
using UnityEngine.Events;

namespace RoR2
{
    public enum Interactability { Disabled, ConditionsNotMet, Available }

    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
        bool ShouldShowOnScanner();
    }

    /// <summary>
    /// The game has many more cost types, such as health or items; this stub knows only None and
    /// Money.
    /// </summary>
    public enum CostTypeIndex { None, Money }

    public class CostTypeDef
    {
        public class PayCostContext
        {
            public GameObject activator;
            public CharacterBody activatorBody;
            public CharacterMaster activatorMaster;
            public int cost;
        }

        public class PayCostResults { }
    }

    public class DetailedPurchaseEvent : UnityEvent<CostTypeDef.PayCostContext, CostTypeDef.PayCostResults> { }

    public class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }

    public class GenericDisplayNameProvider : MonoBehaviour
    {
        public string displayToken;
        public string GetDisplayName() => Language.GetString(displayToken);
    }

    /// <summary>
    /// Here Highlight only holds its fields and draws nothing; in the game the component renders an
    /// outline around the target renderer.
    /// </summary>
    public class Highlight : MonoBehaviour
    {
        public enum HighlightColor { interactive, teleporter, pickup, unavailable }
        public Renderer targetRenderer;
        public HighlightColor highlightColor;
        public float strength = 1f;
        public bool isOn;
    }

    public class PurchaseInteraction : MonoBehaviour, IInteractable
    {
        public string displayNameToken;
        public string contextToken;
        public CostTypeIndex costType;
        public int cost;
        public bool available = true;
        public bool setUnavailableOnTeleporterActivated;
        // Listeners added at run time stay with their own object, not with copies of it.
        [System.NonSerialized] public DetailedPurchaseEvent onDetailedPurchaseServer = new DetailedPurchaseEvent();

        public int Networkcost { get => cost; set => cost = value; }
        public void SetAvailable(bool newAvailable) { available = newAvailable; }

        static CharacterMaster MasterOf(Interactor activator)
        {
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            return body ? body.master : null;
        }

        bool CanAfford(Interactor activator)
        {
            if (costType != CostTypeIndex.Money || cost <= 0) return true;
            var master = MasterOf(activator);
            return master && master.money >= (uint)cost;
        }

        public string GetContextString(Interactor activator) => Language.GetString(contextToken);
        public bool ShouldShowOnScanner() => available;

        public Interactability GetInteractability(Interactor activator)
        {
            if (!available) return Interactability.Disabled;
            return CanAfford(activator) ? Interactability.Available : Interactability.ConditionsNotMet;
        }

        /// <summary>
        /// Only money is taken as payment; any other cost type goes through as free in this stub.
        /// </summary>
        public void OnInteractionBegin(Interactor activator)
        {
            if (!CanAfford(activator)) return;
            var master = MasterOf(activator);
            if (costType == CostTypeIndex.Money && cost > 0) master.money -= (uint)cost;
            var context = new CostTypeDef.PayCostContext
            {
                activator = activator.gameObject,
                activatorBody = activator.GetComponent<CharacterBody>(),
                activatorMaster = master,
                cost = cost,
            };
            available = false;
            onDetailedPurchaseServer?.Invoke(context, new CostTypeDef.PayCostResults());
        }
    }

    public class Interactor : MonoBehaviour
    {
        public float maxInteractionDistance = 1f;

        static IInteractable InteractableOn(GameObject go)
        {
            if (!go) return null;
            var locator = go.GetComponent<EntityLocator>();
            if (locator && locator.entity) go = locator.entity;
            foreach (var mb in go.GetComponents<MonoBehaviour>())
                if (mb is IInteractable i) return i;
            return null;
        }

        // The nearest available interactable within reach.
        public GameObject FindBestInteractableObject()
        {
            GameObject best = null;
            float bestDistance = maxInteractionDistance;
            foreach (var mb in FindObjectsOfType<MonoBehaviour>())
            {
                if (!(mb is IInteractable i) || i.GetInteractability(this) == Interactability.Disabled) continue;
                float d = Vector3.Distance(transform.position, mb.transform.position);
                if (d <= bestDistance) { best = mb.gameObject; bestDistance = d; }
            }
            return best;
        }

        public void AttemptInteraction(GameObject interactableObject)
        {
            var interactable = InteractableOn(interactableObject);
            if (interactable == null || interactable.GetInteractability(this) != Interactability.Available) return;
            interactable.OnInteractionBegin(this);
            GlobalEventManager.RaiseInteraction(this, interactable, ((Component)interactable).gameObject);
        }
    }
}
