// Stand-in for Everest, the mod loader: modules, the manifest and DLL loading, custom entity,
// event and wipe registries, content, logging, sessions and map data processors.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomEntityAttribute : Attribute
    {
        public string[] IDs;
        public CustomEntityAttribute(params string[] ids) { IDs = ids; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomEventAttribute : Attribute
    {
        public string[] IDs;
        public CustomEventAttribute(params string[] ids) { IDs = ids; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomWipeAttribute : Attribute
    {
        public string[] IDs;
        public CustomWipeAttribute(params string[] ids) { IDs = ids; }
    }
}

namespace Celeste.Mod.Helpers
{
    public static class HookUtils
    {
        /// <summary>The stand-in's hookable methods consult their hooks on every call, so a method with a body can always be hooked.</summary>
        public static bool TryDisableInlining(MethodBase method) => method?.GetMethodBody() != null;
    }
}

namespace Celeste.Mod
{
    public enum LogLevel { Verbose, Debug, Info, Warn, Error }

    public static class Logger
    {
        public static readonly List<string> Lines = new();
        public static TextWriter Out = Console.Error;
        private static readonly Dictionary<string, LogLevel> levels = new();
        public static void SetLogLevel(string tag, LogLevel level) => levels[tag] = level;
        public static void Log(LogLevel level, string tag, string message)
        {
            if (level < levels.GetValueOrDefault(tag, LogLevel.Info)) return;
            string line = $"({level}) [{tag}] {message}";
            Lines.Add(line);
            Out?.WriteLine(line);
        }
        public static void Log(string tag, string message) => Log(LogLevel.Verbose, tag, message);
        public static void Debug(string tag, string message) => Log(LogLevel.Debug, tag, message);
        public static void Info(string tag, string message) => Log(LogLevel.Info, tag, message);
        public static void Warn(string tag, string message) => Log(LogLevel.Warn, tag, message);
        public static void Error(string tag, string message) => Log(LogLevel.Error, tag, message);
    }

    public class EverestModuleSession { }

    public class EverestModuleMetadata
    {
        public string Name, Version, DLL, PathDirectory;
        public List<string> Dependencies = new();
    }

    public abstract class EverestModule
    {
        public EverestModuleMetadata Metadata;
        public EverestModuleSession _Session;
        public virtual Type SessionType => null;
        /// <summary>A stand-in mod's own line in the host's `state`.</summary>
        public virtual string StateLine => null;
        public abstract void Load();
        public abstract void Unload();
        public virtual void Initialize() { }
        public virtual void LoadContent(bool firstLoad) { }
        public virtual void PrepareMapDataProcessors(MapDataFixup context) { }
    }

    public class ModAsset
    {
        public string PathVirtual, PathReal;
        public byte[] Data => File.ReadAllBytes(PathReal);
    }

    public class BinaryPacker { public class Element { public string Name; } }

    public class MapDataFixup
    {
        public AreaData AreaData;
        public readonly List<EverestMapDataProcessor> Processors = new();
        public void Add<T>() where T : EverestMapDataProcessor, new() => Processors.Add(new T { Context = this });
    }

    public abstract class EverestMapDataProcessor
    {
        public MapDataFixup Context;
        public abstract Dictionary<string, Action<BinaryPacker.Element>> Init();
        public abstract void Reset();
        public abstract void End();
    }

    public static class Everest
    {
        public static readonly List<EverestModule> Modules = new();
        public static readonly Dictionary<string, Type> CustomEntities = new(), CustomEvents = new(), CustomWipes = new();

        public static class Content
        {
            public static readonly List<string> Roots = new();
            public static bool TryGet(string path, out ModAsset asset)
            {
                foreach (var root in Roots)
                {
                    string real = Path.Combine(root, path);
                    if (File.Exists(real)) { asset = new ModAsset { PathVirtual = path, PathReal = real }; return true; }
                }
                asset = null;
                return false;
            }
        }

        public static class Events
        {
            public static class Level
            {
                public delegate bool LoadEntityHandler(global::Celeste.Level level, LevelData levelData, Vector2 offset, EntityData entityData);
                public static readonly List<LoadEntityHandler> LoadEntityHandlers = new();
                public static event LoadEntityHandler OnLoadEntity
                {
                    add { LoadEntityHandlers.Add(value); MonoMod.HookRegistry.Added("Everest.Events.Level.OnLoadEntity"); }
                    remove { LoadEntityHandlers.Remove(value); MonoMod.HookRegistry.Removed("Everest.Events.Level.OnLoadEntity"); }
                }
            }
        }

        /// <summary>Reads a mod's everest.yaml, loads its DLL and its installed dependencies, and starts each module.</summary>
        public static EverestModule LoadMod(string folder)
        {
            var meta = ReadManifest(Path.Combine(folder, "everest.yaml"));
            meta.PathDirectory = folder;
            Content.Roots.Add(folder);
            // Only the English dialog file is read here; Everest loads every language file in a
            // mod's Dialog folder.
            string dialog = Path.Combine(folder, "Dialog", "English.txt");
            if (File.Exists(dialog)) Dialog.Load(dialog);
            string dllDir = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(folder, meta.DLL)));
            foreach (string dep in meta.Dependencies)
            {
                string depDll = Path.Combine(dllDir, dep + ".dll");
                if (File.Exists(depDll)) LoadAssembly(dep, depDll, new EverestModuleMetadata { Name = dep, Version = "stand-in" });
            }
            return LoadAssembly(Path.GetFileNameWithoutExtension(meta.DLL), Path.Combine(folder, meta.DLL), meta);
        }

        private static EverestModule LoadAssembly(string name, string path, EverestModuleMetadata meta)
        {
            Assembly asm;
            try { asm = Assembly.Load(new AssemblyName(name)); }
            catch (FileNotFoundException) { asm = Assembly.LoadFrom(path); }
            foreach (Type t in asm.GetTypes())
            {
                // Everest lets an ID read "name = method" and then builds the entity through that
                // static method; this stub keeps only the part before '=' and maps it to the type,
                // so any such method is never called.
                foreach (var a in t.GetCustomAttributes<Entities.CustomEntityAttribute>()) foreach (var id in a.IDs) CustomEntities[id.Split('=')[0].Trim()] = t;
                foreach (var a in t.GetCustomAttributes<Entities.CustomEventAttribute>()) foreach (var id in a.IDs) CustomEvents[id] = t;
                foreach (var a in t.GetCustomAttributes<Entities.CustomWipeAttribute>()) foreach (var id in a.IDs) CustomWipes[id] = t;
            }
            EverestModule module = null;
            foreach (Type t in asm.GetTypes().Where(t => typeof(EverestModule).IsAssignableFrom(t) && !t.IsAbstract))
            {
                module = (EverestModule)Activator.CreateInstance(t);
                module.Metadata = meta;
                Modules.Add(module);
                module.Load();
                module.Initialize();
                module.LoadContent(true);
                Logger.Log(LogLevel.Info, "core", $"loaded {meta.Name} {meta.Version} ({t.FullName})");
            }
            return module;
        }

        public static void UnloadAll()
        {
            foreach (var m in Enumerable.Reverse(Modules).ToList()) m.Unload();
            Modules.Clear();
        }

        /// <summary>Everest's manifest: a list of mods with Name, Version, DLL and Dependencies (each a Name and Version).</summary>
        public static EverestModuleMetadata ReadManifest(string file)
        {
            var meta = new EverestModuleMetadata();
            bool inDeps = false;
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = raw.Trim().TrimStart('-').Trim();
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string key = line[..colon].Trim(), value = line[(colon + 1)..].Trim().Trim('"');
                // Everest reads everest.yaml as YAML; this stub reads it line by line, so once a
                // Dependencies key has been seen, every later Name line is counted as a
                // dependency, whatever list or entry it sits under.
                if (key == "Dependencies") { inDeps = true; continue; }
                if (inDeps && key == "Name") meta.Dependencies.Add(value);
                else if (!inDeps && key == "Name") meta.Name = value;
                else if (!inDeps && key == "Version") meta.Version = value;
                else if (key == "DLL") meta.DLL = value;
            }
            return meta;
        }
    }
}
