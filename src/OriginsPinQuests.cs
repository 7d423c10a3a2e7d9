/*
 * Defines the pin quests offered at run select, and the Harmony patches that carry out their rules
 * and grant their rewards. Every quest is an OriginsPinQuest whose ChallengeUnlock and RewardPin
 * name the same vanilla pin. When a quest unlocks, the UnlockItem prefix marks it completed, adds
 * the pin to the item pools and grants any bulk unlock; the IsItemUnlocked postfixes and the
 * save-load postfix keep those rewards reported through OriginsPinQuestRules. Dragon's Tribute
 * keeps its state in three public fields on the quest instance. The RemoveTileFromInventory
 * postfix raises its count, the count is checked when leaving a shop and again on a final boss
 * win, and once it fails every later grid is marked lost. The top bar header is captured on each
 * Populate call and refreshed whenever the tribute count changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CWAPI.Challenges;
using CWAPI.Saves;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CursedWordsOrigins
{
    /// <summary>
    /// Run-select quests that reward a vanilla pin and, for some quests, a
    /// vanilla bulk unlock.
    /// </summary>
    public abstract class OriginsPinQuest : ModdedChallenge
    {
        /// <summary>
        /// The vanilla pin granted on completion; every quest here returns the same type as its
        /// ChallengeUnlock, and the UnlockItem prefix adds it to the item pools only when it was
        /// not already unlocked.
        /// </summary>
        internal abstract Type RewardPin { get; }

        /// <summary>
        /// A new Edward instance is built on every call, so no character object is shared between
        /// runs of these quests.
        /// </summary>
        public override Character GetCharacter() => new Edward();

        /// <summary>
        /// Returns a fresh empty list on each call, so these quests start with no items and a
        /// caller can change the list without affecting any other quest.
        /// </summary>
        public override List<Type> GetStartingItems() => new List<Type>();
        /// <summary>
        /// Null means the quest names no bulk unlock; overriding quests name a vanilla BulkUnlock
        /// type that the reward patch grants alongside the pin.
        /// </summary>
        internal virtual Type RewardBulkUnlock => null;
    }

    /// <summary>Rewards the pin directly, with no bulk unlock.</summary>
    public sealed class RedBlueTideQuest : OriginsPinQuest
    {
        /// <summary>
        /// ChallengeUnlock and RewardPin name the same pin, so the item listed as this challenge's
        /// unlock is exactly the one the reward patch grants.
        /// </summary>
        public override Type ChallengeUnlock => typeof(CarpStreamers);
        internal override Type RewardPin => typeof(CarpStreamers);

        public RedBlueTideQuest()
        {
            ChallengeName = "Riding the Tides";
            Description = "Colored tiles crowd the grids in growing red and blue waves. Keep spelling through the tide.";
            StartOfChallengeDialogue.Add(("Every grid gets a little more colorful. Try not to let the colors distract you from the words.", Emotions.CuriousClosedMouth));
        }
    }

    /// <summary>Rewards the pin directly alongside Vanilla's Rainbow bulk unlock.</summary>
    public sealed class GrowingVoidQuest : OriginsPinQuest
    {
        /// <summary>
        /// Besides the pin, RainbowUnlock is unlocked when the quest completes, unless the save
        /// already has it; the Void effect itself comes from OriginsGrowingVoidGridPatch.
        /// </summary>
        public override Type ChallengeUnlock => typeof(MilkyWay);
        internal override Type RewardPin => typeof(MilkyWay);
        internal override Type RewardBulkUnlock => typeof(RainbowUnlock);

        public GrowingVoidQuest()
        {
            ChallengeName = "The Dark Between";
            Description = "The Void takes more space from every grid as the run goes on. Find a way to spell around the gaps.";
            StartOfChallengeDialogue.Add(("The empty spaces are spreading. I wonder if we can still make words around them.", Emotions.CuriousClosedMouth));
        }
    }

    /// <summary>Rewards the pin directly, with no bulk unlock.</summary>
    public sealed class RisingPricesQuest : OriginsPinQuest
    {
        /// <summary>
        /// The price increases come from the Item, TileInStock and reroll price postfixes, which
        /// all call OriginsPinQuestRules.InflatePrice; this class only names the reward.
        /// </summary>
        public override Type ChallengeUnlock => typeof(WadOfCash);
        internal override Type RewardPin => typeof(WadOfCash);

        public RisingPricesQuest()
        {
            ChallengeName = "Luxury Inflation";
            Description = "Shop prices rise with every stage. Earn carefully, because everything costs more as the run goes on.";
            StartOfChallengeDialogue.Add(("Prices go up after every stage. We should probably think twice before spending.", Emotions.CuriousClosedMouth));
        }
    }

    /// <summary>Rewards the pin directly alongside Vanilla's Numbers bulk unlock.</summary>
    public sealed class NumberCrunchQuest : OriginsPinQuest
    {
        /// <summary>
        /// Its grid effect is applied by OriginsAdditionalPinQuestGridPatch, which gives a number
        /// to as many standard letter tiles as the stage number.
        /// </summary>
        public override Type ChallengeUnlock => typeof(Abacus);
        internal override Type RewardPin => typeof(Abacus);
        internal override Type RewardBulkUnlock => typeof(NumbersUnlock);

        public NumberCrunchQuest()
        {
            ChallengeName = "Number Crunch";
            Description = "More numbers replace letters on every grid as the run goes on. Find words in the shrinking alphabet.";
            StartOfChallengeDialogue.Add(("One number at a time, the letters are disappearing. Let's keep counting our options.", Emotions.Worried));
        }
    }

    /// <summary>Rewards the pin directly alongside Vanilla's Cursed bulk unlock.</summary>
    public sealed class BottomlessBucketQuest : OriginsPinQuest
    {
        /// <summary>
        /// Cursing is done by OriginsAdditionalPinQuestGridPatch, one tile per stage number, drawn
        /// from the standard letter tiles.
        /// </summary>
        public override Type ChallengeUnlock => typeof(Bucket);
        internal override Type RewardPin => typeof(Bucket);
        internal override Type RewardBulkUnlock => typeof(CursedUnlock);

        public BottomlessBucketQuest()
        {
            ChallengeName = "Bottomless Bucket";
            Description = "Cursed tiles take over more letter spaces with every stage. Keep the curses from drowning out your words.";
            StartOfChallengeDialogue.Add(("The bucket keeps filling with curses. I didn't think it could hold this many!", Emotions.Frustrated));
        }
    }

    /// <summary>Rewards the pin directly, with no bulk unlock.</summary>
    public sealed class SpectrumShiftQuest : OriginsPinQuest
    {
        /// <summary>
        /// Colours come from the RainbowColours table in OriginsAdditionalPinQuestGridPatch, one
        /// tile per stage number.
        /// </summary>
        public override Type ChallengeUnlock => typeof(Rainbow);
        internal override Type RewardPin => typeof(Rainbow);

        public SpectrumShiftQuest()
        {
            ChallengeName = "Spectrum Shift";
            Description = "Unusually colored tiles spread across each grid, one more color at a time.";
            StartOfChallengeDialogue.Add(("What if every stage adds another color to the mix? That sounds like a fun experiment.", Emotions.CuriousOpenMouth));
        }
    }

    /// <summary>Rewards the pin directly alongside Vanilla's Chess bulk unlock.</summary>
    public sealed class EightSquareGambitQuest : OriginsPinQuest
    {
        /// <summary>
        /// Chess pieces are placed by OriginsAdditionalPinQuestGridPatch on as many letter tiles as
        /// the stage number.
        /// </summary>
        public override Type ChallengeUnlock => typeof(SuperEight);
        internal override Type RewardPin => typeof(SuperEight);
        internal override Type RewardBulkUnlock => typeof(ChessUnlock);

        public EightSquareGambitQuest()
        {
            ChallengeName = "Eight-Square Gambit";
            Description = "Chess pieces occupy more letter spaces as the stages pass. Make your moves carefully.";
            StartOfChallengeDialogue.Add(("Chess pieces on a word grid... I wonder how many moves ahead we can spell.", Emotions.Determined));
        }
    }

    /// <summary>Rewards the pin directly alongside Vanilla's Cards bulk unlock.</summary>
    public sealed class CycleOfSuitsQuest : OriginsPinQuest
    {
        /// <summary>
        /// Card suits are set by OriginsAdditionalPinQuestGridPatch on as many letter tiles as the
        /// stage number.
        /// </summary>
        public override Type ChallengeUnlock => typeof(Bicycle);
        internal override Type RewardPin => typeof(Bicycle);
        internal override Type RewardBulkUnlock => typeof(CardsUnlock);

        public CycleOfSuitsQuest()
        {
            ChallengeName = "Cycle of Suits";
            Description = "More card tiles replace letters on every stage. Keep your hand moving and your words flowing.";
            StartOfChallengeDialogue.Add(("The cards keep piling up. Let's see if we can keep our hand in order.", Emotions.Worried));
        }
    }

    /// <summary>Rewards the pin directly alongside Vanilla's Scattered Items bulk unlock.</summary>
    public sealed class MemoryLeakQuest : OriginsPinQuest
    {
        /// <summary>
        /// OriginsAdditionalPinQuestGridPatch copies the most recent submitted words back onto
        /// their coordinates, at most one word per stage number.
        /// </summary>
        public override Type ChallengeUnlock => typeof(RandomAccessMemory);
        internal override Type RewardPin => typeof(RandomAccessMemory);
        internal override Type RewardBulkUnlock => typeof(ScatteredItemsUnlock);

        public MemoryLeakQuest()
        {
            ChallengeName = "Replay Buffer";
            Description = "Recent words return to the grid in the exact spaces where you spelled them. More words come back as the run goes on.";
            StartOfChallengeDialogue.Add(("Wait, that word is back in the exact same spot! The grid is echoing our words.", Emotions.Frustrated));
        }
    }

    /// <summary>Tracks whether a stage finishes with enough consumable tiles submitted in Dragon's Tribute.</summary>
    public sealed class RedTileShuffleQuest : OriginsPinQuest
    {
        /// <summary>
        /// The stage that ConsumableTilesUsedThisStage belongs to. 0 means no stage has been
        /// recorded yet, and the GenerateGrid postfix fills it in on the first grid. Every tribute
        /// patch compares it to CurrentStage and restarts the count when the two differ.
        /// </summary>
        public int TributeStage;
        /// <summary>
        /// Consumable tiles applied to the grid during TributeStage. Only the
        /// RemoveTileFromInventory postfix raises it, and it is compared against
        /// GetDragonTributeQuota for the same stage.
        /// </summary>
        public int ConsumableTilesUsedThisStage;
        /// <summary>
        /// Set when the count is below the quota on leaving a shop; it stays set for the rest of the
        /// run, so every later grid of the run is marked as a lost challenge.
        /// </summary>
        public bool FailedTributeQuota;

        public override Type ChallengeUnlock => typeof(MahjongRedDragon);
        internal override Type RewardPin => typeof(MahjongRedDragon);

        public RedTileShuffleQuest()
        {
            // The header patch shows this name followed by the live used/quota count.
            ChallengeName = "Dragon's Tribute";
            Description = "Spend consumable tiles from your rack to satisfy the Dragon's Tribute before advancing each stage. The tribute grows as the run goes on.";
            StartOfChallengeDialogue.Add(("The Red Dragon wants a tribute of consumable tiles each stage. Check the counter, use them whenever they fit, and keep up as the tribute grows.", Emotions.CuriousOpenMouth));
        }

        /// <summary>Every run of the quest asks for its starting items, so the tribute starts over here.</summary>
        public override List<Type> GetStartingItems()
        {
            TributeStage = ConsumableTilesUsedThisStage = 0;
            FailedTributeQuota = false;
            return base.GetStartingItems();
        }
    }

    /// <summary>Limits the number of tiles per word for the current stage.</summary>
    public sealed class HandsTiedQuest : OriginsPinQuest
    {
        /// <summary>
        /// The limit is enforced by OriginsHandsTiedWordLengthPatch and shown in the header by
        /// OriginsQuestNamePatch; both read GetHandsTiedMaximumWordLength for the current stage.
        /// </summary>
        public override Type ChallengeUnlock => typeof(HumanHands);
        internal override Type RewardPin => typeof(HumanHands);

        public HandsTiedQuest()
        {
            ChallengeName = "Hands Tied";
            Description = "Each stage limits how many tiles you can link into one word. Make every letter count.";
            StartOfChallengeDialogue.Add(("My hands are tied: each word can only use so many tiles. We'll have to make the short ones count.", Emotions.Determined));
        }
    }

    /// <summary>
    /// Marks the grid as a lost challenge once the tribute has failed, and otherwise
    /// offers a red consumable tile while the quota is unmet and the rack has room.
    /// </summary>
    [HarmonyPatch(typeof(GridUtilitySingleton), nameof(GridUtilitySingleton.GenerateGrid))]
    internal static class OriginsDragonTributeGridPatch
    {
        /// <summary>
        /// Runs after each grid is built and works on the last visualization step, whose grid and
        /// consumable rack are the final ones in the sequence. With no steps there is nothing to
        /// mark or extend, so it returns early.
        /// </summary>
        internal static void Postfix(bool isReroll, ref List<BoardGenVizInfo> vizSteps, ref GridData __result)
        {
            Player player = GameStatics.GetPlayer();

            if (player?.CurrentRunProgress?.GetActiveChallengeOfType(typeof(RedTileShuffleQuest)) is not RedTileShuffleQuest quest || vizSteps == null || vizSteps.Count == 0)
            {
                return;
            }

            // Records the stage on the first grid, so the header and the counter have a stage to
            // compare against before any consumable is played.
            if (quest.TributeStage == 0)
            {
                quest.TributeStage = player.CurrentRunProgress.CurrentStage;
            }

            BoardGenVizInfo lastStep = vizSteps[vizSteps.Count - 1];

            // A failed tribute flags both the last step's grid and the returned data as lost, so
            // the encounter that the stage-transition postfix redirects to is generated already
            // flagged.
            if (quest.FailedTributeQuota)
            {
                lastStep.Grid.HasLostChallenge = true;
                __result.HasLostChallenge = true;
                return;
            }

            int tributeQuota = OriginsPinQuestRules.GetDragonTributeQuota(player.CurrentRunProgress.CurrentStage);
            // A red consumable is offered only on a grid that is not a reroll, only while the
            // quota is unmet, and only when the rack has a null slot; Array.IndexOf returning -1
            // means every slot is filled. Rerolled grids never add a tile.
            if (isReroll || quest.ConsumableTilesUsedThisStage >= tributeQuota || lastStep.PlayerConsumableTiles == null || Array.IndexOf(lastStep.PlayerConsumableTiles, null) < 0)
            {
                return;
            }

            // Builds a red consumable tile whose letter is drawn from the active vocabulary's
            // weighted alphabet picker.
            Tile tributeTile = new Tile();
            tributeTile.SetTileType(TileType.Red);
            tributeTile.SetLetter(Vocabulary.ActiveLanguageVocabulary.LanguageAlphabet.GetRandomLetterWeighted());
            tributeTile.SetTileToBeConsumable();
            // The array returned by AddTileToArray replaces the step's rack, so the new tile
            // appears on the final visualization step.
            lastStep.PlayerConsumableTiles = ConsumableTileUtility.AddTileToArray(tributeTile, lastStep.PlayerConsumableTiles);
        }
    }

    /// <summary>Adds one stage to a run for each completed pin quest, up to five stages.</summary>
    [HarmonyPatch(typeof(GameStatics), nameof(GameStatics.GetNumberOfStages))]
    internal static class OriginsQuestStageCountPatch
    {
        /// <summary>
        /// Raises the stage count to at least 3 plus one per completed pin quest, and caps any
        /// result at 5. With no quests done and a base of 2, the minimum of 3 wins; with 2 done,
        /// the minimum is 5; a base of 6 is cut to 5 whatever the quest count.
        /// </summary>
        internal static void Postfix(ref int __result)
        {
            int pinQuestStageOffset = OriginsPinQuestRules.GetCompletedPinQuestCount();
            int pinQuestMinimum = Math.Min(5, 3 + pinQuestStageOffset);

            __result = Math.Min(5, Math.Max(__result, pinQuestMinimum));
        }
    }

    /// <summary>Dragon's Tribute can check the submitted consumable tile counter when the stage ends.</summary>
    [HarmonyPatch(typeof(RunProgress), nameof(RunProgress.GoToNextNodeAndGetSceneName))]
    internal static class OriginsDragonTributeStageTransitionPatch
    {
        /// <summary>
        /// Acts only while the current node is a shop, so the quota is judged there, before the
        /// advance, while CurrentStage still holds the stage being left. A short count only sets
        /// the flag; the redirect happens in the postfix, once the stage has actually changed.
        /// </summary>
        internal static void Prefix(RunProgress __instance)
        {
            if (__instance.GetActiveChallengeOfType(typeof(RedTileShuffleQuest)) is not RedTileShuffleQuest quest || __instance.CurrentNodeType != NodeType.Shop)
            {
                return;
            }

            // Start a fresh count when the stage has changed
            if (quest.TributeStage != __instance.CurrentStage)
            {
                quest.TributeStage = __instance.CurrentStage;
                quest.ConsumableTilesUsedThisStage = 0;
            }

            int tributeQuota = OriginsPinQuestRules.GetDragonTributeQuota(__instance.CurrentStage);
            if (quest.ConsumableTilesUsedThisStage < tributeQuota)
            {
                quest.FailedTributeQuota = true;
                Plugin.Log.LogInfo(
                    $"Dragon's Tribute failed at stage {__instance.CurrentStage}: " +
                    $"used {quest.ConsumableTilesUsedThisStage} of {tributeQuota} consumable tiles.");
            }
        }

        /// <summary>
        /// After the advance, a CurrentStage equal to TributeStage means the move stayed within the
        /// stage, so nothing is done. On a stage change, a failed tribute overrides both the node
        /// type and the returned scene name so an encounter is reached instead. Otherwise the
        /// counter moves to the new stage with a count of 0.
        /// </summary>
        internal static void Postfix(RunProgress __instance, ref string __result)
        {
            if (__instance.GetActiveChallengeOfType(typeof(RedTileShuffleQuest)) is not RedTileShuffleQuest quest || quest.TributeStage == __instance.CurrentStage)
            {
                return;
            }

            if (quest.FailedTributeQuota)
            {
                // Both are changed together so the stored node type and the returned scene name
                // agree.
                __instance.CurrentNodeType = NodeType.Encounter;
                __result = SceneNames.EncounterSceneName;
                return;
            }

            quest.TributeStage = __instance.CurrentStage;
            quest.ConsumableTilesUsedThisStage = 0;
        }
    }

    /// <summary>Dragon's Tribute checks its tribute once more when the final boss is won.</summary>
    [HarmonyPatch(typeof(EncounterController), nameof(EncounterController.ShowEndGame))]
    internal static class OriginsDragonTributeFinalStageCheckPatch
    {
        /// <summary>
        /// The parameters are by ref, so changing them here changes what ShowEndGame receives. Only
        /// a win at a FinalBoss node with Dragon's Tribute active is checked; losses and other
        /// nodes pass through unchanged.
        /// </summary>
        internal static void Prefix(ref bool isWin, ref bool isChallengeLoss)
        {
            Player player = GameStatics.GetPlayer();

            if (!isWin || player?.CurrentRunProgress?.GetActiveChallengeOfType(typeof(RedTileShuffleQuest)) is not RedTileShuffleQuest quest || player.CurrentRunProgress.GetCurrentNodeType() != NodeType.FinalBoss)
            {
                return;
            }

            // A stale TributeStage means no consumable has been counted this stage, so the count
            // restarts at 0 before the comparison.
            if (quest.TributeStage != player.CurrentRunProgress.CurrentStage)
            {
                quest.TributeStage = player.CurrentRunProgress.CurrentStage;
                quest.ConsumableTilesUsedThisStage = 0;
            }

            int tributeQuota = OriginsPinQuestRules.GetDragonTributeQuota(player.CurrentRunProgress.CurrentStage);
            if (quest.ConsumableTilesUsedThisStage >= tributeQuota)
            {
                return;
            }

            Plugin.Log.LogInfo(
                $"Dragon's Tribute failed at stage {player.CurrentRunProgress.CurrentStage}: " +
                $"used {quest.ConsumableTilesUsedThisStage} of {tributeQuota} consumable tiles.");
            // Both values are set so ShowEndGame gets a loss marked as a challenge loss instead of
            // a win.
            isWin = false;
            isChallengeLoss = true;
        }
    }

    /// <summary>
    /// Keeps the vanilla in-run challenge header reacting to quest progress:
    /// Dragon's Tribute shows its live tribute count, and Hands Tied shows the current
    /// stage's maximum word length.
    /// </summary>
    [HarmonyPatch(typeof(TopBarController))]
    internal static class OriginsQuestNamePatch
    {
        /// <summary>
        /// Holds the header text captured by the most recent Populate, so other patches can refresh
        /// it through UpdateChallengeName; while it is null, updates do nothing.
        /// </summary>
        private static TMP_Text _challengeNameText;

        /// <summary>
        /// Harmony calls TargetMethods because the class attribute names only the type; every
        /// Populate overload declared on TopBarController is patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() => AccessTools
            .GetDeclaredMethods(typeof(TopBarController))
            .Where(method => method.Name == "Populate");

        /// <summary>
        /// Harmony injects the private instance field named by what follows a ___ prefix, so this
        /// parameter receives the field _challengeNameTMP.
        /// </summary>
        internal static void Postfix(TextMeshProUGUI ____challengeNameTMP)
        {
            _challengeNameText = ____challengeNameTMP;
            UpdateChallengeName();
        }

        /// <summary>
        /// Tribute takes precedence over Hands Tied, and with neither active the header keeps the
        /// text Populate gave it. For a quota of 3 with 1 tile used this stage, the header shows
        /// the quest name followed by 1/3.
        /// </summary>
        internal static void UpdateChallengeName()
        {
            Player player = GameStatics.GetPlayer();

            if (_challengeNameText == null || player?.CurrentRunProgress == null)
            {
                return;
            }

            int currentStage = player.CurrentRunProgress.CurrentStage;

            if (player.CurrentRunProgress.GetActiveChallengeOfType(typeof(RedTileShuffleQuest)) is RedTileShuffleQuest tributeQuest)
            {
                // A count recorded for an earlier stage is shown as 0, because the next counted
                // consumable or stage change resets it.
                int tributeUsed = tributeQuest.TributeStage == currentStage ? tributeQuest.ConsumableTilesUsedThisStage : 0;
                int tributeQuota = OriginsPinQuestRules.GetDragonTributeQuota(currentStage);
                _challengeNameText.SetText($"{tributeQuest.ChallengeName}: {tributeUsed}/{tributeQuota}");
                return;
            }

            if (player.CurrentRunProgress.GetActiveChallengeOfType(typeof(HandsTiedQuest)) is HandsTiedQuest handsTiedQuest)
            {
                int maximumWordLength = OriginsPinQuestRules.GetHandsTiedMaximumWordLength(currentStage);
                _challengeNameText.SetText($"{handsTiedQuest.ChallengeName}: up to {maximumWordLength} letters");
            }
        }
    }

    /// <summary>Counts a consumable played to Dragon's Tribute exactly once, when its slot is folded into the grid.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.RemoveTileFromInventory))]
    internal static class OriginsDragonTributeConsumableCountPatch
    {
        /// <summary>
        /// Only removals applied to the grid count, so consumables taken from the rack any other
        /// way add nothing to the tribute. Each qualifying removal adds exactly one and refreshes
        /// the header so the shown count stays current.
        /// </summary>
        internal static void Postfix(bool isAppliedToGrid)
        {
            Player player = GameStatics.GetPlayer();

            if (!isAppliedToGrid || player?.CurrentRunProgress?.GetActiveChallengeOfType(typeof(RedTileShuffleQuest)) is not RedTileShuffleQuest quest)
            {
                return;
            }

            // Start a fresh count when the stage has changed
            if (quest.TributeStage != player.CurrentRunProgress.CurrentStage)
            {
                quest.TributeStage = player.CurrentRunProgress.CurrentStage;
                quest.ConsumableTilesUsedThisStage = 0;
            }

            quest.ConsumableTilesUsedThisStage++;
            OriginsQuestNamePatch.UpdateChallengeName();
        }
    }

    /// <summary>Passes item costs through the quest's price inflation.</summary>
    [HarmonyPatch(typeof(Item), nameof(Item.GetCost))]
    internal static class OriginsLuxuryItemPricePatch
    {
        /// <summary>
        /// Applies to every item cost; no challenge check happens here, so InflatePrice alone
        /// decides whether the value changes.
        /// </summary>
        internal static void Postfix(ref int __result)
        {
            __result = OriginsPinQuestRules.InflatePrice(__result);
        }
    }

    /// <summary>Completes and rewards a visible quest as soon as its unlock threshold is reached.</summary>
    [HarmonyPatch(typeof(ModdedChallenge), nameof(ModdedChallenge.UnlockItem))]
    internal static class OriginsVanillaPinRewardPatch
    {
        /// <summary>
        /// Returning false skips the base UnlockItem for pin quests only; every other
        /// ModdedChallenge returns true and unlocks as usual.
        /// </summary>
        private static bool Prefix(ModdedChallenge __instance)
        {
            if (__instance is not OriginsPinQuest quest)
            {
                return true;
            }

            // Read before IsCompleted is set, so the value reflects the save as it stood before
            // this completion.
            bool rewardAlreadyUnlocked = SaveManager.IsItemUnlocked(quest.RewardPin);
            quest.IsCompleted = true;

            // Skipping pins that are already unlocked keeps them from being queued as newly
            // unlocked or added to the pools a second time.
            if (!rewardAlreadyUnlocked)
            {
                ItemPools.AddNewlyUnlockedItem(quest.RewardPin);
                ItemPools.AddItemsToPools(new List<Type> { quest.RewardPin });
            }

            BulkUnlock rewardBulkUnlock = OriginsPinQuestRules.GetQuestBulkUnlock(quest);
            // A bulk unlock is granted only when the quest names one and the save does not already
            // have it.
            if (rewardBulkUnlock != null && !SaveManager.IsBulkUnlockUnlocked(rewardBulkUnlock))
            {
                rewardBulkUnlock.Unlock();
            }

            return false;
        }
    }

    /// <summary>Re-grants pin bulk unlocks when a previously completed quest is loaded.</summary>
    [HarmonyPatch(typeof(ModdedSaveManager), nameof(ModdedSaveManager.LoadSaveFromFile))]
    internal static class OriginsCompletedQuestBulkUnlockPatch
    {
        /// <summary>
        /// On every save load, bulk unlocks for quests already completed are granted again through
        /// OriginsPinQuestRules.
        /// </summary>
        internal static void Postfix()
        {
            OriginsPinQuestRules.UnlockCompletedQuestBulkUnlocks();
        }
    }

    /// <summary>Reports completed quest pins as unlocked.</summary>
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.IsItemUnlocked), new Type[] { typeof(Type) })]
    internal static class OriginsPinUnlockStatusPatch
    {
        // Only ever turns false into true; when IsPinUnlocked returns false, the vanilla answer
        // stands.
        internal static void Postfix(Type itemType, ref bool __result)
        {
            if (OriginsPinQuestRules.IsPinUnlocked(itemType))
            {
                __result = true;
            }
        }
    }

    /// <summary>Reports completed quest pins as unlocked when a given save file is checked.</summary>
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.IsItemUnlocked), new Type[] { typeof(SaveFile), typeof(Type) })]
    internal static class OriginsPinUnlockSaveFileStatusPatch
    {
        // Harmony matches postfix parameters by name, so the SaveFile argument is not taken, and
        // the result is raised the same way whichever save file is checked.
        internal static void Postfix(Type itemType, ref bool __result)
        {
            if (OriginsPinQuestRules.IsPinUnlocked(itemType))
            {
                __result = true;
            }
        }
    }
}
