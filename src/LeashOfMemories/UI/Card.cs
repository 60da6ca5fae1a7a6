/*
 * Defines a clickable playing-card entity drawn on the pixel HUD layer. When added to a scene,
 * each card draws its face once into its own off-screen render target: the base, then rank art,
 * face art or a treat icon, then suit icons in two opposite corners. Redraw repeats that face
 * drawing. Render draws the target four times in black at one-pixel offsets, then once more
 * through a shader chosen from the card data, rotated by a sine wave. With a GameStateManager in
 * the scene a left click plays the card through its owner's player; without one it is passed to
 * ShopManager.BuyCard.
 */
using Celeste.Mod.GardaRio;
using Celeste.Mod.Entities;
using Celeste.Mod.LeashOfMemories.Game;
using Celeste.Mod.LeashOfMemories.Renderers;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using System;
using System.Collections;
using System.Collections.Generic;
using Calc = Monocle.Calc;

namespace Celeste.Mod.LeashOfMemories.UI;

[CustomEntity("LeashOfMemories/Card")]
public class Card : Entity
{
    /// <summary>
    /// BodyMind and SpiritEgo are combined suits drawn with the icons and colours of their two
    /// halves, so SuitToColor has no entry for them; None is the wildcard when passed as the second
    /// argument of SuitEquals.
    /// </summary>
    public enum Suit : int
    {
        Body,
        Mind,
        Spirit,
        Ego,
        BodyMind,
        SpiritEgo,
        None
    }
    public static readonly MTexture Back = GFX.Game["icons/grog/LeashOfMemories/cardBack"];
    /// <summary>
    /// Keyed by rank, so face cards are expected to have ranks 11 to 14.
    /// </summary>
    public static readonly Dictionary<int, MTexture> FaceTextures = new()
    {
        { 11, GFX.Game["icons/grog/LeashOfMemories/Jack"] },
        { 12, GFX.Game["icons/grog/LeashOfMemories/Queen"] },
        { 13, GFX.Game["icons/grog/LeashOfMemories/King"] },
        { 14, GFX.Game["icons/grog/LeashOfMemories/Ace"] }
    };

    public static readonly MTexture LovedOverlay = GFX.Game["overlays/grog/LeashOfMemories/loved"];
    /// <summary>
    /// Indexed by Rank - 11, so treat ranks 11, 12 and 13 pick entries 0, 1 and 2.
    /// </summary>
    public static readonly MTexture[] TreatIcons = [GFX.Game["objects/grog/LeashOfMemories/treatOne"], GFX.Game["objects/grog/LeashOfMemories/treatTwo"], GFX.Game["objects/grog/LeashOfMemories/treatThree"]];

    /// <summary>
    /// Pixel size of each card's render target; half of it, (20, 28), is the centre used for
    /// drawing and rotation.
    /// </summary>
    public const int WIDTH = 40, HEIGHT = 56;

    private static readonly Dictionary<Suit, Color> SuitToColor = new()
    {
        [Suit.Body] = Calc.HexToColor("fc67d5"),
        [Suit.Mind] = Calc.HexToColor("fcc762"),
        [Suit.Spirit] = Calc.HexToColor("2fa4ff"),
        [Suit.Ego] = Calc.HexToColor("6cdd7d"),
        [Suit.None] = Color.Black
    };

    /// <summary>
    /// Sent to the rarity shader as ShineColor for number cards; Common sends all zeros.
    /// </summary>
    private static readonly Dictionary<Rarity, Color> RarityToColor = new()
    {
        [Rarity.Common] = new(Vector4.Zero),
        [Rarity.Uncommon] = new(new Vector4(0.01F, 0.1F, 0F, 0F)),
        [Rarity.Rare] = new(new Vector4(0.01F, 0.00F, 0.1F, 0F)),
        [Rarity.Epic] = new(new Vector4(0.075F, 0.000F, 0.075F, 0)),
        [Rarity.Legendary] = new(new Vector4(0.075F, 0.05F, 0.00F, 0))
    };

