// Stand-in for the game's level, player and the vanilla entities, cutscenes and wipes the mod
// uses. The player has no physics: the host places it, and it dashes, grabs, dies and respawns.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste
{
    public class Level : Scene
    {
        public Session Session;
        public Camera Camera = new();
        public ParticleSystem Particles = new(-8000, 400), ParticlesFG = new(-50000, 400), ParticlesBG = new(10000, 400);
        public GameplayRenderer GameplayRenderer = new();
        public SubHudRenderer SubHudRenderer = new();
        public HudRenderer HudRenderer = new();
        public ScreenWipe Wipe;
        public bool Completed, Frozen, InCutscene, SkippingCutscene;
        public float ShakeTimer;
        public PlayerDeadBody RetryPlayerCorpse;
        public CutsceneEntity Cutscene;
        /// <summary>The area's data; its OnLevelBegin runs when the level begins.</summary>
        public AreaData AreaData = new();

        public Level()
        {
            Add(GameplayRenderer);
            Add(SubHudRenderer);
            Add(HudRenderer);
        }

        public Rectangle Bounds => Session.LevelData.Bounds;
        public bool FrozenOrPaused => Frozen || Paused;

        public override void Begin()
        {
            Add(Particles); Add(ParticlesFG); Add(ParticlesBG);
            Particles.Tag = ParticlesFG.Tag = ParticlesBG.Tag = Tags.Global;
            LoadLevel(Player.IntroTypes.None, true);
            AreaData.OnLevelBegin?.Invoke(this);
        }

        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) =>
            global::On.Celeste.Level.Call(orig_LoadLevel, this, playerIntro, isFromLoader);

        internal static void orig_LoadLevel(Level self, Player.IntroTypes playerIntro, bool isFromLoader) => self.Load(playerIntro);

        private void Load(Player.IntroTypes intro)
        {
            LevelData data = Session.LevelData ?? throw new InvalidOperationException($"no room named {Session.Level}");
            foreach (var e in Entities.ToList()) if (!e.TagCheck(Tags.Global)) Remove(e);
            Entities.UpdateLists();
            Vector2 offset = data.Position;
            foreach (EntityData entity in data.Entities.Concat(data.Triggers))
            {
                entity.Level = data;
                if (entity.Name != "player") LoadEntity(entity, offset);
            }
            var player = new Player(data.Spawn, intro);
            Add(player);
            Entities.UpdateLists();
            UpdateCamera(player, true);
        }

        /// <summary>The mod's OnLoadEntity handlers are asked first, then custom entities, then the game's own.</summary>
        private void LoadEntity(EntityData data, Vector2 offset)
        {
            foreach (var handler in Everest.Events.Level.LoadEntityHandlers.ToList())
                if (handler(this, data.Level, offset, data)) return;
            if (LoadCustomEntity(data, this)) return;
            Entity e = data.Name switch
            {
                "solid" => new Solid(data.Position + offset, data.Width, data.Height, true),
                "spinner" => new CrystalStaticSpinner(data, offset, CrystalColor.Blue),
                "flyFeather" => new FlyFeather(data, offset),
                "dashBlock" => new DashBlock(data, offset),
                "cutsceneNode" => new CutsceneNode(data, offset),
                "eventTrigger" => new EventTrigger(data, offset),
                _ => null
            };
            if (e == null) { Logger.Log(LogLevel.Warn, "Level", $"unknown entity {data.Name}"); return; }
            e.SourceData = data;
            Add(e);
        }

        /// <summary>Builds a [CustomEntity] from the first constructor it has of (data, offset, id), (data, offset), ().</summary>
        public static bool LoadCustomEntity(EntityData data, Level level)
        {
            if (!Everest.CustomEntities.TryGetValue(data.Name, out Type type)) return false;
            Vector2 offset = data.Level?.Position ?? Vector2.Zero;
            var id = new EntityID(data.Level?.Name, data.ID);
            Entity e;
            if (type.GetConstructor([typeof(EntityData), typeof(Vector2), typeof(EntityID)]) is { } c3) e = (Entity)c3.Invoke([data, offset, id]);
            else if (type.GetConstructor([typeof(EntityData), typeof(Vector2)]) is { } c2) e = (Entity)c2.Invoke([data, offset]);
            else e = (Entity)Activator.CreateInstance(type);
            e.SourceData = data;
            e.SourceId = id;
            level.Add(e);
            return true;
        }

        public override void Update()
        {
            if (ShakeTimer > 0) ShakeTimer -= Engine.DeltaTime;
            base.Update();
            Player player = Tracker.GetEntity<Player>();
            if (player != null && !player.Dead)
            {
                EnforceBounds(player);
                if (!InCutscene || player.ForceCameraUpdate) UpdateCamera(player, false);
            }
        }

        /// <summary>
        /// The snap argument is never read here: the camera jumps straight to the player's target,
        /// clamped to the room, on every call, whereas the game eases the camera toward that target
        /// over frames unless it is told to snap.
        /// </summary>
        private void UpdateCamera(Player player, bool snap)
        {
            var b = Bounds;
            Camera.Position = new Vector2(
                Math.Clamp(player.X - 160, b.Left, Math.Max(b.Left, b.Right - 320)),
                Math.Clamp(player.Y - 90, b.Top, Math.Max(b.Top, b.Bottom - 180)));
        }

        /// <summary>Keeps the player inside the room's sides; falling below it kills.</summary>
        public void EnforceBounds(Player player)
        {
            var b = Bounds;
            if (player.Left < b.Left) player.Left = b.Left;
            if (player.Right > b.Right) player.Right = b.Right;
            if (player.Top > b.Bottom + 4) player.Die(Vector2.Zero);
        }

        /// <summary>
        /// Only the timer is kept in this stub; nothing moves the camera or uses a shake direction,
        /// unlike the game, where Shake jostles the view for that time.
        /// </summary>
        public void Shake(float time = 0.3f) => ShakeTimer = Math.Max(ShakeTimer, time);

        /// <summary>
        /// The player and nearestSpawn arguments are ignored in this stub, so the new room always
        /// loads with the player at its spawn, whereas the game uses nearestSpawn to pick the
        /// respawn point in the new room.
        /// </summary>
        public void TeleportTo(Player player, string nextLevel, Player.IntroTypes introType = Player.IntroTypes.Transition, Vector2? nearestSpawn = null)
        {
            Session.Level = nextLevel;
            LoadLevel(introType);
        }

        /// <summary>The map's death wipe, resolved through [CustomWipe]; a plain fade when it names none.</summary>
        public void DoScreenWipe(bool wipeIn, Action onComplete = null)
        {
            if (Session.MapData.Wipe is { } name && Everest.CustomWipes.TryGetValue(name, out Type type))
                Activator.CreateInstance(type, this, wipeIn, onComplete);
            else new FadeWipe(this, wipeIn, onComplete);
        }

        /// <summary>After a death: the room loads again with the player at its spawn, and the wipe opens.</summary>
        public void Reload()
        {
            RetryPlayerCorpse = null;
            LoadLevel(Player.IntroTypes.Respawn);
            DoScreenWipe(true);
        }

        /// <summary>
        /// All three arguments are ignored in this stub: it only marks the level complete, runs the
        /// LevelEndingHook callbacks and logs, unlike the game, which also plays the closing wipe
        /// and moves on to the chapter complete screen.
        /// </summary>
        public void CompleteArea(bool spotlightWipe = true, bool skipScreenWipe = false, bool skipCompleteScreen = false)
        {
            if (Completed) return;
            Completed = true;
            foreach (LevelEndingHook hook in Tracker.GetComponents<LevelEndingHook>()) hook.OnEnd?.Invoke();
            Logger.Log(LogLevel.Info, "Level", $"area {Session.Area.SID} complete");
        }

        /// <summary>Skipping the running cutscene, as the pause menu's skip does.</summary>
        public void SkipCutscene()
        {
            if (Cutscene == null || !Cutscene.Running) return;
            SkippingCutscene = true;
            // An open textbox goes with the skip, and the dialogue's triggers with it.
            foreach (Entity textbox in Tracker.GetEntitiesTrackIfNeeded<Textbox>()) textbox.RemoveSelf();
            Cutscene.WasSkipped = true;
            Cutscene.EndCutscene(this);
            SkippingCutscene = false;
        }

        public override void End()
        {
            foreach (LevelEndingHook hook in Tracker.GetComponents<LevelEndingHook>()) hook.OnEnd?.Invoke();
            base.End();
        }
    }

    public class PlayerSprite : Sprite
    {
        public PlayerSprite() : base(GFX.Game, "characters/player/") { }
    }

    public class PlayerDeadBody : Entity
    {
        /// <summary>
        /// The direction is ignored in this stub; the body just waits and then wipes out, unlike
        /// the game, where the dead body is knocked along that direction before the death animation
        /// plays.
        /// </summary>
        public PlayerDeadBody(Player player, Vector2 direction) : base(player.Position)
        {
            Add(new Coroutine(DeathRoutine()));
        }
        private IEnumerator DeathRoutine()
        {
            yield return 0.5f;
            var level = SceneAs<Level>();
            level.DoScreenWipe(false, () => level.OnEndOfFrame += () => { RemoveSelf(); level.Reload(); });
        }
    }

    /// <summary>The player: placed by the host, with states, dashes, grabbing, bouncing and death.</summary>
    [Tracked]
    public class Player : Actor
    {
        public enum IntroTypes { Transition, Respawn, WalkInRight, WalkInLeft, Jump, WakeUp, Fall, TempleMirrorVoid, None, ThinkForABit }
        public const int StNormal = 0, StDash = 2, StDummy = 11, StStarFly = 19;
        public StateMachine StateMachine = new();
        public PlayerSprite Sprite = new();
        public Vector2 Speed;
        public Facings Facing = Facings.Right;
        public Holdable Holding;
        public Level level;
        public int Dashes = 1, MaxDashes = 1;
        public float Stamina = 110, starFlyTimer, dashAttackTimer;
        public bool DummyAutoAnimate = true, ForceCameraUpdate;
        public IntroTypes IntroType;
        public bool Dead { get; private set; }
        public bool DashAttacking => dashAttackTimer > 0;

        public Player(Vector2 position, IntroTypes intro = IntroTypes.None) : base(position)
        {
            IntroType = intro;
            Collider = new Hitbox(8, 11, -4, -11);
            Add(StateMachine);
            Add(Sprite);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            level = scene as Level;
        }

        public override void Update()
        {
            base.Update();
            if (dashAttackTimer > 0) dashAttackTimer -= Engine.DeltaTime;
            if (OnGround() && Dashes < MaxDashes) RefillDash();
            if (StateMachine.State == StNormal)
            {
                if (Input.Dash.Pressed && Dashes > 0) StartDash();
                if (Input.Grab.Pressed) GrabOrDrop();
            }
            if (StateMachine.State == StStarFly && (starFlyTimer -= Engine.DeltaTime) <= 0) StateMachine.State = StNormal;
            if (Holding != null) Holding.Entity.Position = Position + new Vector2(0, -12);
            foreach (PlayerCollider pc in Scene.Tracker.GetComponents<PlayerCollider>())
            {
                if (Dead || Scene == null) break;
                if (pc.Entity != null && pc.Entity.Collidable) pc.Check(this);
            }
        }

        /// <summary>A dash in the aim direction (or the facing), heard by every DashListener.</summary>
        private void StartDash()
        {
            Dashes--;
            Vector2 dir = Input.Aim.Value == Vector2.Zero ? new Vector2((int)Facing, 0) : Input.Aim.Value;
            dashAttackTimer = 0.3f;
            Speed = Vector2.Normalize(dir) * 240f;
            Audio.Play("event:/char/madeline/dash_red_right");
            foreach (DashListener l in Scene.Tracker.GetComponents<DashListener>()) l.OnDash?.Invoke(dir);
        }

        private void GrabOrDrop()
        {
            if (Holding != null)
            {
                Holding.Holder = null;
                Holding = null;
                return;
            }
            foreach (Holdable h in Scene.Tracker.GetComponents<Holdable>())
                if (h.Entity != null && Vector2.Distance(h.Entity.Center, Center) < 16)
                {
                    Holding = h;
                    h.Holder = this;
                    return;
                }
        }

        public bool RefillDash() => global::On.Celeste.Player.Call(orig_RefillDash, this);

        internal static bool orig_RefillDash(Player self)
        {
            bool refilled = self.Dashes < self.MaxDashes;
            self.Dashes = self.MaxDashes;
            return refilled;
        }

        public bool RefillStamina() { Stamina = 110; return true; }

        public void Bounce(float fromY)
        {
            Bottom = fromY;
            Speed.Y = -140f;
            RefillDash();
        }

        /// <summary>
        /// evenIfInvincible is passed through but never checked, so this stub's player dies
        /// whatever the assist settings, unlike the game, which skips the death while invincibility
        /// is on unless this flag is set.
        /// </summary>
        public PlayerDeadBody Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true) =>
            global::On.Celeste.Player.Call((self, d, e, r) => self.orig_Die(d, e, r), this, direction, evenIfInvincible, registerDeathInStats);

        public PlayerDeadBody orig_Die(Vector2 direction, bool evenIfInvincible = false, bool registerDeathInStats = true)
        {
            if (Dead || Scene == null) return null;
            Dead = true;
            if (registerDeathInStats) level.Session.Deaths++;
            if (Holding != null) { Holding.Holder = null; Holding = null; }
            Audio.Play("event:/char/madeline/death");
            var body = new PlayerDeadBody(this, direction);
            level.RetryPlayerCorpse = body;
            Scene.Add(body);
            RemoveSelf();
            return body;
        }

        public void StartStarFly()
        {
            starFlyTimer = 2f;
            StateMachine.State = StStarFly;
            StarFlyBegin();
            Add(new Coroutine(StarFlyCoroutine()));
        }

        private void StarFlyBegin()
        {
            starFlyTimer = 2f;
            Audio.Play("event:/game/06_reflection/feather_state_loop");
        }

        private IEnumerator StarFlyCoroutine()
        {
            while (StateMachine.State == StStarFly) yield return null;
            Audio.Play("event:/game/06_reflection/feather_state_end");
        }

        /// <summary>
        /// walkBackwards and keepWalkingIntoWalls are ignored in this stub: facing always points
        /// toward x and there are no walls to stop the walk, unlike the game, which can face away
        /// while walking and halts at walls unless told to keep going.
        /// </summary>
        public IEnumerator DummyWalkTo(float x, bool walkBackwards = false, float speedMultiplier = 1f, bool keepWalkingIntoWalls = false)
        {
            StateMachine.State = StDummy;
            if (DummyAutoAnimate) Sprite.Play("walk");
            Facing = x < X ? Facings.Left : Facings.Right;
            while (MathF.Abs(X - x) > 0.5f)
            {
                X = Calc.Approach(X, x, 64f * speedMultiplier * Engine.DeltaTime);
                yield return null;
            }
            X = x;
            if (DummyAutoAnimate) Sprite.Play("idle");
        }
    }

    [Tracked]
    public class TheoCrystal : Actor
    {
        public Holdable Hold;
        public Sprite sprite;
        public bool dead;
        public Vector2 Speed;
        public Level Level;
        public Action<CollisionData> onCollideH, onCollideV;

        public TheoCrystal(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Depth = 100;
            Collider = new Hitbox(8, 10, -4, -10);
            Add(Hold = new Holdable());
            Add(sprite = new Sprite(GFX.Game, "characters/theoCrystal/"));
            sprite.AddLoop("idle", "idle", 0.1f, 0);
            sprite.Play("idle");
            onCollideH = data => Speed.X = 0;
            onCollideV = data => Speed.Y = 0;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Level = SceneAs<Level>();
        }

        public override void Update()
        {
            base.Update();
            if (Hold.IsHeld || dead) return;
            if (!OnGround()) Speed.Y = Calc.Approach(Speed.Y, 200f, 900f * Engine.DeltaTime);
            else if (Speed.Y > 0) Speed.Y = 0;
            MoveH(Speed.X * Engine.DeltaTime, onCollideH);
            MoveV(Speed.Y * Engine.DeltaTime, onCollideV);
        }

        public void Die()
        {
            if (dead) return;
            dead = true;
            Audio.Play("event:/char/madeline/death");
            RemoveSelf();
        }
    }

    public enum CrystalColor { Blue, Red, Purple, Rainbow }

    [Tracked]
    public class CrystalStaticSpinner : Entity
    {
        public CrystalColor Color;
        public CrystalStaticSpinner(EntityData data, Vector2 offset, CrystalColor color) : base(data.Position + offset)
        {
            Color = color;
            Collider = new Circle(6f);
            Add(new PlayerCollider(p => p.Die((p.Center - Position).SafeNormalize())));
        }
        /// <summary>
        /// The boss argument is ignored in this stub; every destroy plays the same sound and
        /// removes the spinner at once, without the game's shattering effects.
        /// </summary>
        public void Destroy(bool boss = false)
        {
            Audio.Play("event:/game/06_reflection/fall_spike_smash");
            RemoveSelf();
        }
        public override void Render() => DrawLog.Add("spinner", Color.ToString(), Position);
    }

    public class FlyFeather : Entity
    {
        public float respawnTimer;
        public FlyFeather(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(20, 20, -10, -10);
            Add(new PlayerCollider(OnPlayer));
        }
        public override void Update()
        {
            base.Update();
            if (respawnTimer > 0 && (respawnTimer -= Engine.DeltaTime) <= 0) { Collidable = true; Audio.Play("event:/game/06_reflection/feather_renew"); }
        }
        private void OnPlayer(Player player)
        {
            Audio.Play("event:/game/06_reflection/feather_get");
            player.StartStarFly();
            Collidable = false;
            respawnTimer = 3f;
        }
    }

    /// <summary>A crystal heart: a dashing player breaks it, and it is collected.</summary>
    public class HeartGem : Entity
    {
        public bool Collected;
        public HeartGem(Vector2 position) : base(position)
        {
            Collider = new Hitbox(16, 16, -8, -8);
            Add(new PlayerCollider(OnPlayer));
        }
        public HeartGem(EntityData data, Vector2 offset) : this(data.Position + offset) { }
        private void OnPlayer(Player player)
        {
            if (Collected || !player.DashAttacking) return;
            Collidable = false;
            Collect(player);
        }
        public void Collect(Player player) => global::On.Celeste.HeartGem.Call(orig_Collect, this, player);
        internal static void orig_Collect(HeartGem self, Player player)
        {
            self.Collected = true;
            var level = self.SceneAs<Level>();
            level.Session.HeartGem = true;
            Audio.Play("event:/game/general/crystalheart_pulse");
            self.RemoveSelf();
            level.CompleteArea();
        }
    }

    public class Debris : Actor
    {
        public Image image;
        public Debris() : base(Vector2.Zero) { }
        public Debris orig_Init(Vector2 pos, char tileset, bool playSound = true)
        {
            Position = pos;
            Components.Remove(image);
            Add(image = new Image(GFX.Game["debris/" + tileset]));
            Add(new Coroutine(Fade()));
            return this;
        }
        /// <summary>
        /// playSound is ignored in this stub and no sound plays, unlike the game, where it controls
        /// the debris sound.
        /// </summary>
        public Debris Init(Vector2 pos, char tileset, bool playSound = true) => orig_Init(pos, tileset, playSound);
        /// <summary>
        /// This returns the debris unchanged, so it never flies off, whereas the game sets the
        /// debris moving away from the given point.
        /// </summary>
        public Debris BlastFrom(Vector2 from) => this;
        private IEnumerator Fade() { yield return 1f; RemoveSelf(); }
    }

    [Tracked]
    public class CutsceneNode : Entity
    {
        public string Name;
        public CutsceneNode(EntityData data, Vector2 offset) : base(data.Position + offset) { Name = data.Attr("nodeName"); }
        public static CutsceneNode Find(string name) =>
            Engine.Scene.Tracker.GetEntities<CutsceneNode>().Cast<CutsceneNode>().FirstOrDefault(n => n.Name == name);
    }

    public class Trigger : Entity
    {
        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset) { Collider = new Hitbox(data.Width, data.Height); }
        public virtual void OnEnter(Player player) { }
        private bool inside;
        public override void Update()
        {
            base.Update();
            Player p = Scene.Tracker.GetEntity<Player>();
            bool now = p != null && !p.Dead && CollideCheck(p);
            if (now && !inside) OnEnter(p);
            inside = now;
        }
    }

    /// <summary>Creates the [CustomEvent] its `event` attribute names, once.</summary>
    public class EventTrigger : Trigger
    {
        public string Event;
        public bool Triggered;
        public EventTrigger(EntityData data, Vector2 offset) : base(data, offset) { Event = data.Attr("event"); }
        public override void OnEnter(Player player)
        {
            if (Triggered) return;
            Triggered = true;
            if (!Everest.CustomEvents.TryGetValue(Event, out Type type)) { Logger.Log(LogLevel.Warn, "EventTrigger", $"no event {Event}"); return; }
            Entity e = type.GetConstructor([typeof(EventTrigger), typeof(Player), typeof(string)]) is { } c
                ? (Entity)c.Invoke([this, player, Event]) : (Entity)Activator.CreateInstance(type);
            Scene.Add(e);
        }
    }

    public abstract class CutsceneEntity : Entity
    {
        public bool WasSkipped, Running, FadeInOnSkip, EndingChapterAfter;
        public Level Level;
        public CutsceneEntity(bool fadeInOnSkip = true, bool endingChapterAfter = false)
        {
            FadeInOnSkip = fadeInOnSkip;
            EndingChapterAfter = endingChapterAfter;
        }
        public override void Added(Scene scene)
        {
            base.Added(scene);
            Level = scene as Level;
            Running = true;
            Level.InCutscene = true;
            Level.Cutscene = this;
            OnBegin(Level);
        }
        public abstract void OnBegin(Level level);
        public abstract void OnEnd(Level level);
        public void EndCutscene(Level level, bool removeSelf = true)
        {
            Running = false;
            OnEnd(level);
            level.InCutscene = false;
            if (removeSelf) RemoveSelf();
        }
        public IEnumerator CameraTo(Vector2 target, float duration, Ease.Easer ease = null, float delay = 0f)
        {
            ease ??= Ease.CubeInOut;
            if (delay > 0) yield return delay;
            Vector2 from = Level.Camera.Position;
            for (float p = 0; p < 1; p += Engine.DeltaTime / duration)
            {
                Level.Camera.Position = from + (target - from) * ease(p);
                yield return null;
            }
            Level.Camera.Position = target;
        }
    }

    /// <summary>Says a dialog key: records it, shows it, runs each {trigger N} event, then waits for confirm.</summary>
    public class Textbox : Entity
    {
        public static readonly List<string> Said = new();
        public string Text;
        private readonly Func<IEnumerator>[] events;
        public bool Done;

        public Textbox(string dialog, params Func<IEnumerator>[] events)
        {
            Tag = Tags.HUD | Tags.PauseUpdate;
            Text = Dialog.Clean(dialog);
            this.events = events;
            Said.Add(dialog);
            Add(new Coroutine(Routine(Dialog.Get(dialog))));
        }

        /// <summary>
        /// Every {trigger N} event runs in the order it appears, before any wait for confirm, and
        /// the whole text is shown at once, unlike the game's textbox, which types the text out
        /// over pages and fires each trigger as the text reaches it.
        /// </summary>
        private IEnumerator Routine(string raw)
        {
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(raw, @"\{trigger (\d+)[^}]*\}"))
            {
                int index = int.Parse(m.Groups[1].Value);
                if (index < events.Length && events[index] != null) yield return events[index]();
            }
            do yield return null; while (!Input.MenuConfirm.Pressed);
            Input.MenuConfirm.ConsumePress();
            Done = true;
            RemoveSelf();
        }

        public override void Render() => ActiveFont.Draw(Text, new Vector2(Engine.Width / 2f, 100), new Vector2(0.5f, 0), Vector2.One, Color.Black);

        public static IEnumerator Say(string dialog, params Func<IEnumerator>[] events)
        {
            var box = new Textbox(dialog, events);
            Engine.Scene.Add(box);
            while (!box.Done) yield return null;
        }
    }

    /// <summary>A screen wipe: Percent runs 0 to 1 over Duration in real time, then it completes and leaves.</summary>
    public abstract class ScreenWipe : Renderer
    {
        public static Color WipeColor = Color.Black;
        public Scene Scene;
        public bool WipeIn, Completed;
        public float Percent, Duration = 0.5f;
        public Action OnComplete;

        public ScreenWipe(Scene scene, bool wipeIn, Action onComplete = null)
        {
            Scene = scene;
            WipeIn = wipeIn;
            OnComplete = onComplete;
            if (scene is Level level) level.Wipe = this;
            scene.Add(this);
        }

        public override void Update(Scene scene)
        {
            if (Completed) return;
            Percent = Calc.Approach(Percent, 1f, Engine.RawDeltaTime / Duration);
            if (Percent >= 1f)
            {
                Completed = true;
                scene.Remove(this);
                if (scene is Level level && level.Wipe == this) level.Wipe = null;
                OnComplete?.Invoke();
            }
        }

        public override void Render(Scene scene) { }

        public static void DrawPrimitives(VertexPositionColor[] vertices) =>
            Engine.Graphics.GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, 0, vertices.Length / 3);
    }

    public class FadeWipe : ScreenWipe
    {
        public FadeWipe(Scene scene, bool wipeIn, Action onComplete = null) : base(scene, wipeIn, onComplete) { }
        public override void Render(Scene scene) => Draw.Rect(0, 0, Engine.Width, Engine.Height, WipeColor * (WipeIn ? 1 - Percent : Percent));
    }

    public class HeartWipe : ScreenWipe
    {
        public HeartWipe(Scene scene, bool wipeIn, Action onComplete = null) : base(scene, wipeIn, onComplete) { }
        public override void Render(Scene scene) => DrawLog.Add("wipe", $"heart {(WipeIn ? "in" : "out")} {Percent:0.00}", Vector2.Zero);
    }

    public class FireBall { public static ParticleType P_IceBreak = new() { Color = Color.White, SpeedMin = 20, SpeedMax = 40, LifeMin = 0.3f, LifeMax = 0.6f }; }
    public class Refill { public static ParticleType P_Shatter = new() { Color = Color.White, SpeedMin = 60, SpeedMax = 80, LifeMin = 0.6f, LifeMax = 1f }; }
}
