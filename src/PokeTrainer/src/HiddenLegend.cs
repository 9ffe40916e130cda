using System.Collections.Generic; using UnityEngine; using UnityEngine.Events; using R2API.Networking;
namespace PokeTrainer
{
    // Hidden endgame spots. LegendBall: legendary capture point, hinted to nearby trainers without the gift.
    // MasterSpot: the master's spot. Both hand the claim to HiddenLegend.
    public class MasterSpot : TrainerInteractable { protected override void Purchased(RoR2.CharacterBody body) => HiddenLegend.ClaimMaster(this, body); }
    public class MasterGlint : MonoBehaviour { private float next; private void Update() { if (Time.time < next) return; next = Time.time + Random.Range(2.5f, 4f); MoveFx.Burst(transform.position + Vector3.up * 0.4f, new Color(0.85f, 0.6f, 1f), Color.white, 2, 0.6f, 0.2f, 0.6f, "star"); } }
    public class LegendBall : TrainerInteractable
    {
        private bool hinted;
        protected override void Purchased(RoR2.CharacterBody body) => HiddenLegend.Claim(this, body);
        private void FixedUpdate()
        {
            if (!UnityEngine.Networking.NetworkServer.active || hinted) return;
            foreach (TrainerParty p in TrainerParty.All)
            {
                RoR2.CharacterBody b = (p && p.trainer && !p.gotLegendGift) ? p.trainer.GetBody() : null;
                if (b && Vector3.Distance(b.corePosition, transform.position) < 35f) { hinted = true; Plugin.Say("<color=#c9a6ff>*You feel a strange presence nearby...*</color>"); return; }
            }
        }
    }
    // Bobbing, spinning ball with a pulsing star burst above it.
    public class LegendGlint : MonoBehaviour
    {
        private Transform ball; private Vector3 basePos; private float next;
        private void Start() { ball = transform.Find("BallVisual"); if (ball) basePos = ball.localPosition; }
        private void Update()
        {
            if (ball) { ball.localPosition = basePos + Vector3.up * (Mathf.Sin(Time.time * 2f) * 0.12f); ball.Rotate(0, 60 * Time.deltaTime, 0); }
            if (Time.time > next) { next = Time.time + 0.6f; MoveFx.Burst(transform.position + Vector3.up * 0.8f, new Color(0.75f, 0.45f, 1f), Color.white, 3, 1.2f, 0.25f, 0.8f, "star"); }
        }
    }
}
