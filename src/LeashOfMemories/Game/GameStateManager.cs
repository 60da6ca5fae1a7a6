/*
 * Runs a full card match as a Monocle entity between Player1, who plays through the hand UI and
 * mouse, and Player2, who plays through AutoTurn. Added attaches both PlayerManager components,
 * adds the UI entities, then starts Routine. Routine plays rounds while both players can draw a
 * hand: Player1 clicks a card, Player2 answers, and this repeats until RoundOver. The play area
 * then goes to the lead card's owner. After the last round, Routine pays out money from the score
 * gap, waits for a click and leaves the room.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.GardaRio;
using Celeste.Mod.Entities;
using Celeste.Mod.LeashOfMemories.UI;
using Celeste.Mod.LeashOfMemories.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste.Mod.LeashOfMemories.Game;

[Tracked(false),CustomEntity("LeashOfMemories/GameStateManager")]
public class GameStateManager : Entity
{
    public PlayerManager Player1;
    public PlayerManager Player2;

    public bool Pass;
    public DynamicHandManager UIHand;
    public PlayAreaManager UIPlayArea;
    public DiscardManager P1Discard;
    public DiscardManager P2Discard;
    public UIDeck Deck;
    public GameplayHud Hud;
    public DynamicTableauManager UITableau;
    public Paw Mouse;

    /// <summary>
    /// GameState is a struct, so this field holds a copy of the session's state. The constructor's
    /// Initialize calls fill this copy.
    /// </summary>
    public GameState State = GardaRioModule.Session.State;
    public Card SelectedCard { get; set; }

    public int TimesPlayedLow;
    public bool WinTies;
    public bool FivesSwitch;
    public bool TakenTurn;
    public bool RoundOver;
    public bool RedrawLoss;

    public Effect Rarity = GardaRioModule.Rarity;
    
    public GameStateManager() : base(Vector2.Zero)
    {
        
        MetaState metaState = GardaRioModule.Session.MetaState;
        // A default MetaState means none has been set up yet. It must exist before P1.Initialize,
        // which copies Player1's deck from it.
        if (metaState.Equals(default(MetaState)))
        {
            GardaRioModule.Session.MetaState = new MetaState();
            GardaRioModule.Session.MetaState.Initialize();
        }
        
        State.P1.Initialize(true);
        State.P2.Initialize(false);
        
        State.Initialize();
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        // Player managers are components of this entity, while every UI piece is its own scene
        // entity. The hand, deck, tableau and buttons all follow Player1.
        Add(Player1 = new PlayerManager(this, Players.P1));
        Add(Player2 = new PlayerManager(this, Players.P2));
        scene.Add(UIHand = new DynamicHandManager(Player1));
        scene.Add(UIPlayArea = new PlayAreaManager(this));
        scene.Add(P1Discard = new DiscardManager(this, Players.P1));
        scene.Add(P2Discard = new DiscardManager(this, Players.P2));
        scene.Add(Deck = new UIDeck(Player1));
        scene.Add(UITableau = new DynamicTableauManager(Player1));
        scene.Add(Hud = new GameplayHud());
        Scene.Add(new WalkButton(Player1));
        Scene.Add(new BarkButton(Player1));
        
        Add(new Coroutine(Routine()));
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        Player player = scene.Tracker.GetEntity<Player>();
        if (player != null)
        {
            player.StateMachine.State = Player.StDummy;
        }
        Mouse = scene.Tracker.GetEntity<Paw>();
        Mouse.DisableLeftClick = true;
    }

    public IEnumerator Routine()
    {
        bool hasDeck = true;
        bool wonGame = true;

        // Starts as P1, so Player1 moves first in the first round; later it holds the last round's
        // winner.
        Players winner = Players.P1;
        
        while (hasDeck)
        {
            
            RoundOver = false;
            // Because && short-circuits, Player2 doesn't draw when Player1 can't. A failed draw
            // still plays this round out, and the outer loop ends after it.
            hasDeck = Player1.DrawHand(out List<ICardData> newCards) && 
                      Player2.DrawHand();
            // A null newCards is passed through as null. The coroutine then waits while
            // UIHand.Running is true.
            UIHand.Add(newCards?.Select(card => new Card(Deck.Top,card)));
            while (UIHand.Running) yield return null;
            
            // Used once per round: if Player2 won the last round, Player1's first turn is skipped
            // so that Player2 opens.
            bool passFlag = true;
            
            Player1.InvokeEffectStack(EffectPhase.RoundStart, EffectOrder.Instant);
            Player2.InvokeEffectStack(EffectPhase.RoundStart, EffectOrder.Instant);
            
            while (!RoundOver)
            {
                SelectedCard = null;

                if (passFlag && winner == Players.P2)
                {
                    passFlag = false;
                }
                else
                {
                    Player1.InvokeEffectStack(EffectPhase.TurnStart, EffectOrder.Instant);
                    foreach (var c in UIHand.Hand)
                    {
                        ICardData card = c.CardData;
                        // Cards other than number cards stay clickable. A number card is clickable
                        // only if ValidateCard accepts it, and blocked cards are drawn at half
                        // tint.
                        c.Collidable = card is not NumberCard numCard || Player1.ValidateCard(numCard);
                        c.Tint = c.Collidable ? 1f : 0.5f;
                    }
                    
                    Mouse.DisableLeftClick = false;
                    
                    
                    while (!TakenTurn)
                    {
                        yield return null;
                    }
                    
                    Mouse.DisableLeftClick = true;
                }
                foreach (var c in UIHand.Hand)
                {
                    c.Collidable = false;
                }
                
                TakenTurn = false;

                // A float yielded from a Monocle coroutine waits that many seconds, so this pauses
                // for one second.
                yield return 1f;
                
                // EndRound during Player1's turn ends the round without a Player2 turn.
                if (RoundOver) break;

                yield return Player2.AutoTurn();
                
                TakenTurn = false;
                Player1.InvokeEffectStack(EffectPhase.TurnEnd, EffectOrder.Instant);
                

                RedrawAll();
            }
            
            Player1.InvokeEffectStack(EffectPhase.RoundEnd, EffectOrder.Instant);
            Player2.InvokeEffectStack(EffectPhase.RoundEnd, EffectOrder.Instant);
            
            Pass = false;
            // The owner of the last lead card takes the round, and this value also decides
            // passFlag next round.
            winner = State.Lead.Owner;
            if (winner == Players.None)
            {
                // With no owner, the cards go to no pile. Each flies in turn toward (320, -56)
                // plus a random 4-pixel offset.
                foreach (var card in UIPlayArea.Area)
                {
                    Audio.Play("event:/grog_leashofmemories/Shoot");
                    var pos = card.Position;
                    Vector2 goal = new Vector2(320, -56) + Calc.AngleToVector(Calc.NextAngle(Calc.Random), 4);
                    // t grows by 25 × DeltaTime per frame, so at 60 fps it takes 0, 0.42 and 0.83,
                    // which is three frames per card.
                    for (float t = 0; t < 1; t+=Engine.DeltaTime * 25)
                    {
                        card.Position = Vector2.Lerp(pos, goal, t);
                        yield return null;
                    }

                    card.Position = goal;
                }
                UIPlayArea.Area.Clear();
            }
            else
            {
                DiscardManager pile = winner == Players.P1 ? P1Discard : P2Discard;
                PlayerManager winningPlayer = winner == Players.P1 ? Player1 : Player2;
                
                // With RedrawLoss, if P2 wins the round, P1's RecentChase card goes back to P1's
                // hand instead of to P2's pile, and so leaves the logic play area too.
                if (RedrawLoss && winningPlayer == Player2)
                {
                    Card chasedCard = UIPlayArea.Area.FirstOrDefault(f => f.CardData is NumberCard chased && chased.Equals(Player1.RecentChase));
                    if (chasedCard != null)
                    {
                        UIPlayArea.Remove(chasedCard);
                        UIHand.Add(chasedCard);
                        Player1.SortedHand.Add(chasedCard.CardData.Rank, chasedCard.CardData);
                        // A Stack enumerates top first. Reversing the list before rebuilding
                        // pushes bottom first, which restores the order minus the topmost equal
                        // card.
                        List<NumberCard> rest = State.PlayArea.ToList();
                        rest.Remove(Player1.RecentChase);
                        State.PlayArea = new Stack<NumberCard>(Enumerable.Reverse(rest));
                    }
                }
                // The UI cards go to the winner's discard display, while DiscardCards hands the
                // logical play stack to the winning PlayerManager.
                pile.Add(UIPlayArea.Area);
                UIPlayArea.Area.Clear();
                winningPlayer.DiscardCards(State.PlayArea.Cast<ICardData>().ToArray());
            }
            State.PlayArea.Clear();
            // This is set through the Lead property, so PreviousLead becomes this round's last
            // lead.
            State.Lead = new NumberCard{ Rank = 0, Value = 0, Suit = Card.Suit.None };
            
            
            
        }
        foreach (var c in UIHand.Hand)
        {
            c.Collidable = false;
        }
        
        wonGame = Player1.Score >= Player2.Score;

        int scoreDelta = Player1.Score - Player2.Score;
        // Integer division: with 12 money the bonus is 24 / 5 = 4. scoreDelta is added as well and
        // can be negative.
        int bones = 2 * GardaRioModule.Session.MetaState.Money / 5;
        
        Scene.Add(new GameEndUI(wonGame, Player1.Score, scoreDelta,bones));
        GardaRioModule.Session.MetaState.Money += scoreDelta + bones;
        while (!MInput.Mouse.CheckLeftButton)
        {
            yield return null;
        }

        if (wonGame)
        {
            GardaRioModule.Session.GamesWon++;
            // Wipes out, then at the end of the frame teleports to the "shop" room and wipes back
            // in.
            HeartWipe wipe = new HeartWipe(Scene, false, () =>
            {
                Scene.OnEndOfFrame += delegate
                {
                    SceneAs<Level>().TeleportTo(Scene.Tracker.GetEntity<Player>(), "shop");
                    Engine.Scene.Add(new HeartWipe(Engine.Scene, true, delegate
                    {
                    }));
                };
            });
            Scene.Add(wipe);
        }
        else
        {
            // Deferred to the end of the frame. With five or more games won, the player goes to
            // the "outro" room; otherwise the area is completed.
            Scene.OnEndOfFrame += delegate
            {
                if (GardaRioModule.Session.GamesWon >= 5)
                {
                    HeartWipe wipe1 = new HeartWipe(Scene, false, () =>
                    {
                        Scene.OnEndOfFrame += delegate
                        {
                            SceneAs<Level>().TeleportTo(Scene.Tracker.GetEntity<Player>(), "outro");
                            Engine.Scene.Add(new HeartWipe(Engine.Scene, true, delegate
                            {
                            }));
                        };
                    });
                    Scene.Add(wipe1);
                }
                else
                {
                    SceneAs<Level>().CompleteArea(false, true);
                }
            };
        }
    }

    public PlayerManager this[Players player]
    {
        get => player == Players.P1 ? Player1 : Player2;
    }

    public void EndRound()
    {
        RoundOver = true;
    }

    /// <summary>
    /// Treat cards run their power on this manager and are not placed, and other non-number cards
    /// are ignored. A number card becomes the lead and is pushed only if ValidateCard accepts it.
    /// </summary>
    public void PlayCard(ICardData card)
    {
        if (card is null) return;
        
        switch (card)
        {
            case TreatCard treat:
                // The power takes the manager by ref, and this can't be passed by ref in a class,
                // so a local is used.
                GameStateManager manager = this;
                treat.Power.Func(treat.Modifier, ref manager);
                return;
            case not NumberCard: return;
        }

        NumberCard numCard = (NumberCard)card;

        if (Player1.ValidateCard(numCard))
        {
            State.Lead = numCard;
            State.PlayArea.Push(numCard);
        }
    }

    public void RedrawAll()
    {
        UIPlayArea.RedrawAll();
        UITableau.RedrawAll();
        UIHand.RedrawAll();
    }
}
