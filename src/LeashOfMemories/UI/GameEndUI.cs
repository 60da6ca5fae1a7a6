/*
 * Draws the end-of-game overlay: a 320×180 box dimmed to 75% black. The result, score and money
 * lines are centred under its top edge, 32 px apart. The result text is picked in Added from the
 * won flag.
 */
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.UI;

public class GameEndUI : Entity
{ 
    private bool _won;
    private int _score;
    private int _money;
    private int _moneyInterest;

    private string _text;

    public GameEndUI(bool won, int score, int money, int moneyInterest)
    {
        _won = won;
        _score = score;
        _money = money;
        _moneyInterest = moneyInterest;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        // The hitbox also sets the box's size, and TopCenter depends on it, so Render needs Added
        // to have run first.
        Collider = new Hitbox(320, 180);
        _text = _won ? "your winner" : "you lost dumbass";
        Tag = LeashTags.PixelHud;
    }

    public override void Render()
    {
        base.Render();
        Draw.Rect(Collider, Color.Black * 0.75f);
        TextUtils.DrawText(TopCenter + 32 * Vector2.UnitY, _text, Color.White, Vector2.One, TextUtils.Justification.Center);
        TextUtils.DrawText(TopCenter + 64 * Vector2.UnitY, $"score: {_score}", Color.White, Vector2.One, TextUtils.Justification.Center);
        // The interest is listed before the winnings.
        TextUtils.DrawText(TopCenter + 96 * Vector2.UnitY, $"money: ${_moneyInterest} interest + ${_money} won", Color.White, Vector2.One, TextUtils.Justification.Center);
    }
}
