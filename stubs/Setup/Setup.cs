// Stand-in for the vendor's installer, which cannot be had here: it only records that it was started.
using System;
using System.IO;

internal static class Setup
{
    private static void Main()
    {
        // The log is written beside the executable, so that whoever started it can find it there.
        string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.log");
        File.WriteAllText(logPath, "Setup.exe ran.\n");
    }
}
