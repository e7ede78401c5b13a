// The plainest game library that the launcher's defaults name.
using System.Reflection;

namespace Pro
{
    public class GameEntry
    {
        public void EnterGame(Assembly codeLib)
        {
            System.Console.WriteLine("EnterGame: " + codeLib.FullName);
        }
    }
}
