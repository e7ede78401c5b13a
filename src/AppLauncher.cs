/*
 * Loads a game code library as an assembly at startup and hands control to an entry method inside
 * it. AppLauncher's Start coroutine asks a FileRecord for the library bytes. The record tries the
 * cache folder under persistentDataPath first and then StreamingAssets, copying what it found
 * there into the cache. Start XORs the bytes with DecodeBinary, loads them with Assembly.Load, and
 * resolves the entry type and method by their serialized names. Update waits for both, creates an
 * instance, invokes the method with the Assembly as its only argument, and destroys the launcher
 * object, while FileUtil supplies path, file and logging helpers.
 */
using UnityEngine;
using System.Collections;
using System.Reflection;

namespace CYBEVIK.GameAppLauncher
{
    /// <summary>
    /// Unity component whose three serialized strings choose the entry type, the public method
    /// looked up on it, and the version kept in PlayerPrefs to decide when the cache is cleared.
    /// </summary>
    public class AppLauncher : MonoBehaviour
    {

        [SerializeField]
        [Tooltip("入口类名称")]
        string m_str_entryClass = "Pro.GameEntry";
        [SerializeField]
        [Tooltip("入口函数名称")]
        string m_str_entryMethod = "EnterGame";
        [SerializeField]
        [Tooltip("启动器版本")]
        string m_current_version = "1.0.0";

        /// <summary>
        /// These three are set step by step in Start and read in Update, which acts only once the
        /// entry class and method are both non-null.
        /// </summary>
        private Assembly m_codeLib;
        private System.Type m_entryClass;
        private MethodInfo m_entryMethod;
        /// <summary>
        /// Holds the library bytes until Update releases them just before the entry method is
        /// invoked.
        /// </summary>
        FileRecord m_libData;

        /// <summary>
        /// Runs as a coroutine that yields once per step of the file read, and returns at once if
        /// all three reflection fields are already set.
        /// </summary>
        IEnumerator Start()
        {
            if (m_codeLib != null && m_entryClass != null && m_entryMethod != null)
                yield break;
            // PlayerPrefs.GetString returns an empty string when the key is missing, so the first
            // run also differs from m_current_version and clears the cache, as does any other
            // stored version.
            string old_version = PlayerPrefs.GetString("LauncherVersion");
            if (old_version == null || (!old_version.Equals(m_current_version)))
            {
                PlayerPrefs.SetString("LauncherVersion", m_current_version);
                FileUtil.ClearABC();
            }

            m_libData = new FileRecord("LibGame.dll");
            // The nested coroutine is stepped by hand with MoveNext, yielding null each time, so
            // Start waits for the whole read without starting a second coroutine.
            IEnumerator loadProcess = m_libData.loadFromSdOrSa();
            while (loadProcess.MoveNext())
            {
                yield return null;
            }
            if (m_libData.Data == null)
            {
                FileUtil.LogMessage("启动代码库未能找到");
                yield break;
            }
            // The bytes were already written to the cache by loadFromSdOrSa, so the cached file
            // keeps the undecoded form. DecodeBinary overwrites m_libData.Data in place, so it
            // holds decoded bytes from here on. A library that fails to load clears the cache, so
            // the next start reads the bundled files again.
            try
            {
                m_codeLib = Assembly.Load(FileUtil.DecodeBinary(m_libData.Data));
            }
            catch (System.Exception)
            {
                m_codeLib = null;
            }
            if (m_codeLib == null)
            {
                FileUtil.ClearABC();
                FileUtil.LogMessage("启动代码库加载失败");
                yield break;
            }
            // GetType needs the namespace-qualified name, such as the default Pro.GameEntry, and
            // returns null rather than throwing when the type is absent.
            m_entryClass = m_codeLib.GetType(m_str_entryClass);
            if (m_entryClass == null)
            {
                FileUtil.LogMessage("启动入口类[" + m_str_entryClass + "]加载失败");
                yield break;
            }
            // GetMethod by name alone finds only public methods, static or instance.
            m_entryMethod = m_entryClass.GetMethod(m_str_entryMethod);
            if (m_entryMethod == null)
            {
                FileUtil.LogMessage("入口函数加载失败");
                yield break;
            }
            FileUtil.LogMessage("入口函数加载成功");
        }

