// Stand-in for Unity's UnityEngine.Events (UnityEvent, UnityAction): listeners added in code, invoked in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract partial class UnityEventBase
    {
        protected readonly List<Delegate> m_Calls = new List<Delegate>();
        public void RemoveAllListeners() => m_Calls.Clear();
        protected void Add(Delegate d) { if (d != null) m_Calls.Add(d); }
        protected void Remove(Delegate d) { int i = m_Calls.FindIndex(c => c.Equals(d)); if (i >= 0) m_Calls.RemoveAt(i); }
        protected Delegate[] Calls() => m_Calls.ToArray();
        public override string ToString() => base.ToString() + " " + GetType().FullName;
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction c in Calls()) c(); }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in Calls()) c(arg0); }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> c in Calls()) c(arg0, arg1); }
    }
}
