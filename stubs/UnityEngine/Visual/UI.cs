// Stand-in for UnityEngine.Events (UnityEvent/UnityAction), UnityEngine.EventSystems, UnityEngine.UI and Wwise's AkSoundEngine
// (the real engine and sound engine can't be had here). Events really call their listeners; no sound is played.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }

    public class UnityEvent<T0, T1>
    {
        readonly List<UnityAction<T0, T1>> listeners = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) { listeners.Add(call); }
        public void Invoke(T0 arg0, T1 arg1) { foreach (var l in listeners.ToArray()) l(arg0, arg1); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject;
    }
}

namespace UnityEngine.UI
{
    // The mod imports this namespace but calls nothing in it.
    public class Image : Behaviour { }
}

public static class AkSoundEngine
{
    // Wwise game parameters (RTPCs) by name; nothing plays them.
    static readonly Dictionary<string, float> rtpcValues = new Dictionary<string, float>();
    public static void SetRTPCValue(string name, float value) { rtpcValues[name] = value; }
}
