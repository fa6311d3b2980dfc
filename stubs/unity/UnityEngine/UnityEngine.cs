// Stand-in for Unity's UnityEngine.dll: the members that the SackTrainer plug-in and the stand-in
// games call, and the little of the engine that the stand-in host (stubs/unity/host) needs to run
// a scene: object lifetime with Unity's null rules, components on game objects, Awake and Update,
// the player loop and its frames, scene events and quitting.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

[assembly: InternalsVisibleTo("UnityHost")]

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool destroyed;

        public Object() { Live.Add(this); }

        public static void Destroy(Object target)
        {
            if (!target) return;
            // In this stub destruction takes effect at once, and destroying a GameObject leaves
            // its components live. Unity delays destruction until after the current Update loop
            // and destroys a GameObject's components along with it.
            target.destroyed = true;
            Live.Remove(target);
        }

        public static Object FindObjectOfType(Type type) => Live.FirstOrDefault(type.IsInstanceOfType);

        // Unity's rules: a destroyed object equals null and reads as false.
        public static implicit operator bool(Object target) => !ReferenceEquals(target, null) && !target.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object target ? this == target : other == null && !this;
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        /// <summary>
        /// Creates the component on this object and calls its Awake, as Unity does.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component Find(Type type) => components.FirstOrDefault(component => component && type.IsInstanceOfType(component));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Component GetComponent(Type type) => gameObject ? gameObject.Find(type) : null;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static event Action quitting;

        /// <summary>
        /// In this stub this only raises quitting, whereas Unity's Application.Quit also shuts the
        /// player down.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static float deltaTime { get; internal set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static Scene active;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static void Load(string name)
        {
            Scene previous = active;
            active = new Scene { name = name };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
    }
}

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;

        public delegate void UpdateFunction();
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem current = new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                new PlayerLoopSystem
                {
                    type = typeof(UnityEngine.PlayerLoop.Update),
                    subSystemList = new[] { new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate), updateDelegate = RunBehaviourUpdate } },
                },
            },
        };

        public static PlayerLoopSystem GetCurrentPlayerLoop() => current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => current = loop;

        /// <summary>
        /// One frame: every update delegate of the loop, in order.
        /// </summary>
        internal static void Frame(float delta)
        {
            Time.deltaTime = delta;
            Run(current);
        }

        private static void Run(PlayerLoopSystem system)
        {
            system.updateDelegate?.Invoke();
            foreach (PlayerLoopSystem child in system.subSystemList ?? new PlayerLoopSystem[0]) Run(child);
        }

        // Calls Update on every live MonoBehaviour that declares one.
        private static void RunBehaviourUpdate()
        {
            // Unity calls Update only on enabled behaviours of active game objects, but this stub
            // has neither flag and calls it on every live one.
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
                behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(behaviour, null);
        }
    }
}
