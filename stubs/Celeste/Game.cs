// Stand-in for the game itself (Celeste): the level, its session and rooms, the player with no
// physics, the vanilla entities the mod uses or builds on, cutscenes, dialog, wipes, audio and
// input. Written from the mod's calls; plain but doing the real work those calls rely on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace FMOD.Studio
{
    public class EventInstance
    {
        public string Path;
        public EventInstance(string path) { Path = path; }
    }
}

namespace Celeste
{
    public class Celeste
    {
        public static void Freeze(float time) => Engine.FreezeTimer = Math.Max(Engine.FreezeTimer, time);
    }

    public enum Facings { Right = 1, Left = -1 }
    public enum AreaMode { Normal, BSide, CSide }

    public static class Tags
    {
        public static readonly BitTag HUD = new("hud"), Global = new("global"), PauseUpdate = new("pauseUpdate");
    }

    public static class TagsExt
    {
        public static readonly BitTag SubHUD = new("subHUD");
    }

    public struct Assists { public bool Invincible; }

    public static class SFX
    {
        public const string game_general_wallbreak_ice = "event:/game/general/wall_break_ice";
    }

    /// <summary>Records every sound played and every music parameter set.</summary>
    public static class Audio
    {
        public static readonly List<string> Played = new();
        public static readonly Dictionary<string, float> MusicParams = new();
        public static FMOD.Studio.EventInstance Play(string path) { Played.Add(path); return new(path); }
        /// <summary>
        /// The position is ignored here, whereas the game places the sound at that point in the
        /// world.
        /// </summary>
        public static FMOD.Studio.EventInstance Play(string path, Vector2 position) => Play(path);
        public static void SetMusicParam(string path, float value) => MusicParams[path] = value;
    }

