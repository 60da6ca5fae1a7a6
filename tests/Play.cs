/*
 * Builds a one-off map from JSON room strings and loads the mod from the nearest folder above the
 * test binary that holds everest.yaml. Tests then drive the map with text commands and inspect its
 * entities. The constructor clears recorded sounds and dialogue so each test sees only its own.
 * Parallel runs are off because all tests share the static host and recorders.
 */
using System;
using System.IO;
using System.Linq;
using Celeste;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardaRio.Tests;

/// <summary>Loads the mod through its everest.yaml and plays a map in-process, through the host's own commands.</summary>
public sealed class Play : IDisposable
{
    public static readonly string Root = FindRoot();

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "everest.yaml"))) dir = dir.Parent;
        return dir.FullName;
    }

    public Level Level => Host.Level;

    /// <summary>Rooms are JSON room objects; the map's other fields are given as JSON members.</summary>
    public Play(string rooms, string map = "\"SID\": \"test\"")
    {
        Audio.Played.Clear();
        Textbox.Said.Clear();
        Host.LoadMod(Root);
        Host.Start($"{{{map}, \"Rooms\": [{rooms}]}}");
    }

    /// <summary>
    /// Each room gets a player at (40, 160) on a 24 px floor spanning its 320 px width; other
    /// entities follow after a comma only if given.
    /// </summary>
    public static string Room(string name, string entities, int x = 0, int y = 0, string triggers = "") =>
        $"{{\"Name\": \"{name}\", \"X\": {x}, \"Y\": {y}, \"Width\": 320, \"Height\": 184, \"Entities\": [" +
        "{\"Name\": \"player\", \"X\": 40, \"Y\": 160}, {\"Name\": \"solid\", \"X\": 0, \"Y\": 160, \"Width\": 320, \"Height\": 24}" +
        (entities.Length > 0 ? ", " + entities : "") + $"], \"Triggers\": [{triggers}]}}";

    /// <summary>
    /// Each line runs as one command, and their outputs are joined in order.
    /// </summary>
    public string Run(string commands) => string.Concat(commands.Split('\n').Select(Host.Command));

    public T Get<T>() where T : Monocle.Entity => Level.Entities.OfType<T>().FirstOrDefault();

    public void Dispose() => Host.Stop();
}
