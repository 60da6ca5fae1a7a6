/*
 * Registers the module with Everest. The constructor records the singleton and sets log levels.
 * Load and Unload attach and detach several helper systems in the same order. LoadContent fills
 * five static shader effects through a cache keyed by path. The module also declares its session
 * type, which Session exposes already cast, and adds one map data processor.
 */
using Celeste.Mod.galdafen_RivalContest2026.Entities;
using Celeste.Mod.LeashOfMemories;
using Celeste.Mod.RivalContest2026.SD46;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Celeste.Mod.GardaRio;

public class GardaRioModule : EverestModule {
    public const string LogTag = "RivalContest2026/SD46";
    public const string AreaSID = "RivalContest2026/1-Maps/SD46";

    /// <summary>
    /// Compiled effects keyed by the full content path, including the .cso extension, so a second
    /// request for the same path returns the cached object without touching the graphics device.
    /// </summary>
    private static Dictionary<string, Effect> Effects = [];

    public static Effect Rarity;
    public static Effect Golden;
    public static Effect Soggy;
    public static Effect Fluffy;
    public static Effect Loved;

    public GardaRioModule() {
        Instance = this;
        Logger.SetLogLevel(nameof(GardaRioModule), LogLevel.Info);
        Logger.SetLogLevel(LogTag, LogLevel.Info);
    }

    public override void Load() {
        VibeCodedTheoCrystal.Load();
        SD46Hooks.Load();

        SD46Entities.Load();
        DontCapJumpsOnDashRefillController.Load();
        LifecycleMethods.OnLoad();
    }

    public override void Unload() {
        VibeCodedTheoCrystal.Unload();
        SD46Hooks.Unload();

        SD46Entities.Unload();
        DontCapJumpsOnDashRefillController.Unload();
        LifecycleMethods.OnUnload();
    }

    /// <summary>
    /// With no fullpath, id is resolved under Effects/grog/LeashOfMemories/, so
    /// LoadEffect("rarity") looks up Effects/grog/LeashOfMemories/rarity.cso. With fullpath, only
    /// .cso is appended. A missing asset is logged as an error and yields null.
    /// </summary>
    public static Effect LoadEffect(string id, string? fullpath = null) {
        if (fullpath is null)
        {
            string path = $"Effects/grog/LeashOfMemories/{id}"+".cso";
            if (Effects.TryGetValue(path, out var eff)) {
                return eff;
            }
            if (!Everest.Content.TryGet(path, out var asset)) {
                Logger.Log(LogLevel.Error, "LeashOfMemoriesGFX", $"Failed loading effect from {path}");
                return null!;
            }
            Effects[path] = new(Monocle.Engine.Graphics.GraphicsDevice, asset.Data);
            Logger.Log(LogLevel.Info, "LeashOfMemoriesGFX", $"Loaded effect from {path}");
            return Effects.Values.Last();
        }
        else
        {
            string path = fullpath+".cso";
            if (Effects.TryGetValue(path, out var eff)) {
                return eff;
            }
            if (!Everest.Content.TryGet(path, out var asset)) {
                Logger.Log(LogLevel.Error, "LeashOfMemoriesGFX", $"Failed loading effect from {path}");
                return null!;
            }
            Effects[path] = new(Monocle.Engine.Graphics.GraphicsDevice, asset.Data);
            Logger.Log(LogLevel.Info, "LeashOfMemoriesGFX", $"Loaded effect from {path}");
            return Effects.Values.Last();
        }
    }
    /// <summary>
    /// Each Effect is built against the engine's graphics device. A field is left null if its asset
    /// was not found, since LoadEffect returns null in that case.
    /// </summary>
    public override void LoadContent(bool firstLoad) {
        base.LoadContent(firstLoad);
        Rarity = LoadEffect("rarity");
        Golden = LoadEffect("golden");
        Soggy = LoadEffect("soggy");
        Fluffy = LoadEffect("fluffy");
        Loved = LoadEffect("loved");

    }

    public static GardaRioModule Instance { get; private set; }

    public override Type SessionType => typeof(LeashOfMemoriesModuleSession);
    /// <summary>
    /// Casts the Everest-managed session object to the type declared by SessionType, reading it
    /// through Instance, which the constructor sets.
    /// </summary>
    public static LeashOfMemoriesModuleSession Session => (LeashOfMemoriesModuleSession)Instance._Session;

    public override void PrepareMapDataProcessors(MapDataFixup context) {
        context.Add<SD46MapDataProcessor>();
    }
}
