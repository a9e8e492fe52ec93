/*
 * Stand-in for the RenvoMex installer and for the game, which cannot be had here. stubs/serve
 * builds it with mcs and ships it as RenvoMex-Setup-X.Y.Z.exe and as RenvoMex.exe inside the zip.
 * It records in its working folder that it ran, one line per run in ran.log, and exits 0.
 */
using System;
using System.IO;

internal static class StandIn
{
    private static int Main(string[] args)
    {
        File.AppendAllText("ran.log", Path.GetFileName(Environment.GetCommandLineArgs()[0]) + Environment.NewLine);
        return 0;
    }
}
