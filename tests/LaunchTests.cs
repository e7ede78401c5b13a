using System.IO;
using System.Reflection;
using CYBEVIK.GameAppLauncher.Example;
using UnityEngine;
using Xunit;

// The launches share the engine's folders, prefs and the console, so no tests run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CYBEVIK.GameAppLauncher.Tests
{
    public class LaunchTests
    {
        static readonly string Bundled = Application.streamingAssetsPath + "/LibGame.dll";
        static readonly string Cached = FileUtil.AbcPath + "/LibGame.dll";

        GameObject m_gameObject;
        string m_output;
        string m_messages;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with no prefs file and
        /// no bundled library.
        /// </summary>
        public LaunchTests()
        {
            foreach (string dir in new[] { Application.persistentDataPath, Application.streamingAssetsPath })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        /// Runs a new launcher through the engine's frame loop, with its serialized field set if named.
        void Launch(string field = null, string value = null)
        {
            m_gameObject = new GameObject();
            AppLauncher launcher = m_gameObject.AddComponent<AppLauncher>();
            if (field != null)
            {
                // The field is private, and only string fields can be set this way.
                typeof(AppLauncher).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(launcher, value);
            }
            // FileUtil.Message keeps growing across launches, so only the text added by this
            // launch is kept.
            int logged = FileUtil.Message.Length;
            TextWriter console = System.Console.Out;
            StringWriter output = new StringWriter();
            System.Console.SetOut(output);
            try
            {
                Engine.Run(launcher);
            }
            finally
            {
                // The console is restored even when the launch throws, as it does in
                // AnEntryThatThrowsStillDestroysTheLauncher.
                System.Console.SetOut(console);
            }
            m_output = output.ToString();
            m_messages = FileUtil.Message.Substring(logged);
        }

        int Entries()
        {
            // Split gives one more piece than there are matches.
            return m_output.Split("EnterGame: LibGame, Version=").Length - 1;
        }

        [Fact]
        public void LaunchEntersTheBundledLibraryOnceAndCachesIt()
        {
            Engine.Bundle(Engine.SampleLibrary);
            Launch();
            Assert.Equal(1, Entries());
            // This uses the implicit bool, which is false once the launcher's object is destroyed
            // after a successful entry.
            Assert.False(m_gameObject);
            Assert.Equal(File.ReadAllBytes(Bundled), File.ReadAllBytes(Cached));
        }

        [Fact]
        public void SameVersionStartsFromTheCacheAndAChangedVersionWipesIt()
        {
            Engine.Bundle(Engine.SampleLibrary);
            Launch();
            // With the bundled copy gone, the next entry can only come from the cache.
            File.Delete(Bundled);
            Launch();
            Assert.Equal(1, Entries());
            Assert.Contains("Launcher loaded Data (LibGame.dll) size:", m_output);

            // The bundled copy is already deleted, so once the changed version wipes the cache,
            // nothing is left to load.
            Launch("m_current_version", "1.0.1");
            Assert.Equal(0, Entries());
            Assert.Contains("启动代码库未能找到", m_messages);
            Assert.False(File.Exists(Cached));
        }

        [Fact]
        public void ACorruptCacheIsClearedSoTheNextStartReadsTheBundledLibrary()
        {
            Engine.Bundle(Engine.SampleLibrary);
            Launch();
            // Cutting the cache to 1000 bytes corrupts it. That launch fails, and the launch after
            // it reads the bundled copy again.
            File.WriteAllBytes(Cached, File.ReadAllBytes(Cached)[..1000]);
            Launch();
            Assert.Equal(0, Entries());
            Assert.Contains("启动代码库加载失败", m_messages);
            Launch();
            Assert.Equal(1, Entries());
        }

        [Fact]
        public void AnEntryThatThrowsStillDestroysTheLauncher()
        {
            // The test assembly itself is bundled, so that ThrowingEntry can serve as the entry
            // class.
            Engine.Bundle(typeof(ThrowingEntry).Assembly.Location);
            // The entry's exception arrives wrapped in a TargetInvocationException, as a reflected
            // call wraps it.
            Assert.Throws<TargetInvocationException>(() => Launch("m_str_entryClass", typeof(ThrowingEntry).FullName));
            Assert.False(m_gameObject);
        }

        [Theory]
        [InlineData(false, null, null, "启动代码库未能找到")]
        [InlineData(true, "m_str_entryClass", "Pro.Missing", "启动入口类[Pro.Missing]加载失败")]
        [InlineData(true, "m_str_entryMethod", "Missing", "入口函数加载失败")]
        public void FailuresAreLoggedAndEnterNothing(bool bundled, string field, string value, string logged)
        {
            if (bundled)
            {
                Engine.Bundle(Engine.SampleLibrary);
            }
            Launch(field, value);
            Assert.Contains(logged, m_messages);
            Assert.Equal(0, Entries());
            // After a failed launch the launcher's object stays alive.
            Assert.True(m_gameObject);
        }
    }

    /// An entry class whose entry method fails.
    public class ThrowingEntry
    {
        public void EnterGame(Assembly codeLib)
        {
            throw new System.InvalidOperationException(codeLib.FullName);
        }
    }
}