    // Exists just to get around limitations with VirtualRenderTarget
    // (cant use current UI scene to draw main scene with post processing effects)
    // (needs it's own virtual render target asset per each card)
    private static int renderTargetCounter = 0;

    /// <summary>
    /// Drives the card's sway; Render multiplies its value by Frequency, so raising Frequency makes
    /// the swing both faster and wider.
    /// </summary>
    private SineWave _sineWave;
    private int _value;
    private Suit _suit;
    private GameStateManager _manager;
    /// <summary>
    /// Null when there is no manager, tableau or hand; OnLeftClick blocks only on true.
    /// </summary>
    public bool? InTableau => _manager?.UITableau?.Hand?.Contains(this);
    public ICardData CardData => _sourceData;
    private ICardData _sourceData;
    
    private bool _isSelected => _manager.SelectedCard == this;
    /// <summary>
    /// The manager is looked up in Added, so a card counts as in the shop whenever none was found
    /// there.
    /// </summary>
    private bool _isInShop => _manager == null;
    
    public bool Hovered;
    private VirtualRenderTarget _renderTarget;
    private ShopManager _shop;
    private CardSelect _select;
    private Vector2 _realPos;
    
    /// <summary>
    /// Number cards always use the rarity effect and face cards pick one by modifier; any other
    /// modifier or card type yields null, and the sprite batch then draws without a custom effect.
    /// </summary>
    public Effect ModifierShader
    {
        get
        {
            switch (CardData)
            {
                case NumberCard:
                    return GardaRioModule.Rarity;
                case FaceCard facecard:
                    switch (facecard.Modifier)
                    {
                        case Modifier.Loved: return GardaRioModule.Loved;
                        case Modifier.Fluffy: return GardaRioModule.Fluffy;
                        case Modifier.Happy: return GardaRioModule.Golden;
                        case Modifier.Soggy: return GardaRioModule.Soggy;
                    }
                    break;
            }

            return null;
        }
    }

    /// <summary>
    /// Multiplies the final draw colour; 1 leaves it unchanged.
    /// </summary>
    public float Tint = 1;

    public Card(Vector2 position, int value, Suit suit) : base(position)
    {
        // Rank and Value start equal, so Render does not give this card the gold tint.
        _sourceData = new NumberCard { Rank = value, Value = value, Suit = suit };
        _value = value;
        _suit = suit;
        
        // Each card gets a distinct asset name, for example card0 and then card1.
        _renderTarget = new($"card{renderTargetCounter}", WIDTH, HEIGHT, 1);
        renderTargetCounter++;
        
        Tag = (int)LeashTags.PixelHud;
    }

    public Card(Vector2 position, ICardData cardData) : base(position)
    {
        _sourceData = cardData;
        _value = cardData.Rank;
        _suit = cardData.Suit;
        
        _renderTarget = new($"card{renderTargetCounter}", WIDTH, HEIGHT, 1);
        renderTargetCounter++;
        
        Tag = (int)LeashTags.PixelHud;
    }

    /// <summary>
    /// Builds a card placed in a map from its "value" and "suit" attributes.
    /// </summary>
    public Card(EntityData data, Vector2 offset) : this(
        data.Position + offset,
        data.Int("value"),
        data.Enum<Suit>("suit"))
    { }

    public void OnLeftClick()
    {
        // Cards already in the tableau hand ignore clicks.
        if (InTableau == true) { return; }

        if (!_isInShop)
        {
            // Removes the previously selected card's select overlay before this card takes the
            // selection.
            Scene.Remove(_manager?.SelectedCard?._select);
            if (_manager != null)
            {
                _manager.SelectedCard = this;
            }
            // Bark mode takes priority over card type: the owner barks the card instead of playing
            // it.
            if (_manager?[CardData.Owner].BarkMode == true)
            {
                _manager?[CardData.Owner].Bark(CardData);
            }
            else if (CardData is NumberCard)
            {
                _manager?[CardData.Owner].Chase(CardData);
                // Counts low number cards only, so a value of 4 counts and 5 does not.
                if (CardData.Value < 5 && _manager != null)
                {
                    _manager.TimesPlayedLow++;
                }
            }
            else if (CardData is FaceCard)
            {
                _manager?[CardData.Owner].Fetch(CardData);
            }
            else if (CardData is TreatCard)
            {
                _manager?[CardData.Owner].Treat(CardData);
            }

            // Face cards stay clickable after being played; every other type becomes
            // non-collidable so it cannot be clicked again.
            if (CardData is not FaceCard)
            {
                Collidable = false;
            }
            return;
        }

        _shop?.BuyCard(this);
    }

