/*
 * Draws the gameplay HUD background and a panel with a random cat portrait, a random line of text
 * and the number of cards left in the second player's deck. The cat and the text are picked once,
 * in the constructor. The deck count is read from the tracked GameStateManager on every Render. If
 * no GameStateManager is tracked, only the background texture is drawn.
 */
using System.Collections.Generic;
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.UI;

public class GameplayHud : Entity
{
    /// <summary>
    /// The texture is looked up in the atlas on every access, as is each texture in Cats.
    /// </summary>
    private static MTexture HudTexture => GFX.Game["overlays/grog/LeashOfMemories/gameplayHud"];
    /// <summary>
    /// A new list is built each time this property is read, and only the constructor reads it.
    /// </summary>
    private static List<MTexture> Cats => new()
    {
        GFX.Game["cats/grog/LeashOfMemories/baja"],
        GFX.Game["cats/grog/LeashOfMemories/charizard"],
        GFX.Game["cats/grog/LeashOfMemories/iris"],
        GFX.Game["cats/grog/LeashOfMemories/lily"],
        GFX.Game["cats/grog/LeashOfMemories/gigi"],
        GFX.Game["cats/grog/LeashOfMemories/laszlos"],
        GFX.Game["cats/grog/LeashOfMemories/ashley"],
    };

    private readonly MTexture Cat;
    
    private readonly string Text;
    private static List<string> TextOptions => new()
    {
        "kill this chud",
        "who let the cats in",
        "get they/them ass!",
        "your #1 enemy",
        "meowww meowww :33",
        "they have a gun!",
        "BARKBARKBARKBARK",
        "guest cat by mochi",
        "erm what the tuna",
        "fight me, pussy",
        "i hate kittyfan from celeste",
        "#burgertwitter",
        "dont be scared",
        "lesbians eat WHAT?",
        "I voted #electon",
        "paws at you",
        "test dialogue mrrp",
        "Miaou. Miau.",
        "biblically accurate!",
        "wwanna make out~",
        "oghh so eepey",
        "what? huh?",
        "can i haz treats thx",
        ":::",
        "*swishes my fluffy fu"
    };
    
    public GameplayHud() : base(Vector2.Zero)
    {
        // A high depth draws the HUD behind the cards and the score, which use negative depths.
        Depth = 100000;
        Tag = LeashTags.PixelHud;
        var r =  new System.Random();
        // Choose takes one element of each list, so each HUD instance keeps a single cat and a
        // single line for its whole life.
        Cat = r.Choose(Cats);
        Text = r.Choose(TextOptions);
    }

    public override void Render()
    {
        base.Render();
        
        HudTexture.Draw(Vector2.Zero);
        var mgr = Scene.Tracker.GetEntity<GameStateManager>();
        if (mgr is null)
            return;
        
        // Each string is drawn four times in black, one pixel off along each axis, and then once
        // in white, which gives it a one-pixel outline.
        TextUtils.DrawText(new Vector2(515f, 104f) - Vector2.UnitX, Text, Color.Black, Vector2.One,
            TextUtils.Justification.Center);
        TextUtils.DrawText(new Vector2(515f, 104f) + Vector2.UnitX, Text, Color.Black, Vector2.One,
            TextUtils.Justification.Center);
        TextUtils.DrawText(new Vector2(515f, 104f) - Vector2.UnitY, Text, Color.Black, Vector2.One,
            TextUtils.Justification.Center);
        TextUtils.DrawText(new Vector2(515f, 104f) + Vector2.UnitY, Text, Color.Black, Vector2.One,
            TextUtils.Justification.Center);
        TextUtils.DrawText(new Vector2(515f, 104f), Text, Color.White, Vector2.One,
            TextUtils.Justification.Center);

        // Only Player2's deck is counted here, and the count is read again for each of the five
        // draws.
        TextUtils.DrawText(new Vector2(515f, 248f) - Vector2.UnitX, $"Cards Left: {mgr.Player2.Deck.Count}", Color.Black, Vector2.One,
            TextUtils.Justification.Center);
        TextUtils.DrawText(new Vector2(515f, 248f) + Vector2.UnitX, $"Cards Left: {mgr.Player2.Deck.Count}", Color.Black, Vector2.One,
            TextUtils.Justification.Center);
        TextUtils.DrawText(new Vector2(515f, 248f) - Vector2.UnitY, $"Cards Left: {mgr.Player2.Deck.Count}", Color.Black, Vector2.One,
            TextUtils.Justification.Center);
        TextUtils.DrawText(new Vector2(515f, 248f) + Vector2.UnitY, $"Cards Left: {mgr.Player2.Deck.Count}", Color.Black, Vector2.One,
            TextUtils.Justification.Center);
        TextUtils.DrawText(new Vector2(515f, 248f), $"Cards Left: {mgr.Player2.Deck.Count}", Color.White, Vector2.One,
            TextUtils.Justification.Center);

        var center = new Vector2(461, 120);
        // The cat sprite gets the same outline: it is drawn in black at four one-pixel offsets
        // before the normal draw at center.
        Cat.Draw(center + Vector2.UnitX, Vector2.Zero, Color.Black);
        Cat.Draw(center - Vector2.UnitX, Vector2.Zero, Color.Black);
        Cat.Draw(center + Vector2.UnitY, Vector2.Zero, Color.Black);
        Cat.Draw(center - Vector2.UnitY, Vector2.Zero, Color.Black);
        Cat.Draw(center);
        
    }
}
