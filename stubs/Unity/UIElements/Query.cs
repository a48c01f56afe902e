// Stand-in for UnityEngine.UIElements (UI Toolkit): UQuery — Q/Query by type, name and classes over the element
// and its descendants in tree order, with the builder's ToList/ForEach/First/Last/AtIndex/Where/Build.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public static partial class UQueryExtensions
    {
        // No Q<T>(name, params string[] classes): src never calls it, and without it Q<T>("Name", null) resolves.
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => e.Query<T>(name, className).First();
        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes)
            => e.Query<VisualElement>(name, classes).First();
        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
            => e.Query<VisualElement>(name, className).First();

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            var b = new UQueryBuilder<T>(e).Name(name);
            if (classes != null) foreach (var c in classes) b = b.Class(c);
            return b;
        }
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            return new UQueryBuilder<T>(e).Name(name).Class(className);
        }
        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => e.Query<VisualElement>(name, className);
    }

    public partial struct UQueryBuilder<T> : IEquatable<UQueryBuilder<T>> where T : VisualElement
    {
        readonly VisualElement _root;
        readonly List<Func<VisualElement, bool>> _tests;

        public UQueryBuilder(VisualElement visualElement) { _root = visualElement; _tests = new List<Func<VisualElement, bool>>(); }
        UQueryBuilder(VisualElement root, List<Func<VisualElement, bool>> tests) { _root = root; _tests = tests; }

        UQueryBuilder<T> With(Func<VisualElement, bool> test)
        {
            var list = new List<Func<VisualElement, bool>>(_tests ?? new List<Func<VisualElement, bool>>()) { test };
            return new UQueryBuilder<T>(_root, list);
        }
        public UQueryBuilder<T> Name(string name) => string.IsNullOrEmpty(name) ? this : With(e => e.name == name);
        public UQueryBuilder<T> Class(string classname) => string.IsNullOrEmpty(classname) ? this : With(e => e.ClassListContains(classname));

        public UQueryState<T> Build() => new UQueryState<T>(_root, _tests == null ? Array.Empty<Func<VisualElement, bool>>() : _tests.ToArray());
        public T First() => Build().First();
        public T AtIndex(int index) => Build().AtIndex(index);
        public List<T> ToList() => Build().ToList();
        public void ForEach(Action<T> funcCall) => Build().ForEach(funcCall);
        public List<T2> ForEach<T2>(Func<T, T2> funcCall) => Build().ForEach(funcCall);

        public bool Equals(UQueryBuilder<T> o) => _root == o._root && _tests == o._tests;
        public override bool Equals(object obj) => obj is UQueryBuilder<T> b && Equals(b);
        public override int GetHashCode() => _root?.GetHashCode() ?? 0;
    }

    public partial struct UQueryState<T> : IEnumerable<T>, IEquatable<UQueryState<T>> where T : VisualElement
    {
        readonly VisualElement _root;
        readonly Func<VisualElement, bool>[] _tests;
        internal UQueryState(VisualElement root, Func<VisualElement, bool>[] tests) { _root = root; _tests = tests; }

        bool Match(VisualElement e)
        {
            if (!(e is T)) return false;
            foreach (var t in _tests) if (!t(e)) return false;
            return true;
        }

        IEnumerable<T> Walk()
        {
            if (_root == null) yield break;
            var stack = new Stack<VisualElement>();
            stack.Push(_root);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (Match(e)) yield return (T)e;
                for (int i = e.hierarchy.childCount - 1; i >= 0; i--) stack.Push(e.hierarchy[i]);
            }
        }

        public T First() { foreach (var e in Walk()) return e; return null; }
        public T AtIndex(int index) { int i = 0; foreach (var e in Walk()) if (i++ == index) return e; return null; }
        public List<T> ToList() => new List<T>(Walk());
        public void ForEach(Action<T> funcCall) { foreach (var e in ToList()) funcCall(e); }
        public List<T2> ForEach<T2>(Func<T, T2> funcCall) { var r = new List<T2>(); foreach (var e in ToList()) r.Add(funcCall(e)); return r; }
        public IEnumerator<T> GetEnumerator() => Walk().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(UQueryState<T> o) => _root == o._root && _tests == o._tests;
        public override bool Equals(object obj) => obj is UQueryState<T> s && Equals(s);
        public override int GetHashCode() => _root?.GetHashCode() ?? 0;
    }
}
