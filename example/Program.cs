/*
 * The start: loads the mod into the example's world and runs one typed command a line from
 * standard input. The end of input quits the game as "quit" does.
 */
using System;

namespace QuantumStorage.Example;

internal static class Program
{
    private static void Main()
    {
        World world = new World();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Commands read from a file are echoed, so the output reads as a session.
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            if (!world.Run(line)) return;
        }
        world.Run("quit");
    }
}
