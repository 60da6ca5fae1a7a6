/*
 * Provides a mouse-driven button for leaving the shop. ButtonHandler is a component that, on every
 * frame, records the mouse button states and moves its entity's collider so the hitbox follows the
 * camera. LeaveThisFuckingShopButton attaches one such handler and draws its icon on the pixel
 * HUD. On a left click it asks the tracked ShopManager to leave the shop.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.UI;

[Tracked(false)]
public class ButtonHandler : Component
{
    public delegate void OnClick();
    public delegate void Hover();
    
    public Vector2 Offset;
    public OnClick LeftClick;
    public OnClick RightClick;
    public Hover OnHover;
    public Hover OnUnhover;

    public bool IsLeftHeld;
    public bool IsRightHeld;

    public ButtonHandler(OnClick left, OnClick right, Hover hover = null, Hover unhover = null) : base(true, false)
    {
        LeftClick = left;
        RightClick = right;
        OnHover = hover;
        OnUnhover = unhover;
    }
    
    public override void Update()
    {
        base.Update();
        IsLeftHeld = MInput.Mouse.CheckLeftButton;
        IsRightHeld = MInput.Mouse.CheckRightButton;
        // The first step cancels the entity's own Position, so together these steps put the hitbox
        // at camera + Position/2 − half its size + Offset in world space. This needs the entity to
        // have a Collider and the scene to be a Level.
        Entity.Collider.Position = new Vector2(-Entity.Position.X, -Entity.Position.Y);
        Entity.Collider.Position += SceneAs<Level>().Camera.Position;
        Entity.Collider.Position += Entity.Position * 0.5f;
        Entity.Collider.Position += new Vector2(-Entity.Width / 2, -Entity.Height / 2);
        Entity.Collider.Position += Offset;
    }
}

[CustomEntity("LeashOfMemories/LeaveThisFuckingShopButton")]
public class LeaveThisFuckingShopButton : Entity
{
    private static MTexture Button => GFX.Game["icons/grog/LeashOfMemories/leaveButton"];

    private ButtonHandler Handler;

    public LeaveThisFuckingShopButton(EntityData data, Vector2 offset) : base(data.Position + offset)
    {
        Collider = new Hitbox(48, 24);
        Depth = -100;
        Tag = LeashTags.PixelHud;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        var levelPos = SceneAs<Level>().Session.LevelData.Position;
        
        Add(Handler = new ButtonHandler(OnClick, () => { }));
        // Subtracting half the room position pairs with the halving of Position in
        // ButtonHandler.Update.
        Handler.Offset = -(levelPos / 2f) + new Vector2(28, 88);
    }

    private void OnClick()
    {
        // Nothing happens if no ShopManager is tracked.
        Scene.Tracker.GetEntity<ShopManager>()?.LeaveShop();
    }

    public override void Render()
    {
        base.Render();
        var levelPos = SceneAs<Level>().Session.LevelData.Position;
        // The room-relative position is doubled when drawn on the PixelHud layer.
        Button.Draw((Position - levelPos) * 2f);
    }
}
