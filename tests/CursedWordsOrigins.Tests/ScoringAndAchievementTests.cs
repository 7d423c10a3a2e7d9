/*
 * Checks scores from Michael's rulebook and items and from Edward's curse pins, and how Michael's
 * achievements and the crown rewards are earned and saved. StartEncounter begins a run and runs
 * every pending coroutine, so each submission is scored after encounter setup has finished. Words
 * are built with Word and cursed per tile with Cursed and C. Each score is checked as an exact
 * number against the plain 10 points per letter that unbonused words get here.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CursedWordsOrigins.Tests
{
    public class ScoringAndAchievementTests : HostTest
    {
        private static Player StartEncounter(Character character)
        {
            Player player = GameStatics.StartRun(character);
            EncounterController.Create().StartEncounter();
            CoroutineRunner.RunAll();
            return player;
        }

        /// <summary>
        /// The i-th curse array goes to the i-th tile; tiles past the last array stay uncursed, so
        /// Cursed("ABCD", C(CurseType.Item)) curses only the A.
        /// </summary>
        private static List<Tile> Cursed(string letters, params CurseType[][] cursesPerTile)
        {
            List<Tile> tiles = Word(letters);
            for (int index = 0; index < cursesPerTile.Length; index++)
                foreach (CurseType curse in cursesPerTile[index])
                    tiles[index].AddCurse(curse);
            return tiles;
        }

        /// <summary>
        /// Lets each tile's curses be written inline as one params array.
        /// </summary>
        private static CurseType[] C(params CurseType[] curses) => curses;

        [Fact]
        public void CleanWordsBuildTheStreakAndUncleanOnesBreakIt()
        {
            Player player = StartEncounter(new Michael());
            var rulebook = (MichaelsRulebook)player.GetCharacter().GetCharacterItem();
            GridData grid = new GridData();

            // CAT alone scores 30, as the coloured word below shows, so the growing streak adds 5,
            // 10, 20, then 35, the last matching the description at streak 4.
            Assert.Equal(new long[] { 35, 40, 50, 65 }, Enumerable.Range(0, 4).Select(_ => player.SubmitWord(grid, Word("CAT"))).ToArray());
            Assert.Contains("CLEAN STREAK: 4<br>WORD SCORE BONUS: +35", rulebook.GetDescription());

            // Colouring one tile makes the word unclean: it earns no bonus and resets the streak
            // to 0.
            List<Tile> coloured = Word("CAT");
            coloured[1].SetTileType(TileType.Red);
            Assert.Equal(30, player.SubmitWord(grid, coloured));
            Assert.Equal(0, rulebook.CleanWordStreak);

            // After one upgrade to component 1 and a new encounter, a clean word sets the streak
            // to 1. The first wildcard word leaves it there and the second breaks it, so a
            // wildcard letter counts as unclean.
            rulebook.Upgrade(1);
            rulebook.StartOfEncounterSetUp();
            player.SubmitWord(grid, Word("CAT"));
            List<Tile> wildcard = Word("CAT");
            wildcard[0].IsVariableLetter = true;
            player.SubmitWord(grid, wildcard);
            Assert.Equal(1, rulebook.CleanWordStreak);
            player.SubmitWord(grid, wildcard);
            Assert.Equal(0, rulebook.CleanWordStreak);
        }

        [Fact]
        public void RulebookBufferAndDiscountHaveTheirCaps()
        {
            var rulebook = new MichaelsRulebook();
            // Five upgrades bring component 1 to level 6, where further upgrades leave it; after
            // Upgrade(1, true) component 0 stands at 2.
            for (int level = 1; level < 6; level++)
                rulebook.Upgrade(1);
            Assert.Equal(6, rulebook.UpgradeableComponents[1].Level);
            rulebook.Upgrade(1);
            Assert.Equal(6, rulebook.UpgradeableComponents[1].Level);
            rulebook.Upgrade(1, true);
            Assert.Equal(6, rulebook.UpgradeableComponents[1].Level);
            Assert.Equal(2, rulebook.UpgradeableComponents[0].Level);
            // At the cap the description allows up to 5 words, the number wrapped in zero-width
            // spaces.
            Assert.Contains("up to \u200B5\u200B words", rulebook.GetDescription(true));

            // The discount is 15% at level 4 and stops at 50% even at level 30.
            rulebook.UpgradeableComponents[0].Level = 4;
            Assert.Equal(15, rulebook.GetShopDiscountPercentage());
            rulebook.UpgradeableComponents[0].Level = 30;
            Assert.Equal(50, rulebook.GetShopDiscountPercentage());
        }

        [Fact]
        public void IndexTabsAndMarginNotePayOnceUnlocked()
        {
            // Neither item is unlocked before Michael plays; five NOTEBOOK submissions unlock
            // both.
            Assert.DoesNotContain(ItemPools.GetUnlockedItems(), item => item is MichaelsIndexTabs || item is MichaelsMarginNote);
            Player player = StartEncounter(new Michael());
            for (int word = 0; word < 5; word++)
                player.SubmitWord(new GridData(), Word("NOTEBOOK"));
            Assert.Contains(ItemPools.GetUnlockedItems(), item => item is MichaelsIndexTabs);
            Assert.Contains(ItemPools.GetUnlockedItems(), item => item is MichaelsMarginNote);

            player = StartEncounter(new Edward());
            player.AddItem(new MichaelsIndexTabs());
            // Six letters give 60, so the index tabs add 8; the margin note adds 10 to a
            // five-letter word and nothing to a four-letter one.
            Assert.Equal(68, player.SubmitWord(new GridData(), Word("Letter")));
            player = StartEncounter(new Edward());
            player.AddItem(new MichaelsMarginNote());
            Assert.Equal(50 + 10, player.SubmitWord(new GridData(), Word("WORDS")));
            Assert.Equal(40, player.SubmitWord(new GridData(), Word("WORD")));
        }

        [Fact]
        public void CursePinsPayOnlyForTheirCurses()
        {
            // Each case holds a pin, a word it pays for with the expected total, and a near miss
            // scoring the plain 10 per letter. EdwardsCurseSampler pays 9 on ABC cursed Number,
            // Card with Number, and Wobbly, but nothing on AB with two Number curses.
            // EdwardsPocketStorm's 50 for four letters is 40 × 1.25.
            var cases = new (Item Pin, List<Tile> Paid, long Score, List<Tile> Unpaid)[]
            {
                (new EdwardsCurseSampler(), Cursed("ABC", C(CurseType.Number), C(CurseType.Card, CurseType.Number), C(CurseType.Wobbly)), 30 + 9, Cursed("AB", C(CurseType.Number), C(CurseType.Number))),
                (new EdwardsBlankMischief(), Cursed("AB", C(CurseType.Hangman), C(CurseType.Wobbly)), 20 + 15, Cursed("AB", C(CurseType.Hangman), C(CurseType.Card))),
                (new EdwardsNumberCardTrick(), Cursed("AB", C(CurseType.Number, CurseType.Card)), 20 + 20, Cursed("AB", C(CurseType.Number))),
                (new EdwardsPocketStorm(), Cursed("ABCD", C(CurseType.Item), C(CurseType.Wobbly)), 50, Cursed("ABCD", C(CurseType.Item))),
                (new EdwardsRuleCollision(), Cursed("ABC", C(CurseType.Item), C(CurseType.Wobbly), C(CurseType.Card)), 30 + 10, Cursed("ABC", C(CurseType.Item), C(CurseType.Wobbly))),
                (new EdwardsTriplePlay(), Cursed("ABC", C(CurseType.Number), C(CurseType.Hangman), C(CurseType.Wobbly)), 30 + 20, Cursed("ABC", C(CurseType.Number), C(CurseType.Hangman))),
                (new EdwardsNewRule(), Cursed("ABCD", C(CurseType.Number), C(CurseType.Hangman), C(CurseType.Wobbly), C(CurseType.Card)), 60, Cursed("ABCD", C(CurseType.Number), C(CurseType.Hangman), C(CurseType.Wobbly))),
            };
            foreach (var (pin, paid, score, unpaid) in cases)
            {
                Player player = StartEncounter(new Edward());
                player.AddItem(pin);
                Assert.Equal(score, player.SubmitWord(new GridData(), paid));
                Assert.Equal(unpaid.Count * 10, player.SubmitWord(new GridData(), unpaid));
                // An uncursed word of the same length must also score plainly, so each pin pays
                // only for curses.
                Assert.Equal(paid.Count * 10, player.SubmitWord(new GridData(), Word(new string('A', paid.Count))));
            }

            // EdwardsCursedEcho pays 10 on a word with Number, Card and Wobbly tiles but nothing
            // on either two-curse word.
            Player echo = StartEncounter(new Edward());
            echo.AddItem(new EdwardsCursedEcho());
            Assert.Equal(20, echo.SubmitWord(new GridData(), Cursed("AB", C(CurseType.Card), C(CurseType.Wobbly))));
            Assert.Equal(30 + 10, echo.SubmitWord(new GridData(), Cursed("ABC", C(CurseType.Number), C(CurseType.Card), C(CurseType.Wobbly))));
            Assert.Equal(20, echo.SubmitWord(new GridData(), Cursed("AB", C(CurseType.Hangman), C(CurseType.Item))));
        }

        [Fact]
        public void MultiplierTokenReplacesAnAdditiveOne()
        {
            // A step already holding an additive 20 bonus ends with a multiplier token of 125,
            // which fits EdwardsPocketStorm's 50 above.
            var step = new ScoreCalcVizInfo { WordBonus = new WordBonusToken(20) };
            new EdwardsPocketStorm().ApplyWordBonus(step, 1, Cursed("AB", C(CurseType.Item), C(CurseType.Wobbly)), new List<string> { "AB" }, null, null, null, null);
            Assert.True(step.WordBonus.IsMultiplier);
            Assert.Equal(125, step.WordBonus.Amount);
        }

        [Fact]
        public void MichaelsRecordsAreEarnedSavedAndKeptOffSteam()
        {
            Player player = StartEncounter(new Michael());
            // Michael's eight-letter READINGS earns the long-word achievement and unlocks the
            // margin note, and no ORIGINS_ name reaches the platform achievement queue.
            player.SubmitWord(new GridData(), Word("READINGS"));

            Assert.Contains(SaveManager.GetAchievements(), achievement => achievement.AchievementType == typeof(MichaelsLongWordAchievement));
            Assert.True(SaveManager.IsItemUnlocked(typeof(MichaelsMarginNote)));
            Assert.DoesNotContain(SteamAchievementHandler.Queue, name => name.StartsWith("ORIGINS_"));

            // DICTIONARY does queue WORDSMITH, so base-game names still go through.
            player.SubmitWord(new GridData(), Word("DICTIONARY"));
            Assert.Contains("WORDSMITH", SteamAchievementHandler.Queue);

            // Edward submitting the same word adds no second long-word record.
            StartEncounter(new Edward()).SubmitWord(new GridData(), Word("READINGS"));
            Assert.Single(SaveManager.GetAchievements(), achievement => achievement.AchievementType == typeof(MichaelsLongWordAchievement));
        }

        [Fact]
        public void CrownAchievementsComeOnceBothCharactersHaveWon()
        {
            static int Crowns() => Achievements.GetAllUnearnedAchievements().Count(achievement => achievement.IsCrownReward);
            Assert.Equal(2, Achievements.GetAllUnearnedAchievements().Count(achievement => achievement.SteamAchievementName.StartsWith("ORIGINS_")));
            // A completed ascension for Michael alone gives no crown rewards; once Edward has one
            // too, 16 appear.
            SaveManager.SetHighestCompletedAscension(typeof(Michael), 1);
            Achievements.SetAllUnearnedAchievements();
            Assert.Equal(0, Crowns());

            SaveManager.SetHighestCompletedAscension(typeof(Edward), 0);
            Achievements.SetAllUnearnedAchievements();
            Assert.Equal(16, Crowns());
            // Three of the 16 are granted, leaving 13; this earns MichaelsCrown1Achievement and
            // unlocks EdwardsCurseSampler but not EdwardsBlankMischief.
            Achievements.TryUnlockCrownRewardAchievements();

            Assert.Equal(13, Crowns());
            Assert.True(SaveManager.IsItemUnlocked(typeof(EdwardsCurseSampler)));
            Assert.False(SaveManager.IsItemUnlocked(typeof(EdwardsBlankMischief)));
            Assert.Contains(SaveManager.GetAchievements(), achievement => achievement.AchievementType == typeof(MichaelsCrown1Achievement));

            // Repeating both calls grants nothing more.
            Achievements.SetAllUnearnedAchievements();
            Achievements.TryUnlockCrownRewardAchievements();
            Assert.Equal(13, Crowns());
        }
    }
}
