/*
 * Runs the stand-in game as a player does: a fresh game folder with the mods and the stand-in
 * bundle, the player's commands on standard input, and what the player sees (the log and screen
 * on standard output, the files in UserData/DynamicSnow) read back.
 */
using System.Diagnostics;
using System.Reflection;

namespace Snow.Tests;

internal sealed class Park
{
    private static readonly string Build = typeof(Park).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "GameFolder").Value;

    internal string Folder { get; } = Directory.CreateTempSubdirectory("park").FullName;
    internal string Data => Path.Combine(Folder, "UserData", "DynamicSnow");

    /// <summary>A game folder holding the named mods (both by default) and the stand-in bundle.</summary>
    internal Park(params string[] mods)
    {
        Directory.CreateDirectory(Path.Combine(Folder, "Mods"));
        Directory.CreateDirectory(Data);
        foreach (var mod in mods.Length > 0 ? mods : ["DynamicSnow", "PinballSnow"])
            File.Copy(Path.Combine(Build, "Mods", mod + ".dll"), Path.Combine(Folder, "Mods", mod + ".dll"));
        File.Copy(Path.Combine(Build, "UserData", "DynamicSnow", "dynamicsnow_shaders"), Path.Combine(Data, "dynamicsnow_shaders"));
    }

    /// <summary>Plays the commands, one a line, and returns everything the game printed.</summary>
    internal string Play(params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Build, "Game.dll"));
        start.ArgumentList.Add(Folder);
        using var game = Process.Start(start)!;
        var output = game.StandardOutput.ReadToEndAsync();
        var errors = game.StandardError.ReadToEndAsync();
        game.StandardInput.Write(string.Join("\n", commands) + "\n");
        game.StandardInput.Close();
        Assert.True(game.WaitForExit(120_000), "the game did not end");
        Assert.Equal("", errors.Result);
        return output.Result;
    }

    internal string Read(string file) => File.ReadAllText(Path.Combine(Data, file));
    internal void Write(string file, string text) => File.WriteAllText(Path.Combine(Data, file), text);
}
