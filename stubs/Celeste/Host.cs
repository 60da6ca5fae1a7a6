// The stand-in executable that plays the part of the game with Everest: it loads a mod through its
// everest.yaml, starts a map file (the stand-in's own JSON form) at its first room, and reads
// commands, one a line, from standard input. The tests drive the same Host in-process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public static class Host
    {
        private static EverestModule mod;
        private static int soundsSeen, saidSeen;

        public static Level Level => Engine.Scene as Level;

        public static void Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("usage: Celeste <mod folder> <map.json>"); Environment.Exit(2); }
            LoadMod(args[0]);
            Start(File.ReadAllText(args[1]));
            // The game's buttons register as Input is first read; `press` may come before that.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Input).TypeHandle);
            string line;
            while ((line = Console.In.ReadLine()) != null) Console.Out.Write(Command(line));
            Stop();
        }

        public static EverestModule LoadMod(string folder) => mod ??= Everest.LoadMod(folder);

        public static void Stop()
        {
            Engine.Scene?.End();
            Engine.Scene = null;
            Everest.UnloadAll();
            mod = null;
            Logger.Log(LogLevel.Info, "core", $"unloaded; hooks left: {MonoMod.HookRegistry.Installed.Count}");
        }

        /// <summary>Starts a map: a session for each module, the map data processors, the level loader, the first room.</summary>
        public static Level Start(string mapJson)
        {
            using var doc = JsonDocument.Parse(mapJson);
            JsonElement map = doc.RootElement;
            var session = new Session();
            session.Area.SID = Str(map, "SID", "map");
            session.Area.Mode = Enum.Parse<AreaMode>(Str(map, "Mode", "Normal"), true);
            session.MapData.Wipe = Str(map, "Wipe", null);
            if (map.TryGetProperty("Flags", out var flags)) foreach (var f in flags.EnumerateArray()) session.SetFlag(f.GetString());
            foreach (JsonElement room in map.GetProperty("Rooms").EnumerateArray())
            {
                var data = new LevelData
                {
                    Name = Str(room, "Name", "a_00"),
                    Bounds = new Rectangle(Int(room, "X"), Int(room, "Y"), Int(room, "Width", 320), Int(room, "Height", 184)),
                };
                data.Entities = Items(room, "Entities", data);
                data.Triggers = Items(room, "Triggers", data);
                session.MapData.Levels.Add(data);
            }
            session.Level = session.MapData.Levels[0].Name;
            var area = new AreaData { SID = session.Area.SID };
            foreach (var module in Everest.Modules)
            {
                if (module.SessionType != null) module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);
                var fixup = new MapDataFixup { AreaData = area };
                module.PrepareMapDataProcessors(fixup);
                // Everest calls a processor's handlers for matching elements while decoding the
                // map. Here the dictionary from Init is dropped, so no handler ever runs.
                foreach (var p in fixup.Processors) { p.Reset(); p.Init(); p.End(); }
            }
            var loader = new LevelLoader(session);
            loader.Start();
            Level level = loader.Level;
            level.AreaData = area;
            Engine.Scene = level;
            level.Begin();
            soundsSeen = Audio.Played.Count;
            saidSeen = Textbox.Said.Count;
            return level;
        }

        private static string Str(JsonElement e, string key, string def) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : def;
        private static int Int(JsonElement e, string key, int def = 0) => e.TryGetProperty(key, out var v) ? (int)v.GetDouble() : def;

        private static List<EntityData> Items(JsonElement room, string key, LevelData level)
        {
            var list = new List<EntityData>();
            if (!room.TryGetProperty(key, out var items)) return list;
            foreach (var e in items.EnumerateArray())
            {
                var data = new EntityData
                {
                    Name = Str(e, "Name", ""), ID = Int(e, "ID"), Level = level,
                    Position = new Vector2(Int(e, "X"), Int(e, "Y")), Width = Int(e, "Width"), Height = Int(e, "Height"),
                };
                if (e.TryGetProperty("Nodes", out var nodes))
                    data.Nodes = nodes.EnumerateArray().Select(n => new Vector2((float)n[0].GetDouble(), (float)n[1].GetDouble())).ToArray();
                if (e.TryGetProperty("Attributes", out var attrs))
                    foreach (var a in attrs.EnumerateObject())
                        data.Values[a.Name] = a.Value.ValueKind switch
                        {
                            JsonValueKind.True => true,
                            JsonValueKind.False => false,
                            JsonValueKind.Number => a.Value.TryGetInt32(out int i) ? i : a.Value.GetDouble(),
                            _ => a.Value.ToString(),
                        };
                list.Add(data);
            }
            return list;
        }

        private static VirtualButton Button(string name) => MInput.Buttons.FirstOrDefault(b => b.Name == name) ?? throw new ArgumentException($"no button {name}");

        /// <summary>Runs one command and returns what it prints.</summary>
        public static string Command(string line)
        {
            int hash = line.IndexOf('#');
            string[] w = (hash >= 0 ? line[..hash] : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            var mouse = MInput.Mouse;
            switch (w[0])
            {
                case "frames": for (int i = int.Parse(w[1]); i > 0; i--) Engine.Step(); break;
                case "mouse": mouse.Position = new Vector2(float.Parse(w[1]), float.Parse(w[2])); break;
                case "click": SetMouse(w[1], true); Engine.Step(); SetMouse(w[1], false); break;
                case "hold" when w[1] is "left" or "right": SetMouse(w[1], true); break;
                case "release" when w[1] is "left" or "right": SetMouse(w[1], false); break;
                case "press": Button(w[1]).Check = true; Engine.Step(); Button(w[1]).Check = false; break;
                case "hold": Button(w[1]).Check = true; break;
                case "release": Button(w[1]).Check = false; break;
                case "aim": Input.Aim.Value = new Vector2(float.Parse(w[1]), float.Parse(w[2])); break;
                case "player":
                    if (Level.Tracker.GetEntity<Player>() is { } p)
                    {
                        p.Position = Level.Session.LevelData.Position + new Vector2(float.Parse(w[1]), float.Parse(w[2]));
                        p.Speed = Vector2.Zero;
                    }
                    break;
                case "skip": Level.SkipCutscene(); break;
                case "screen": return string.Concat(DrawLog.Lines().Select(l => l + "\n"));
                case "state": return State();
                default: return $"unknown command: {w[0]}\n";
            }
            return "";
        }

        private static void SetMouse(string button, bool down)
        {
            if (button == "left") MInput.Mouse.CheckLeftButton = down;
            else MInput.Mouse.CheckRightButton = down;
        }

        private static string State()
        {
            var o = new System.Text.StringBuilder();
            Level level = Level;
            Player p = level.Tracker.GetEntity<Player>();
            o.AppendLine($"room: {level.Session.Level}{(level.Completed ? " (area complete)" : "")}");
            o.AppendLine(p == null ? "player: none" : $"player: {p.Position - level.Session.LevelData.Position} state {p.StateMachine.State} dead {p.Dead}");
            o.AppendLine($"flags: {string.Join(", ", level.Session.Flags)}");
            o.AppendLine($"counters: {string.Join(", ", level.Session.Counters.Select(c => $"{c.Key}={c.Value}"))}");
            o.AppendLine($"sounds: {string.Join(", ", Audio.Played.Skip(soundsSeen))}");
            o.AppendLine($"said: {string.Join(", ", Textbox.Said.Skip(saidSeen))}");
            o.AppendLine($"music: {string.Join(", ", Audio.MusicParams.Select(m => $"{m.Key}={m.Value}"))}");
            o.AppendLine($"hooks: {string.Join(", ", MonoMod.HookRegistry.Installed)}");
            foreach (var m in Everest.Modules) if (m.StateLine is { } line) o.AppendLine(line);
            soundsSeen = Audio.Played.Count;
            saidSeen = Textbox.Said.Count;
            foreach (Entity e in level.Entities) o.AppendLine($"  {e.GetType().Name} @ {e.Position - level.Session.LevelData.Position}");
            return o.ToString();
        }
    }
}
