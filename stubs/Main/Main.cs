// Stand-in for the game client (MuS6Game/Main.exe), which is no part of this project: it writes the
// command line that the patcher gave it to connect.txt in its working folder, and prints it.
using System;
using System.IO;

static class GameClientStandIn
{
    static void Main(string[] args)
    {
        string line = string.Join(" ", args);
        File.WriteAllText("connect.txt", line);
        Console.WriteLine(line);
    }
}
