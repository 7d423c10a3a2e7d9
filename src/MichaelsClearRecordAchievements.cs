/*
 * Defines the achievements that unlock this mod's two items and the crown-reward achievements for
 * the Michael and Edward character types, and hooks them into the game with Harmony. Two record
 * achievements test each submitted word. Sixteen crown classes each pass their ascension level to
 * a shared configure helper, which picks the reward from a fixed table. One helper appends
 * achievements to the game's unearned list, skipping types already earned or listed. It runs after
 * that list is built and again before crown rewards are checked, and a final patch keeps every
 * ORIGINS_ name out of the Steam queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace CursedWordsOrigins
{
    /// <summary>
    /// Unlocks MichaelsIndexTabs.
    /// </summary>
    public sealed class MichaelsFiveCleanWordsAchievement : Achievement
    {
        public MichaelsFiveCleanWordsAchievement()
        {
            Name = "A Clean Copy";
            SteamAchievementName = "ORIGINS_A_CLEAN_COPY";
            Description = "Spell five clean words in a row as Michael.";
            TypeOfItemUnlocked = typeof(MichaelsIndexTabs);
        }

        public override bool CheckSubmittedWord(GridData gridData, HistoricWord word)
        {
            var player = GameStatics.GetPlayer();
            // Holds when the player's character is a Michael whose character item is a
            // MichaelsRulebook with a streak of five or more. A missing player or any other item
            // makes the check false.
            return player?.GetCharacter() is Michael &&
                player.GetCharacter().GetCharacterItem() is MichaelsRulebook rulebook &&
                rulebook.CleanWordStreak >= 5;
        }
    }

    public sealed class MichaelsLongWordAchievement : Achievement
    {
        public MichaelsLongWordAchievement()
        {
            Name = "The Long Read";
            SteamAchievementName = "ORIGINS_THE_LONG_READ";
            Description = "Spell an eight-letter word as Michael.";
            TypeOfItemUnlocked = typeof(MichaelsMarginNote);
        }

        public override bool CheckSubmittedWord(GridData gridData, HistoricWord word)
        {
            // Passes when any string in the submitted word has eight or more characters. A null
            // word or null Words list returns false.
            return GameStatics.GetPlayer()?.GetCharacter() is Michael && word?.Words != null &&
                word.Words.Any(submittedWord => submittedWord.Length >= 8);
        }
    }

    internal static class OriginsCrownAchievements
    {
        /// <summary>
        /// Entry i is the reward for ascension level i, so each array needs exactly eight entries
        /// for levels 0 to 7. Any other level throws IndexOutOfRangeException during construction.
        /// </summary>
        private static readonly Type[] MichaelCrownRewards = { typeof(LuffingJibCrane), typeof(Newspaper), typeof(Brick),
            typeof(Builder), typeof(Onigiri), typeof(TileNinja), typeof(Parrot), typeof(Sushi) };
        private static readonly Type[] EdwardCrownRewards = { typeof(EdwardsCurseSampler), typeof(EdwardsBlankMischief), typeof(EdwardsNumberCardTrick),
            typeof(EdwardsPocketStorm), typeof(EdwardsRuleCollision), typeof(EdwardsCursedEcho),
            typeof(EdwardsTriplePlay), typeof(EdwardsNewRule) };

        internal static void ConfigureMichael(Achievement achievement, int ascensionLevel)
        {
            achievement.Name = $"Michael's Crown {ascensionLevel}";
            // The ORIGINS_ prefix is what the queue patch at the end of this file filters on.
            achievement.SteamAchievementName = $"ORIGINS_MICHAEL_CROWN_{ascensionLevel}";
            achievement.TypeOfItemUnlocked = MichaelCrownRewards[ascensionLevel];
            achievement.IsCrownReward = true;
            achievement.CrownRewardLevel = ascensionLevel;
            achievement.CrownRewardCharacter = new Michael();
        }

        internal static void ConfigureEdward(Achievement achievement, int ascensionLevel)
        {
            achievement.Name = $"Edward's Crown {ascensionLevel}";
            achievement.SteamAchievementName = $"ORIGINS_EDWARD_CROWN_{ascensionLevel}";
            achievement.TypeOfItemUnlocked = EdwardCrownRewards[ascensionLevel];
            achievement.IsCrownReward = true;
            achievement.CrownRewardLevel = ascensionLevel;
            achievement.CrownRewardCharacter = new Edward();
        }

        internal static bool HasBothCharactersWon()
        {
            // Both character types must report a highest completed ascension of zero or more
            // before any crown achievement is registered.
            return SaveManager.GetHighestCompletedAscension(typeof(Michael)) >= 0 &&
                SaveManager.GetHighestCompletedAscension(typeof(Edward)) >= 0;
        }

        internal static void RegisterWhenAvailable(IEnumerable<Achievement> achievements)
        {
            // Appends straight into the game's own unearned list, so it must run after that list
            // exists. A null list throws rather than being skipped.
            var unearnedAchievements = Achievements.GetAllUnearnedAchievements();
            if (unearnedAchievements == null)
                throw new InvalidOperationException("The game's unearned achievement list was not initialized.");

            // Matching is by runtime type. An achievement already saved as earned, or already in
            // the unearned list, is skipped, so repeated calls from both patches never add a type
            // twice. This is why each crown level needs its own class.
            var earnedTypes = new HashSet<Type>(SaveManager.GetAchievements().Select(achievement => achievement.AchievementType));
            foreach (var achievement in achievements)
            {
                if (!earnedTypes.Contains(achievement.GetType()) &&
                    !unearnedAchievements.Any(existing => existing.GetType() == achievement.GetType()))
                {
                    unearnedAchievements.Add(achievement);
                }
            }
        }

        /// <summary>
        /// Returns fresh instances on every call; RegisterWhenAvailable filters out the ones
        /// already present.
        /// </summary>
        internal static Achievement[] CreateMichaelAchievements() => new Achievement[]
        {
            new MichaelsCrown0Achievement(), new MichaelsCrown1Achievement(), new MichaelsCrown2Achievement(),
            new MichaelsCrown3Achievement(), new MichaelsCrown4Achievement(), new MichaelsCrown5Achievement(),
            new MichaelsCrown6Achievement(), new MichaelsCrown7Achievement()
        };

        internal static Achievement[] CreateEdwardAchievements() => new Achievement[]
        {
            new EdwardsCrown0Achievement(), new EdwardsCrown1Achievement(), new EdwardsCrown2Achievement(),
            new EdwardsCrown3Achievement(), new EdwardsCrown4Achievement(), new EdwardsCrown5Achievement(),
            new EdwardsCrown6Achievement(), new EdwardsCrown7Achievement()
        };
    }

    /// <summary>
    /// Each level is a separate sealed class only so it has a distinct type for saving and
    /// de-duplication; the constructor hands all setup to the shared helper.
    /// </summary>
    public sealed class MichaelsCrown0Achievement : Achievement
    {
        public MichaelsCrown0Achievement() => OriginsCrownAchievements.ConfigureMichael(this, 0);
    }

    public sealed class MichaelsCrown1Achievement : Achievement
    {
        public MichaelsCrown1Achievement() => OriginsCrownAchievements.ConfigureMichael(this, 1);
    }

    public sealed class MichaelsCrown2Achievement : Achievement
    {
        public MichaelsCrown2Achievement() => OriginsCrownAchievements.ConfigureMichael(this, 2);
    }

    public sealed class MichaelsCrown3Achievement : Achievement
    {
        public MichaelsCrown3Achievement() => OriginsCrownAchievements.ConfigureMichael(this, 3);
    }

    public sealed class MichaelsCrown4Achievement : Achievement
    {
        public MichaelsCrown4Achievement() => OriginsCrownAchievements.ConfigureMichael(this, 4);
    }

    public sealed class MichaelsCrown5Achievement : Achievement
    {
        public MichaelsCrown5Achievement() => OriginsCrownAchievements.ConfigureMichael(this, 5);
    }

    public sealed class MichaelsCrown6Achievement : Achievement
    {
        public MichaelsCrown6Achievement() => OriginsCrownAchievements.ConfigureMichael(this, 6);
    }

    public sealed class MichaelsCrown7Achievement : Achievement
    {
        public MichaelsCrown7Achievement() => OriginsCrownAchievements.ConfigureMichael(this, 7);
    }

    public sealed class EdwardsCrown0Achievement : Achievement
    {
        public EdwardsCrown0Achievement() => OriginsCrownAchievements.ConfigureEdward(this, 0);
    }

    public sealed class EdwardsCrown1Achievement : Achievement
    {
        public EdwardsCrown1Achievement() => OriginsCrownAchievements.ConfigureEdward(this, 1);
    }

    public sealed class EdwardsCrown2Achievement : Achievement
    {
        public EdwardsCrown2Achievement() => OriginsCrownAchievements.ConfigureEdward(this, 2);
    }

    public sealed class EdwardsCrown3Achievement : Achievement
    {
        public EdwardsCrown3Achievement() => OriginsCrownAchievements.ConfigureEdward(this, 3);
    }

    public sealed class EdwardsCrown4Achievement : Achievement
    {
        public EdwardsCrown4Achievement() => OriginsCrownAchievements.ConfigureEdward(this, 4);
    }

    public sealed class EdwardsCrown5Achievement : Achievement
    {
        public EdwardsCrown5Achievement() => OriginsCrownAchievements.ConfigureEdward(this, 5);
    }

    public sealed class EdwardsCrown6Achievement : Achievement
    {
        public EdwardsCrown6Achievement() => OriginsCrownAchievements.ConfigureEdward(this, 6);
    }

    public sealed class EdwardsCrown7Achievement : Achievement
    {
        public EdwardsCrown7Achievement() => OriginsCrownAchievements.ConfigureEdward(this, 7);
    }

    /// <summary>
    /// Runs after the game fills its unearned list. It always adds the two record achievements, and
    /// adds the crown achievements only once both characters qualify.
    /// </summary>
    [HarmonyPatch(typeof(Achievements), nameof(Achievements.SetAllUnearnedAchievements))]
    internal static class OriginsAchievementRegistrationPatch
    {
        private static void Postfix()
        {
            var recordAchievements = new Achievement[]
            {
                new MichaelsFiveCleanWordsAchievement(),
                new MichaelsLongWordAchievement()
            };

            OriginsCrownAchievements.RegisterWhenAvailable(recordAchievements);
            if (OriginsCrownAchievements.HasBothCharactersWon())
            {
                OriginsCrownAchievements.RegisterWhenAvailable(OriginsCrownAchievements.CreateMichaelAchievements());
                OriginsCrownAchievements.RegisterWhenAvailable(OriginsCrownAchievements.CreateEdwardAchievements());
            }
        }
    }

    [HarmonyPatch(typeof(Achievements), nameof(Achievements.TryUnlockCrownRewardAchievements))]
    internal static class OriginsCrownAchievementAvailabilityPatch
    {
        /// <summary>
        /// Registers the crown achievements just before the game checks crown rewards, so they are
        /// present even if both characters qualified after the unearned list was built.
        /// </summary>
        private static void Prefix()
        {
            if (OriginsCrownAchievements.HasBothCharactersWon())
            {
                OriginsCrownAchievements.RegisterWhenAvailable(OriginsCrownAchievements.CreateMichaelAchievements());
                OriginsCrownAchievements.RegisterWhenAvailable(OriginsCrownAchievements.CreateEdwardAchievements());
            }
        }
    }

    [HarmonyPatch(typeof(SteamAchievementHandler), nameof(SteamAchievementHandler.AddAchievementToQueue))]
    internal static class MichaelsSteamAchievementPatch
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the original method. Any name starting with
        /// ORIGINS_ is therefore never queued, while every other name passes through unchanged.
        /// </summary>
        private static bool Prefix(string achievementName)
        {
            return !achievementName.StartsWith("ORIGINS_", StringComparison.Ordinal);
        }
    }
}
