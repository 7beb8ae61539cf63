// The start program: the host game's part. It builds the level, loads the plug-in from
// BepInEx/plugins beside it (config in BepInEx/config), and reads commands from standard input.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static void Main()
        {
            string bepInEx = Path.Combine(AppContext.BaseDirectory, "BepInEx");
            using var session = new Session(Path.Combine(bepInEx, "plugins"), Path.Combine(bepInEx, "config"));
            Console.WriteLine("Level ready: You, Alice and Bob; Door, Cart, Vase, Statue, Chair, Medkit, Tool; Gnome, Brute, Hunter. Type 'help'.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("> " + line.Trim());
                string output = session.Run(line);
                if (output.Length > 0) Console.WriteLine(output);
            }
        }
    }
}
