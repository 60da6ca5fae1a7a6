/*
 * Builds a tiled solid block with ice balls placed at its map nodes. Touching a ball kills the
 * player, while landing on it from above breaks the ball and bounces the player. Each break starts
 * a coroutine on the block that sends a flash from the ball to the block's center. When the last
 * ball has broken, the block shatters into debris, removes itself and can set a session flag;
 * until then its crack overlay grows more opaque and is re-randomized. The balls are separate
 * entities that read the parent's sprite folder, sound path, outline option and particle types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.galdafen_RivalContest2026.Entities;

[CustomEntity("galdafen_RivalContest2026/LinkedIceBallBlock")]
public class LinkedIceBallBlock : Solid
{
    /// <summary>
    /// Seconds the flash takes to travel from a ball to the block, because the loop advances by
    /// DeltaTime / FlashTime each frame.
    /// </summary>
    const float FlashTime = 0.15f;

    readonly char tileType;
    readonly string spriteDir;
    readonly string sfxPath;
    readonly bool iceBallOutline;
    readonly Color crackParticleColor, breakParticleColor;

    readonly Cracks cracks;
    readonly Sprite centerSprite;
    readonly MTexture flash;
    readonly ParticleType P_Crack, P_Break, P_IceBallBreak;

    readonly LinkedIceBall[] iceBalls;
    readonly string flagOnBreak;

    public LinkedIceBallBlock(
        Vector2 position,
        int width,
        int height,
        Vector2[] nodes,
        int depth,
        char tileType,
        string spriteDir,
        string sfxPath,
        bool iceBallOutline,
        Color crackParticleColor,
        Color breakParticleColor,
        string flagOnBreak
    ) : base(position, width, height, false)
    {
        Depth = depth;
        // Falls back to index 32 when the tile type has no surface sound entry.
        SurfaceSoundIndex = SurfaceIndex.TileToIndex.GetValueOrDefault(tileType, 32);
        this.tileType = tileType;
        this.spriteDir = spriteDir;
        this.sfxPath = sfxPath;
        this.iceBallOutline = iceBallOutline;
        this.crackParticleColor = crackParticleColor;
        this.breakParticleColor = breakParticleColor;
        this.flagOnBreak = flagOnBreak;

        // The cast truncates, so a 24 px wide block gives 3 tiles.
        int tilesX = (int)(Width / 8f);
        int tilesY = (int)(Height / 8f);
        var generated = GFX.FGAutotiler.GenerateBox(tileType, tilesX, tilesY);
        Add(generated.TileGrid);
        Add(generated.SpriteOverlay);

        // These are local coordinates, so the center sprite and the bloom sit in the middle of the
        // block.
        Vector2 center = new(Width / 2f, Height / 2f);
        Add(cracks = new Cracks(GFX.Game[this.spriteDir + "/cracks"], tilesX, tilesY));
        Add(centerSprite = BuildCenterSprite(this.spriteDir + "/center"));
        centerSprite.Position = center;
        Add(new BloomPoint(center, 1f, 6f));
        flash = GFX.Game[this.spriteDir + "/flash"];

        // Copies base particle types and recolors them, with Color2 blended toward white;
        // 0.17453292 radians is about 10 degrees of spread.
        P_Crack = new ParticleType(FireBall.P_IceBreak)
        {
            Color = this.crackParticleColor,
            Color2 = Color.Lerp(this.crackParticleColor, Color.White, 0.4f),
            DirectionRange = 0.17453292f
        };
        P_Break = new ParticleType(Refill.P_Shatter)
        {
            Color = this.breakParticleColor,
            Color2 = Color.Lerp(this.breakParticleColor, Color.White, 0.4f),
            SpeedMin = 30f,
            SpeedMax = 60f,
            LifeMin = 0.4f,
            LifeMax = 0.6f
        };
        P_IceBallBreak = new ParticleType(FireBall.P_IceBreak)
        {
            Color = this.crackParticleColor,
            Color2 = Color.Lerp(this.crackParticleColor, Color.White, 0.6f)
        };

        // Balls are only built here; they are added to the level in Added, once a scene exists.
        iceBalls = nodes.Select(n => new LinkedIceBall(this, n)).ToArray();
    }

    /// <summary>
    /// A null flagOnBreak turns off all flag handling.
    /// </summary>
    public LinkedIceBallBlock(EntityData data, Vector2 offset) : this(
        data.Position + offset,
        data.Width,
        data.Height,
        data.NodesOffset(offset),
        data.Int("depth", -9000),
        data.Char("tileType", 'D'),
        data.String("spriteDir", "objects/RivalContest2026/galdafen/linkedIceBallBlock"),
        data.String("sfxPath", "event:/RivalContest2026/galdafen/linkediceballblock"),
        data.Bool("iceBallOutline", true),
        data.HexColor("crackParticleColor", Calc.HexToColor("70a7d2")),
        data.HexColor("breakParticleColor", Calc.HexToColor("d3eaf3")),
        data.String("flagOnBreak", null)
    )
    {
    }

    private static Sprite BuildCenterSprite(string path)
    {
        Sprite sprite = new Sprite(GFX.Game, path);
        // Frame 0 is the resting frame; frames 1–8 play once on a crack and then return to idle.
        sprite.AddLoop("idle", "", 0.08f, new[] { 0 });
        sprite.Add("flash", "", 0.08f, "idle", Enumerable.Range(1, 8).ToArray());
        sprite.CenterOrigin();
        sprite.Play("idle", restart: false, randomizeFrame: false);
        return sprite;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);

        Level level = SceneAs<Level>();
        foreach (var iceBall in iceBalls)
        {
            level.Add(iceBall);
        }

        // A flag left set earlier is cleared whenever the block enters the scene, so it only turns
        // true again when this block breaks.
        if (flagOnBreak != null && level.Session.GetFlag(flagOnBreak))
        {
            level.Session.SetFlag(flagOnBreak, false);
        }
    }

    public override void Render()
    {
        // The shake offset applies only while drawing and is restored afterwards, so collision
        // does not move.
        Vector2 origin = Position;
        Position += Shake;
        base.Render();
        Position = origin;
    }

    private IEnumerator Crack(LinkedIceBall from)
    {
        Level level = SceneAs<Level>();
        // OnBounce sets Broken before this coroutine starts, so with 3 balls the third bounce
        // counts 3 == 3 and breaks the block.
        int iceBallsBroken = iceBalls.Count(i => i.Broken);
        bool breaking = iceBallsBroken == iceBalls.Length;

        Entity flashEntity = new Entity(from.Center) { Depth = 8999 };
        level.Add(flashEntity);
        var flashImage = new Image(flash)
        {
            Rotation = (Center - from.Center).Angle(),
            Color = breaking ? breakParticleColor : crackParticleColor
        };
        flashImage.CenterOrigin();
        flashEntity.Add(flashImage);

        // At p = 0.5, QuadOut gives 0.75, so the X scale is 2.5 and the Y scale is 0.4 while the
        // flash moves linearly.
        for (float p = 0f; p <= 1f; p += Engine.DeltaTime / FlashTime)
        {
            float scale = Calc.LerpClamp(1f, 3f, Ease.QuadOut(p));
            flashImage.Scale = new Vector2(scale, 1f / scale);
            flashEntity.Position = Vector2.Lerp(from.Center, Center, Ease.Linear(p));
            yield return null;
        }

        flashEntity.RemoveSelf();

        if (breaking)
        {
            Celeste.Freeze(0.05f);
            level.Shake();
            EmitParticles(level.ParticlesFG, P_Break);
            Audio.Play(sfxPath + "_break", Center);

            // Spawns one debris piece per 8 px tile, centered in the tile and blasted away from
            // the block's center.
            for (int x = 0; x < Width / 8f; x++)
            {
                for (int y = 0; y < Height / 8f; y++)
                {
                    level.Add(Engine.Pooler.Create<Debris>().Init(Position + new Vector2(x * 8f + 4f, y * 8f + 4f), tileType, true).BlastFrom(Center));
                }
            }

            // Attached static movers are destroyed along with the block.
            DestroyStaticMovers();
            RemoveSelf();

            if (flagOnBreak != null)
            {
                level.Session.SetFlag(flagOnBreak, true);
            }
        }
        else
        {
            StartShaking(0.2f);
            // Length - 1 cannot be zero here, because with a single ball the first break takes the
            // breaking branch; with 4 balls, t runs 1/3, then 2/3.
            float t = iceBallsBroken / (float)(iceBalls.Length - 1);
            cracks.Color = Color.White * t;
            // No seed is passed, so each crack picks new random middle tiles.
            cracks.Regenerate();
            EmitParticles(level.Particles, P_Crack);
            Audio.Play(sfxPath + "_crack", Center);
            centerSprite.Play("flash", restart: true);
        }

        // The ball is removed only after the flash has finished.
        from.RemoveSelf();
    }

    /// <summary>
    /// Emits one particle per 8 px along each edge, at offsets 4, 12 and so on, aimed outward: up
    /// from the top, down from the bottom, left (π) and right (0).
    /// </summary>
    private void EmitParticles(ParticleSystem particleSystem, ParticleType particleType)
    {
        for (float x = 4f; x <= Width; x += 8f)
        {
            particleSystem.Emit(particleType, 1, new Vector2(X + x, Top), Vector2.One * 8f, -MathF.PI / 2f);
            particleSystem.Emit(particleType, 1, new Vector2(X + x, Bottom), Vector2.One * 8f, MathF.PI / 2f);
        }

        for (float y = 4f; y <= Height; y += 8f)
        {
            particleSystem.Emit(particleType, 1, new Vector2(Left, Y + y), Vector2.One * 8f, MathF.PI);
            particleSystem.Emit(particleType, 1, new Vector2(Right, Y + y), Vector2.One * 8f, 0f);
        }
    }

    /// <summary>
    /// A hazard ball linked to its parent block; a kill collider and a bounce hitbox split on its
    /// kill plane.
    /// </summary>
    private class LinkedIceBall : Entity
    {
        public bool Broken { get; private set; }

        readonly LinkedIceBallBlock parent;
        readonly Sprite sprite;
        readonly Wiggler hitWiggler;

        /// <summary>
        /// The kill plane is 4 px below the ball's center and separates kill contact from bounce
        /// contact; Bounce uses the bounce plane, 2 px above the center.
        /// </summary>
        private float KillPlane => Y + 4f;
        private float BouncePlane => Y - 2f;

        Vector2 hitDir;

        public LinkedIceBall(LinkedIceBallBlock parent, Vector2 position) : base(position)
        {
            Depth = -1;
            // Radius 6 px.
            Collider = new Circle(8f - 2f);
            this.parent = parent;
            Add(sprite = BuildSprite(parent.spriteDir + "/iceBall"));
            Add(new PlayerCollider(OnPlayer));
            // The bounce hitbox spans −8..8 horizontally and −3..3 vertically around the center.
            Add(new PlayerCollider(OnBounce, new Hitbox(16f, 6f, -8f, -5f + 2f)));
            Add(hitWiggler = Wiggler.Create(1.2f, 2f));
            // Starts the wiggle at zero offset so the sprite does not jump when the wiggle begins.
            hitWiggler.StartZero = true;
        }

        private static Sprite BuildSprite(string path)
        {
            Sprite sprite = new Sprite(GFX.Game, path);
            // Holds frame 0 for 10 ticks, then plays frames 0–9, giving a cycle of 20 × 0.08 = 1.6
            // s.
            sprite.AddLoop("idle", "", 0.08f, [.. Enumerable.Repeat(0, 10), .. Enumerable.Range(0, 10)]);
            sprite.Add("shatter", "", 0.08f, [.. Enumerable.Range(10, 6)]);
            sprite.CenterOrigin();
            sprite.Play("idle", restart: false, randomizeFrame: false);
            return sprite;
        }

        public override void Render()
        {
            // Pushes the sprite along the direction of the last kill, scaled by the wiggle value
            // times 8 px.
            sprite.Position = hitDir * hitWiggler.Value * 8f;

            if (parent.iceBallOutline && !Broken)
            {
                sprite.DrawSimpleOutline();
            }

            base.Render();
        }

        public override void DebugRender(Camera camera)
        {
            base.DebugRender(camera);
            Draw.Line(Left, KillPlane, Right, KillPlane, Color.Red);
            Draw.Line(Left, BouncePlane, Right, BouncePlane, Color.Pink);
        }

        private void OnPlayer(Player player)
        {
            // Leaves players whose bottom is at or above the kill plane to OnBounce.
            if (Broken || player.Bottom <= KillPlane)
            {
                return;
            }

            Vector2 dir = (player.Center - Center).SafeNormalize();

            // No wiggle plays when Die returns no dead body.
            if (player.Die(dir) == null)
            {
                return;
            }

            hitDir = dir;
            hitWiggler.Start();
        }

        private void OnBounce(Player player)
        {
            // Only a player at or above the kill plane who is not moving upward breaks the ball.
            if (Broken || player.Bottom > KillPlane || player.Speed.Y < 0f)
            {
                return;
            }

            // Turning off collision stops both colliders from firing again, and Broken must be set
            // before Crack counts the broken balls.
            Collidable = false;
            Broken = true;
            Audio.Play(parent.sfxPath + "_iceball_break", Position);
            sprite.Play("shatter");
            SceneAs<Level>().Particles.Emit(parent.P_IceBallBreak, 12, Center, Vector2.One * 6f);

            player.Bounce(BouncePlane);
            // The coroutine runs on the parent, so the flash and the break are driven by the
            // block.
            parent.Add(new Coroutine(parent.Crack(this)));
        }
    }

	/// <summary>
	/// Crack overlay drawn from a 4×4 set of 8 px pieces, with one piece chosen per block tile.
	/// </summary>
	private class Cracks : Component
	{
        /// <summary>
        /// Default Color has all channels at zero, so nothing shows until Crack sets it.
        /// </summary>
        public Color Color;

		private int tilesX;

		private int tilesY;

		private readonly MTexture[,] ninePatchTiles;

		private MTexture[,] bakedTiles;

		/// <summary>
		/// Created inactive and visible: it only renders and needs no updates.
		/// </summary>
		public Cracks(MTexture source, int tilesX, int tilesY) : base(false, true)
		{
			this.tilesX = tilesX;
			this.tilesY = tilesY;
			ninePatchTiles = BuildNinePatch(source);
			Regenerate();
		}

		/// <summary>
		/// Reads 8 px cells from the top-left 32×32 area of the source.
		/// </summary>
		static MTexture[,] BuildNinePatch(MTexture source)
		{
			MTexture[,] tiles = new MTexture[4, 4];
			for (int x = 0; x < 4; x++)
			{
				for (int y = 0; y < 4; y++)
				{
					tiles[x, y] = source.GetSubtexture(x * 8, y * 8, 8, 8);
				}
			}
			return tiles;
		}

        public override void Render()
        {
            base.Render();

            for (int x = 0; x < tilesX; x++)
			{
				for (int y = 0; y < tilesY; y++)
				{
					MTexture tile = bakedTiles[x, y];
					// Drawn at the unshaken entity position, with Color tinting every piece.
					Vector2 position = Entity.Position + new Vector2(x * 8, y * 8);
					tile.Draw(position, Vector2.Zero, Color);
				}
			}
        }

		/// <summary>
		/// With a seed, pushes a seeded random state so the layout can be reproduced, then pops it;
		/// without a seed, the shared random is used.
		/// </summary>
		public void Regenerate(int? seed = null)
		{
			bakedTiles = new MTexture[tilesX, tilesY];
			bool usingSeed = false;
			if (seed.HasValue)
			{
				usingSeed = true;
				Calc.PushRandom(seed.Value);
			}
			for (int x = 0; x < tilesX; x++)
			{
				for (int y = 0; y < tilesY; y++)
				{
					// Edge rows and columns take pieces 0 and 3, and inner ones pick 1 or 2 at
					// random; for 4 tiles the columns are 0, 1|2, 1|2, 3.
					int tileX = x == 0 ? 0 : x == tilesX - 1 ? 3 : Calc.Choose(Calc.Random, 1, 2);
					int tileY = y == 0 ? 0 : y == tilesY - 1 ? 3 : Calc.Choose(Calc.Random, 1, 2);
                    bakedTiles[x, y] = ninePatchTiles[tileX, tileY];
				}
			}
			if (usingSeed)
			{
				Calc.PopRandom();
			}
		}
	}
}
