// Does the engine's part for AppLauncher: bundles a game library as a game's build would, then runs
// the launcher frame by frame.
using System.Collections;
using System.IO;
using UnityEngine;

namespace CYBEVIK.GameAppLauncher.Example
{
    public static class Engine
    {
        /// The sample game library, built beside this program.
        public static string SampleLibrary
        {
            get { return Path.Combine(System.AppContext.BaseDirectory, "LibGame.dll"); }
        }

        /// Bundles the game library that the first argument names, or else the sample, and launches it.
        public static void Main(string[] args)
        {
            Bundle(args.Length > 0 ? args[0] : SampleLibrary);
            Run(new GameObject().AddComponent<AppLauncher>());
        }

        /// Writes the library, encoded, to StreamingAssets/LibGame.dll.
        public static void Bundle(string libraryFile)
        {
            FileUtil.MakeDir(Application.streamingAssetsPath);
            File.WriteAllBytes(Application.streamingAssetsPath + "/LibGame.dll", FileUtil.DecodeBinary(File.ReadAllBytes(libraryFile)));
        }

        /// Steps the launcher's Start coroutine and calls its Update once a frame, in the engine's
        /// order, until the launcher has destroyed its object or Start has ended without that.
        public static void Run(AppLauncher launcher)
        {
            IEnumerator start = ((System.Func<IEnumerator>)System.Delegate.CreateDelegate(typeof(System.Func<IEnumerator>), launcher, "Start"))();
            System.Action update = (System.Action)System.Delegate.CreateDelegate(typeof(System.Action), launcher, "Update");
            bool starting = true;
            do
            {
                starting = start.MoveNext();
                update();
            }
            while (starting && launcher.gameObject);
        }
    }
}
