using System;
using System.Collections.Generic;
using UnityEngine;

namespace TELVOVIO.Feedbacks
{
    /// <summary>
    /// Routes juice events by their struct type: listeners register for one event type and
    /// receive every event of that type triggered afterwards, in registration order.
    /// </summary>
    public static class JuiceEventManager
    {
        private static readonly Dictionary<Type, List<object>> Listeners = new Dictionary<Type, List<object>>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void RuntimeInitialization()
        {
            Listeners.Clear();
        }

        public static void AddListener<TEvent>(JuiceEventListener<TEvent> listener) where TEvent : struct
        {
            if (listener == null) return;
            if (!Listeners.TryGetValue(typeof(TEvent), out List<object> list))
                Listeners[typeof(TEvent)] = list = new List<object>();
            if (!list.Contains(listener)) list.Add(listener);
        }

        public static void RemoveListener<TEvent>(JuiceEventListener<TEvent> listener) where TEvent : struct
        {
            if (listener == null || !Listeners.TryGetValue(typeof(TEvent), out List<object> list)) return;
            list.Remove(listener);
            if (list.Count == 0) Listeners.Remove(typeof(TEvent));
        }
    }
}
