// Stand-in for the Unity engine (UnityEngine.Object and its component types), so the SDK runs outside Unity.
// Only the members the SDK calls; EngineLoop runs the frames that Unity's player loop would.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Component> LiveComponents = new List<Component>();

        public string name { get; set; }

        public static void DontDestroyOnLoad(Object target)
        {
            // One scene only: nothing is unloaded.
        }

        public static void Destroy(Object target)
        {
            lock (LiveComponents)
            {
                if (target is GameObject gameObject)
                    LiveComponents.RemoveAll(c => c.gameObject == gameObject);
                else if (target is Component component)
                    LiveComponents.Remove(component);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>Creates the component and calls its Awake, as Unity does.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            component.name = name;
            lock (LiveComponents)
                LiveComponents.Add(component);
            EngineLoop.Call(component, "Awake");
            return component;
        }
    }

    /// <summary>
    /// The engine's own part, which no Unity API names: the load-time initialisers and the frame loop.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly HashSet<MethodInfo> s_ranLoadMethods = new HashSet<MethodInfo>();

        /// <summary>Runs every [RuntimeInitializeOnLoadMethod] of the caller's assembly and the assemblies it references, once, on this thread.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RunLoadMethods()
        {
            Assembly caller = Assembly.GetCallingAssembly();
            var assemblies = new List<Assembly> { caller };
            foreach (AssemblyName reference in caller.GetReferencedAssemblies())
                assemblies.Add(Assembly.Load(reference));

            foreach (Assembly assembly in assemblies)
            foreach (Type type in assembly.GetTypes())
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && s_ranLoadMethods.Add(method))
                    method.Invoke(null, null);
            }
        }

        /// <summary>Runs one frame: Update() of every live component.</summary>
        public static void RunFrame()
        {
            Component[] components;
            lock (Object.LiveComponents)
                components = Object.LiveComponents.ToArray();
            foreach (Component component in components)
                Call(component, "Update");
        }

        internal static void Call(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                // Unity logs an exception thrown by a message method and goes on with the frame.
                Debug.LogError(ex.InnerException);
            }
        }
    }
}
