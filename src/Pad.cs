/*
 * Reads the first local user's gamepad once per frame and turns it into button states,
 * edge-triggered presses and repeating stick navigation, and also tracks whether the pad or the
 * mouse and keyboard was used last. Every public query calls Poll first, and Poll does nothing
 * after its first run in a frame, so all callers in the same frame see the same snapshot. Down
 * compares this frame with the previous one, and Nav adds the stick pulses to the d-pad.
 */
using System;
using System.Linq;
using UnityEngine;
using Rewired;
using RoR2;

namespace PokeTrainer
{
    // Gamepad support for the scripted menus: poll Rewired's gamepad template so every
    // button gets its Xbox-layout name (a, b, x, y, lb, rb, start) whatever pad is plugged in.
    public static class Pad
    {
        /// <summary>
        /// The order matters: its values index the now and prev arrays, and the first four match
        /// the stick direction codes 0 to 3.
        /// </summary>
        public enum B { Up, Down, Left, Right, A, Bk, X, Y, LB, RB, Start, LT, RT }

        static int frame = -1;
        /// <summary>
        /// Sized 13, one slot for each value of B.
        /// </summary>
        static readonly bool[] now = new bool[13], prev = new bool[13];
        /// <summary>
        /// -1 means the stick is neutral. Codes 0 to 3 mean Up, Down, Left and Right.
        /// </summary>
        static int stickDir = -1;
        static float stickRepeat;
        static readonly bool[] stickPulse = new bool[4];
        static bool usingPad;

        public static bool Any { get; private set; }
        public static bool Using { get { Poll(); return usingPad; } }

        public static void Tick() { Poll(); }

        // Swap keyboard hints for their pad equivalents when the gamepad drove the screen last
        public static string P(string key, string pad) => Using ? pad : key;

        static IGamepadTemplate Template()
        {
            var u = LocalUserManager.GetFirstLocalUser();
            var pl = u?.inputPlayer;
            if (pl == null) return null;
            foreach (Joystick j in pl.controllers.Joysticks)
            {
                if (j == null) continue;
                var t = j.GetTemplate<IGamepadTemplate>();
                if (t != null) return t;
            }
            return null;
        }

        static void Poll()
        {
            if (frame == Time.frameCount) return;
            frame = Time.frameCount;
            // prev is copied before now is cleared, so it keeps last frame's states for edge
            // detection.
            Array.Copy(now, prev, now.Length);
            for (int i = 0; i < now.Length; i++) now[i] = false;
            for (int i = 0; i < 4; i++) stickPulse[i] = false;
            IGamepadTemplate t = null;
            try { t = Template(); } catch { }
            Any = t != null;
            // A mouse/keyboard press hands aim back to the mouse: clicking buy,
            // dragging a party card or typing is all proof the player moved off the pad
            bool otherInput = Input.anyKeyDown && !AnyJoystickKey()
                || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2)
                || Input.mouseScrollDelta.sqrMagnitude > 0f;
            // With no pad, every button stays false and only mouse or keyboard input can change
            // usingPad.
            if (t == null) { if (otherInput) usingPad = false; return; }
            now[(int)B.Up] = t.dPad.up.value;
            now[(int)B.Down] = t.dPad.down.value;
            now[(int)B.Left] = t.dPad.left.value;
            now[(int)B.Right] = t.dPad.right.value;
            now[(int)B.A] = t.actionBottomRow1.value;
            now[(int)B.Bk] = t.actionBottomRow2.value;
            now[(int)B.X] = t.actionTopRow1.value;
            now[(int)B.Y] = t.actionTopRow2.value;
            now[(int)B.LB] = t.leftShoulder1.value;
            now[(int)B.RB] = t.rightShoulder1.value;
            now[(int)B.Start] = t.center2.value;
            now[(int)B.LT] = t.leftShoulder2.value > 0.5f;
            now[(int)B.RT] = t.rightShoulder2.value > 0.5f;
            float sx = t.leftStick.horizontal.value, sy = t.leftStick.vertical.value;
            // Any clear pad input marks the pad as in use. If there is none, mouse or keyboard
            // input switches back, and with neither the last choice stands.
            bool axis = Mathf.Abs(sx) > 0.5f || Mathf.Abs(sy) > 0.5f || Mathf.Abs(t.rightStick.horizontal.value) > 0.5f
                || Mathf.Abs(t.rightStick.vertical.value) > 0.5f || t.leftShoulder2.value > 0.5f || t.rightShoulder2.value > 0.5f
                || t.center1.value || t.leftStick.press.value || t.rightStick.press.value || now.Any(x => x);
            if (axis) usingPad = true;
            else if (otherInput) usingPad = false;
            // The stick uses a stricter 0.6 threshold and picks the dominant axis. For example, sx
            // = 0.7 and sy = -0.9 gives vertical, negative, so 1 (Down).
            int dir = Mathf.Abs(sx) > 0.6f || Mathf.Abs(sy) > 0.6f
                ? (Mathf.Abs(sx) > Mathf.Abs(sy) ? (sx > 0 ? 3 : 2) : (sy > 0 ? 0 : 1)) : -1;
            // A new direction pulses at once, repeats first after 0.35 s and then every 0.12 s
            // while held. Unscaled time keeps repeats going while the game is paused.
            if (dir != stickDir)
            {
                stickDir = dir;
                stickRepeat = Time.unscaledTime + 0.35f;
                if (dir >= 0) stickPulse[dir] = true;
            }
            else if (dir >= 0 && Time.unscaledTime > stickRepeat)
            {
                stickRepeat = Time.unscaledTime + 0.12f;
                stickPulse[dir] = true;
            }
        }

        // Unity's Input.anyKeyDown also covers gamepad buttons, so filter those out
        static bool AnyJoystickKey()
        {
            // Checks JoystickButton0 through JoystickButton19.
            for (int i = 0; i < 20; i++) if (Input.GetKeyDown(KeyCode.JoystickButton0 + i)) return true;
            return false;
        }

        /// <summary>
        /// True only on the frame the button goes from up to down.
        /// </summary>
        public static bool Down(B b) { Poll(); return now[(int)b] && !prev[(int)b]; }
        public static bool Nav(B b)
        {
            Poll();
            int dir = b == B.Up ? 0 : b == B.Down ? 1 : b == B.Left ? 2 : b == B.Right ? 3 : -1;
            return Down(b) || (dir >= 0 && stickPulse[dir]);
        }
    }
}
