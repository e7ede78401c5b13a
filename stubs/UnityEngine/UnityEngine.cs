// A plain stand-in for the Unity engine, which these machines lack: only the members that
// src/AppLauncher.cs and the engine's part in example/ use, each doing its work on local files.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class Object
    {
        bool m_destroyed;

        /// Marks the object destroyed; it then tests false.
        public static void Destroy(Object obj)
        {
            // Destroy takes effect at once in this stub, unlike Unity, which destroys the object
            // only after the current frame's update.
            obj.m_destroyed = true;
        }

        public static implicit operator bool(Object obj)
        {
            return obj != null && !obj.m_destroyed;
        }
    }

    public class GameObject : Object
    {
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.gameObject = this;
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class SerializeField : System.Attribute
    {
    }

    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class TooltipAttribute : System.Attribute
    {
        public readonly string tooltip;
        public TooltipAttribute(string tooltip)
        {
            this.tooltip = tooltip;
        }
    }

    /// Kept as key=value lines in a file under Application.persistentDataPath.
    public static class PlayerPrefs
    {
        static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); }
        }

        public static string GetString(string key)
        {
            string value;
            return Read().TryGetValue(key, out value) ? value : "";
        }

        public static void SetString(string key, string value)
        {
            Dictionary<string, string> prefs = Read();
            prefs[key] = value;
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pref in prefs)
            {
                lines.Add(pref.Key + "=" + pref.Value);
            }
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(FilePath, lines);
        }

        static Dictionary<string, string> Read()
        {
            Dictionary<string, string> prefs = new Dictionary<string, string>();
            if (File.Exists(FilePath))
            {
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int split = line.IndexOf('=');
                    if (split >= 0)
                    {
                        prefs[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                }
            }
            return prefs;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            System.Console.WriteLine(message);
        }
    }

    public enum RuntimePlatform
    {
        WindowsPlayer,
        WindowsEditor,
        Android,
        LinuxPlayer,
    }

    /// The player's folders lie beside the running program.
    public static class Application
    {
        public static RuntimePlatform platform
        {
            // This stub always reports LinuxPlayer, unlike Unity, which reports the platform
            // actually running.
            get { return RuntimePlatform.LinuxPlayer; }
        }

        public static string persistentDataPath
        {
            get { return Path.Combine(System.AppContext.BaseDirectory, "PersistentData"); }
        }

        public static string streamingAssetsPath
        {
            get { return Path.Combine(System.AppContext.BaseDirectory, "StreamingAssets"); }
        }
    }

    public enum ThreadPriority
    {
        Low,
        BelowNormal,
        Normal,
        High,
    }

    /// Reads the file that the url names, a plain path or a file: URL, at once.
    public class WWW : System.IDisposable
    {
        public ThreadPriority threadPriority { get; set; }
        public bool isDone { get; private set; }
        public byte[] bytes { get; private set; }
        public string error { get; private set; }

        public WWW(string url)
        {
            try
            {
                string path = url.StartsWith("file:") ? new System.Uri(url).LocalPath : url;
                bytes = File.ReadAllBytes(path);
            }
            catch (System.Exception e)
            {
                bytes = new byte[0];
                error = e.Message;
            }
            isDone = true;
        }

        public int bytesDownloaded
        {
            get { return bytes.Length; }
        }

        /// Holds no native buffer; lets go of the bytes read.
        public void Dispose()
        {
            bytes = null;
        }
    }
}
