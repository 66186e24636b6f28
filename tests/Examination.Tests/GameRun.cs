/*
 * Runs Game.dll from the test output folder as a child dotnet process, each time in a new
 * temporary folder. Play creates the folder, lets the prepare callback write files into it, saves
 * the script as script.txt and returns the standard output followed by the standard error. Write,
 * Sound, Read and After are helpers that fill that folder beforehand or read results afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Examination.Tests;

// Runs the built stand-in game as a process in a fresh game folder with a command script.
public sealed class GameRun
{
    public string Dir { get; private init; }
    public string Output { get; private init; }

    public static GameRun Play(string script, Action<string> prepare = null)
    {
        var dir = Path.Combine(Path.GetTempPath(), "exam-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        prepare?.Invoke(dir);
        File.WriteAllText(Path.Combine(dir, "script.txt"), script);
        var psi = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Game.dll")}\" script.txt")
        {
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi);
        // Standard error is read in the background while standard output is read to the end. This
        // keeps a full error pipe from stalling the game while this method waits on its output.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return new GameRun { Dir = dir, Output = output + err.Result };
    }

    public string Read(string relative) => File.ReadAllText(Path.Combine(Dir, relative));

    // The output after the first line that contains marker.
    public string After(string marker)
    {
        int i = Output.IndexOf(marker, StringComparison.Ordinal);
        return i < 0 ? "" : Output.Substring(i + marker.Length);
    }

    // A silent 8-bit mono WAV of that length in UserData/Examination/sounds.
    public static void Sound(string dir, string name, float seconds)
    {
        var path = Path.Combine(dir, "UserData/Examination/sounds", name + ".wav");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The byte count is seconds times 8000, truncated by the cast: 0.5 s gives 4000 zero
        // bytes.
        File.WriteAllBytes(path, SoundTests.Wav(1, 8000, 8, new byte[(int)(seconds * 8000)]));
    }

    public static void Write(string dir, string relative, string text)
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }
}
