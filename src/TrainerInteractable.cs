using R2API;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace PokeTrainer
{
	// ------------------------ shop interactables ------------------------

	/// <summary>Base for trainer interactables: server-side purchase handling, kept available for reuse.</summary>
	public abstract class TrainerInteractable : MonoBehaviour
	{
		protected PurchaseInteraction pi;

		protected abstract void Purchased(CharacterBody body);

		protected virtual void Awake()
		{
			pi = GetComponent<PurchaseInteraction>();
			// Prefabs built at runtime can carry no event object, and AddListener on a null event
			// would throw in Awake.
			if (pi.onDetailedPurchaseServer == null) pi.onDetailedPurchaseServer = new DetailedPurchaseEvent();
			pi.onDetailedPurchaseServer.AddListener(OnPurchase);
			// Reusable objects stay usable after the teleporter starts, instead of locking for the
			// rest of the stage.
			if (KeepAvailable) pi.setUnavailableOnTeleporterActivated = false;
		}
		protected virtual bool KeepAvailable => false;

		// reusable objects that end up locked are reopened after a short wait
		private float lockedFor;
		protected virtual void FixedUpdate()
		{
			// Only the server reopens objects, and only those that ask for it.
			if (!KeepAvailable || !NetworkServer.active || !pi) return;
			// Being available resets the timer, so only one continuous locked stretch counts
			// toward the wait.
			if (pi.available) { lockedFor = 0; return; }
			lockedFor += Time.fixedDeltaTime;
			// The wait is over 1.5 s of locked time; with a 0.02 s fixed step, that is the 76th
			// locked tick.
			if (lockedFor > 1.5f) { pi.SetAvailable(true); lockedFor = 0; Plugin.Log.LogInfo($"[SHOP] reopened {name}"); }
		}

		private void OnPurchase(CostTypeDef.PayCostContext ctx, CostTypeDef.PayCostResults results)
		{
			// Purchase handling runs only on the server. A missing context is ignored.
			if (!NetworkServer.active || ctx == null) return;
			CharacterBody body = ctx.activatorBody;
			// activatorBody can be unset. In that case the body is taken from the activator
			// object.
			if (!body && ctx.activator) body = ctx.activator.GetComponent<CharacterBody>();
			if (body && body.master) Purchased(body);
			// This runs even when Purchased returned early or no body with a master was found.
			pi.SetAvailable(true); // reusable - back up for the next trainer
		}
	}

	public class MartTerminal : TrainerInteractable  // use it again for the next trainer
	{
		/// <summary>
		/// This must index into Interactables.Products; it is not range-checked here.
		/// </summary>
		public int product;  // index into Interactables.Products
		/// <summary>
		/// This is reassigned to the terminal's cost after each sale. Set it to match the starting
		/// cost.
		/// </summary>
		public int price;
		protected override bool KeepAvailable => true;
		protected override void Purchased(CharacterBody body)
		{
			Interactables.Product p = Interactables.Products[product];
			body.inventory.GiveItemPermanent(p.item, p.count);
			// The price is rounded up each time. For example, 25 becomes 32, then 40, then 50.
			price = Mathf.CeilToInt(price * 1.25f);  // prices creep up the more you buy
			pi.Networkcost = price;
			Plugin.Say($"<color=#66aaff>Poke Mart:</color> Thank you! Here's your {p.name}.");
			Fx.Play(Fx.Find("ShrineUseEffect", "MoneyPackPickupEffect", "OmniImpactVFX"), transform.position + Vector3.up, 2f);
		}
	}

	public class PokemonCenter : TrainerInteractable
	{
		private bool usedFree;
		protected override bool KeepAvailable => true;
		protected override void Purchased(CharacterBody body)
		{
			// Refunds happen only once a price has been set after the free visit, because before
			// that nothing was charged.
			if (!TrainerSurvivor.IsTrainer(body.master)) { if (usedFree && pi.cost > 0) body.master.GiveMoney((uint)pi.cost); Plugin.Say(Plugin.Nurse("Sorry, we only treat Pokemon here!")); return; }
			// The cooldown is per trainer master and shared by every Pokemon Center through the
			// static table.
			if (nextHeal.TryGetValue(body.master, out float ready) && Time.time < ready)
			{
				if (usedFree && pi.cost > 0) body.master.GiveMoney((uint)pi.cost);
				Plugin.Say(Plugin.Nurse($"Your Pokemon are still resting! Please come back in {Mathf.CeilToInt(ready - Time.time)} seconds."));
				return;
			}
			nextHeal[body.master] = Time.time + 30f;
			TrainerParty party = TrainerParty.Get(body.master);
			party.HealAll();
			Fx.HealBurst(transform.position, party);
			MoveFxMsg.PlaySpecial("__jingle", "jingle_healed", body);
			Plugin.Say(Plugin.Nurse("We've restored your Pokemon to full health. We hope to see you again!"));
			if (!usedFree)
			{
				usedFree = true;  // first trip is free; later visits cost a difficulty-scaled price
				// The difficulty-scaled price is taken once, at the first heal. It is not
				// re-scaled on later visits.
				pi.Networkcost = Run.instance.GetDifficultyScaledCost(40);
			}
		}
		private static readonly System.Collections.Generic.Dictionary<CharacterMaster, float> nextHeal = new System.Collections.Generic.Dictionary<CharacterMaster, float>();
	}

	public class PcTerminal : TrainerInteractable
	{
		protected override bool KeepAvailable => true;  // reusable - back up for the next trainer
		protected override void Purchased(CharacterBody body)
		{
			if (!body || !body.master || !TrainerSurvivor.IsTrainer(body.master))
			{
				Plugin.Say("<color=#aaaaaa>*The screen reads: TRAINERS ONLY.*</color>");
				return;
			}
			// The server opens the UI on its own screen directly. Clients get the message.
			PcOpenMsg m = new PcOpenMsg { trainer = body.netId, at = transform.position };
			m.Apply();
			if (!RoR2.RoR2Application.isInSinglePlayer) m.Send(NetworkDestination.Clients);
		}
	}

	// Server -> clients: opens the PC storage on the screen of the trainer who used the terminal.
	public class PcOpenMsg : INetMessage
	{
		public NetworkInstanceId trainer;
		public Vector3 at;
		public void Serialize(NetworkWriter w) { w.Write(trainer); w.Write(at); }
		public void Deserialize(NetworkReader r) { trainer = r.ReadNetworkId(); at = r.ReadVector3(); }
		/// <summary>
		/// The host already ran Apply when sending, so it skips the echo and doesn't open the
		/// storage twice.
		/// </summary>
		public void OnReceived() { if (!NetworkServer.active) Apply(); }
		public void Apply()
		{
			CharacterBody me = LocalUserManager.GetFirstLocalUser()?.cachedBody;
			// Every client receives this, but only the one whose first local user is the named
			// trainer opens storage.
			if (me && me.netId == trainer) PcUi.OpenStorage(at);
		}
	}

	// A Poke Ball left on the ground holding a wild-caught Pokemon (when the party is full).
	// Walk up and interact to claim it once the party has room.
	public class CaughtBall : TrainerInteractable
	{
		public PartyMember member;   // the caught Pokemon held by this ball
		public TrainerParty owner;   // whose ball it is

		private static readonly System.Collections.Generic.List<CaughtBall> waiting = new System.Collections.Generic.List<CaughtBall>();

		// When the stage ends with a Pokemon still sitting in its ball, send it to the owner's box instead
		// of losing it.
		public static void Init()
		{
			// At stage end, balls still waiting go to their owner's box. When the run ends, the
			// list is dropped.
			RoR2.Stage.onServerStageComplete += _ => FlushToBox();
			RoR2.Run.onRunDestroyGlobal += _ => waiting.Clear();
		}
		private static void FlushToBox()
		{
			foreach (CaughtBall b in System.Linq.Enumerable.ToList(waiting))
				if (b && b.owner && b.member != null)
				{
					b.owner.ToBox(b.member);
					Plugin.Say(Plugin.Trainer(b.owner.trainer, b.member.DisplayName + " was sent to Bill's PC."));
					// Clearing member makes a ball that still stands afterwards do nothing when
					// used. It also keeps the ball from being boxed twice.
					b.member = null;
				}
			waiting.Clear();
		}

		public static void Drop(TrainerParty party, PartyMember m, Vector3 at)
		{
			// Clients, and runs without the prefab, skip the world ball entirely.
			if (!NetworkServer.active || !Interactables.CaughtBallPrefab) { party.box.Add(m); return; }  // fallback: straight into the box
			GameObject g = Object.Instantiate(Interactables.CaughtBallPrefab, Plugin.GroundAt(at), Quaternion.identity);
			CaughtBall b = g.GetComponent<CaughtBall>();
			b.member = m; b.owner = party;
			NetworkServer.Spawn(g);
			// Tracking the ball lets a stage end box it if it is never claimed.
			waiting.Add(b);
			Plugin.Say(Plugin.Trainer(party.trainer, $"My party is full! {m.DisplayName}'s Poke Ball is waiting on the ground. Deposit a Pokemon at Bill's PC, then come back for it."));
			CharacterBody body = party.trainer ? party.trainer.GetBody() : null;
			if (body) MoveFxMsg.PlaySpecial("__partyfull", m.DisplayName, body);
		}

		protected override void Purchased(CharacterBody body)
		{
			// The ball was already claimed or flushed to the box.
			if (member == null || !owner) return;
			if (body.master != owner.trainer)
			{
				Plugin.Say($"<color=#aaaaaa>That's {(owner.trainer && owner.trainer.GetBody() ? owner.trainer.GetBody().GetUserName() : "another Trainer")}'s {member.DisplayName}.</color>");
				return;
			}
			// A full party leaves the ball on the ground so it can be claimed later.
			if (owner.members.Count >= TrainerParty.MaxSize)
			{
				Plugin.Say(Plugin.Trainer(owner.trainer, $"My party's still full! I need to deposit a Pokemon at Bill's PC first."));
				MoveFxMsg.PlaySpecial("__partyfull", member.DisplayName, body);
				return;
			}
			// The ball is emptied and untracked before the party gets the Pokemon. That way a
			// later flush can't box it too.
			PartyMember m = member; member = null;
			waiting.Remove(this);
			owner.AddCaught(m, null);
			Plugin.Say(Plugin.Trainer(owner.trainer, $"{m.DisplayName} joined the party!"));
			MoveFxMsg.PlaySpecial("__jingle", "jingle_caught", body);
			NetworkServer.Destroy(gameObject);
		}
	}

	/// <summary>A starter's Poke Ball - interact to pick it as your starter.</summary>
	public class StarterBall : TrainerInteractable
	{
		public int starter;

		/// <summary>
		/// KeepAvailable stays false here, so the ball is not reopened after teleporter activation.
		/// </summary>
		protected override void Purchased(CharacterBody body) => OakDelivery.TryPick(this, body);
	}
}
