/*
 * A character item that rewards runs of words spelled only with plain tiles. Each such word
 * lengthens a streak, and the streak's word-score bonus grows by a widening step. A word with any
 * other kind of tile either uses up a per-encounter allowance or resets the streak. Component 0
 * sets a shop discount and component 1 sets that allowance. StartOfEncounterSetUp refills the
 * allowance, ApplyWordBonus spends it, and both descriptions read the same state to show the
 * current values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CursedWordsOrigins
{
    public sealed class MichaelsRulebook : Item
    {
        /// <summary>
        /// Serves both as the bonus for a streak of one and as the amount the per-word increment
        /// grows by with each further clean word.
        /// </summary>
        private const long InitialBonus = 5;
        private const int ShopDiscountPerUpgradeLevel = 5;
        private const int MaximumShopDiscount = 50;
        private const int MaximumStreakBufferWords = 5;

        /// <summary>
        /// Public so the five-clean-words achievement can read it. Nothing here resets it between
        /// encounters; only an unclean word with no protection left sets it to zero.
        /// </summary>
        public long CleanWordStreak;
        private int _remainingProtectedWords;

        public MichaelsRulebook()
        {
            Name = "By the Book";
            Rarity = ItemRarity.Legend;
            SpriteData.Add(new ItemSpriteData(ItemSpriteUsage.Normal, "MichaelsBook"));
            // Component 0 drives the shop discount and component 1 the streak buffer. Both start
            // at level 1, which gives 0% off and no protected words.
            UpgradeableComponents = new List<UpgradeableComponent>
            {
                new UpgradeableComponent(1, 1, 1),
                new UpgradeableComponent(1, 1, 0)
            };
            PinColors = new List<Color>
            {
                new Color32(45, 80, 145, 255),
                new Color32(190, 195, 205, 255)
            };
            ItemFunctionTags = new List<ItemFunctionTag> { ItemFunctionTag.Other };
        }

        public override string GetDescription()
        {
            return "BY THE BOOK: Spell with ordinary, colourless letters to build a streak and grow your Word Score bonus. " +
                   $"Up to {GetStreakBufferLimit()} words with curses, wildcards, or coloured tiles per encounter won't break your streak.<br><br>" +
                   $"CLEAN STREAK: {CleanWordStreak}<br>WORD SCORE BONUS: +{GetCurrentWordBonus()}";
        }

        public override string GetDescription(bool forPinDraft = false)
        {
            if (!forPinDraft)
                return GetDescription();

            var invisible = GameStatics.ZeroWidthCharacter;
            var discount = GetShopDiscountPercentage();
            var streakBuffer = GetStreakBufferLimit();
            // The pin-draft text offers the discount and the buffer as alternatives, each number
            // wrapped in GameStatics.ZeroWidthCharacter.
            var wordSingularOrPlural = streakBuffer == 1 ? "word" : "words";
            return "Compatible shop stickers and stamps cost " + invisible + discount + "%" + invisible +
                   " less. OR up to " + invisible + streakBuffer + invisible + " " + wordSingularOrPlural +
                   " with curses, or coloured tiles won't break your streak each encounter.";
        }

        public int GetShopDiscountPercentage()
        {
            // The discount is 5% per level above 1, with the inner Min capping it at 10 steps.
            // Level 1 gives 0%, level 4 gives 15%, and level 11 or higher gives 50%, so the outer
            // cap never lowers the result.
            return Math.Min(MaximumShopDiscount, Math.Min(10, Math.Max(0, UpgradeableComponents[0].Level - 1)) * ShopDiscountPerUpgradeLevel);
        }

        private int GetStreakBufferLimit()
        {
            // Level 1 protects no words, level 3 protects two, and level 6 or higher protects the
            // maximum of five.
            return Math.Min(MaximumStreakBufferWords, Math.Max(0, UpgradeableComponents[1].Level - 1));
        }

        public override void Upgrade(int componentIndex, bool isUpgradingBoth = false)
        {
            // Once the buffer is at five, a single upgrade of component 1 is refused. A combined
            // upgrade is then applied to component 0 alone.
            var streakBufferIsFull = GetStreakBufferLimit() >= MaximumStreakBufferWords;
            if (!isUpgradingBoth)
            {
                if (componentIndex == 1 && streakBufferIsFull)
                    return;

                base.Upgrade(componentIndex, false);
            }
            else if (streakBufferIsFull)
            {
                base.Upgrade(0, false);
            }
            else
                base.Upgrade(componentIndex, true);
        }

        public override void StartOfEncounterSetUp()
        {
            // Refills the protected-word allowance for each encounter; the streak itself is left
            // as it was.
            _remainingProtectedWords = GetStreakBufferLimit();
        }

        private long GetCurrentWordBonus()
        {
            if (CleanWordStreak <= 0)
                return 0;

            // For a streak of n the result is 5 plus 5·(1+2+…+(n−1)), because the loop runs n−1
            // times. Streaks of 1, 2, 3 and 4 give 5, 10, 20 and 35. Both additions stop at
            // long.MaxValue instead of wrapping, and the loop ends early once the bonus has
            // reached it.
            long bonus = InitialBonus;
            long contribution = InitialBonus;
            for (long word = 1; word < CleanWordStreak && bonus < long.MaxValue; word++)
            {
                bonus = bonus > long.MaxValue - contribution ? long.MaxValue : bonus + contribution;
                contribution = contribution > long.MaxValue - InitialBonus ? long.MaxValue : contribution + InitialBonus;
            }

            return bonus;
        }

        public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words,
            List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles)
        {
            // A word is clean only if it has at least one tile and every tile is TileType.Normal
            // with GlyphType.Regular and is not displaying as a variable letter. An empty tile
            // list counts as unclean.
            var isClean = tiles.Count > 0 && tiles.TrueForAll(tile => tile.GetTileType() == TileType.Normal
                && tile.GetGlyphType() == GlyphType.Regular
                && !tile.IsDisplayingAsVariableLetter(null, tiles));

            if (!isClean)
            {
                // An unclean word first uses up a protected word, and only when none remain does
                // the streak drop to zero. In both cases no bonus is set for this word.
                if (_remainingProtectedWords > 0)
                    _remainingProtectedWords--;
                else
                    CleanWordStreak = 0;

                return;
            }

            // The streak is raised before the bonus is read, so the very first clean word already
            // earns 5.
            if (CleanWordStreak < long.MaxValue)
                CleanWordStreak++;
            step.WordBonus = new WordBonusToken(GetCurrentWordBonus());
        }
    }
}
