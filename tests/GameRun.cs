using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// A temporary game folder in which the built host runs the plug-in as a player runs the game: voice
/// folders and files are laid out first, then the commands go in on standard input.
/// </summary>
public class GameRun
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "npc-voice-" + Guid.NewGuid().ToString("N"));
    public string Output = "";

    public string PluginFolder
    {
        get { return Path.Combine(Folder, "BepInEx", "plugins", "ErenshorNpcVoice"); }
    }

    public string ConfigFile
    {
        get { return Path.Combine(Folder, "BepInEx", "config", "com.github.Zennomex.erenshornpcvoice.cfg"); }
    }

    /// <summary>A voice folder holding the test tones under these clip names.</summary>
    public void AddVoices(string folder, params string[] clips)
    {
        string path = Directory.CreateDirectory(Path.Combine(PluginFolder, "Voices", folder)).FullName;
        for (int i = 0; i < clips.Length; i++)
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "tone" + (i % 2 + 1) + ".mp3"), Path.Combine(path, clips[i] + ".mp3"));
        }
    }

    public void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    public void Run(params string[] commands)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        start.ArgumentList.Add(Folder);
        using (Process host = Process.Start(start))
        {
            host.StandardInput.Write(string.Join("\n", commands) + "\n");
            host.StandardInput.Close();
            Output = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
        }
    }

    /// <summary>
    /// For each time this command ran, the sounds it made other than the game's silenced hail, as
    /// "Speaker: clip=NAME volume=… pitch=… spatial=… reverb=… echo=…".
    /// </summary>
    public List<string[]> Sounds(string command)
    {
        return Output.Split("\n> ").Where(section => section.Split('\n')[0] == command)
            .Select(section => section.Split('\n')
                .Where(line => line.StartsWith("[Sound] ") && !line.Contains("clip=SilentHailSound"))
                .Select(line => Regex.Replace(line.Substring(8), @" \([0-9.]+ s\)", "")).ToArray())
            .ToList();
    }
}
