/*
 * A common shop item, available once the long-word achievement is saved, that gives a flat +10
 * word score when any submitted word has five or more characters.
 */
using System.Collections.Generic;
using System.Linq;
using CWAPI.Items;

namespace CursedWordsOrigins
{
    public sealed class MichaelsMarginNote : ModdedItem
    {
        public MichaelsMarginNote()
        {
            Name = "Margin Note";
            Rarity = ItemRarity.Common;
            Cost = 10;
            ItemFunctionTags = new List<ItemFunctionTag> { ItemFunctionTag.Other };
        }

        public override string SpritePath => "CursedWordsOrigins.Resources.MichaelsMarginNote.png";

        public override bool CheckUnlocked()
        {
            return SaveManager.GetAchievements().Any(achievement =>
                achievement.AchievementType == typeof(MichaelsLongWordAchievement));
        }

        public override string GetDescription() => "Add +10 WORD SCORE to words with 5 or more letters.";

        public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words,
            List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles)
        {
            // The bonus is a single +10 however many words qualify. Length counts every character,
            // not just letters, and a null list gives nothing.
            if (words != null && words.Any(word => word.Length >= 5))
                step.WordBonus = new WordBonusToken(10);
        }
    }
}
