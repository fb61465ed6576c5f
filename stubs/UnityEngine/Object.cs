// Stand-in for the Unity engine (see the README): not a renderer, no pixels are drawn. It holds
// the members that the project calls and does for real what the code relies on: objects,
// components and hierarchy, the MonoBehaviour frame, coroutines and destruction. StandIn is the
// host's part, for the examples and tests only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private string objectName = string.Empty;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null) && !o.destroyed;
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && destroyed;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// The short type name is used, as in "Main (Camera)", where Unity prints the full name, as
        /// in "Main (UnityEngine.Camera)".
        /// </summary>
        public override string ToString()
        {
            return name + " (" + GetType().Name + ")";
        }

        /// <summary>
        /// Destroyed at the end of the current frame, as Unity does. Finalizers call this from
        /// another thread, so the list is locked.
        /// </summary>
        public static void Destroy(Object obj)
        {
            lock (StandIn.PendingDestroy)
            {
                if (obj != null && !StandIn.PendingDestroy.Contains(obj))
                    StandIn.PendingDestroy.Add(obj);
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null)
                obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool selfActive = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponentOfType(typeof(Transform));
            foreach (Type type in components)
                AddComponentOfType(type);
        }

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public bool activeSelf
        {
            get { return selfActive; }
        }

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.activeSelf)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Only the flag changes here, while Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            selfActive = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponentOfType(typeof(T));
        }

        private Component AddComponentOfType(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // A GameObject has one Transform: a RectTransform replaces the plain one.
                if (components.Count > 0 && type == typeof(Transform))
                    return transform;
                if (components.Count > 0 && transform is RectTransform)
                    return transform;
            }
            else
            {
                foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                {
                    if (GetComponent(required.m_Type0) == null)
                        AddComponentOfType(required.m_Type0);
                }
            }

            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            if (component is Transform newTransform)
            {
                if (components.Count > 0)
                {
                    Transform old = transform;
                    newTransform.CopyFrom(old);
                    components[0] = newTransform;
                    old.DestroyNow();
                }
                else
                {
                    components.Add(component);
                }
            }
            else
            {
                components.Add(component);
            }
            // Awake runs as soon as the component is added, even on an inactive GameObject; Unity
            // waits until the object is first active.
            if (component is MonoBehaviour behaviour)
                behaviour.Awaken();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found)
                    return found;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            return components.Find(type.IsInstanceOfType);
        }

        public override string name
        {
            get { return base.name; }
            set { base.name = value; }
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            Transform own = transform;
            foreach (Transform child in own.children.ToArray())
                child.gameObject.DestroyNow();
            if (own.parent != null)
                own.parent.children.Remove(own);
            foreach (Component component in components.ToArray())
                component.DestroyNow();
            base.DestroyNow();
        }
    }

    /// <summary>The components that Unity adds along with the one that carries it.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject != null ? gameObject.name : base.name; }
            set
            {
                if (gameObject != null)
                    gameObject.name = value;
                else
                    base.name = value;
            }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }


        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            if (this is MonoBehaviour behaviour)
                behaviour.CallDestroy();
            if (gameObject != null)
                gameObject.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only stores the flag, whereas Unity also calls OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled
        {
            get { return enabled && gameObject.activeInHierarchy; }
        }
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal float waitUntil;
        internal MonoBehaviour owner;
        internal bool finished;
    }

    public class YieldInstruction
    {
    }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal void Awaken()
        {
            StandIn.Behaviours.Add(this);
            Invoke("Awake");
        }

        internal void CallDestroy()
        {
            StandIn.Behaviours.Remove(this);
            StandIn.Coroutines.RemoveAll(c => c.owner == this);
            Invoke("OnDestroy");
        }

        internal object Invoke(string method)
        {
            for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null)
                {
                    try
                    {
                        return info.Invoke(this, null);
                    }
                    catch (TargetInvocationException ex)
                    {
                        // Unity logs an exception of a message and goes on with the frame.
                        Debug.LogException(ex.InnerException);
                        return null;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// This is the only way to start a coroutine, and there is no StopCoroutine or
        /// StopAllCoroutines as in Unity's MonoBehaviour. A coroutine therefore ends only when its
        /// routine does or when its owner is destroyed.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = this };
            coroutine.stack.Push(routine);
            StandIn.Coroutines.Add(coroutine);
            StandIn.Step(coroutine);
            return coroutine;
        }

    }

    /// <summary>
    /// The host's part of the stand-in, for the examples and tests only: runs frames, sets the
    /// screen size and the data paths, presses keys.
    /// </summary>
    public static class StandIn
    {
        public const float FrameSeconds = 1f / 60f;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        /// <summary>
        /// One frame: time advances by 1/60 s, then Start and Update of every active behaviour,
        /// the coroutines, and last the objects destroyed during the frame are ended.
        /// </summary>
        public static void RunFrame()
        {
            // Each frame is exactly 1/60 s of scaled and unscaled time, so 60 frames bring
            // Time.time to 1; Unity's deltaTime follows the real frame time.
            Time.Advance(FrameSeconds);
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (behaviour.destroyed || !behaviour.isActiveAndEnabled)
                    continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Invoke("Start");
                }
                behaviour.Invoke("Update");
            }
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (!behaviour.destroyed && behaviour.started && behaviour.isActiveAndEnabled)
                    behaviour.Invoke("LateUpdate");
            }
            // Coroutines resume after LateUpdate here. Unity resumes those waiting on null or
            // WaitForSeconds after Update and before LateUpdate.
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                // A coroutine whose GameObject is inactive is only paused and resumes once the
                // object is active again; Unity stops it when the GameObject is deactivated.
                if (!coroutine.finished && coroutine.owner.gameObject.activeInHierarchy)
                    Step(coroutine);
            }
            Object[] ending;
            lock (PendingDestroy)
            {
                ending = PendingDestroy.ToArray();
                PendingDestroy.Clear();
            }
            foreach (Object obj in ending)
                obj.DestroyNow();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
                RunFrame();
        }

        public static void SetScreenSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        public static void SetDataPath(string dataPath)
        {
            Application.dataPath = dataPath;
        }

        /// <summary>Sets the persistent data path; PlayerPrefs are read again from there.</summary>
        public static void SetPersistentDataPath(string path)
        {
            Application.persistentDataPath = path;
            PlayerPrefs.Reload();
        }

        public static void PressKey(UnityEngine.InputSystem.Key key)
        {
            UnityEngine.InputSystem.Keyboard.current[key].Press(Time.frameCount + 1);
        }

        public static void ReleaseKey(UnityEngine.InputSystem.Key key)
        {
            UnityEngine.InputSystem.Keyboard.current[key].Release();
        }

        internal static void Step(Coroutine coroutine)
        {
            while (coroutine.stack.Count > 0)
            {
                object wait = coroutine.waitingOn;
                if (wait is WaitForSeconds && Time.time < coroutine.waitUntil)
                    return;
                if (wait is AsyncOperation operation && !operation.isDone)
                    return;
                coroutine.waitingOn = null;

                IEnumerator top = coroutine.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    more = false;
                    coroutine.stack.Clear();
                }
                if (!more)
                {
                    if (coroutine.stack.Count > 0)
                        coroutine.stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    coroutine.stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds seconds)
                    coroutine.waitUntil = Time.time + seconds.seconds;
                // Any other yielded value, a Coroutine included, waits only until the next frame,
                // whereas Unity waits for a yielded Coroutine to finish.
                coroutine.waitingOn = current;
                return;
            }
            coroutine.finished = true;
            Coroutines.Remove(coroutine);
        }
    }
}
