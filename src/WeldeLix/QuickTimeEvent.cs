/*
 * Runs timed input prompts. A map-placed circle, once the player touches it while its optional
 * flag is set, hands its settings to one global HUD manager and removes itself. The manager keeps
 * a list of tasks and slows game time to the lowest slowdown rate among tasks waiting for a press
 * or a release. It kills the player when such a task's timer runs out, or when a held input is let
 * go too early. Direction tasks (buttons 0–7) are met by dashing in that direction, jump (8) and
 * grab (9) are polled each update, and a met task can teleport the player to the circle's center
 * and set a follow-up flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.WeldeLix {
    
    /// <summary>
    /// Tracking lets QuickTimeEvent.Awake find an existing manager through the Tracker, so only one
    /// is added.
    /// </summary>
    [Tracked(false)]
    public class QuickTimeEventManager : Entity {
        
        /// <summary>
        /// One prompt. ButtonType 0–7 picks a direction from GetDirForButton, 8 is jump and 9 is
        /// grab; a task marked Completed stays in the list until the next Update removes it.
        /// </summary>
        public class QuickTimeEventTask {
            public int ButtonType;
            public bool IsHold;
            public TaskState State;
            public float TimeLeft;
            public float SlowdownRate;
            public Vector2 TargetPosition;
            public string FlagAfter;
            public bool Completed;
            public bool TeleportX;
            public bool TeleportY;
        }

        /// <summary>
        /// Tap tasks go from AwaitingPress straight to completed. Hold tasks go AwaitingPress, then
        /// Holding, then AwaitingRelease once a second matching circle calls AddTask, and complete
        /// on release.
        /// </summary>
        public enum TaskState { AwaitingPress, Holding, AwaitingRelease }

        private List<QuickTimeEventTask> tasks = new List<QuickTimeEventTask>();
        private TimeRateModifier timeModifier;
        /// <summary>
        /// Records whether this manager has changed the multiplier, so ResetTimeRate only writes 1
        /// when it has.
        /// </summary>
        private bool modifyingTimeRate = false;

        public QuickTimeEventManager() {
            // HUD draws in screen space, which is why Render scales world positions by 6; Global
            // keeps the manager and its tasks across rooms.
            Tag = Tags.HUD | Tags.Global;
            Add(new DashListener { OnDash = OnPlayerDash });
            // Starts at normal speed; Update lowers Multiplier while prompts are pending.
            Add(timeModifier = new TimeRateModifier(1f, true));
            // Restores time and drops every task when the level ends.
            Add(new LevelEndingHook(OnEnd));
        }

        public void OnEnd() {
            ResetTimeRate();
            tasks.Clear();
        }

        /// <summary>
        /// If a hold task with the same button is already in Holding, this call closes it instead
        /// of adding a task. It becomes AwaitingRelease with this circle's timer, slowdown, target,
        /// flag and axes. Any other call appends a new AwaitingPress task, even if an identical one
        /// is already waiting.
        /// </summary>
        public void AddTask(int button, bool isHold, float time, float slowdown, Vector2 targetPos, string flagAfter, bool X, bool Y) {
            var existing = tasks.FirstOrDefault(t => t.ButtonType == button && t.IsHold == isHold && t.State == TaskState.Holding);
            if (existing != null) {
                existing.State = TaskState.AwaitingRelease;
                existing.TimeLeft = time;
                existing.SlowdownRate = slowdown;
                existing.TargetPosition = targetPos;
                existing.FlagAfter = flagAfter;
                existing.TeleportX = X;
                existing.TeleportY = Y;
                return;
            }

            tasks.Add(new QuickTimeEventTask {
                ButtonType = button,
                IsHold = isHold,
                State = TaskState.AwaitingPress,
                TimeLeft = time,
                SlowdownRate = slowdown,
                TargetPosition = targetPos,
                FlagAfter = flagAfter,
                TeleportX = X,
                TeleportY = Y
            });
        }

        /// <summary>
        /// Moves only the chosen axes of the player's center. Example: target (100,50), center
        /// (20,80), x only gives (100,80). With both axes false nothing moves.
        /// </summary>
        private static void TeleportPlayer(Player player, Vector2 target, bool x, bool y) {
            if (player is not null) {
                if (x && y) {
                    player.Center = target;
                } else if (x) {
                    player.Center = new Vector2(target.X, player.Center.Y);
                } else if (y) {
                    player.Center = new Vector2(player.Center.X, target.Y);
                }
            }
        }

        /// <summary>
        /// A single dash can satisfy every waiting direction task whose direction matches the signs
        /// of the dash. Example: dash (0.7,-0.7) has signs (1,-1), which matches button 1. The
        /// player is teleported only if alive, but the flag is set either way.
        /// </summary>
        private void OnPlayerDash(Vector2 dir) {
            var session = (Engine.Scene as Level)?.Session;
            if (session is null)
                return;

            foreach (var task in tasks) {
                if (task.State != TaskState.AwaitingPress)
                    continue;

                if (task.ButtonType <= 7) {
                    Vector2 requiredDir = GetDirForButton(task.ButtonType);
                    if (Math.Sign(dir.X) == requiredDir.X && Math.Sign(dir.Y) == requiredDir.Y) {
                        Player player = Scene?.Tracker?.GetEntity<Player>();
                        if (player is not null && !player.Dead) {
                            TeleportPlayer(player, task.TargetPosition, task.TeleportX, task.TeleportY);
                        }
                        if (task.IsHold) {
                            task.State = TaskState.Holding;
                        } else {
                            task.Completed = true;
                        }
                        session.SetFlag(task.FlagAfter, true);
                    }
                }
            }
        }

        public override void Update() {
            base.Update();
            Player player = Scene.Tracker.GetEntity<Player>();

            // With no living player every task is dropped and time restored, so a respawn does not
            // start slowed or with stale prompts.
            if (player is null || player.Dead) {
                ResetTimeRate();
                tasks.Clear();
                return;
            }

            var session = (Engine.Scene as Level)?.Session;
            if (session is null)
                return;

            bool needsSlowDown = false;
            float maxSlow = 1f;
            // Unscaled time, so the timers are not stretched by the slowdown. A 1 s task at rate
            // 0.1 still expires after 1 real second.
            float dt = Engine.RawDeltaTime;

            for (int i = tasks.Count - 1; i >= 0; i--) {
                var task = tasks[i];
                if (task.Completed)
                    continue;

                // Holding tasks neither count down nor slow time; only tasks waiting for a press
                // or a release do both.
                bool isActiveSlowing = (task.State == TaskState.AwaitingPress || task.State == TaskState.AwaitingRelease);

                if (isActiveSlowing) {
                    task.TimeLeft -= dt;
                    if (task.TimeLeft <= 0f) {
                        // A timeout kills the player and ends the update at once, skipping the
                        // remaining tasks and the slowdown step.
                        player.Die(Vector2.Zero, false, true);
                        ResetTimeRate();
                        tasks.Clear();
                        return;
                    }
                    needsSlowDown = true;
                    // The strongest slowdown wins. Tasks at 0.5 and 0.1 make time run at 0.1.
                    maxSlow = Math.Min(maxSlow, task.SlowdownRate);
                }

                if (task.State == TaskState.AwaitingRelease) {
                    // Release means the input is no longer held. For directions, aim merely
                    // changing to another direction counts as a release.
                    if (!IsHolding(task.ButtonType)) {
                        TeleportPlayer(player, task.TargetPosition, task.TeleportX, task.TeleportY);
                        task.Completed = true;
                        session.SetFlag(task.FlagAfter, true);
                    }
                } else if (task.State == TaskState.Holding) {
                    // Letting go while in Holding, before a second circle turns the task into
                    // AwaitingRelease, fails the prompt.
                    if (!IsHolding(task.ButtonType)) {
                        player.Die(Vector2.Zero, false, true);
                        ResetTimeRate();
                        tasks.Clear();
                        return;
                    }
                } else if (task.State == TaskState.AwaitingPress) {
                    // Only jump and grab are polled here, since direction tasks are met through
                    // the dash listener. Pressed is true only on the frame the button goes down,
                    // so a button already held does not count.
                    bool pressedNow = false;
                    if (task.ButtonType == 8 && Input.Jump.Pressed) pressedNow = true;
                    if (task.ButtonType == 9 && Input.Grab.Pressed) pressedNow = true;

                    if (pressedNow) {
                        TeleportPlayer(player, task.TargetPosition, task.TeleportX, task.TeleportY);
                        if (task.IsHold) {
                            task.State = TaskState.Holding;
                        } else {
                            task.Completed = true;
                        }
                        session.SetFlag(task.FlagAfter, true);
                    }
                }
            }

            // Also drops tasks that OnPlayerDash completed since the last update.
            tasks.RemoveAll(t => t.Completed);

            // Apply the slowdown immediately if there's pending tasks needing slowdown
            if (needsSlowDown) {
                timeModifier.Multiplier = maxSlow;
                modifyingTimeRate = true;
            } else if (modifyingTimeRate) {
                // Completed all slowdown-triggered tasks
                ResetTimeRate();
            }
        }

        private void ResetTimeRate() {
            if (modifyingTimeRate) {
                timeModifier.Multiplier = 1f;
                modifyingTimeRate = false;
            }
        }

        /// <summary>
        /// Puts time back to normal when the scene ends, so the slowdown does not carry into the
        /// next scene.
        /// </summary>
        public override void SceneEnd(Scene scene) {
            ResetTimeRate();
            base.SceneEnd(scene);
        }

        public override void Removed(Scene scene) {
            ResetTimeRate();
            base.Removed(scene);
        }

        /// <summary>
        /// A direction counts as held only when the sign of both aim axes matches exactly. Holding
        /// up-right does not count as holding up (button 0), because the X sign is 1 rather than 0.
        /// </summary>
        private bool IsHolding(int button) {
            if (button == 8) return Input.Jump.Check;
            if (button == 9) return Input.Grab.Check;

            Vector2 dir = GetDirForButton(button);
            Vector2 aim = Input.Aim.Value;
            return Math.Sign(aim.X) == dir.X && Math.Sign(aim.Y) == dir.Y;
        }

        /// <summary>
        /// Goes clockwise from up in screen coordinates, where negative Y is up. Any value outside
        /// 0–7 gives a zero vector.
        /// </summary>
        public static Vector2 GetDirForButton(int btn) {
            return btn switch {
                0 => new Vector2(0, -1),
                1 => new Vector2(1, -1),
                2 => new Vector2(1, 0),
                3 => new Vector2(1, 1),
                4 => new Vector2(0, 1),
                5 => new Vector2(-1, 1),
                6 => new Vector2(-1, 0),
                7 => new Vector2(-1, -1),
                _ => Vector2.Zero
            };
        }

        public override void Render() {
            if (tasks.Count == 0) return;

            Level level = Scene as Level;
            if (level == null) return;

            Player player = (level as Scene)?.Tracker.GetEntity<Player>();
            if (player == null) return;

            // Anchors the prompts 16 world pixels above the player's position, relative to the
            // camera, then scales by 6 into HUD coordinates.
            Vector2 playerPos = (player.Position - new Vector2(0, 16f) - level.Camera.Position) * 6f;
            // The first prompt sits 60 units above the anchor, and each following one 40 units
            // higher.
            float yOffset = -60f;

            // Waiting prompts are placed first and Holding prompts last, so held ones end up
            // stacked above and drawn on top.
            for (int pass = 0; pass < 2; pass++) {
                foreach (var task in tasks) {
                    bool isCurrentlyHolding = task.State == TaskState.Holding;
                    if (pass == 0 && isCurrentlyHolding) continue; // Draw inputs first
                    if (pass == 1 && !isCurrentlyHolding) continue; // Draw holds last (overlaps)

                    MTexture dirTex = null;
                    if (task.ButtonType == 8) 
                        dirTex = Input.GuiButton(Input.Jump, Input.PrefixMode.Latest, "controls/keyboard/oemquestion");
                    else if (task.ButtonType == 9) 
                        dirTex = Input.GuiButton(Input.Grab, Input.PrefixMode.Latest, "controls/keyboard/oemquestion");
                    else
                        dirTex = Input.GuiDirection(GetDirForButton(task.ButtonType));

                    // The timer text goes into suffix, which is drawn after the icon.
                    string actionWord = "";
                    string suffix = "";
                    Color color = Color.White;

                    if (task.State == TaskState.AwaitingPress) {
                        actionWord = task.ButtonType <= 7 ? "DASH " : "PRESS ";
                        suffix = $" ({task.TimeLeft:F1}s)";
                        color = Color.Yellow;
                    } else if (task.State == TaskState.Holding) {
                        actionWord = "HOLD ";
                        color = Color.LimeGreen;
                    } else if (task.State == TaskState.AwaitingRelease) {
                        actionWord = "RELEASE ";
                        suffix = $" ({task.TimeLeft:F1}s)";
                    color = Color.Orange;
                    }

                    float scale = 0.75f;
                    float actionW = ActiveFont.Measure(actionWord).X * scale;
                    float dirW = dirTex != null ? dirTex.Width * scale : 0f;
                    float suffixW = ActiveFont.Measure(suffix).X * scale;
                    // Used to center the whole row on the player. Widths 60, 48 and 50 total 158,
                    // so the row starts 79 units left of the anchor.
                    float totalWidth = actionW + dirW + suffixW;

                    Vector2 pos = playerPos + new Vector2(-totalWidth / 2f, yOffset);
                    yOffset -= 40f;

                    if (!string.IsNullOrEmpty(actionWord)) {
                        ActiveFont.DrawOutline(actionWord, pos, new Vector2(0f, 0.5f), Vector2.One * scale, color, 2f, Color.Black);
                        pos.X += actionW;
                    }
                    
                    if (dirTex != null) {
                        dirTex.DrawJustified(pos, new Vector2(0f, 0.5f), Color.White, scale);
                        pos.X += dirW;
                    }
                    
                    if (!string.IsNullOrEmpty(suffix)) {
                        ActiveFont.DrawOutline(suffix, pos, new Vector2(0f, 0.5f), Vector2.One * scale, color, 2f, Color.Black);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Map circle whose first node sets its radius only. The teleport target passed to the manager
    /// is the circle's center, and the circle removes itself after firing, so it fires once per
    /// room load.
    /// </summary>
    [CustomEntity("AuroraHelper/QuickTimeEvent")]
    public class QuickTimeEvent : Entity {
        private int buttonType;
        private bool hold;
        private float slowdownTime;
        private float slowdownRate;
        private float radius;
        private bool triggered;
        private string flag;
        private string flagAfter;
        private bool teleportX;
        private bool teleportY;

        public QuickTimeEvent(EntityData data, Vector2 offset) : base(data.Position + offset) {
            // The entity needs at least one node, because the first node is read unguarded.
            var targetPos = data.NodesOffset(offset);

            radius = Vector2.Distance(Position, targetPos[0]);
            Collider = new Circle(radius);
            buttonType = data.Int("Button", 0);
            hold = data.Bool("Hold", false);
            slowdownTime = data.Float("SlowdownTime", 1f);
            slowdownRate = data.Float("Slowdown", 0.1f);
            flag = data.String("Flag", "");
            flagAfter = data.String("FlagAfter", "");
            teleportX = data.Bool("TeleportX", true);
            teleportY = data.Bool("TeleportY", true);
            Depth = -1;
        }

        /// <summary>
        /// Adds the global manager if none exists yet, so placing any circle is enough to get one.
        /// </summary>
        public override void Awake(Scene scene) {
            base.Awake(scene);
            if (scene.Tracker.GetEntity<QuickTimeEventManager>() == null)
                scene.Add(new QuickTimeEventManager());
        }

        public override void Update() {
            base.Update();
            Level level = Engine.Scene as Level;
            if (level == null) return;

            Session session = level.Session;
            if (session == null) return;
            // An empty Flag means the circle is always active.
            if (flag != "" && !session.GetFlag(flag)) return;

            if (!triggered && CollideFirst<Player>() != null) {
                // If no manager is found the call is skipped, but the circle still removes itself.
                Scene.Tracker.GetEntity<QuickTimeEventManager>()?.AddTask(buttonType, hold, slowdownTime, slowdownRate, Position, flagAfter, teleportX, teleportY);
                RemoveSelf();
            }
        }

        /// <summary>
        /// Red marks a hold prompt and green a tap prompt. The disk is filled with 1-pixel strips
        /// of half-width sqrt(r²−y²), mirrored above and below, with row 0 drawn once. Example:
        /// r=5, y=3 gives w=4, an 8-pixel strip.
        /// </summary>
        public override void Render() {
            base.Render();
            Color edgeColor = hold ? Color.Red : Color.LimeGreen;
            Color fillColor = edgeColor * 0.35f; // Transparent fill

            int maxRadius = (int)radius;
            float sq = radius * radius;

            // Fill the circle area
            for (int y = 0; y <= maxRadius; y++) {
                float w = (float)Math.Sqrt(sq - y * y);
                Monocle.Draw.Rect(Position.X - w, Position.Y - y, w * 2f, 1f, fillColor);
                if (y != 0) {
                    Monocle.Draw.Rect(Position.X - w, Position.Y + y, w * 2f, 1f, fillColor);
                }
            }

            // Draw the border
            Monocle.Draw.Circle(Position, 2f, edgeColor, 16);
            // More segments for larger circles, with at least 16.
            Monocle.Draw.Circle(Position, radius, edgeColor, Math.Max(16, (int)radius));
        }
    }
}