    /// <summary>Keys and texts read from each mod's Dialog/English.txt.</summary>
    public static class Dialog
    {
        public static readonly Dictionary<string, string> Lines = new(StringComparer.OrdinalIgnoreCase);
        public static void Load(string file)
        {
            string key = null;
            foreach (string raw in System.IO.File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.StartsWith('#')) continue;
                int eq = line.IndexOf('=');
                if (eq > 0 && !line[..eq].Contains(' ') && !line[..eq].Contains('{'))
                {
                    key = line[..eq].Trim();
                    Lines[key] = line[(eq + 1)..].Trim();
                }
                else if (key != null && line.Length > 0) Lines[key] += (Lines[key].Length > 0 ? "\n" : "") + line;
            }
        }
        public static string Get(string key) => key != null && Lines.TryGetValue(key, out var t) ? t : $"[{key}]";
        public static string Clean(string key) => System.Text.RegularExpressions.Regex.Replace(Get(key), @"\{[^}]*\}", "").Trim();
    }

    /// <summary>The game's font: a stand-in with fixed metrics, 24 px a character and 48 px a line.</summary>
    public static class ActiveFont
    {
        public const float LineHeight = 48;
        public static Vector2 Measure(string text)
        {
            var lines = (text ?? "").Split('\n');
            return new(lines.Max(l => l.Length) * 24f, lines.Length * LineHeight);
        }
        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color) =>
            DrawLog.Add("text", text, position - Measure(text) * justify * scale, color);
        /// <summary>
        /// The stroke width and stroke colour are ignored, so only plain text is recorded, whereas
        /// the game draws an outline around it.
        /// </summary>
        public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) =>
            Draw(text, position, justify, scale, color);
    }

    public static class FancyText
    {
        public class Text
        {
            public string Value;
            /// <summary>
            /// Alpha and the start and end range are ignored, and the whole text is drawn white,
            /// whereas the game draws only that range of characters, faded by alpha.
            /// </summary>
            public void DrawJustifyPerLine(Vector2 position, Vector2 justify, Vector2 scale, float alpha, int start = 0, int end = int.MaxValue) =>
                ActiveFont.Draw(Value, position, justify, scale, Color.White);
        }
        /// <summary>
        /// The width and lines-per-page limits are ignored, so the text is never wrapped or split
        /// into pages as it is in the game; braces tags are only stripped.
        /// </summary>
        public static Text Parse(string text, int maxLineWidth, int linesPerPage, float defaultStartFade = 1f, Color? defaultColor = null) =>
            new() { Value = System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\{[^}]*\}", "").Trim() };
    }

    public static class GFX
    {
        public static Atlas Game = new(), Gui = new();
        public static Autotiler FGAutotiler = new();
    }

    public class Autotiler
    {
        public class Generated { public Component TileGrid, SpriteOverlay; }
        public class TileGrid : Component { public TileGrid() : base(false, true) { } }
        /// <summary>
        /// The tile and the size are ignored and two empty grids come back, whereas the game builds
        /// a grid of the chosen tiles.
        /// </summary>
        public Generated GenerateBox(char tile, int tilesX, int tilesY) => new() { TileGrid = new TileGrid(), SpriteOverlay = new TileGrid() };
    }

    public static class SurfaceIndex
    {
        public static readonly Dictionary<char, int> TileToIndex = new() { ['1'] = 3, ['3'] = 4, ['D'] = 32 };
    }

    public static class Input
    {
        public enum PrefixMode { Latest, Attached }
        public static readonly VirtualButton Jump = new("jump"), Dash = new("dash"), Grab = new("grab"), Talk = new("talk"),
            MenuConfirm = new("confirm");
        public static readonly VirtualJoystick Aim = new();
        /// <summary>
        /// The mode and fallback are ignored and a keyboard texture path is always used, whereas
        /// the game picks the texture for the input currently bound.
        /// </summary>
        public static MTexture GuiButton(VirtualButton button, PrefixMode mode = PrefixMode.Latest, string fallback = null) => GFX.Gui[$"controls/keyboard/{button.Name}"];
        public static MTexture GuiDirection(Vector2 direction) => GFX.Gui[$"controls/directions/{Math.Sign(direction.X)}x{Math.Sign(direction.Y)}"];
    }

    public class CustomSpriteEffect : Effect
    {
        public CustomSpriteEffect(Effect effect) : base(null, effect?.Code) { }
    }

    public static class EffectExt
    {
        public static void ApplyStandardParameters(this Effect effect, Scene scene) => effect.Parameters["Time"].SetValue(scene.TimeActive);
    }

    public class BloomPoint : Component
    {
        public float Alpha, Radius;
        public Vector2 Position;
        public BloomPoint(Vector2 position, float alpha, float radius) : base(false, true) { Position = position; Alpha = alpha; Radius = radius; }
    }

    public class LightOcclude : Component
    {
        public float Alpha;
        public LightOcclude(float alpha = 1f) : base(false, true) { Alpha = alpha; }
    }

    public class SoundSource : Component
    {
        public SoundSource() : base(false, false) { }
        public SoundSource Play(string path) { Audio.Play(path); return this; }
    }

    public class StateMachine : Component
    {
        private int state;
        public bool Locked;
        public StateMachine() : base(false, false) { }
        /// <summary>
        /// Setting State only stores the number; the game's state machine also runs the end and
        /// begin callbacks of the states and updates the current one each frame.
        /// </summary>
        public int State { get => state; set { if (!Locked) state = value; } }
    }

    public class CollisionData
    {
        public Vector2 Direction;
        public Platform Hit;
    }

    [Tracked(true)]
    public class Platform : Entity
    {
        public Vector2 Shake;
        public int SurfaceSoundIndex = 8;
        private float shakeTimer;
        public Platform(Vector2 position, bool safe) : base(position) { }
        public void StartShaking(float time = 0) => shakeTimer = time;
        /// <summary>
        /// Empty here; in the game this removes the static movers attached to the platform, such as
        /// spikes.
        /// </summary>
        public void DestroyStaticMovers() { }
        public override void Update()
        {
            base.Update();
            if (shakeTimer > 0)
            {
                shakeTimer -= Engine.DeltaTime;
                Shake = shakeTimer > 0 ? new Vector2(Calc.Random.Next(-1, 2), Calc.Random.Next(-1, 2)) : Vector2.Zero;
            }
        }
    }

    [Tracked(true)]
    public class Solid : Platform
    {
        public Solid(Vector2 position, float width, float height, bool safe) : base(position, safe) { Collider = new Hitbox(width, height); }
    }

    public class DashBlock : Solid
    {
        public DashBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, true) { }
    }

    /// <summary>Moves pixel by pixel and stops at solids.</summary>
    [Tracked(true)]
    public class Actor : Entity
    {
        private Vector2 remainder;
        public Actor(Vector2 position) : base(position) { }
        /// <summary>
        /// Only solids count here, whereas the game's check also counts jump-through platforms
        /// below the actor.
        /// </summary>
        public bool OnGround(int downCheck = 1) => CollideCheck<Solid>(Position + Vector2.UnitY * downCheck);
        public bool MoveH(float amount, Action<CollisionData> onCollide = null)
        {
            remainder.X += amount;
            int move = (int)MathF.Round(remainder.X);
            if (move == 0) return false;
            remainder.X -= move;
            return MoveHExact(move, onCollide);
        }
        public bool MoveV(float amount, Action<CollisionData> onCollide = null)
        {
            remainder.Y += amount;
            int move = (int)MathF.Round(remainder.Y);
            if (move == 0) return false;
            remainder.Y -= move;
            return MoveVExact(move, onCollide);
        }
        public bool MoveHExact(int move, Action<CollisionData> onCollide = null, Solid pusher = null) => MoveExact(new Vector2(Math.Sign(move), 0), Math.Abs(move), onCollide);
        public bool MoveVExact(int move, Action<CollisionData> onCollide = null, Solid pusher = null) => MoveExact(new Vector2(0, Math.Sign(move)), Math.Abs(move), onCollide);
        private bool MoveExact(Vector2 step, int count, Action<CollisionData> onCollide)
        {
            for (int i = 0; i < count; i++)
            {
                if (Collider != null && CollideFirst<Solid>(Position + step) is Solid hit)
                {
                    onCollide?.Invoke(new CollisionData { Direction = step, Hit = hit });
                    return true;
                }
                Position += step;
            }
            return false;
        }
    }

    public class Holdable : Component
    {
        public Player Holder;
        public Holdable() : base(true, false) { }
        public bool IsHeld => Holder != null;
    }

    [Tracked]
    public class PlayerCollider : Component
    {
        public Action<Player> OnCollide;
        public Collider Collider;
        public PlayerCollider(Action<Player> onCollide, Collider collider = null) : base(false, false) { OnCollide = onCollide; Collider = collider; }
        public bool Check(Player player)
        {
            Collider own = Entity.Collider;
            if (Collider != null) Entity.Collider = Collider;
            bool hit = player.CollideCheck(Entity);
            if (Collider != null) Entity.Collider = own;
            if (hit) OnCollide(player);
            return hit;
        }
    }

    [Tracked]
    public class DashListener : Component
    {
        public Action<Vector2> OnDash;
        public DashListener() : base(false, false) { }
    }

    [Tracked]
    public class LevelEndingHook : Component
    {
        public Action OnEnd;
        public LevelEndingHook(Action onEnd) : base(false, false) { OnEnd = onEnd; }
    }

    /// <summary>Talking: the player inside the bounds presses Talk.</summary>
    [Tracked]
    public class TalkComponent : Component
    {
        public Rectangle Bounds;
        public Vector2 DrawAt;
        public Action<Player> OnTalk;
        public bool Enabled = true, PlayerMustBeFacing = true;
        public TalkComponent(Rectangle bounds, Vector2 drawAt, Action<Player> onTalk, object hoverDisplay = null) : base(true, true)
        {
            Bounds = bounds; DrawAt = drawAt; OnTalk = onTalk;
        }
        /// <summary>
        /// The player's position must lie in the bounds, and PlayerMustBeFacing and the hover
        /// display are ignored, whereas the game also checks that the player faces the talker when
        /// that flag is set.
        /// </summary>
        private bool PlayerInside(Player p) => p != null && !p.Dead &&
            new Rectangle((int)Entity.X + Bounds.X, (int)Entity.Y + Bounds.Y, Bounds.Width, Bounds.Height).Contains(p.Position);
        public override void Update()
        {
            Player player = Scene.Tracker.GetEntity<Player>();
            if (Enabled && PlayerInside(player) && Input.Talk.Pressed && player.StateMachine.State == Player.StNormal)
            {
                Input.Talk.ConsumePress();
                OnTalk(player);
            }
        }
        public override void Render()
        {
            if (Enabled && PlayerInside(Scene.Tracker.GetEntity<Player>())) DrawLog.Add("talk", "prompt", Entity.Position + DrawAt);
        }
    }

    public class EntityID
    {
        public string Level;
        public int ID;
        public EntityID(string level, int id) { Level = level; ID = id; }
    }

    public class EntityData
    {
        public int ID;
        public string Name;
        public LevelData Level;
        public Vector2 Position;
        public Vector2[] Nodes = [];
        public int Width, Height;
        public Dictionary<string, object> Values = new();

        public bool Has(string key) => Values != null && Values.ContainsKey(key);
        public string Attr(string key, string def = "") => Has(key) && Values[key] != null ? Convert.ToString(Values[key], System.Globalization.CultureInfo.InvariantCulture) : def;
        public string String(string key, string def = null) => Has(key) ? Attr(key) : def;
        public int Int(string key, int def = 0) => Has(key) ? Convert.ToInt32(Values[key], System.Globalization.CultureInfo.InvariantCulture) : def;
        public float Float(string key, float def = 0) => Has(key) ? Convert.ToSingle(Values[key], System.Globalization.CultureInfo.InvariantCulture) : def;
        public bool Bool(string key, bool def = false) => Has(key) ? Convert.ToBoolean(Values[key], System.Globalization.CultureInfo.InvariantCulture) : def;
        public char Char(string key, char def = '0') => Has(key) && Attr(key).Length > 0 ? Attr(key)[0] : def;
        public T Enum<T>(string key, T def = default) where T : struct => Has(key) && System.Enum.TryParse(Attr(key), true, out T v) ? v : def;
        public Color HexColor(string key, Color def = default) => Has(key) ? Calc.HexToColor(Attr(key)) : def;
        public Vector2[] NodesOffset(Vector2 offset) => Nodes.Select(n => n + offset).ToArray();
    }

    public class LevelData
    {
        public string Name;
        public Rectangle Bounds;
        public List<EntityData> Entities = new(), Triggers = new();
        public Vector2 Position { get => new(Bounds.X, Bounds.Y); set { Bounds.X = (int)value.X; Bounds.Y = (int)value.Y; } }
        public Vector2 Spawn => Entities.FirstOrDefault(e => e.Name == "player")?.Position + Position ?? new Vector2(Bounds.X + 16, Bounds.Bottom - 16);
    }

    public class MapData
    {
        public List<LevelData> Levels = new();
        public string Wipe;
        public LevelData Get(string name) => Levels.FirstOrDefault(l => l.Name == name);
    }

    public class AreaKey
    {
        public string SID;
        public AreaMode Mode;
    }

    public class AreaData
    {
        public string SID;
        public Action<Level> OnLevelBegin;
    }

    public class Session
    {
        public AreaKey Area = new();
        public string Level;
        public MapData MapData = new();
        public HashSet<string> Flags = new();
        public Dictionary<string, int> Counters = new();
        public int Deaths;
        public bool HeartGem;
        public LevelData LevelData => MapData.Get(Level);
        public bool GetFlag(string flag) => Flags.Contains(flag);
        public void SetFlag(string flag, bool value = true) { if (value) Flags.Add(flag); else Flags.Remove(flag); }
        public int GetCounter(string counter) => Counters.GetValueOrDefault(counter);
        public void SetCounter(string counter, int value) => Counters[counter] = value;
    }

    public class GameplayRenderer : Renderer
    {
        public override void Render(Scene scene) => scene.Entities.RenderExcept(Tags.HUD | TagsExt.SubHUD);
    }

    public class SubHudRenderer : Renderer
    {
        public override void Render(Scene scene) => scene.Entities.RenderOnly(TagsExt.SubHUD);
    }

    public class HudRenderer : Renderer
    {
        public override void Render(Scene scene) => scene.Entities.RenderOnly(Tags.HUD);
    }

    /// <summary>Loads a level for a session, as the game does before play starts.</summary>
    public class LevelLoader
    {
        public Session Session;
        public Level Level { get; private set; }
        public LevelLoader(Session session) { Session = session; }
        /// <summary>
        /// Loading runs at once on the calling thread, whereas the game loads a level on a thread
        /// of its own.
        /// </summary>
        public void Start() => global::On.Celeste.LevelLoader.Call(orig_LoadingThread, this);
        private void LoadingThread() => Level = new Level { Session = Session };
        internal static void orig_LoadingThread(LevelLoader self) => self.LoadingThread();
    }
}
