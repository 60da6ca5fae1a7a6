/*
 * Draws a mouse cursor in the pixel HUD and routes mouse input to ButtonHandler components. Each
 * Update converts the mouse position into level coordinates and sends presses to the first
 * overlapping handler after a DepthComparer sort. It then recomputes which handler is hovered and
 * fires OnUnhover and OnHover only when that handler changes. A separate coroutine tints the
 * cursor on each press and fades it back to white. Disabled blocks hovering and both kinds of
 * click, while DisableLeftClick blocks only left clicks.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.Entities;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.UI
{
    [Tracked]
    [CustomEntity("LeashOfMemories/Paw")]
    public class Paw : Entity
    {
        MTexture _texture = GFX.Game["icons/grog/LeashOfMemories/paw"];
        SineWave _sine;
        Color _color;
        public bool Disabled = false;
        public bool DisableLeftClick = false;
        ButtonHandler _hovered;

        public Paw()
        {
            // A circle of radius 1, offset by (-4, -6), makes overlap tests depend on a single
            // small spot near the cursor rather than the whole paw texture.
            Collider = new Circle(1f, -4, -6);
            // PauseUpdate keeps the cursor updating while the level is paused.
            Tag = LeashTags.PixelHud | Tags.PauseUpdate;
            Depth = -1000000;
            Add(_sine = new SineWave(0.1f));
            Add(new Coroutine(ColorRoutine(), true));
        }

        public override void Update()
        {
            base.Update();

            // Scales 1920x1080 mouse coordinates to level units (320 wide, 184 tall) and adds the
            // camera offset; for example, a mouse at (960, 540) lands 160 right of and 92 below
            // the camera.
            Position.X = (MInput.Mouse.Position.X * 320f) / 1920f + SceneAs<Level>().Camera.Position.X;
            Position.Y = (MInput.Mouse.Position.Y * 184f) / 1080f + SceneAs<Level>().Camera.Position.Y;

            //Unhover
            if (_hovered != null)
            {
                // This runs before the Disabled early return, so disabling the cursor still sends
                // OnUnhover to whatever it was hovering.
                if (Disabled || !CollideCheck(_hovered.Entity))
                {
                    _hovered.OnUnhover?.Invoke();
                    _hovered = null;
                }
            }

            if (Disabled) return;

            // Clicks are dispatched before hover is recomputed; HandleLeftClick and
            // HandleRightClick repeat their own collision query.
            if (MInput.Mouse.PressedLeftButton)
            {
                HandleLeftClick();
            }

            if (MInput.Mouse.PressedRightButton)
            {
                HandleRightClick();
            }

            List<ButtonHandler> handlers = CollideAllByComponent<ButtonHandler>();
            handlers.Sort(new DepthComparer());
            ButtonHandler last = _hovered;
            _hovered = handlers.FirstOrDefault();

            // Hover callbacks fire only on a change, and the old handler is unhovered before the
            // new one is hovered.
            if (last == _hovered) return;
            
            last?.OnUnhover?.Invoke();
            _hovered?.OnHover?.Invoke();

        }

        public override void Render()
        {
            // Rendering uses the raw mouse position plus a vertical sine bob, not Position, and
            // divides by 3, so a mouse x of 960 draws at 320.
            Vector2 pos = MInput.Mouse.Position + _sine.Value * Vector2.UnitY;
            pos *= 1/3f;
            _texture.DrawCentered(pos, _color);
        }

        /// <summary>
        /// Each press sets blue (left) or green (right), and the inner loop moves the colour toward
        /// white by DeltaTime * 5 per frame until it arrives. Pressing again during the fade
        /// re-tints the cursor.
        /// </summary>
        public IEnumerator ColorRoutine()
        {
            while (true)
            {
                _color = Color.White;

                if (MInput.Mouse.PressedLeftButton)
                {
                    _color = Calc.HexToColor("2fa4ff");
                }
                else if (MInput.Mouse.PressedRightButton)
                {
                    _color = Calc.HexToColor("6cdd7d");
                }

                while (_color != Color.White)
                {
                    if (MInput.Mouse.PressedLeftButton)
                    {
                        _color = Calc.HexToColor("2fa4ff");
                    }
                    else if (MInput.Mouse.PressedRightButton)
                    {
                        _color = Calc.HexToColor("6cdd7d");
                    }
                    _color = _color.Approach(Color.White, Engine.DeltaTime * 5);
                    yield return null;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Picks the first overlapping handler after the depth sort; nothing happens when no
        /// handler overlaps the cursor.
        /// </summary>
        public void HandleLeftClick()
        {
            if (DisableLeftClick)
                return;

            List<ButtonHandler> handlers = CollideAllByComponent<ButtonHandler>();
            handlers.Sort(new DepthComparer());
            ButtonHandler buttonHandler = handlers.FirstOrDefault();
            buttonHandler?.LeftClick.Invoke();
        }

        public void HandleRightClick()
        {
            List<ButtonHandler> handlers = CollideAllByComponent<ButtonHandler>();
            handlers.Sort(new DepthComparer());
            ButtonHandler buttonHandler = handlers.FirstOrDefault();
            buttonHandler?.RightClick.Invoke();
        }
    }
}
