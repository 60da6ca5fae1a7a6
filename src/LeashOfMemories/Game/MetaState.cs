/*
 * Holds progress that lasts across games: money, the player's deck and a reroll counter.
 * Initialize must run first, since Deck stays null until it does. BuyCard and RerollShop only take
 * money and report whether there was enough; neither changes the deck. CreateDeck builds a fresh
 * shuffled 36-card deck for either side. CopyDeck returns new card objects, so changes to the
 * copies leave the stored cards as they were. Being a struct, any copy of it shares the same Deck
 * list with the original.
 */
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using Monocle;
using Celeste.Mod.LeashOfMemories.UI;
using Celeste.Mod;
using Celeste.Mod.GardaRio;

namespace Celeste.Mod.LeashOfMemories.Game;

public struct MetaState
{
    public int Money;

    public LinkedList<ICardData> Deck;

    /// <summary>
    /// Counts paid rerolls. It sets RerollCost and is reset only by Initialize.
    /// </summary>
    private int TimesRerolled;

    public void Initialize()
    {
        Money = 10;
        Deck = CreateDeck(Players.P1);
        TimesRerolled = 0;
    }
    /// <summary>
    /// A card that costs exactly the current money can be bought. On failure Money is unchanged,
    /// and on success the card is not added to Deck here.
    /// </summary>
    public bool BuyCard(ICardData card)
    {
        if (card.Cost > Money)
        {
            return false;
        }
        Money -= card.Cost;
        return true;
    }

    /// <summary>
    /// The cost grows by two with each reroll: 1, then 3, then 5, so the third reroll costs 5.
    /// </summary>
    public int RerollCost
    {
        get
        {
            return 1 + TimesRerolled * 2;
        }
    }

    public bool RerollShop()
    {
        if (RerollCost > Money)
        {
            return false;
        }
        Money -= RerollCost;
        TimesRerolled += 1;
        return true;
    }

    /// <summary>
    /// Builds one card for each rank from 2 to 10 in each of the first four Suit values, 36 cards
    /// in all. P1's cards are always Common at their face rank. P2's cards may rise in rarity and
    /// in rank, and each hit cuts the next chance to three quarters. They may also drop one rank,
    /// and all three odds depend on GamesWon.
    /// </summary>
    public static LinkedList<ICardData> CreateDeck(Players player)
    {
        List<ICardData> list = [];
        // Reseeds Monocle's shared Calc.Random, which every Chance call below draws from.
        Calc.Random = new(System.Random.Shared.Next() + DateTime.Now.Millisecond);
        var choices = Enum.GetValues<Card.Suit>()[..4];
        for (int i = 2; i <= 10; i++)
        {
            foreach (var suit in choices)
            {
                // With 0 games won both chances are exp(0) - 1 = 0, so nothing is upgraded. At 10
                // wins the rarity chance is about 0.65 and the rank chance about 0.28.
                float rarityChance = MathF.Exp(0.05f * GardaRioModule.Session.GamesWon) - 1f;
                float rerankChance = MathF.Exp(0.025f * GardaRioModule.Session.GamesWon) - 1f;
                Logger.Debug(nameof(LeashOfMemories), $"Adding {suit} {i}...");
                Rarity rarity = Rarity.Common;
                int rank = i;
                while (player == Players.P2 && Calc.Random.Chance(rarityChance))
                {
                    Logger.Debug(nameof(LeashOfMemories), $"{rarityChance} chance hit!");
                    rarity += 1;
                    rarityChance *= 0.75f;
                }
                while (player == Players.P2 && Calc.Random.Chance(rerankChance))
                {
                    Logger.Debug(nameof(LeashOfMemories), $"{rerankChance} chance hit!");
                    rank += 1;
                    rerankChance *= 0.75f;
                }
                // The nerf chance is 0.5 with no wins and 0.25 with one win, and it falls to zero
                // from two wins on.
                if (player == Players.P2 && Calc.Random.Chance(0.5f - 0.25f * GardaRioModule.Session.GamesWon))
                {
                    rank -= 1;
                    Logger.Debug(nameof(LeashOfMemories), $"Nerfed!");
                }
                // Rarity is clamped to 0 to 5 as an integer and rank to 2 to 10. A rank-10 card
                // therefore can't go higher, and a rank-2 card can't be nerfed lower.
                rarity = (Rarity)Calc.Clamp((int)rarity, 0, 5);
                rank = Calc.Clamp(rank, 2, 10);
                list.Add(new NumberCard() { Owner = player, Rank = rank, Value = rank, Suit = suit, Rarity = rarity });
            }
        }
        var random = new System.Random();
        Calc.Shuffle(list, random);
        return new LinkedList<ICardData>(list);
    }
    /// <summary>
    /// Builds new number, face and treat cards with the listed fields copied over. A card of any
    /// other type is left out of the copy.
    /// </summary>
    public LinkedList<ICardData> CopyDeck()
    {
        LinkedList<ICardData> newDeck = new LinkedList<ICardData>();
        foreach (var card in Deck)
        {
            if (card is NumberCard nc)
            {
                newDeck.AddLast(new NumberCard() { Owner = nc.Owner, Rank = nc.Rank, Value = nc.Value, Suit = nc.Suit, Rarity = nc.Rarity });
            }
            else if (card is FaceCard fc)
            {
                newDeck.AddLast(new FaceCard() { Owner = fc.Owner, Rank = fc.Rank, Value = fc.Value, Suit = fc.Suit, Modifier = fc.Modifier, Power = fc.Power });
            }
            else if (card is TreatCard tc)
            {
                newDeck.AddLast(new TreatCard() { Owner = tc.Owner, Rank = tc.Rank, Value = tc.Value, Suit = tc.Suit, Power = tc.Power });
            }
        }
        return newDeck;
    }
}
