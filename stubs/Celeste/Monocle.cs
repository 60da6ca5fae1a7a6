// Stand-in for the Monocle engine that the game is built on: scenes, entities, components, the
// tracker, coroutines, colliders, input, textures and drawing. Written from the mod's calls; it
// runs the real frame logic but draws nothing: every draw is recorded in DrawLog.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle
{
    /// <summary>What was drawn into each render target since it was last cleared; "screen" is this frame's.</summary>
    public static class DrawLog
    {
        public record Entry(string Kind, string Name, Vector2 Position, Color? Color = null, Vector2? Scale = null, float Rotation = 0);
        public static Dictionary<string, List<Entry>> Targets = new();
        public static List<Entry> Of(string target) => Targets.TryGetValue(target, out var l) ? l : Targets[target] = new();
        public static void Add(string kind, string name, Vector2 position, Color? color = null, Vector2? scale = null, float rotation = 0) =>
            Of(Engine.Graphics.GraphicsDevice.Target?.Name ?? "screen").Add(new(kind, name, position, color, scale, rotation));
        /// <summary>A texture draw: scale, rotation and colour are kept only where they aren't the default.</summary>
        public static void Texture(string name, Vector2 position, Color color, Vector2 scale, float rotation = 0) =>
            Add("texture", name, position, color == Color.White ? null : color, scale == Vector2.One ? null : scale, rotation);
        public static void Clear(RenderTarget2D target) => Of(target?.Name ?? "screen").Clear();

        /// <summary>The lines `screen` prints: each draw, with what a drawn render target holds indented below it.</summary>
        public static IEnumerable<string> Lines(string target = "screen", int depth = 0)
        {
            foreach (var e in Of(target).ToList())
            {
                yield return $"{new string(' ', depth * 2)}{e.Kind} {e.Name} @ {e.Position}{(e.Scale is { } s ? " scale " + s : "")}" +
                    $"{(e.Rotation != 0 ? $" rotation {e.Rotation:0.##}" : "")}{(e.Color is { } c ? " " + c : "")}";
                if (e.Kind == "texture" && depth < 3 && Targets.ContainsKey(e.Name) && e.Name != target)
                    foreach (var line in Lines(e.Name, depth + 1)) yield return line;
            }
        }
    }

    public class Engine
    {
        public static Scene Scene;
        public static float RawDeltaTime = 1f / 60f;
        public static float DeltaTime = 1f / 60f;
        public static float TimeRate = 1f;
        public static float FreezeTimer;
        public static int Width = 1920, Height = 1080;
        public static GraphicsDeviceManager Graphics = new();
        public static Matrix ScreenMatrix = Matrix.Identity;
        public static Pooler Pooler = new();

        /// <summary>One frame at 60 frames a second: input, update, scene change, render.</summary>
        public static void Step()
        {
            MInput.Update();
            float rate = TimeRate;
            if (Scene != null)
                foreach (TimeRateModifier m in Scene.Tracker.GetComponents<TimeRateModifier>())
                    if (m.Enabled) rate *= m.Multiplier;
            DeltaTime = RawDeltaTime * rate;
            if (FreezeTimer > 0) FreezeTimer = Math.Max(FreezeTimer - RawDeltaTime, 0);
            else if (Scene != null)
            {
                Scene.BeforeUpdate();
                Scene.Update();
                Scene.AfterUpdate();
            }
            if (Scene != null)
            {
                DrawLog.Clear(null);
                Scene.BeforeRender();
                Graphics.GraphicsDevice.SetRenderTarget(null);
                Scene.Render();
                Scene.AfterRender();
            }
        }
    }

    public class Pooler
    {
        /// <summary>
        /// This always builds a new instance; Monocle's Pooler hands back a queued, previously
        /// freed instance of a pooled type when one is available.
        /// </summary>
        public T Create<T>() where T : new() => new T();
    }

    public class BitTag
    {
        private static int count;
        public static Dictionary<string, BitTag> ByName = new();
        public int ID;
        public int Value;
        public string Name;
        public BitTag(string name)
        {
            // A name seen before keeps its earlier ID and bit here, so two BitTags with one name
            // share a Value; Monocle's BitTag gives each new instance the next free bit.
            ID = ByName.TryGetValue(name, out var known) ? known.ID : count++;
            Value = 1 << ID;
            Name = name;
            ByName[name] = this;
        }
        public static implicit operator int(BitTag tag) => tag.Value;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class Tracked : Attribute
    {
        public bool Inherited;
        public Tracked(bool inherited = false) { Inherited = inherited; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TrackedAs : Attribute
    {
        public Type TrackedAsType;
        public bool Inherited;
        public TrackedAs(Type trackedAsType, bool inherited = false) { TrackedAsType = trackedAsType; Inherited = inherited; }
    }

    /// <summary>Answers from the scene's live entity list, honouring [Tracked] and [TrackedAs].</summary>
    public class Tracker
    {
        private readonly Scene scene;
        public Tracker(Scene scene) { this.scene = scene; }

        public static bool IsTrackedAs(Type type, Type asType)
        {
            if (!asType.IsAssignableFrom(type)) return false;
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (t == asType && t.GetCustomAttribute<Tracked>(false) is not null && t == type) return true;
                if (t == asType && t.GetCustomAttribute<Tracked>(false) is { Inherited: true }) return true;
                foreach (TrackedAs a in t.GetCustomAttributes<TrackedAs>(false))
                    if (a.TrackedAsType == asType && (t == type || a.Inherited)) return true;
            }
            return false;
        }

        /// <summary>
        /// A type with neither [Tracked] nor a matching [TrackedAs] gives null or an empty list
        /// here, where Monocle's Tracker throws for a type it does not track.
        /// </summary>
        public T GetEntity<T>() where T : Entity => (T)scene.Entities.FirstOrDefault(e => IsTrackedAs(e.GetType(), typeof(T)));
        public List<Entity> GetEntities<T>() where T : Entity => scene.Entities.Where(e => IsTrackedAs(e.GetType(), typeof(T))).ToList();
        public List<Entity> GetEntitiesTrackIfNeeded<T>() where T : Entity => scene.Entities.Where(e => e is T).ToList();
        public T GetNearestEntity<T>(Vector2 to) where T : Entity =>
            (T)GetEntities<T>().OrderBy(e => Vector2.DistanceSquared(e.Position, to)).FirstOrDefault();
        public T GetComponent<T>() where T : Component => (T)GetComponents<T>().FirstOrDefault();
        /// <summary>
        /// Every component that is a T counts here, with no [Tracked] check; Monocle's Tracker
        /// answers only for tracked component types and throws for others.
        /// </summary>
        public List<Component> GetComponents<T>() where T : Component =>
            scene.Entities.SelectMany(e => e.Components).Where(c => c is T).ToList();
    }

    public class EntityList : IEnumerable<Entity>
    {
        private readonly Scene scene;
        private readonly List<Entity> entities = new();
        public readonly List<Entity> ToAdd = new();
        public readonly List<Entity> ToRemove = new();
        private readonly List<Entity> toAwake = new();
        public EntityList(Scene scene) { this.scene = scene; }
        public int Count => entities.Count;

        public void Add(Entity e)
        {
            if (!ToAdd.Contains(e) && !entities.Contains(e)) ToAdd.Add(e);
        }
        public void Remove(Entity e)
        {
            if (!ToRemove.Contains(e) && (entities.Contains(e) || ToAdd.Contains(e))) ToRemove.Add(e);
        }

        /// <summary>Adds and removes what was asked for since the last update, then wakes the added.</summary>
        public void UpdateLists()
        {
            while (ToAdd.Count > 0 || ToRemove.Count > 0)
            {
                if (ToAdd.Count > 0)
                {
                    var adding = ToAdd.ToList();
                    ToAdd.Clear();
                    foreach (var e in adding)
                    {
                        entities.Add(e);
                        toAwake.Add(e);
                        e.Added(scene);
                    }
                }
                if (ToRemove.Count > 0)
                {
                    var removing = ToRemove.ToList();
                    ToRemove.Clear();
                    foreach (var e in removing)
                    {
                        if (!entities.Remove(e)) { ToAdd.Remove(e); continue; }
                        toAwake.Remove(e);
                        e.Removed(scene);
                    }
                }
                foreach (var e in entities.ToList()) e.Components.UpdateLists();
            }
            if (toAwake.Count > 0)
            {
                var waking = toAwake.ToList();
                toAwake.Clear();
                foreach (var e in waking) if (e.Scene == scene) e.Awake(scene);
                UpdateLists();
            }
        }

        public void Update()
        {
            foreach (var e in entities.ToList())
                if (e.Active && e.Scene == scene && scene.ShouldUpdate(e)) e.Update();
        }

        private IEnumerable<Entity> Ordered => entities.OrderByDescending(e => e.Depth);
        public bool HasVisibleEntities(int mask) => entities.Any(e => e.Visible && (e.Tag & mask) != 0);
        public void Render() { foreach (var e in Ordered.ToList()) if (e.Visible) e.Render(); }
        public void RenderOnly(int mask) { foreach (var e in Ordered.ToList()) if (e.Visible && (e.Tag & mask) != 0) e.Render(); }
        public void RenderExcept(int mask) { foreach (var e in Ordered.ToList()) if (e.Visible && (e.Tag & mask) == 0) e.Render(); }
        public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RendererList
    {
        public readonly List<Renderer> Renderers = new();
        private readonly List<Renderer> toAdd = new(), toRemove = new();
        public void Add(Renderer r) { if (!toAdd.Contains(r) && !Renderers.Contains(r)) toAdd.Add(r); }
        public void Remove(Renderer r) => toRemove.Add(r);
        public void UpdateLists()
        {
            Renderers.AddRange(toAdd); toAdd.Clear();
            foreach (var r in toRemove) Renderers.Remove(r);
            toRemove.Clear();
        }
    }

    public abstract class Renderer
    {
        public bool Visible = true;
        public virtual void Update(Scene scene) { }
        public virtual void BeforeRender(Scene scene) { }
        public virtual void Render(Scene scene) { }
        public virtual void AfterRender(Scene scene) { }
    }

    public class Scene : IEnumerable<Entity>
    {
        public bool Paused;
        public float TimeActive;
        public EntityList Entities;
        public Tracker Tracker;
        public RendererList RendererList = new();
        public event Action OnEndOfFrame;
        public Scene()
        {
            Entities = new EntityList(this);
            Tracker = new Tracker(this);
        }
        public virtual void Begin() { }
        public virtual void End() { foreach (var e in Entities.ToList()) e.SceneEnd(this); }
        public virtual void BeforeUpdate()
        {
            if (!Paused) TimeActive += Engine.DeltaTime;
            Entities.UpdateLists();
            RendererList.UpdateLists();
        }
        public virtual bool ShouldUpdate(Entity e) => !Paused || e.TagCheck(global::Celeste.Tags.PauseUpdate);
        public virtual void Update()
        {
            Entities.Update();
            foreach (var r in RendererList.Renderers.ToList()) r.Update(this);
        }
        public virtual void AfterUpdate()
        {
            var handlers = OnEndOfFrame;
            OnEndOfFrame = null;
            handlers?.Invoke();
        }
        public virtual void BeforeRender()
        {
            foreach (var hook in Tracker.GetComponents<BeforeRenderHook>()) ((BeforeRenderHook)hook).Callback();
            foreach (var r in RendererList.Renderers.ToList()) if (r.Visible) r.BeforeRender(this);
        }
        public virtual void Render()
        {
            foreach (var r in RendererList.Renderers.ToList()) if (r.Visible) r.Render(this);
        }
        public virtual void AfterRender()
        {
            foreach (var r in RendererList.Renderers.ToList()) r.AfterRender(this);
        }
        public void Add(Entity e) => Entities.Add(e);
        public void Remove(Entity e) { if (e != null) Entities.Remove(e); }
        public void Add(Renderer r) => RendererList.Add(r);
        public void Remove(Renderer r) => RendererList.Remove(r);
        public IEnumerator<Entity> GetEnumerator() => Entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ComponentList : IEnumerable<Component>
    {
        private readonly Entity entity;
        private readonly List<Component> components = new();
        private readonly List<Component> toAdd = new(), toRemove = new();
        public ComponentList(Entity entity) { this.entity = entity; }
        public int Count => components.Count;
        public void Add(Component c)
        {
            if (entity.Scene == null || entity.Updating) { if (!toAdd.Contains(c)) toAdd.Add(c); }
            else AddNow(c);
        }
        private void AddNow(Component c)
        {
            if (components.Contains(c)) return;
            components.Add(c);
            c.Added(entity);
        }
        public void Remove(Component c)
        {
            if (toAdd.Remove(c)) return;
            if (entity.Updating) { if (!toRemove.Contains(c)) toRemove.Add(c); }
            else if (components.Remove(c)) c.Removed(entity);
        }
        public void UpdateLists()
        {
            foreach (var c in toAdd.ToList()) { toAdd.Remove(c); AddNow(c); }
            foreach (var c in toRemove.ToList()) { toRemove.Remove(c); if (components.Remove(c)) c.Removed(entity); }
        }
        public void Update() { foreach (var c in components.ToList()) if (c.Active && c.Entity == entity) c.Update(); }
        public void Render() { foreach (var c in components.ToList()) if (c.Visible) c.Render(); }
        public T Get<T>() where T : Component => components.OfType<T>().FirstOrDefault() ?? toAdd.OfType<T>().FirstOrDefault();
        public IEnumerator<Component> GetEnumerator() => components.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Entity : IEnumerable<Component>
    {
        public Scene Scene;
        public Vector2 Position;
        public bool Active = true, Visible = true, Collidable = true;
        public int Tag;
        public ComponentList Components;
        internal bool Updating;
        private Collider collider;
        public int Depth;
        public Celeste.EntityData SourceData;
        public Celeste.EntityID SourceId;

        public Entity(Vector2 position) { Position = position; Components = new ComponentList(this); }
        public Entity() : this(Vector2.Zero) { }

        public Collider Collider
        {
            get => collider;
            // No check is made that the collider already belongs to another entity; Monocle's
            // Entity throws when handed a collider in use elsewhere, while here the collider is
            // silently moved to this entity.
            set { collider?.Removed(); collider = value; collider?.Added(this); }
        }

        public virtual void Added(Scene scene)
        {
            Scene = scene;
            Components.UpdateLists();
            foreach (var c in Components.ToList()) c.EntityAdded(scene);
        }
        public virtual void Removed(Scene scene)
        {
            foreach (var c in Components.ToList()) c.EntityRemoved(scene);
            Scene = null;
        }
        public virtual void Awake(Scene scene) { foreach (var c in Components.ToList()) c.EntityAwake(); }
        public virtual void SceneEnd(Scene scene) { foreach (var c in Components.ToList()) c.SceneEnd(scene); }
        public virtual void Update()
        {
            Updating = true;
            Components.Update();
            Updating = false;
            Components.UpdateLists();
        }
        public virtual void Render() => Components.Render();
        public virtual void DebugRender(Camera camera) { }

        public void Add(Component c) => Components.Add(c);
        public void Add(params Component[] cs) { foreach (var c in cs) Components.Add(c); }
        public void Remove(Component c) { if (c != null) Components.Remove(c); }
        public T Get<T>() where T : Component => Components.Get<T>();
        public void RemoveSelf() => Scene?.Remove(this);
        public T SceneAs<T>() where T : Scene => Scene as T;
        public bool TagCheck(int tag) => (Tag & tag) != 0;
        public void AddTag(int tag) => Tag |= tag;
        public void RemoveTag(int tag) => Tag &= ~tag;

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => collider?.Width ?? 0;
        public float Height => collider?.Height ?? 0;
        public float Left { get => collider == null ? X : X + collider.Left; set => X = collider == null ? value : value - collider.Left; }
        public float Right { get => collider == null ? X : X + collider.Right; set => X = collider == null ? value : value - collider.Right; }
        public float Top { get => collider == null ? Y : Y + collider.Top; set => Y = collider == null ? value : value - collider.Top; }
        public float Bottom { get => collider == null ? Y : Y + collider.Bottom; set => Y = collider == null ? value : value - collider.Bottom; }
        public float CenterX { get => collider == null ? X : X + collider.CenterX; set => X = collider == null ? value : value - collider.CenterX; }
        public float CenterY { get => collider == null ? Y : Y + collider.CenterY; set => Y = collider == null ? value : value - collider.CenterY; }
        public Vector2 Center { get => new(CenterX, CenterY); set { CenterX = value.X; CenterY = value.Y; } }
        public Vector2 TopCenter => new(CenterX, Top);
        public Vector2 BottomCenter => new(CenterX, Bottom);
        public Vector2 BottomLeft => new(Left, Bottom);

        public bool CollideCheck(Entity other) =>
            other != null && other != this && collider != null && other.Collider != null && other.Collidable && Collidable && collider.Collide(other.Collider);
        public bool CollideCheck<T>() where T : Entity => CollideFirst<T>() != null;
        public bool CollideCheck<T>(Vector2 at) where T : Entity
        {
            var old = Position; Position = at;
            try { return CollideCheck<T>(); } finally { Position = old; }
        }
        public T CollideFirst<T>() where T : Entity => (T)Scene?.Entities.FirstOrDefault(e => e is T && CollideCheck(e));
        public T CollideFirst<T>(Vector2 at) where T : Entity
        {
            var old = Position; Position = at;
            try { return CollideFirst<T>(); } finally { Position = old; }
        }
        public List<Entity> CollideAll<T>() where T : Entity => Scene?.Entities.Where(e => e is T && CollideCheck(e)).ToList() ?? new();
        public List<T> CollideAllByComponent<T>() where T : Component =>
            Scene?.Tracker.GetComponents<T>().Where(c => CollideCheck(c.Entity)).Cast<T>().ToList() ?? new();

        public IEnumerator<Component> GetEnumerator() => Components.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Component
    {
        public Entity Entity;
        public bool Active, Visible;
        public Component(bool active, bool visible) { Active = active; Visible = visible; }
        public Scene Scene => Entity?.Scene;
        public virtual void Added(Entity entity) { Entity = entity; if (entity.Scene != null) EntityAdded(entity.Scene); }
        public virtual void Removed(Entity entity) { Entity = null; }
        public virtual void EntityAdded(Scene scene) { }
        public virtual void EntityRemoved(Scene scene) { }
        public virtual void EntityAwake() { }
        public virtual void SceneEnd(Scene scene) { }
        public virtual void Update() { }
        public virtual void Render() { }
        public virtual void DebugRender(Camera camera) { }
        public void RemoveSelf() => Entity?.Remove(this);
        public T SceneAs<T>() where T : Scene => Scene as T;
    }

    /// <summary>Runs an IEnumerator: null waits a frame, a number that many seconds, an IEnumerator runs to its end first.</summary>
    public class Coroutine : Component
    {
        public bool Finished { get; private set; }
        public bool RemoveOnComplete;
        private readonly Stack<IEnumerator> enumerators = new();
        private float waitTimer;
        private bool ended;

        public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false)
        {
            enumerators.Push(functionCall);
            RemoveOnComplete = removeOnComplete;
        }

        public override void Update()
        {
            ended = false;
            if (waitTimer > 0) { waitTimer -= Engine.DeltaTime; return; }
            if (enumerators.Count == 0) return;
            IEnumerator now = enumerators.Peek();
            if (now.MoveNext() && !ended)
            {
                if (now.Current is int i) waitTimer = i;
                else if (now.Current is float f) waitTimer = f;
                else if (now.Current is IEnumerator next) enumerators.Push(next);
            }
            else if (!ended)
            {
                enumerators.Pop();
                if (enumerators.Count == 0)
                {
                    Finished = true;
                    Active = false;
                    if (RemoveOnComplete) RemoveSelf();
                }
            }
        }
    }

    public class BeforeRenderHook : Component
    {
        public Action Callback;
        public BeforeRenderHook(Action callback) : base(false, true) { Callback = callback; }
    }

    public class TimeRateModifier : Component
    {
        public float Multiplier;
        public bool Enabled;
        public TimeRateModifier(float multiplier, bool enabled = true) : base(false, false) { Multiplier = multiplier; Enabled = enabled; }
    }

    public class SineWave : Component
    {
        public float Frequency, Rate = 1, Counter;
        public float Value { get; private set; }
        public SineWave(float frequency, float offset = 0) : base(true, false) { Frequency = frequency; Counter = offset; Value = MathF.Sin(Counter); }
        public override void Update()
        {
            Counter += MathF.Tau * Frequency * Rate * Engine.DeltaTime;
            Value = MathF.Sin(Counter);
        }
    }

    /// <summary>A decaying oscillation: Value swings at the frequency and fades over the duration.</summary>
    public class Wiggler : Component
    {
        public bool StartZero;
        public float Value { get; private set; }
        private float duration, frequency, timer;
        /// <summary>
        /// onChange and removeSelfOnFinish are ignored here: Monocle's Wiggler calls onChange with
        /// each new Value and removes itself when it finishes, while this one only stops being
        /// Active.
        /// </summary>
        public static Wiggler Create(float duration, float frequency, Action<float> onChange = null, bool start = false, bool removeSelfOnFinish = false)
        {
            var w = new Wiggler { duration = duration, frequency = frequency };
            if (start) w.Start();
            return w;
        }
        private Wiggler() : base(false, false) { }
        public void Start() { timer = 0; Active = true; Value = StartZero ? 0 : 1; }
        public override void Update()
        {
            timer += Engine.DeltaTime;
            if (timer >= duration) { Value = 0; Active = false; return; }
            float wave = StartZero ? MathF.Sin(MathF.Tau * frequency * timer) : MathF.Cos(MathF.Tau * frequency * timer);
            Value = wave * (1 - timer / duration);
        }
    }

    public abstract class Collider
    {
        public Entity Entity;
        public Vector2 Position;
        public abstract float Width { get; set; }
        public abstract float Height { get; set; }
        public abstract float Left { get; }
        public abstract float Top { get; }
        public float Right => Left + Width;
        public float Bottom => Top + Height;
        public float CenterX => Left + Width / 2;
        public float CenterY => Top + Height / 2;
        public float AbsoluteX => (Entity?.X ?? 0) + Position.X;
        public float AbsoluteY => (Entity?.Y ?? 0) + Position.Y;
        public float AbsoluteLeft => (Entity?.X ?? 0) + Left;
        public float AbsoluteTop => (Entity?.Y ?? 0) + Top;
        public float AbsoluteRight => AbsoluteLeft + Width;
        public float AbsoluteBottom => AbsoluteTop + Height;
        public Rectangle Bounds => new((int)AbsoluteLeft, (int)AbsoluteTop, (int)Width, (int)Height);
        internal void Added(Entity e) => Entity = e;
        internal void Removed() => Entity = null;
        public abstract bool Collide(Collider other);
        public abstract bool Collide(Vector2 point);
        public bool Collide(Entity e) => e.Collider != null && Collide(e.Collider);
    }

    public class Hitbox : Collider
    {
        private float width, height;
        public Hitbox(float width, float height, float x = 0, float y = 0) { this.width = width; this.height = height; Position = new(x, y); }
        public override float Width { get => width; set => width = value; }
        public override float Height { get => height; set => height = value; }
        public override float Left => Position.X;
        public override float Top => Position.Y;
        public bool Intersects(float x, float y, float w, float h) =>
            AbsoluteRight > x && AbsoluteBottom > y && AbsoluteLeft < x + w && AbsoluteTop < y + h;
        public override bool Collide(Vector2 p) => p.X >= AbsoluteLeft && p.X < AbsoluteRight && p.Y >= AbsoluteTop && p.Y < AbsoluteBottom;
        public override bool Collide(Collider other) => other switch
        {
            Hitbox h => Intersects(h.AbsoluteLeft, h.AbsoluteTop, h.Width, h.Height),
            Circle c => c.Collide(this),
            _ => false
        };
    }

    public class Circle : Collider
    {
        public float Radius;
        public Circle(float radius, float x = 0, float y = 0) { Radius = radius; Position = new(x, y); }
        public override float Width { get => Radius * 2; set => Radius = value / 2; }
        public override float Height { get => Radius * 2; set => Radius = value / 2; }
        public override float Left => Position.X - Radius;
        public override float Top => Position.Y - Radius;
        public Vector2 AbsoluteCenter => new(AbsoluteX, AbsoluteY);
        public override bool Collide(Vector2 p) => Vector2.DistanceSquared(AbsoluteCenter, p) < Radius * Radius;
        public override bool Collide(Collider other)
        {
            if (other is Circle c) return Vector2.Distance(AbsoluteCenter, c.AbsoluteCenter) < Radius + c.Radius;
            if (other is Hitbox h)
            {
                var near = new Vector2(Math.Clamp(AbsoluteX, h.AbsoluteLeft, h.AbsoluteRight), Math.Clamp(AbsoluteY, h.AbsoluteTop, h.AbsoluteBottom));
                return Vector2.DistanceSquared(near, AbsoluteCenter) < Radius * Radius;
            }
            return false;
        }
    }

    public class Camera
    {
        public Vector2 Position;
        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Left => Position.X;
        public float Top => Position.Y;
        /// <summary>
        /// The view is fixed at 320 by 180 here, with no zoom, origin or angle; Monocle's Camera
        /// works out its edges from its viewport and zoom.
        /// </summary>
        public float Right => Position.X + 320;
        public float Bottom => Position.Y + 180;
    }

    public class VirtualTexture
    {
        public Texture2D Texture;
        public VirtualTexture(Texture2D texture) { Texture = texture; }
    }

    public class VirtualRenderTarget
    {
        public RenderTarget2D Target;
        public string Name => Target.Name;
        public int Width => Target.Width;
        public int Height => Target.Height;
        public Rectangle Bounds => Target.Bounds;
        public bool IsDisposed => Target.IsDisposed;
        public VirtualRenderTarget(string name, int width, int height, int multiSampleCount = 0, bool depth = false, bool preserve = true) =>
            Target = new RenderTarget2D(name, width, height);
        public void Dispose() => Target.Dispose();
        public static implicit operator RenderTarget2D(VirtualRenderTarget t) => t?.Target;
    }

    public static class VirtualContent
    {
        public static VirtualRenderTarget CreateRenderTarget(string name, int width, int height, bool depth = false, bool preserve = true, int multiSampleCount = 0) =>
            new(name, width, height, multiSampleCount, depth, preserve);
    }

    /// <summary>A texture from an atlas: every path gives a blank 32x32 texture that records its draws.</summary>
    public class MTexture
    {
        public string AtlasPath;
        public VirtualTexture Texture;
        public Rectangle ClipRect;
        public int Width => ClipRect.Width;
        public int Height => ClipRect.Height;
        public Vector2 Center => new(Width / 2f, Height / 2f);
        public MTexture(string path, int width = 32, int height = 32)
        {
            AtlasPath = path;
            Texture = new VirtualTexture(new Texture2D(path, width, height));
            ClipRect = new Rectangle(0, 0, width, height);
        }
        /// <summary>
        /// The x and y offsets and applyTo are ignored: the result is a fresh blank texture of the
        /// asked size under the same atlas path, where Monocle clips the parent's region and can
        /// reuse applyTo.
        /// </summary>
        public MTexture GetSubtexture(int x, int y, int width, int height, MTexture applyTo = null) => new(AtlasPath, width, height);
        public MTexture GetSubtexture(Rectangle r) => GetSubtexture(r.X, r.Y, r.Width, r.Height);
        public void Draw(Vector2 position) => DrawLog.Add("texture", AtlasPath, position);
        public void Draw(Vector2 position, Vector2 origin) => DrawLog.Add("texture", AtlasPath, position - origin);
        public void Draw(Vector2 position, Vector2 origin, Color color) => DrawLog.Texture(AtlasPath, position - origin, color, Vector2.One);
        public void Draw(Vector2 position, Vector2 origin, Color color, Vector2 scale, float rotation = 0) => DrawLog.Texture(AtlasPath, position - origin * scale, color, scale, rotation);
        public void Draw(Vector2 position, Vector2 origin, Color color, float scale, float rotation = 0) => Draw(position, origin, color, Vector2.One * scale, rotation);
        public void DrawCentered(Vector2 position) => DrawCentered(position, Color.White);
        public void DrawCentered(Vector2 position, Color color) => DrawLog.Texture(AtlasPath, position - Center, color, Vector2.One);
        public void DrawCentered(Vector2 position, Color color, Vector2 scale) => DrawLog.Texture(AtlasPath, position - Center * scale, color, scale);
        public void DrawCentered(Vector2 position, Color color, float scale) => DrawCentered(position, color, Vector2.One * scale);
        public void DrawJustified(Vector2 position, Vector2 justify, Color color, float scale) =>
            DrawLog.Texture(AtlasPath, position - new Vector2(Width, Height) * justify * scale, color, Vector2.One * scale);
    }

    public class Atlas
    {
        private readonly Dictionary<string, MTexture> textures = new();
        public MTexture this[string path] => textures.TryGetValue(path, out var t) ? t : textures[path] = new MTexture(path);
    }

    public abstract class GraphicsComponent : Component
    {
        public Vector2 Position, Origin, Scale = Vector2.One;
        public float Rotation;
        public Color Color = Color.White;
        public SpriteEffects Effects;
        protected GraphicsComponent(bool active) : base(active, true) { }
        public Vector2 RenderPosition => (Entity?.Position ?? Vector2.Zero) + Position;
    }

    public class Image : GraphicsComponent
    {
        public MTexture Texture;
        public Image(MTexture texture, bool active = false) : base(active) { Texture = texture; }
        public virtual float Width => Texture?.Width ?? 0;
        public virtual float Height => Texture?.Height ?? 0;
        public Image CenterOrigin() { Origin = new(Width / 2f, Height / 2f); return this; }
        public override void Render() { Texture?.Draw(RenderPosition, Origin, Color, Scale, Rotation); }
        public void DrawSimpleOutline() => DrawLog.Add("outline", Texture?.AtlasPath ?? "", RenderPosition);
    }

    /// <summary>An animated image: animations are frame lists from the atlas path, played in real time.</summary>
    public class Sprite : Image
    {
        private class Animation { public float Delay; public MTexture[] Frames; public string Goto; }
        private readonly Atlas atlas;
        private readonly string path;
        private readonly Dictionary<string, Animation> animations = new();
        private Animation current;
        private float timer;
        public int CurrentAnimationFrame;
        public string CurrentAnimationID = "";
        public bool Animating;

        public Sprite(Atlas atlas, string path) : base(null, true) { this.atlas = atlas; this.path = path; }
        public Sprite() : this(null, "") { }

        private MTexture[] Frames(string id, int[] frames) =>
            frames.Select(f => (atlas ?? new Atlas())[path + id + f.ToString("00")]).ToArray();
        public void Add(string id, string frames, float delay, string into, params int[] frameIndices) =>
            animations[id] = new Animation { Delay = delay, Frames = Frames(frames, frameIndices), Goto = into };
        public void Add(string id, string frames, float delay, params int[] frameIndices) =>
            animations[id] = new Animation { Delay = delay, Frames = Frames(frames, frameIndices) };
        public void AddLoop(string id, string frames, float delay, params int[] frameIndices) =>
            animations[id] = new Animation { Delay = delay, Frames = Frames(frames, frameIndices), Goto = id };

        /// <summary>
        /// randomizeFrame is ignored, so playback always starts on frame 0, where Monocle picks a
        /// random starting frame.
        /// </summary>
        public void Play(string id, bool restart = false, bool randomizeFrame = false)
        {
            if (CurrentAnimationID == id && !restart) return;
            CurrentAnimationID = id;
            // An unknown id leaves current null, stops animating and keeps the old texture;
            // Monocle's Sprite throws when asked to play an animation it has no definition for.
            animations.TryGetValue(id, out current);
            CurrentAnimationFrame = 0;
            timer = 0;
            Animating = current != null;
            Texture = current?.Frames.FirstOrDefault() ?? Texture;
        }

        public override void Update()
        {
            if (!Animating || current == null || current.Frames.Length == 0) return;
            timer += Engine.DeltaTime;
            while (timer >= current.Delay && current.Delay > 0)
            {
                timer -= current.Delay;
                CurrentAnimationFrame++;
                if (CurrentAnimationFrame >= current.Frames.Length)
                {
                    if (current.Goto == null) { CurrentAnimationFrame = current.Frames.Length - 1; Animating = false; break; }
                    if (current.Goto != CurrentAnimationID) { Play(current.Goto, true); return; }
                    CurrentAnimationFrame = 0;
                }
            }
            Texture = current.Frames[CurrentAnimationFrame];
        }
    }

    public class ParticleType
    {
        public Color Color, Color2;
        public float DirectionRange, SpeedMin, SpeedMax, LifeMin, LifeMax;
        public ParticleType() { }
        public ParticleType(ParticleType copy)
        {
            Color = copy.Color; Color2 = copy.Color2; DirectionRange = copy.DirectionRange;
            SpeedMin = copy.SpeedMin; SpeedMax = copy.SpeedMax; LifeMin = copy.LifeMin; LifeMax = copy.LifeMax;
        }
    }

    /// <summary>Counts the particles emitted; nothing is simulated or drawn.</summary>
    public class ParticleSystem : Entity
    {
        public int Emitted;
        public ParticleSystem(int depth, int maxParticles) { Depth = depth; }
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange) => Emitted += amount;
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction) => Emitted += amount;
    }

    public static class Ease
    {
        public delegate float Easer(float t);
        public static readonly Easer Linear = t => t;
        public static readonly Easer SineIn = t => -MathF.Cos(MathF.PI / 2 * t) + 1;
        public static readonly Easer SineOut = t => MathF.Sin(MathF.PI / 2 * t);
        public static readonly Easer QuadIn = t => t * t;
        public static readonly Easer QuadOut = Invert(QuadIn);
        public static readonly Easer CubeIn = t => t * t * t;
        public static readonly Easer CubeOut = Invert(CubeIn);
        public static readonly Easer CubeInOut = t => t <= 0.5f ? CubeIn(t * 2) / 2 : CubeOut(t * 2 - 1) / 2 + 0.5f;
        public static readonly Easer ExpoIn = t => MathF.Pow(2, 10 * (t - 1));
        public static readonly Easer ExpoOut = Invert(ExpoIn);
        public static readonly Easer BackIn = t => t * t * (2.70158f * t - 1.70158f);
        public static readonly Easer BackOut = Invert(BackIn);
        public static Easer Invert(Easer e) => t => 1 - e(1 - t);
        public static float YoYo(float t) => t <= 0.5f ? t * 2 : 1 - (t - 0.5f) * 2;
    }

    public static class Calc
    {
        public static Random Random = new();
        private static readonly Stack<Random> randomStack = new();
        public static void PushRandom(int seed) { randomStack.Push(Random); Random = new Random(seed); }
        public static void PopRandom() => Random = randomStack.Pop();

        public static T Choose<T>(this Random random, params T[] choices) => choices[random.Next(choices.Length)];
        public static T Choose<T>(this Random random, List<T> choices) => choices[random.Next(choices.Count)];
        public static bool Chance(this Random random, float chance) => random.NextDouble() < chance;
        public static float Range(this Random random, float min, float max) => min + (float)random.NextDouble() * (max - min);
        public static float NextFloat(this Random random) => (float)random.NextDouble();
        public static float NextAngle(this Random random) => (float)random.NextDouble() * MathF.Tau;
        public static void Shuffle<T>(this List<T> list, Random random)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
        public static void Shuffle<T>(this List<T> list) => Shuffle(list, Random);

        public static float Approach(float val, float target, float maxMove) =>
            val <= target ? Math.Min(val + maxMove, target) : Math.Max(val - maxMove, target);
        public static Vector2 Approach(Vector2 val, Vector2 target, float maxMove)
        {
            if (maxMove == 0 || val == target) return val;
            Vector2 diff = target - val;
            return diff.Length() < maxMove ? target : val + Vector2.Normalize(diff) * maxMove;
        }
        public static Vector3 Approach(Vector3 val, Vector3 target, float maxMove)
        {
            if (maxMove == 0 || val == target) return val;
            Vector3 diff = target - val;
            float l = diff.Length();
            return l < maxMove ? target : val + diff * (maxMove / l);
        }
        public static float LerpClamp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0, 1);
        public static int Clamp(int v, int min, int max) => Math.Clamp(v, min, max);
        public static float Clamp(float v, float min, float max) => Math.Clamp(v, min, max);
        public static Vector2 Round(this Vector2 v) => new(MathF.Round(v.X), MathF.Round(v.Y));
        public static Vector2 AngleToVector(float angle, float length) => new(MathF.Cos(angle) * length, MathF.Sin(angle) * length);
        public static float Angle(this Vector2 v) => MathF.Atan2(v.Y, v.X);
        public static Vector2 SafeNormalize(this Vector2 v) => v == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(v);
        public static Color HexToColor(string hex)
        {
            hex = hex.TrimStart('#');
            return new Color(Convert.ToInt32(hex[..2], 16), Convert.ToInt32(hex[2..4], 16), Convert.ToInt32(hex[4..6], 16));
        }
    }

    public static class Draw
    {
        public static SpriteBatch SpriteBatch = new();
        public static void Rect(float x, float y, float width, float height, Color color) => DrawLog.Add("rect", $"{width}x{height}", new(x, y));
        public static void Rect(Vector2 position, float width, float height, Color color) => Rect(position.X, position.Y, width, height, color);
        public static void Rect(Collider collider, Color color) => Rect(collider.AbsoluteLeft, collider.AbsoluteTop, collider.Width, collider.Height, color);
        public static void Line(float x1, float y1, float x2, float y2, Color color) => DrawLog.Add("line", $"to ({x2}, {y2})", new(x1, y1));
        public static void Circle(Vector2 position, float radius, Color color, int resolution) => DrawLog.Add("circle", $"radius {radius}", position);
    }

    /// <summary>A button: the host sets Check each frame; Pressed and Released follow from the last frame.</summary>
    public class VirtualButton
    {
        public string Name;
        public bool Check, Pressed, Released;
        private bool last;
        public VirtualButton(string name) { Name = name; MInput.Buttons.Add(this); }
        public void ConsumePress() => Pressed = false;
        internal void Update() { Pressed = Check && !last; Released = !Check && last; last = Check; }
    }

    public class VirtualJoystick
    {
        public Vector2 Value;
    }

    /// <summary>The mouse, as the host sets it each frame.</summary>
    public static class MInput
    {
        public class MouseData
        {
            public Vector2 Position;
            public bool CheckLeftButton, CheckRightButton, PressedLeftButton, PressedRightButton;
            internal bool LastLeft, LastRight;
        }
        public static MouseData Mouse = new();
        public static readonly List<VirtualButton> Buttons = new();
        public static void Update()
        {
            Mouse.PressedLeftButton = Mouse.CheckLeftButton && !Mouse.LastLeft;
            Mouse.PressedRightButton = Mouse.CheckRightButton && !Mouse.LastRight;
            Mouse.LastLeft = Mouse.CheckLeftButton;
            Mouse.LastRight = Mouse.CheckRightButton;
            foreach (var b in Buttons) b.Update();
        }
    }
}
