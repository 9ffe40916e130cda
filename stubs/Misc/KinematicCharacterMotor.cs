// Stand-in for KinematicCharacterController's motor (the library can't be had here).
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        float ungroundUntil = -1f;

        // Keeps the character off the ground for the given seconds.
        public void ForceUnground(float time = 0.1f) { ungroundUntil = Time.time + time; }

        public bool MustUnground() => Time.time < ungroundUntil;
    }
}
