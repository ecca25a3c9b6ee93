// Stand-in for the launcher's Inno Setup installer (not rebuilt): it records the arguments it was started with in
// a file beside itself (<name>.args.txt) and exits.
using System;
using System.IO;

static class Installer
{
    /// <summary>
    /// Installs nothing, unlike a real Inno Setup installer.
    /// </summary>
    static void Main(string[] args)
    {
        string self = typeof(Installer).Assembly.Location;
        File.WriteAllText(self + ".args.txt", string.Join(" ", args) + Environment.NewLine);
        Console.WriteLine("instalador de prueba: " + string.Join(" ", args));
    }
}
