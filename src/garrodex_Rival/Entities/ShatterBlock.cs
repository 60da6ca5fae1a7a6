/*
 * A solid block drawn from the switch gate texture as an 8-pixel nine-slice. Every Update it
 * checks for ShatteredHeart entities. While any remain, it stays solid and visible. Once none are
 * left, it plays a stone-break sound, blasts debris from each 8x8 cell and removes itself.
 */
using Celeste.Mod.Entities;
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.garrodex_Rival.Entities;

[CustomEntity("garrodex_Rival/ShatterBlock")]
public class ShatterBlock : Solid
{
    /// <summary>
    /// The 24x24 block texture cut into 8x8 corner, edge and center tiles, indexed [column, row].
    /// </summary>
    private MTexture[,] nineSlice;
    private SoundSource openSfx;
    public ShatterBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, false)
    {
        MTexture block = GFX.Game["objects/switchgate/block"];
        nineSlice = new MTexture[3, 3];
        for (int i = 0; i < 3; i++)
        {
            for (int j = 0; j < 3; j++)
            {
                nineSlice[i, j] = block.GetSubtexture(new Rectangle(i * 8, j * 8, 8, 8));
            }
        }
        Add(openSfx = new SoundSource());
        Add(new LightOcclude(0.5f));
    }
    public override void Update()
    {
        base.Update();
        List<Entity> heartList = Scene.Tracker.GetEntitiesTrackIfNeeded<ShatteredHeart>();
        if (heartList == null || heartList.Count < 1)
        {
            // Guards against running the break effect twice if the block is already
            // non-collidable.
            if (!Collidable)
			    return;

            Audio.Play("event:/game/general/wall_break_stone", Center);
            Collidable = false;
            Visible = false;

            for (int x = 0; x < Width / 8f; x++)
            {
                for (int y = 0; y < Height / 8f; y++)
                {
                    // One debris piece per 8x8 cell, centered 4 pixels into the cell and blasted
                    // away from the block's center.
                    Debris debris = new Debris().orig_Init(Position + new Vector2(4 + x * 8, 4 + y * 8), '1', true).BlastFrom(Center);
                    debris.image.Texture = GFX.Game["debris/4"];
                    Scene.Add(debris);
                }
            }
            RemoveSelf();
        }
        else
        {
            Collidable = true;
            Visible = true;
        }
    }

    public override void Render()
    {
        base.Render();
        float lastColumn = Collider.Width / 8f - 1f;
        float lastRow = Collider.Height / 8f - 1f;
        for (int i = 0; i <= lastColumn; i++)
        {
            for (int j = 0; j <= lastRow; j++)
            {
                // Picks tile 0 for the first cell, 1 for inner cells and 2 for the last. For a
                // 32-wide block, lastColumn is 3, so columns 0 to 3 use tiles 0, 1, 1 and 2.
                int tileX = i < lastColumn ? Math.Min(i, 1) : 2;
                int tileY = j < lastRow ? Math.Min(j, 1) : 2;
                nineSlice[tileX, tileY].Draw(Position + Shake + new Vector2(i * 8, j * 8));
            }
        }
    }
}
