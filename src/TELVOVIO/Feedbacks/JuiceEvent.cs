using System;
using UnityEngine;

namespace TELVOVIO.Feedbacks
{
    public static class EventRegister
    {
        public delegate void Delegate<T>(T eventType);

        public static void JuiceEventStartListening<EventType>(this JuiceEventListener<EventType> caller) where EventType : struct
        { 
            JuiceEventManager.AddListener<EventType>(caller);
        }
    
        public static void JuiceEventStopListening<EventType>(this JuiceEventListener<EventType> caller) where EventType : struct
        { 
            JuiceEventManager.RemoveListener<EventType>(caller); 
        }
    }
	
    /// <summary>
    /// Allows for a listener to subscribe to an event and receive callbacks.
    /// Events are structs implementing JuiceEvent
    /// </summary>
    /// <typeparam name="TOwner">Type of owner of the listener</typeparam>
    /// <typeparam name="TTarget">Target type sent to the callback</typeparam>
    /// <typeparam name="TEvent">Event type listened for</typeparam>
    public class JuiceEventListenerWrapper<TOwner, TTarget, TEvent> : JuiceEventListener<TEvent>, IDisposable where TEvent : struct
    {
        TOwner _owner;
        Action<TTarget> _callback;

        /// <summary>
        /// Listener constructor.  Defines the callback and starts listening.
        /// </summary>
        /// <param name="owner">Context</param>
        /// <param name="callback">Callback</param>
        public JuiceEventListenerWrapper(TOwner owner, Action<TTarget> callback)
        {
            _owner = owner;
            _callback = callback;
            // Subscribes as soon as the object is built. Dispose must be called to unsubscribe,
            // otherwise the manager keeps this listener.
            RegisterCallbacks(true);
        }

        /// <summary>
        /// Clean up
        /// </summary>
        public void Dispose()
        {
            RegisterCallbacks(false);
            // Clearing the callback makes any event delivered after Dispose a no-op.
            _callback = null;
        }
		
        /// <summary>
        /// Can be overridden in derived classes to set a transformation between _eventType and _callback arg
        /// </summary>
        /// <param name="eventType">Input</param>
        /// <returns>Output</returns>
        protected virtual TTarget OnEvent(TEvent eventType)
        {
            // Without an override the callback always receives default(TTarget).
            return default(TTarget);
        }

        public void OnJuiceEvent(TEvent eventType)
        { 
            TTarget data = OnEvent(eventType);
            _callback?.Invoke(data);
        }
		
        void RegisterCallbacks(bool register)
        {
            if (register)
            {
                this.JuiceEventStartListening<TEvent>();
                return;
            }
            this.JuiceEventStopListening<TEvent>();
        }
    }
	
    public struct JuiceSetFeedbackRangeCenterEvent
    {
        public delegate void Delegate(Transform newCenter);

        /// <summary>
        /// Static, so every subscriber shares one list for the whole session. Callers must
        /// unregister with the same delegate they registered.
        /// </summary>
        static event Delegate OnEvent;

        /// <summary>
        /// Clears handlers at play start, so delegates from an earlier play session do not survive
        /// when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void RuntimeInitialization()
        {
            OnEvent = null;
        }

        public static void Register(Delegate callback)
        {
            OnEvent += callback;
        }

        public static void Unregister(Delegate callback)
        {
            OnEvent -= callback;
        }

        public static void Trigger(Transform newCenter)
        {
            // Does nothing when there are no subscribers.
            OnEvent?.Invoke(newCenter);
        }
    }
}
