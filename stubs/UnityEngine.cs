// Stand-in for the Unity engine: a GameObject holding its components, and the unscaled clock.
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public class GameObject
    {
        public string name;
        public readonly List<object> components = new List<object>();

        public GameObject(string name, params object[] components)
        {
            this.name = name;
            this.components.AddRange(components);
        }

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            foreach (var component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        // Seconds since the process started; game time scaling does not touch it.
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }
}
