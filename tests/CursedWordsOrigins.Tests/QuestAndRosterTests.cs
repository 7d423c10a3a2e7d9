/*
 * Checks what pin quests grant and keep, and that the roster and challenge screen show only
 * Edward, Michael and the pin quests. The longest test wins a GrowingVoidQuest run and checks its
 * rewards and stage count. It then replays a restart: an empty slot load, the plug-ins' Start, a
 * main-menu load and repeated file loads. Completion and the RainbowUnlock entry must each survive
 * exactly once. Other tests cover rewards already held, the stage-count limits, the challenge
 * table after a failed Start, and closed secret bosses.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using CWAPI.Saves;
using CWAPI.Utilities;
using HarmonyLib;
using Xunit;

namespace CursedWordsOrigins.Tests
{
    public class QuestAndRosterTests : HostTest
    {
        /// <summary>
        /// Counts matches instead of testing presence, so a reward recorded twice gives 2 and fails
        /// the tests that expect exactly 1.
        /// </summary>
        private static int BulkUnlockCount(string name) => SaveManager.CurrentSave.UnlockedBulkUnlocks.Count(unlocked => unlocked == name);

        [Fact]
        public void WinningAQuestRunCompletesRewardsAndPersistsIt()
        {
            // Eleven pin quests are expected, and every modded challenge must already have an
            // entry in the item-unlock table.
            Assert.Equal(11, ChallengeUtils.ModdedChallenges.OfType<OriginsPinQuest>().Count());
            Assert.All(ChallengeUtils.ModdedChallenges, quest => Assert.True(ChallengeRuns.ItemUnlocks.ContainsKey(quest.GetType())));
            GrowingVoidQuest quest = Quest<GrowingVoidQuest>();
            // MilkyWay must still be locked before the win; the achievement and Abacus unlock
            // added next are state the reload below must keep.
            Assert.False(SaveManager.IsItemUnlocked(typeof(MilkyWay)));
            SaveManager.AddAchievement(new WordsmithAchievement());
            SaveManager.UnlockItem(typeof(Abacus));

            EncounterController encounter = EncounterController.Create();
            Player player = GameStatics.StartRun(new Rodman(), quest, encounter.Dialogue);
            Assert.IsType<Edward>(player.GetCharacter());
            // A quest run starts with every sticker and stamp slot empty.
            Assert.DoesNotContain(player.Stickers.Concat(player.Stamps), item => item != null);
            // The only dialogue shown so far is the text of the quest's first start-of-challenge
            // tuple.
            Assert.Equal(quest.StartOfChallengeDialogue[0].Item1, encounter.Dialogue.Shown.Single().Text);
            // Three stages before the win; the completed quest raises this to 4 below.
            Assert.Equal(3, GameStatics.GetNumberOfStages());

            encounter.ShowEndGame(true, false);

            Assert.True(quest.IsCompleted);
            Assert.Contains(typeof(MilkyWay), ItemPools.NewlyUnlockedItems);
            Assert.Contains(ItemPools.GetUnlockedItems(), item => item is MilkyWay);
            Assert.Equal(1, BulkUnlockCount(nameof(RainbowUnlock)));
            Assert.True(SaveManager.IsItemUnlocked(typeof(MilkyWay)));
            // A fresh SaveFile also reports MilkyWay unlocked, so the check does not depend only
            // on the save passed in.
            Assert.True(SaveManager.IsItemUnlocked(new SaveFile(), typeof(MilkyWay)));
            Assert.Equal(4, GameStatics.GetNumberOfStages());

            // The next start of the game begins with nothing loaded (an empty slot stands for that),
            // starts the plug-ins as the loader does, then the main menu loads the save.
            GameStatics.SaveSlot = 2;
            SaveManager.Load();
            // Slot 1 is set back before the plug-ins start, so the menu below loads slot 1 rather
            // than the empty slot.
            GameStatics.SaveSlot = 1;
            // Start is non-public, hence reflection with NonPublic; a plug-in without such a
            // method is skipped by the null-conditional call.
            foreach (BaseUnityPlugin plugin in Chainloader.PluginInfos.Values)
                plugin.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(plugin, null);
            MainMenuController.Create().Open();
            Assert.True(quest.IsCompleted);
            // Exactly one achievement remains after the reload, so neither the load nor the
            // plug-in start adds or duplicates one.
            Assert.Equal(new[] { typeof(WordsmithAchievement) }, SaveManager.GetAchievements().Select(achievement => achievement.AchievementType));
            Assert.True(SaveManager.IsItemUnlocked(typeof(Abacus)));
            Assert.Equal(1, BulkUnlockCount(nameof(RainbowUnlock)));

            // In-memory completion and bulk unlocks are wiped so the file load alone must restore
            // them; a second load must still leave a single RainbowUnlock.
            quest.IsCompleted = false;
            SaveManager.CurrentSave.UnlockedBulkUnlocks.Clear();
            ModdedSaveManager.LoadSaveFromFile();
            Assert.True(quest.IsCompleted);
            Assert.Equal(1, BulkUnlockCount(nameof(RainbowUnlock)));
            ModdedSaveManager.LoadSaveFromFile();
            Assert.Equal(1, BulkUnlockCount(nameof(RainbowUnlock)));
        }

        [Fact]
        public void RewardsAlreadyHeldAreNotGrantedAgain()
        {
            // Cleared so only unlocks made by this test are seen.
            ItemPools.NewlyUnlockedItems.Clear();
            // Abacus and the Numbers bulk unlock are held before the quest pays out.
            SaveManager.UnlockItem(typeof(Abacus));
            new NumbersUnlock().Unlock();

            Quest<NumberCrunchQuest>().UnlockItem();

            Assert.True(Quest<NumberCrunchQuest>().IsCompleted);
            // The quest still completes, but Abacus is not reported as new and NumbersUnlock is
            // not added a second time.
            Assert.DoesNotContain(typeof(Abacus), ItemPools.NewlyUnlockedItems);
            Assert.Equal(1, BulkUnlockCount(nameof(NumbersUnlock)));
        }

        [Fact]
        public void StageCountGrowsWithQuestsUpToFive()
        {
            Complete(Quest<RedBlueTideQuest>(), Quest<HandsTiedQuest>(), Quest<BottomlessBucketQuest>());
            Assert.Equal(5, GameStatics.GetNumberOfStages());

            int stages = 2;
            // With the three quests reset, the Postfix gets raw counts: 2 is raised to 3 and 6 is
            // lowered to 5.
            Quest<RedBlueTideQuest>().IsCompleted = Quest<HandsTiedQuest>().IsCompleted = Quest<BottomlessBucketQuest>().IsCompleted = false;
            OriginsQuestStageCountPatch.Postfix(ref stages);
            Assert.Equal(3, stages);
            stages = 6;
            OriginsQuestStageCountPatch.Postfix(ref stages);
            Assert.Equal(5, stages);
        }

        [Fact]
        public void RosterHoldsOnlyEdwardAndMichaelUnlocked()
        {
            CharacterSelectController select = CharacterSelectController.Create(new Rodman());
            var roster = select.GetCharacters();

            // Only these two characters, in this order, each mapped to true.
            Assert.Equal(new[] { typeof(Edward), typeof(Michael) }, roster.Keys);
            Assert.All(roster.Values, Assert.True);
            Assert.IsType<Edward>(select.ActiveCharacter);
            Assert.False(select.InSecretClubhouseMode);
            // The private DLC character table is read by reflection and must be empty.
            Assert.Empty(AccessTools.Field(typeof(CharacterSelectController), "_dlcCharacters").GetValue(select) as System.Collections.IDictionary);
            Assert.True(SaveManager.IsCharacterUnlocked(new Michael()));
            Assert.True(SaveManager.AreChallengesUnlocked());
        }

        [Fact]
        public void ChallengeScreenListsOnlyPinQuestsAndRestoresTheTable()
        {
            ChallengesCanvasController canvas = ChallengesCanvasController.Create();
            canvas.Start();
            Assert.Equal(11, canvas.Challenges.Count);
            Assert.All(canvas.Challenges, challenge => Assert.IsAssignableFrom<OriginsPinQuest>(challenge));
            Assert.Equal("0 of 11 COMPLETED", canvas.CompletedText.text);
            Assert.Contains(typeof(NoShopChallenge), ChallengeRuns.ItemUnlocks.Keys);

            // Marking one quest done and calling Start again refreshes the count to 1 of 11.
            Quest<SpectrumShiftQuest>().IsCompleted = true;
            canvas.Start();
            Assert.Equal("1 of 11 COMPLETED", canvas.CompletedText.text);

            // Nulling the private completed-count text makes Start throw; the unlock table must
            // still hold NoShopChallenge and 13 entries, so whatever Start changes in it is put
            // back even when it fails.
            AccessTools.Field(typeof(ChallengesCanvasController), "_challengesCompletedTMP").SetValue(canvas, null);
            Assert.ThrowsAny<NullReferenceException>(() => canvas.Start());
            Assert.Contains(typeof(NoShopChallenge), ChallengeRuns.ItemUnlocks.Keys);
            Assert.Equal(13, ChallengeRuns.ItemUnlocks.Count);
        }

        [Fact]
        public void SecretBossesStayClosed()
        {
            Player player = GameStatics.StartRun(new Edward());
            // Even at stage 3 the secret-boss check leaves them unavailable.
            player.CurrentRunProgress.CurrentStage = 3;
            player.CurrentRunProgress.CheckSecretBossesConditions();
            Assert.False(player.CurrentRunProgress.SecretBossesAvailable);
        }
    }
}
