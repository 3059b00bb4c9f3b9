// Stand-in for the Unity player loop: the scene's objects, lifecycle messages found by name, the frame, and Destroy at the end of the frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static int assetScope;                       // > 0 while a registered resource is being made
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, double time)> s_PendingDestroy = new List<(Object, double)>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();
        internal static bool quitting, quitSent;

        internal static void Register(GameObject go) { if (!go.m_IsAsset) gameObjects.Add(go); }

        // Creates the component (field initializers run) and attaches it, without messages.
        internal static Component Attach(GameObject go, Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is Behaviour b && !go.m_IsAsset) behaviours.Add(b);
            return c;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == typeof(Transform)) return go.m_Transform;
            if (type == typeof(RectTransform)) return go.m_Transform as RectTransform ?? ReplaceTransform(go);
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in r.m_Types)
                    if (go.GetComponent(t) == null) AddComponent(go, t);
            var c = Attach(go, type);
            if (c is Behaviour b) Activate(b);
            return c;
        }

        // A RectTransform takes the place of the GameObject's Transform.
        internal static RectTransform ReplaceTransform(GameObject go)
        {
            var old = go.m_Transform;
            var rt = new RectTransform { m_GameObject = go };
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent is not null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            rt.m_Children = old.m_Children;
            foreach (var k in rt.m_Children) k.m_Parent = rt;
            rt.CopyFrom(old);
            go.m_Components[go.m_Components.IndexOf(old)] = rt;
            go.m_Transform = rt;
            old.m_Destroyed = true;
            return rt;
        }

        // Awake (once) then OnEnable, for a behaviour on an active scene object.
        internal static void Activate(Behaviour b)
        {
            var go = b.m_GameObject;
            if (b.m_Destroyed || go.m_IsAsset || !go.activeInHierarchy) return;
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                Send(b, "Awake");
                if (b.m_Destroyed || !go.activeInHierarchy) return;
            }
            if (b.m_Enabled && !b.m_Live) { b.m_Live = true; Send(b, "OnEnable"); }
        }

        internal static void Deactivate(Behaviour b)
        {
            if (b.m_Live) { b.m_Live = false; Send(b, "OnDisable"); }
        }

        static void StopCoroutines(Behaviour b)
        {
            foreach (var c in coroutines) if (c.m_Owner == b) c.m_Done = true;
        }

        // After SetActive or SetParent: messages for the objects whose activeInHierarchy changed.
        internal static void ActiveChanged(GameObject go, bool was)
        {
            bool now = go.activeInHierarchy;
            if (was != now && go.inScene) Walk(go, now);
        }

        static void Walk(GameObject go, bool now)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is Behaviour b)) continue;
                if (now) Activate(b);
                else { Deactivate(b); StopCoroutines(b); }
            }
            foreach (var k in go.m_Transform.m_Children.ToArray())
                if (k.m_GameObject.m_ActiveSelf) Walk(k.m_GameObject, now);
        }

        // The message's method: the most-derived type that declares one, private ones included.
        static MethodInfo Message(Type type, string name)
        {
            if (s_Messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                foreach (var c in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (c.Name == name && !c.IsGenericMethod && c.GetParameters().Length <= 1) { m = c; break; }
            return s_Messages[(type, name)] = m;
        }

        // Sends a message (its argument only if the method takes one); an exception is logged and the frame goes on, as in Unity.
        internal static void Send(Behaviour b, string name, object arg = null)
        {
            var m = Message(b.GetType(), name);
            if (m == null) return;
            // The method's return value is dropped, so a Start declared as IEnumerator only builds
            // its iterator and none of its body runs in this stub; Unity runs such a Start as a
            // coroutine.
            try { m.Invoke(b, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // To the enabled behaviours of an active scene object (and, with tree, of everything under it).
        internal static void SendTo(GameObject go, string name, bool tree)
        {
            if (!go.inScene) return;
            foreach (var c in go.m_Components.ToArray()) if (c is Behaviour b && b.m_Live) Send(b, name);
            if (tree) foreach (var k in go.m_Transform.m_Children.ToArray()) SendTo(k.m_GameObject, name, true);
        }

        internal static void Broadcast(string name, object arg)
        {
            foreach (var b in behaviours.ToArray()) if (b.m_Live) Send(b, name, arg);
        }

        internal static void Destroy(Object obj, float t)
        {
            if (!Object.IsNull(obj)) s_PendingDestroy.Add((obj, Time.s_Time + t));
        }

        // OnDisable, then OnDestroy (for what was awoken), for a GameObject and everything under it.
        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                var all = new List<GameObject>();
                void Collect(GameObject g) { all.Add(g); foreach (var k in g.m_Transform.m_Children) Collect(k.m_GameObject); }
                Collect(go);
                foreach (var g in all)
                    foreach (var c in g.m_Components.ToArray())
                        if (c is Behaviour b) { Deactivate(b); StopCoroutines(b); }
                foreach (var g in all)
                    foreach (var c in g.m_Components.ToArray())
                        if (c is Behaviour b && b.m_Awoken) Send(b, "OnDestroy");
                var parent = go.m_Transform.m_Parent;
                if (parent is not null) { parent.m_Children.Remove(go.m_Transform); SendTo(parent.m_GameObject, "OnTransformChildrenChanged", false); }
                foreach (var g in all)
                {
                    g.m_Destroyed = true;
                    foreach (var c in g.m_Components) c.m_Destroyed = true;
                }
            }
            else if (obj is Transform)
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (obj is Component c)
            {
                if (c is Behaviour b)
                {
                    Deactivate(b);
                    StopCoroutines(b);
                    if (b.m_Awoken) Send(b, "OnDestroy");
                }
                c.m_Destroyed = true;
                c.m_GameObject.m_Components.Remove(c);
            }
            else obj.m_Destroyed = true;
        }

        static void ProcessDestroys()
        {
            for (int pass = 0; pass < 10; pass++)
            {
                var due = s_PendingDestroy.FindAll(p => p.time <= Time.s_Time + Time.Epsilon);
                if (due.Count == 0) break;
                s_PendingDestroy.RemoveAll(p => p.time <= Time.s_Time + Time.Epsilon);
                foreach (var p in due) DestroyNow(p.obj);
            }
            Sweep();
        }

        static void Sweep()
        {
            gameObjects.RemoveAll(g => g.m_Destroyed);
            behaviours.RemoveAll(b => b.m_Destroyed);
            coroutines.RemoveAll(c => c.m_Done || c.m_Owner.m_Destroyed);
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray()) if (c.CanResume(endOfFrame)) c.Step();
        }

        // One frame: Start (before a behaviour's first Update), trigger messages, Update, coroutines, LateUpdate, end of frame.
        internal static void Frame()
        {
            Time.Advance();
            var snap = behaviours.ToArray();
            foreach (var b in snap) if (b.m_Live && !b.m_Started) { b.m_Started = true; Send(b, "Start"); }
            Rigidbody.Step();
            foreach (var b in snap) if (b.m_Live && b.m_Started) Send(b, "Update");
            RunCoroutines(false);
            foreach (var b in snap) if (b.m_Live && b.m_Started) Send(b, "LateUpdate");
            RunCoroutines(true);
            ProcessDestroys();
            Input.EndFrame();
            if (quitting && !quitSent) { quitSent = true; Broadcast("OnApplicationQuit", null); }
        }

        // Destroys every scene object and forgets the frame's state.
        internal static void Reset()
        {
            foreach (var go in gameObjects.ToArray())
                if (!go.m_Destroyed && go.m_Transform.m_Parent is null) DestroyNow(go);
            gameObjects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            s_PendingDestroy.Clear();
            assetScope = 0;
            quitting = quitSent = false;
        }
    }
}
