// Stand-in for the game client (System\L2.exe): appends its working directory to game-client.log there.
using System;
using System.IO;

internal static class GameClient
{
    private static void Main()
    {
        File.AppendAllText("game-client.log", Environment.CurrentDirectory + Environment.NewLine);
    }
}
