// Stand-in for the Unity engine: Debug, Application, JsonUtility and the load-method attribute, only the members the SDK calls.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Application
    {
        /// <summary>A StreamingAssets folder beside the running program.</summary>
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");

        /// <summary>The running program's name stands in for the player's bundle identifier.</summary>
        public static string identifier => Assembly.GetEntryAssembly()?.GetName().Name ?? string.Empty;

        /// <summary>The stand-in is a player, never the editor.</summary>
        public static bool isEditor => false;
    }

    public enum RuntimeInitializeLoadType
    {
        BeforeSceneLoad = 1,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType)
        {
            this.loadType = loadType;
        }

        public RuntimeInitializeLoadType loadType { get; }
    }

    public static class JsonUtility
    {
        /// <summary>Reads the public fields, as JsonUtility does.</summary>
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }
}
