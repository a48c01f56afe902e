// Stand-in for Unity's coroutines and yield instructions, resumed by the shared player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class YieldInstruction { }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, Fixed, EndOfFrame }
        internal readonly MonoBehaviour _owner;
        internal bool _done;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        object _waitingOn;
        float _waitUntil;
        bool _realtime;

        internal Coroutine(MonoBehaviour owner, IEnumerator root) { _owner = owner; _stack.Push(root); }

        internal void Stop() { _done = true; EngineLoop.Forget(this); }

        internal bool ReadyIn(Phase phase)
        {
            switch (_waitingOn)
            {
                case WaitForFixedUpdate _: return phase == Phase.Fixed;
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                default:
                    if (phase != Phase.Update) return false;
                    switch (_waitingOn)
                    {
                        case null: return true;
                        case WaitForSeconds _: return (_realtime ? Time.unscaledTime : Time.time) >= _waitUntil;
                        case Coroutine c: return c._done;
                        case AsyncOperation op: return op.isDone;
                        case CustomYieldInstruction cy: return !cy.keepWaiting;
                        default: return true;
                    }
            }
        }

        internal void Advance()
        {
            while (!_done)
            {
                if (_owner == null || _owner._destroyed) { Stop(); return; }
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, _owner); Stop(); return; }
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) { Stop(); return; }
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { _stack.Push(nested); continue; }
                _waitingOn = y;
                if (y is WaitForSeconds ws) { _realtime = false; _waitUntil = Time.time + ws.m_Seconds; }
                if (y is CustomYieldInstruction cy && !cy.keepWaiting) continue;
                if (y is Coroutine c && c._done) continue;
                if (y is AsyncOperation op && op.isDone) { continue; }
                return;
            }
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float _until;
        public float waitTime { get; set; }
        /// <summary>
        /// In this stub the deadline is fixed when the object is built. It does not follow later
        /// changes to waitTime, and once it passes it stays spent unless Reset is called. Unity's
        /// WaitForSecondsRealtime starts timing at its first keepWaiting check and re-arms itself
        /// when the wait ends, so one instance can be yielded again.
        /// </summary>
        public WaitForSecondsRealtime(float time) { waitTime = time; _until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < _until;
        public override void Reset() { _until = Time.unscaledTime + waitTime; }
    }

    public partial class AsyncOperation : YieldInstruction
    {
        bool _done;
        Action<AsyncOperation> _completed;
        public bool isDone => _done;
        public float progress { get; protected internal set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed
        {
            add { if (_done) value?.Invoke(this); else _completed += value; }
            remove { _completed -= value; }
        }
        protected internal void Complete()
        {
            if (_done) return;
            _done = true; progress = 1f;
            var c = _completed; _completed = null;
            c?.Invoke(this);
        }
    }
}
