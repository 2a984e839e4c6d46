// Starts the game stand-in as a dedicated server (or, with --hosted, as a hosted game whose local
// player "host" stands at 0,0,0), loads the plug-in from ./BepInEx's point of view and reads one
// command a line from standard input (see README).
using System;
using System.IO;

public static class Program
{
    public static void Main(string[] args)
    {
        bool hosted = Array.IndexOf(args, "--hosted") >= 0;
        using var host = new Host(hosted, Path.Combine(Environment.CurrentDirectory, "BepInEx"));
        Console.WriteLine(hosted ? "hosted game started; local player host at (0, 0, 0)" : "dedicated server started");
        for (string line; (line = Console.ReadLine()) != null;)
        {
            Console.WriteLine("> " + line);
            host.Execute(line);
        }
    }
}
