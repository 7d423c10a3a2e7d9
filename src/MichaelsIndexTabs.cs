/*
 * A common shop item that becomes available once the five-clean-words achievement is saved. It
 * adds word score in proportion to how many different letters the first submitted word uses,
 * scaled by its one upgrade level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CWAPI.Items;

namespace CursedWordsOrigins
{
    public sealed class MichaelsIndexTabs : ModdedItem
    {
        public MichaelsIndexTabs()
        {
            Name = "Index Tabs";
            Rarity = ItemRarity.Common;
            Cost = 12;
            UpgradeableComponents = new List<UpgradeableComponent> {
                new UpgradeableComponent(1, 1, 1)
            };
            ItemFunctionTags = new List<ItemFunctionTag> { ItemFunctionTag.Other };
        }

        public override string SpritePath => "CursedWordsOrigins.Resources.MichaelsIndexTabs.png";

        public override bool CheckUnlocked()
        {
            // Unlocked as soon as any saved achievement has the exact type
            // MichaelsFiveCleanWordsAchievement.
            return SaveManager.GetAchievements().Any(achievement =>
                achievement.AchievementType == typeof(MichaelsFiveCleanWordsAchievement));
        }

        public override string GetDescription()
        {
            return $"Add +{2 * UpgradeableComponents[0].Level} WORD SCORE for each distinct letter in the word.";
        }

        public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words,
            List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles)
        {
            if (words is null || words.Count == 0)
                return;

            // Only words[0] is scored. Non-letters are dropped and case is folded, so "Letter"
            // counts L, E, T and R, giving 4 × 2 = 8 at level 1.
            var letterCount = words[0].Where(char.IsLetter).Select(char.ToUpperInvariant).Distinct().Count();
            // A word with no letters leaves WordBonus unset.
            if (letterCount > 0)
            {
                // The 2L literal makes the product long arithmetic rather than int.
                step.WordBonus = new WordBonusToken(2L * UpgradeableComponents[0].Level * letterCount);
            }
        }
    }
}
