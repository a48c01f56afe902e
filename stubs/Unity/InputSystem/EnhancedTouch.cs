// Stand-in for UnityEngine.InputSystem.EnhancedTouch (EnhancedTouchSupport, Touch, Finger) and
// UnityEngine.InputSystem.TouchPhase: touches come from InputDriver.TouchDown/TouchMove/TouchUp and get
// their phase (Began, Moved, Stationary, Ended) per input update.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }
}

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static partial class EnhancedTouchSupport
    {
        static int s_EnableCount;
        public static bool enabled => s_EnableCount > 0;
        public static void Enable() => s_EnableCount++;
        public static void Disable() { if (s_EnableCount > 0) s_EnableCount--; }
        internal static void ResetState() => s_EnableCount = 0;
    }

    public partial class Finger
    {
        internal Finger(int index) { this.index = index; }
        public int index { get; }
    }

    public readonly partial struct Touch
    {
        sealed class Live
        {
            public int id;
            public Finger finger;
            public Vector2 position, previous;
            public bool ending, began;
            public TouchPhase phase;
        }

        static readonly List<Live> s_Live = new List<Live>();
        static readonly List<Finger> s_Fingers = new List<Finger>();
        static readonly List<Touch> s_Active = new List<Touch>();
        static readonly List<(int id, Vector2 pos, bool up)> s_Pending = new List<(int, Vector2, bool)>();

        readonly Live m_Data;
        readonly TouchPhase m_Phase;
        readonly Vector2 m_Position, m_Delta;
        Touch(Live data)
        {
            m_Data = data; m_Phase = data.phase; m_Position = data.position; m_Delta = data.position - data.previous;
        }

        public Finger finger => m_Data?.finger;
        public TouchPhase phase => m_Phase;
        public Vector2 screenPosition => m_Position;
        public Vector2 delta => m_Delta;

        public static IReadOnlyList<Touch> activeTouches
        {
            get
            {
                if (!EnhancedTouchSupport.enabled)
                    throw new InvalidOperationException("Enhanced touch support has not been enabled; call EnhancedTouchSupport.Enable()");
                return s_Active;
            }
        }

        internal static void Queue(int id, Vector2 position, bool up)
        {
            lock (InputSystem.s_Lock) s_Pending.Add((id, position, up));
        }

        // One input update: ended touches leave, queued moves and lifts apply, phases are set.
        internal static void UpdateState()
        {
            s_Live.RemoveAll(l => l.phase == TouchPhase.Ended);
            foreach (var l in s_Live) { l.previous = l.position; l.began = false; }

            (int id, Vector2 pos, bool up)[] pending;
            lock (InputSystem.s_Lock) { pending = s_Pending.ToArray(); s_Pending.Clear(); }
            foreach (var (id, pos, up) in pending)
            {
                var l = s_Live.Find(x => x.id == id && !x.ending);
                if (l == null)
                {
                    if (up) continue;
                    l = new Live { id = id, position = pos, previous = pos, began = true };
                    int index = 0;
                    while (s_Live.Exists(x => x.finger.index == index)) index++;
                    while (s_Fingers.Count <= index) s_Fingers.Add(new Finger(s_Fingers.Count));
                    l.finger = s_Fingers[index];
                    s_Live.Add(l);
                }
                else if (up) l.ending = true;
                if (!up || l.began) l.position = pos;
            }

            s_Active.Clear();
            foreach (var l in s_Live)
            {
                // Touches here take their phase only from queued moves and lifts, so a touch never
                // gets Canceled, which Unity reports when the system cancels a touch.
                l.phase = l.began ? TouchPhase.Began
                    : l.ending ? TouchPhase.Ended
                    : l.position != l.previous ? TouchPhase.Moved : TouchPhase.Stationary;
                s_Active.Add(new Touch(l));
            }
        }

        internal static void ResetState()
        {
            s_Live.Clear(); s_Fingers.Clear(); s_Active.Clear();
            lock (InputSystem.s_Lock) s_Pending.Clear();
            EnhancedTouchSupport.ResetState();
        }
    }
}