    public void OnRightClick()
    {
        // Right clicks only animate the card.
        Add(new Coroutine(Wobble()));
    }

    public void OnHover()
    {
        Audio.Play("event:/grog_leashofmemories/blipSelect");
        // Hovering lifts the card 8 pixels and OnUnHover lowers it by the same amount, so the two
        // calls must come in pairs or the card drifts.
        Position -= Vector2.UnitY * 8;

        Hovered = true;
    }
    public void OnUnHover()
    {
        Position += Vector2.UnitY * 8;

        Hovered = false;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        // The random phase, between 0 and 4π, keeps cards from swaying in step.
        Add(_sineWave = new SineWave(0.25f, Calc.NextFloat(Calc.Random) * MathF.PI * 4));
        Collider = new Hitbox(WIDTH / 2, HEIGHT / 2, -320, 0);
        Add(new ButtonHandler(OnLeftClick, OnRightClick, OnHover, OnUnHover));
        Add(new Tooltip(this));

        var g = Engine.Graphics.GraphicsDevice;
        var d = Draw.SpriteBatch;

        // The face is drawn once here into the card's own target, not every frame.
        g.SetRenderTarget(_renderTarget);
        g.Clear(Color.Transparent);

        // Point sampling keeps the pixel art sharp.
        d.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);

        base.Render();
        
        GFX.Game["objects/grog/LeashOfMemories/cardBase"].Draw(Vector2.Zero);
        if (CardData is NumberCard)
        {
            GFX.Game[$"objects/grog/LeashOfMemories/{CardData.Rank}"].DrawCentered(new Vector2(WIDTH / 2, HEIGHT / 2));
        }
        else if (CardData is FaceCard)
        {
            FaceTextures[CardData.Rank].DrawCentered(new Vector2(WIDTH / 2, HEIGHT / 2), Color.Black);
        }
        else
        {
            switch (CardData)
            {
                case TreatCard:
                    TreatIcons[CardData.Rank - 11].DrawCentered(new Vector2(WIDTH / 2, HEIGHT / 2));
                    break;
            }
        }

        // Icons go at (8, 8) and, flipped by a scale of -1, at (32, 48), mirroring a real card's
        // corners.
        switch (_suit)
        {
            case Suit.BodyMind:
                GFX.Game[$"icons/grog/LeashOfMemories/Body"].DrawCentered(Vector2.One * 8, SuitToColor[Suit.Body]);
                GFX.Game[$"icons/grog/LeashOfMemories/Mind"].DrawCentered(new Vector2(WIDTH, HEIGHT) - Vector2.One * 8, SuitToColor[Suit.Mind], -Vector2.One);
                break;
            case Suit.SpiritEgo:
                GFX.Game[$"icons/grog/LeashOfMemories/Spirit"].DrawCentered(Vector2.One * 8, SuitToColor[Suit.Spirit]);
                GFX.Game[$"icons/grog/LeashOfMemories/Ego"].DrawCentered(new Vector2(WIDTH, HEIGHT) - Vector2.One * 8, SuitToColor[Suit.Ego], -Vector2.One);
                break;
            default:
                GFX.Game[$"icons/grog/LeashOfMemories/{_suit}"].DrawCentered(Vector2.One * 8, SuitToColor[_suit]);
                GFX.Game[$"icons/grog/LeashOfMemories/{_suit}"].DrawCentered(new Vector2(WIDTH, HEIGHT) - Vector2.One * 8, SuitToColor[_suit], -Vector2.One);
                break;
        }

