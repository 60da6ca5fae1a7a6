/*
 * Runs the shop, drawn on the pixel HUD layer. When added, it rolls 3 treat cards, 3 toy face
 * cards and 4 number cards and lays them out in two centred rows. Buying goes through
 * MetaState.BuyCard, and bought cards wait in BoughtCards. Rerolling replaces the offer. Leaving
 * shuffles the bought cards into the deck and wipes to room a_00. The money total is drawn each
 * frame with a black outline.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.LeashOfMemories.Cards;
using Celeste.Mod.LeashOfMemories.UI;
using Celeste.Mod.LeashOfMemories.Utils;
using Monocle;
using System;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.GardaRio;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.LeashOfMemories.Game;

[Tracked(false)]
[CustomEntity("LeashOfMemories/ShopManager")]
public class ShopManager : Entity
{
    private readonly ICardData[] NumberCards = new ICardData[4];
    /// <summary>
    /// Slots 0 to 2 hold treats and slots 3 to 5 hold face cards.
    /// </summary>
    private readonly ICardData[] ToyTreatCards = new ICardData[6];

    private readonly Vector2 numberCardCenter = new Vector2(450, 120);
    private readonly Vector2 toyTreatCardCenter = new Vector2(450, 300);

    private readonly List<ICardData> BoughtCards = [];
    private readonly List<Card> CurrentCards = [];

    public ShopManager(EntityData data, Vector2 offset) : base(data.Position + offset)
    {
        Tag = (int)LeashTags.PixelHud;
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);

        CreateCards();
        SpawnCards();
    }

    public void BuyCard(Card card)
    {
        // When MetaState refuses the purchase, the card stays on offer.
        if (!GardaRioModule.Session.MetaState.BuyCard(card.CardData))
        {
            return;
        }
        
        Audio.Play("event:/grog_leashofmemories/pickupCoin");
        // Ownership is set before the card joins BoughtCards, which Reshuffle later adds to the
        // deck.
        card.CardData.Owner = Players.P1;
        BoughtCards.Add(card.CardData);
        card.RemoveSelf();
    }

    private static LinkedList<ICardData> Deck => GardaRioModule.Session.MetaState.Deck;
    public void LeaveShop()
    {
        // The deck is rebuilt before the wipe starts, so it is final before the teleport.
        Reshuffle();

        // open a fade to black
        HeartWipe wipe = new HeartWipe(Scene, false, () =>
        {
            // The teleport waits until end of frame, and the closing wipe is added to whichever
            // scene is current afterwards.
            Scene.OnEndOfFrame += () =>
            {
                // teleport to the start of the levelset
                (Scene as Level).TeleportTo((Scene as Level).Tracker.GetEntity<Player>(), "a_00", Player.IntroTypes.Transition);
                
                // close the fade to black again
                Engine.Scene.Add(new HeartWipe(Engine.Scene, true, () =>
                {
                }));
            };
        });
        Scene.Add(wipe);
    }

    private void Reshuffle()
    {
        Random random = new Random();
        // The current deck and this visit's purchases are shuffled together into a new LinkedList.
        List<ICardData> list = Deck.ToList();
        list.AddRange(BoughtCards);
        Calc.Shuffle(list, random);
        GardaRioModule.Session.MetaState.Deck = new LinkedList<ICardData>(list);
    }

    public void Reroll()
    {
        // A refused reroll leaves the current offer on screen.
        if (!GardaRioModule.Session.MetaState.RerollShop())
        {
            return;
        }
        
        foreach (Card card in CurrentCards)
        {
            card.RemoveSelf();
        }

        CreateCards();
        SpawnCards();
    }

    private void CreateCards()
    {
        for (int i = 0; i < 3; i++)
        {
            ToyTreatCards[i] = GetTreatCard();
        }
        for (int i = 3; i < 6; i++)
        {
            ToyTreatCards[i] = GetFaceCard();
        }
        
        for (int i = 0; i < NumberCards.Length; i++)
        {
            NumberCards[i] = GetNumberCard();
        }
    }

    private void SpawnCards()
    {
        // Cards sit 48 px apart around the row centre. For 6 cards the row spans 240 px, so x runs
        // from 330 to 570; for 4 number cards it spans 144 px, from 378 to 522.
        float totalWidth = (ToyTreatCards.Length - 1) * 48;
        float startX = toyTreatCardCenter.X - totalWidth / 2;
        int count = 0;
        foreach (var card in ToyTreatCards)
        {
            var x = startX + count * 48;
            var newCard = new Card(new Vector2(x, toyTreatCardCenter.Y - 28), card);
            CurrentCards.Add(newCard);
            Scene.Add(newCard);
            ++count;
        }
        
        totalWidth = (NumberCards.Length - 1) * 48;
        startX = numberCardCenter.X - totalWidth / 2;
        count = 0;
        foreach (var card in NumberCards)
        {
            var x = startX + count * 48;
            var newCard = new Card(new Vector2(x, numberCardCenter.Y - 28), card);
            CurrentCards.Add(newCard);
            Scene.Add(newCard);
            ++count;
        }
    }

    private static NumberCard GetNumberCard()
    {
        Random random = new Random();
        NumberCard card = default;

        // Only the first four Suit values can be rolled.
        Card.Suit[] suits = Enum.GetValues<Card.Suit>()[..4];
        card.Suit = Calc.Choose(random, suits);

        // Next(2, 11) excludes 11, so ranks run from 2 to 10.
        card.Rank = random.Next(2, 11);
        card.Value = card.Rank;

        // There are 21 equally likely entries: 13 Common, 4 Uncommon, 2 Rare, 1 Epic and 1
        // Legendary, so Legendary comes up 1 time in 21.
        Rarity[] rarities = new Rarity[] {
            Rarity.Common, Rarity.Common, Rarity.Common, Rarity.Common, Rarity.Common,
            Rarity.Common, Rarity.Common, Rarity.Common, Rarity.Common, Rarity.Common,
            Rarity.Common, Rarity.Common, Rarity.Common, Rarity.Uncommon, Rarity.Uncommon,
            Rarity.Uncommon, Rarity.Uncommon, Rarity.Rare, Rarity.Rare, Rarity.Epic,
            Rarity.Legendary
        };
        card.Rarity = Calc.Choose(random, rarities);
        
        card.Owner = Players.None;
        return card;
    }

    private static FaceCard GetFaceCard()
    {
        Random random = new Random();
        // A uniform pick from the 40-entry toy pool.
        FaceCard card = Calc.Choose<Toy>(random, Toys.ToyConstructors).Initialize();
        // One card in five gets a modifier, chosen uniformly from every Modifier value.
        if (Calc.Chance(random, 0.2f))
        {
            card.Modifier = Calc.Choose<Modifier>(random, Enum.GetValues<Modifier>());
        }

        return card;
    }
    
    private static TreatCard GetTreatCard()
    {
        Random random = new Random();
        TreatCard card = Calc.Choose(random, Treats.TreatConstructors).Initialize();
        return card;
    }

    public override void Render()
    {
        base.Render();

        string text = $"money: {GardaRioModule.Session.MetaState.Money}";
        TextUtils.Justification just = TextUtils.Justification.Center;
        Vector2 scale = Vector2.One * 2;
        Vector2 position = new Vector2(457, 150);
        
        // Drawing the text in black at four 2 px offsets, then in white on top, gives the money
        // line an outline.
        TextUtils.DrawText(position - Vector2.UnitX * 2, text, Color.Black, scale, just);
        TextUtils.DrawText(position + Vector2.UnitX * 2, text, Color.Black, scale, just);
        TextUtils.DrawText(position - Vector2.UnitY * 2, text, Color.Black, scale, just);
        TextUtils.DrawText(position + Vector2.UnitY * 2, text, Color.Black, scale, just);
        TextUtils.DrawText(position, text, Color.White, scale, TextUtils.Justification.Center);
    }
}
