// Stand-in for UnityEngine.UIElements (UI Toolkit): element schedulers (schedule.Execute(action).StartingIn/Every/
// Until/ForDuration, Pause/Resume/ExecuteLater), run each frame from the shared loop in unscaled milliseconds
// while the element is on a panel.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public partial interface IVisualElementScheduledItem
    {
        void Resume();
        void Pause();
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    public partial interface IVisualElementScheduler
    {
        // No Execute(Action<TimerState>): src never calls it, and without it Execute(delegate { ... }) resolves.
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    internal sealed partial class ElementScheduler : IVisualElementScheduler
    {
        readonly VisualElement _owner;
        internal readonly List<ScheduledItem> Items = new List<ScheduledItem>();
        public ElementScheduler(VisualElement owner) { _owner = owner; }
        internal static long NowMs => (long)Math.Round(Time.unscaledTimeAsDouble * 1000.0);

        public IVisualElementScheduledItem Execute(Action updateEvent) => Add(new ScheduledItem(_owner, updateEvent));
        ScheduledItem Add(ScheduledItem item) { item.Resume(); return item; }
    }

    internal sealed partial class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action _action;
        long _delay, _interval;
        long _startMs, _lastMs;
        bool _ran;

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public ScheduledItem(VisualElement element, Action action) { this.element = element; _action = action; }

        List<ScheduledItem> Home => element.Scheduler.Items;

        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            _startMs = ElementScheduler.NowMs;
            _ran = false;
            if (!Home.Contains(this)) Home.Add(this);
        }
        public void Pause()
        {
            if (!isActive) return;
            isActive = false;
            Home.Remove(this);
        }
        public IVisualElementScheduledItem StartingIn(long delayMs) { _delay = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { _interval = intervalMs < 0 ? 0 : intervalMs; _repeat = true; return this; }
        bool _repeat;

        // Called once a frame while the element is on a panel.
        internal void Tick(long now)
        {
            if (!isActive) return;
            if (!_ran) { if (now - _startMs < _delay) return; }
            else if (now - _lastMs < _interval) return;
            _lastMs = now;
            _ran = true;
            try { _action?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            if (!_repeat) Pause();
        }
    }
}