        // Click handling and the in-shop check depend on these lookups, so they only work after
        // Added has run.
        _manager = Scene.Tracker.GetEntity<GameStateManager>();
        _shop = Scene.Tracker.GetEntity<ShopManager>();

        d.End();
    }

    public override void Removed(Scene scene)
    {
        base.Removed(scene);
        // Each card owns its render target, so removing the card frees it.
        _renderTarget.Dispose();
    }

    public override void SceneEnd(Scene scene)
    {
        base.SceneEnd(scene);
        _renderTarget.Dispose();
    }

    /// <summary>
    /// Repaints the cached face; call it after the card's data changes, since Render only reuses
    /// the target.
    /// </summary>
    public void Redraw()
    {
        var g = Engine.Graphics.GraphicsDevice;
        var d = Draw.SpriteBatch;

        g.SetRenderTarget(_renderTarget);
        g.Clear(Color.Transparent);

        d.Begin();

        GFX.Game["objects/grog/LeashOfMemories/cardBase"].Draw(Vector2.Zero);

        if (CardData is NumberCard)
        {
            GFX.Game[$"objects/grog/LeashOfMemories/{CardData.Rank}"].DrawCentered(new Vector2(WIDTH / 2, HEIGHT / 2));
        }
        else if (CardData is FaceCard)
        {
            FaceTextures[CardData.Rank].DrawCentered(new Vector2(WIDTH / 2, HEIGHT / 2), Color.Black);
        }
        else
        {
            switch (CardData)
            {
                case TreatCard _:
                    TreatIcons[CardData.Rank - 11].DrawCentered(new Vector2(WIDTH / 2, HEIGHT / 2));
                    break;
            }
        }
        
        switch (_suit)
        {
            case Suit.BodyMind:
                GFX.Game[$"icons/grog/LeashOfMemories/Body"].DrawCentered(Vector2.One * 8, SuitToColor[Suit.Body]);
                GFX.Game[$"icons/grog/LeashOfMemories/Mind"].DrawCentered(new Vector2(WIDTH, HEIGHT) - Vector2.One * 8, SuitToColor[Suit.Mind], -Vector2.One);
                break;
            case Suit.SpiritEgo:
                GFX.Game[$"icons/grog/LeashOfMemories/Spirit"].DrawCentered(Vector2.One * 8, SuitToColor[Suit.Spirit]);
                GFX.Game[$"icons/grog/LeashOfMemories/Ego"].DrawCentered(new Vector2(WIDTH, HEIGHT) - Vector2.One * 8, SuitToColor[Suit.Ego], -Vector2.One);
                break;
            default:
                GFX.Game[$"icons/grog/LeashOfMemories/{CardData.Suit}"].DrawCentered(Vector2.One * 8, SuitToColor[CardData.Suit]);
                GFX.Game[$"icons/grog/LeashOfMemories/{CardData.Suit}"].DrawCentered(new Vector2(WIDTH, HEIGHT) - Vector2.One * 8, SuitToColor[CardData.Suit], -Vector2.One);
                break;
        }

        d.End();
    }

    private IEnumerator Wobble()
    {
        // Speeds Frequency up to 1 at 10 per second, which takes 0.075 s from the resting 0.25.
        while (_sineWave.Frequency < 1)
        {
            _sineWave.Frequency = Calc.Approach(_sineWave.Frequency, 1, Engine.DeltaTime * 10);

            yield return null;
        }
        // Then eases back to 0.25 over about one second; rotation peaks near 0.4 radians against
        // 0.1 at rest.
        for (float t = 0; t < 1; t += Engine.DeltaTime)
        {
            _sineWave.Frequency = Calc.LerpClamp(1, 0.25F, t);
            yield return null;
        }
    }

    public override void Render()
    {
        base.Render();

        var d = Draw.SpriteBatch;
        var g = Engine.Graphics.GraphicsDevice;

        // Four black copies offset by one pixel form the outline behind the card.
        d.Draw(_renderTarget, Position - Vector2.UnitX, null, Color.Black, _sineWave.Value * 0.4F * _sineWave.Frequency, new(WIDTH / 2, HEIGHT / 2), Vector2.One, default, 0f);
        d.Draw(_renderTarget, Position + Vector2.UnitX, null, Color.Black, _sineWave.Value * 0.4F * _sineWave.Frequency, new(WIDTH / 2, HEIGHT / 2), Vector2.One, default, 0f);

        d.Draw(_renderTarget, Position - Vector2.UnitY, null, Color.Black, _sineWave.Value * 0.4F * _sineWave.Frequency, new(WIDTH / 2, HEIGHT / 2), Vector2.One, default, 0f);
        d.Draw(_renderTarget, Position + Vector2.UnitY, null, Color.Black, _sineWave.Value * 0.4F * _sineWave.Frequency, new(WIDTH / 2, HEIGHT / 2), Vector2.One, default, 0f);

        // Ends the shared HUD batch so the card can be drawn with its own shader settings.
        PixelHudRenderer.EndRender();

        // Selected cards draw AliceBlue; a Rank that differs from Value overrides this with gold;
        // the card player one has barked is then dimmed to 75%.
        var c = _manager?.SelectedCard == this ? Color.AliceBlue : Color.White;
        if (CardData.Rank != CardData.Value)
        {
            c = Color.LightGoldenrodYellow;
        }

        if (_manager?[Game.Players.P1].Barked == CardData)
        {
            c *= 0.75f;
        }
        
        ModifierShader?.ApplyStandardParameters(Engine.Scene);

        if (CardData is FaceCard facecard)
        {
            if (facecard.Modifier == Modifier.Loved)
            {
                // Slot 1 is the shader's second texture: the overlay for Loved cards and a noise
                // texture for Fluffy ones.
                g.Textures[1] = LovedOverlay.Texture.Texture;
            }
            if (facecard.Modifier == Modifier.Fluffy)
            {
                g.Textures[1] = GFX.Game["util/noise"].Texture.Texture;
            }

        }
        if (CardData is NumberCard numbcard)
        {
            // ShineColor and Tint are only set for number cards.
            ModifierShader?.Parameters["ShineColor"]?.SetValue(RarityToColor[numbcard.Rarity].ToVector4());
            ModifierShader?.Parameters["Tint"]?.SetValue((c * Tint).ToVector4());
        }

        d.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointWrap, DepthStencilState.Default, RasterizerState.CullNone, ModifierShader, Matrix.Identity);
        d.Draw(_renderTarget, Position, null, c * Tint, _sineWave.Value * 0.4F * _sineWave.Frequency, new(WIDTH / 2, HEIGHT / 2), Vector2.One, default, 0f);
        PixelHudRenderer.EndRender();
        
        // Restarts the HUD batch so entities drawn after this card are unaffected.
        PixelHudRenderer.BeginRender();
    }
}

public static class SuitExt
{
    /// <summary>
    /// Matches when other is None or the suits are equal; a combined suit also matches either half
    /// in either position, so BodyMind matches Body, and Mind matches BodyMind, but BodyMind does
    /// not match SpiritEgo and None matches only itself as the first argument.
    /// </summary>
    public static bool SuitEquals(this Card.Suit suit, Card.Suit other)
    {
        if (other == Card.Suit.None || suit == other)
        { return true; }

        if (suit == Card.Suit.BodyMind || other == Card.Suit.BodyMind)
        {
            // Has a mind or body suit
            return suit is Card.Suit.Body or Card.Suit.Mind ||
                other is Card.Suit.Body or Card.Suit.Mind;
        }

        // Has a spirit or ego suit
        return (suit == Card.Suit.SpiritEgo || other == Card.Suit.SpiritEgo) &&
            (suit is Card.Suit.Spirit or Card.Suit.Ego ||
            other is Card.Suit.Spirit or Card.Suit.Ego);
    }
}
