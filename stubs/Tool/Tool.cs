// Stand-in for the helper programs the add-in ships or launches (SytavioTools.exe,
// AzimuthCompass.exe, TelecomTools.exe, tablegis.exe, SytavioFileTools.exe, str2lonlat.exe,
// tablegis_updater.exe) and for the user's omap.exe: the build copies this one program under
// each of those names. It appends its own path and its arguments to %TEMP%\tablegis_tools.log
// as one line, prints that line and exits 0.
using System;
using System.IO;
using System.Reflection;

namespace Tool
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string line = Assembly.GetEntryAssembly().Location + (args.Length > 0 ? " " + string.Join(" ", args) : "");
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "tablegis_tools.log"), line + Environment.NewLine);
            Console.WriteLine(line);
            return 0;
        }
    }
}