        /// <summary>
        /// Polls every frame until Start has resolved the entry class and method.
        /// </summary>
        void Update()
        {
            if (m_entryClass != null && m_entryMethod != null)
            {
                // When this returns null, nothing is released or invoked and the next frame tries
                // again.
                object entryObj = m_codeLib.CreateInstance(m_entryClass.FullName);

                if (entryObj != null)
                {
                    if (m_libData != null)
                    {
                        // Dropping the array here lets the library bytes be collected once control
                        // passes to the entry method.
                        m_libData.Data = null;
                        m_libData = null;
                    }
                    // The entry method must take one parameter that accepts an Assembly; for an
                    // instance method entryObj is the target, and for a static one Invoke ignores
                    // it.
                    object[] loadParam = new object[1] { m_codeLib };
                    // Destroying the launcher object stops Update, so the entry method runs only
                    // once, even when it throws.
                    try
                    {
                        m_entryMethod.Invoke(entryObj, loadParam);
                    }
                    finally
                    {
                        Destroy(this.gameObject);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds one file's relative path and its bytes; FileUtil's readers fill Data, and the owner
    /// may replace or clear it, as Start and Update do.
    /// </summary>
    public class FileRecord
    {
        public string m_filePath;
        private byte[] m_loadedData;
        public FileRecord(string filePath)
        {
            m_filePath = filePath;
        }
        /// 获得加载数据
        public byte[] Data
        {
            get { return m_loadedData; }
            set { m_loadedData = value; }
        }
        /// 加载数据
        public IEnumerator loadFromSdOrSa()
        {
            if (m_loadedData != null)
                yield break;
            IEnumerator readingProcess = FileUtil.ReadFromABC(m_filePath, this);
            // ReadFromABC returns null when the cached file does not exist, so a null here skips
            // straight to the bundled copy.
            if (readingProcess != null)
            {
                while (readingProcess.MoveNext())
                {
                    yield return null;
                }
            }
            if (m_loadedData != null)
            {
                Debug.LogWarning("Launcher loaded Data (" + m_filePath + ") size:" + m_loadedData.Length);
                yield break;
            }

            readingProcess = FileUtil.ReadStreamingAssets(m_filePath, this);
            if (readingProcess != null)
            {
                while (readingProcess.MoveNext())
                {
                    yield return null;
                }
            }
            if (m_loadedData != null)
            {
                // The write result is not checked; a failed write only logs, and the bytes are
                // still used for this run.
                FileUtil.WriteToABC(m_filePath, m_loadedData);
            }
        }
    }

    public class FileUtil
    {
        static string m_message = string.Empty;
        /// <summary>
        /// Existence is checked with the plain file path, but the read goes through WWW with the
        /// protocol-prefixed one.
        /// </summary>
        public static IEnumerator ReadFromABC(string path, FileRecord record)
        {
            string real_path = getAbcPath(path, false);

            if (System.IO.File.Exists(real_path))
            {
                return ReadWWW(getAbcPath(path, true), record);
            }
            LogMessage("File not exist:" + real_path);
            return null;
        }
        public static bool WriteToABC(string path, byte[] data)
        {
            MakeDir(AbcPath);
            string real_path = getAbcPath(path, false);
            return WriteFile(real_path, data);
        }
        /// <summary>
        /// Deletes the whole cache folder recursively and recreates it empty; any failure is logged
        /// and swallowed.
        /// </summary>
        public static void ClearABC()
        {
            string path = AbcPath;
            try
            {
                if (System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.Delete(path, true);
                }
                System.IO.Directory.CreateDirectory(path);
            }
            catch (System.Exception)
            {
                LogMessage("Error when create folder:" + path);
            }
        }
        public static IEnumerator ReadStreamingAssets(string path, FileRecord record)
        {
            return ReadWWW(getStreamingAssetsPath(path), record);
        }
        /// <summary>
        /// Fills record.Data only when some bytes arrived; an error without bytes is logged and
        /// Data stays unchanged, which callers read as not found.
        /// </summary>
        public static IEnumerator ReadWWW(string path, FileRecord record)
        {
            WWW www = new WWW(path);
            www.threadPriority = ThreadPriority.High;
            yield return www;
            while (!www.isDone)
            {
                yield return null;
            }
            if (www.bytesDownloaded > 0)
            {
                record.Data = www.bytes;
            }
            else if (!string.IsNullOrEmpty(www.error))
            {
                LogMessage("ERR:" + www.error);
            }
            www.Dispose();
        }
        /// <summary>
        /// Creates the parent folder first, and FileMode.Create truncates an existing file. Returns
        /// false for null data or for any write exception, logging the latter.
        /// </summary>
        private static bool WriteFile(string path, byte[] data)
        {
            if (data == null)
            {
                return false;
            }
            string dir = System.IO.Path.GetDirectoryName(path);
            MakeDir(dir);
            System.IO.FileStream file = null;
            bool b_ok = true;
            try
            {
                file = new System.IO.FileStream(path, System.IO.FileMode.Create);
                file.Write(data, 0, data.Length);
                file.Flush();
            }
            catch (System.Exception error)
            {
                LogMessage("WriteToLoal:" + path + error.Message);
                b_ok = false;
            }
            finally
            {
                if (file != null)
                {
                    file.Close();
                    file.Dispose();
                    file = null;
                }
            }
            return b_ok;
        }
        public static void MakeDir(string dir)
        {
            try
            {
                if (System.IO.Directory.Exists(dir) == false)
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
            }
            catch (System.Exception)
            {
                LogMessage("Error when create folder:" + dir);
            }
        }

        /// <summary>
        /// Reads the whole stream into a new array. When Length is available the array is sized to
        /// it; a stream that throws on Length is read in 1024-byte chunks through a MemoryStream. A
        /// null stream gives null, and a read error gives the partly filled array in the sized
        /// branch or null in the chunked one.
        /// </summary>
        public static byte[] ReadFully(System.IO.Stream s)
        {
            if (s == null)
                return null;

            int rs = 0;
            try
            {
                rs = (int)s.Length;
            }
            catch (System.Exception)
            {
                rs = -1;
            }
            int r = 0;
            byte[] resbuffer = null;
            if (rs >= 0)
            {
                resbuffer = new byte[rs];
                int left = rs;
                try
                {
                    // Reading stops early when the stream ends, as one not read from its start does.
                    while (left > 0 && (r = s.Read(resbuffer, rs - left, left)) > 0)
                    {
                        left -= r;
                    }
                }
                catch (System.Exception error)
                {
                    LogMessage("loadLoalStream:" + error.Message);
                }
            }
            else
            {
                byte[] buffer = new byte[1024];
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                {
                    try
                    {
                        while ((r = s.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            ms.Write(buffer, 0, r);
                        }
                        resbuffer = ms.ToArray();
                    }
                    catch (System.Exception error)
                    {
                        LogMessage("loadLoalStream:" + error.Message);
                    }
                    finally
                    {
                        buffer = null;
                    }
                }
            }
            return resbuffer;
        }
        /// <summary>
        /// Abc路径
        /// </summary>
        public static string getAbcPath(string path, bool withProtocol = true)
        {
            string pre = string.Empty;

            if (withProtocol)
            {
                if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
                {
                    pre = "file:///";
                }
                else if (Application.platform == RuntimePlatform.Android)
                {
                    pre = "file:///";
                }
            }
            return pre + AbcPath + "/" + path;
        }
        /// <summary>
        /// Abc路径
        /// </summary>
        public static string AbcPath
        {
            get { return Application.persistentDataPath+"/abc"; }
        }
        /// <summary>
        /// ASSET PATH
        /// </summary>
        public static string getStreamingAssetsPath(string path)
        {
            string pre = string.Empty;

            if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
            {
                pre = "file:///";
            }
            else if (Application.platform == RuntimePlatform.Android)
            {

            }
            return pre + Application.streamingAssetsPath + "/" + path;
        }
        /// <summary>
        /// XORs each byte in place with the key's four bytes in BitConverter order, cycling every
        /// four bytes, and returns the same array, so applying it twice restores the input. For
        /// example, the byte at index 5 uses key byte 5 % 4 = 1.
        /// </summary>
        public static byte[] DecodeBinary(byte[] allBytes, int password = 20188888)
        {
            if (allBytes == null)
            {
                return null;
            }
            byte[] passwords = System.BitConverter.GetBytes(password);
            int idx = 0;
            for (int i = 0; i < allBytes.Length; i++)
            {
                allBytes[i] = (byte)(allBytes[i] ^ passwords[idx]);
                idx = (idx + 1) % passwords.Length;
            }
            return allBytes;
        }
        /// <summary>
        /// Messages build up in the static string for the whole session, each ending in a newline,
        /// and Message returns them all.
        /// </summary>
        public static void LogMessage(string message)
        {
            m_message += (message + "\n");
            Debug.LogWarning(message);
        }
        public static string Message
        {
            get { return m_message; }
        }
    }
}
