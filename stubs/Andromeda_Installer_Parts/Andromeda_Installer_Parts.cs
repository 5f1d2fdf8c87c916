// Stand-in for the game's installer Andromeda_Installer_Parts.exe, which the package carries
// and the setup starts; the real one can't be had here. It prints where it runs and what lies beside it.
using System;
using System.IO;
using System.Linq;

namespace AndromedaInstallerStub
{
    class Program
    {
        static int Main()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var files = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f);
            Console.WriteLine("Andromeda_Installer_Parts stand-in in " + dir + ": " + string.Join(", ", files));
            return 0;
        }
    }
}
