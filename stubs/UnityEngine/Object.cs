// Stand-in for the Unity engine: UnityEngine.Object (names, destruction, instantiation).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyPending;

        public virtual string name { get { return m_Name; } set { m_Name = value; } }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static implicit operator bool(Object o) { return !ReferenceEquals(o, null) && !o.m_Destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : (other == null && !this); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>Destruction happens at the end of the frame.</summary>
        public static void Destroy(Object obj)
        {
            // This method queues any live object, while Unity refuses to destroy a Transform
            // component and logs an error asking for the GameObject to be destroyed instead.
            if (!obj || obj.m_DestroyPending)
                return;
            obj.m_DestroyPending = true;
            EngineHost.s_PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj)
                EngineHost.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
                go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go)
                return (T)(Object)EngineHost.CloneGameObject(go, null);
            if (original is Component c)
                return (T)(Object)EngineHost.CloneGameObject(c.gameObject, null).GetComponent(c.GetType());
            T copy = (T)original.MemberwiseClone();
            copy.OnCloned();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original);
            Transform t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }
            return copy;
        }

        /// <summary>Lets an asset copy its arrays so the copy does not share them with the original.</summary>
        internal virtual void OnCloned() {}
    }
}
