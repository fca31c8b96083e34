/*
 * Base of the tests: each runs the example's world, as the example starts it, in a working folder
 * of its own, so UserData is fresh, and reads what the mod, the game and the host print. The mod
 * and the stand-ins keep static state, so tests run one at a time.
 */
using System;
using System.IO;
using QuantumStorage.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuantumStorage.Tests;

public abstract class HostTest : IDisposable
{
    protected const string RecordPath = "UserData/QuantumStorage/bags_Slot_1.txt";

    private readonly string _cwd = Directory.GetCurrentDirectory();

    private readonly TextWriter _console = Console.Out;

    private readonly StringWriter _out = new StringWriter();

    private World _world;

    protected HostTest()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("quantum-storage-").FullName);
        Console.SetOut(_out);
    }

    /// <summary>Starts the world on first use, then runs the commands and returns what they printed.</summary>
    internal string Run(params string[] commands)
    {
        int from = _out.GetStringBuilder().Length;
        _world ??= new World();
        foreach (string command in commands)
        {
            _world.Run(command);
        }
        return _out.ToString().Substring(from);
    }

    /// <summary>Enters Slot_1 at Bagman I and buys the backpack.</summary>
    internal string Bought()
    {
        return Run("load Slot_1 2026-03-01", "rank Bagman 1", "wait 2", "buy");
    }

    /// <summary>Quits the game; the next Run starts it again.</summary>
    internal void Restart()
    {
        Run("quit");
        _world = null;
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        string dir = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(_cwd);
        Directory.Delete(dir, true);
    }
}
