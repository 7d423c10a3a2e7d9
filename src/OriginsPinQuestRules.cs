/*
 * Shared rules for this mod's pin quests: counting and checking completed quests, price inflation
 * during the rising-prices quest, stage-based quotas and word limits, and matching each quest to
 * its bulk unlock. Unlock repair walks the completed quests, finds each quest's bulk unlock by
 * exact type, and unlocks it if the save does not yet have it.
 */
using CWAPI.Utilities;
using System;
using System.Linq;
using UnityEngine;

namespace CursedWordsOrigins
{
    static class OriginsPinQuestRules
    {
        internal static int GetCompletedPinQuestCount()
        {
            return CWAPI.Utilities.ChallengeUtils.ModdedChallenges
                .OfType<OriginsPinQuest>()
                .Count(quest => quest.IsCompleted);
        }

        internal static bool IsLuxuryInflationRun()
        {
            Player player = GameStatics.GetPlayer();
            return player != null && player.CurrentRunProgress != null &&
                player.CurrentRunProgress.IsChallengeActive(typeof(RisingPricesQuest));
        }

        internal static bool HasActiveChallenges(RunProgress runProgress)
        {
            return runProgress != null && runProgress.ActiveChallenges != null && runProgress.ActiveChallenges.Count > 0;
        }

        internal static int InflatePrice(int price)
        {
            if (!IsLuxuryInflationRun())
                return price;

            // The multiplier grows by 0.2 per stage after the first, and stage 1 or lower leaves
            // the price unchanged. Stage 3, for example, multiplies by about 1.4 and rounds up
            // with CeilToInt.
            int stage = GameStatics.GetPlayer().CurrentRunProgress.CurrentStage;
            float multiplier = 1f + (Math.Max(0, stage - 1) * 0.2f);
            return Mathf.CeilToInt(price * multiplier);
        }

        internal static bool IsPinUnlocked(Type itemType)
        {
            // A pin counts as unlocked only when some completed quest names exactly this type as
            // its reward.
            return CWAPI.Utilities.ChallengeUtils.ModdedChallenges
                .OfType<OriginsPinQuest>()
                .Any(quest => quest.RewardPin == itemType && quest.IsCompleted);
        }

        internal static BulkUnlock GetQuestBulkUnlock(OriginsPinQuest quest)
        {
            Type bulkUnlockType = quest.RewardBulkUnlock;
            if (bulkUnlockType == null)
                return null;

            // Look the bulk unlock up among the base-game and DLC bulk unlocks by its exact type.
            return BulkUnlock.BaseGameBulkUnlocks.Concat(BulkUnlock.DLCBulkUnlocks)
                .FirstOrDefault(bulkUnlock => bulkUnlock.GetType() == bulkUnlockType);
        }

        internal static int GetDragonTributeQuota(int stage)
        {
            // The quota starts at 3 and grows by 2 per stage, and stages below 1 count as 1. For
            // example, stage 1 gives 3 and stage 3 gives 7.
            return 3 + (Math.Max(1, stage) - 1) * 2;
        }

        internal static int GetHandsTiedMaximumWordLength(int stage)
        {
            // The limit is 9 minus the stage, with stages below 1 counting as 1, and it never
            // falls below 3. For example, stage 1 gives 8 and stage 6 or later gives 3.
            return Math.Max(3, 9 - Math.Max(1, stage));
        }

        internal static void UnlockCompletedQuestBulkUnlocks()
        {
            foreach (OriginsPinQuest quest in CWAPI.Utilities.ChallengeUtils.ModdedChallenges.OfType<OriginsPinQuest>())
            {
                if (!quest.IsCompleted)
                    continue;

                BulkUnlock bulkUnlock = GetQuestBulkUnlock(quest);
                if (bulkUnlock == null)
                {
                    Plugin.Log.LogWarning($"Completed Origins quest '{quest.ChallengeName}' has no mapped bulk unlock.");
                    continue;
                }

                // Unlock is called only when the save does not already report the bulk unlock, so
                // repeated repairs do not unlock twice. The state is logged again afterwards to
                // confirm the result.
                bool wasUnlocked = SaveManager.IsBulkUnlockUnlocked(bulkUnlock);
                Plugin.Log.LogInfo($"Repairing bulk unlock for completed quest '{quest.ChallengeName}': " +
                    $"{bulkUnlock.GetType().Name} (already unlocked: {wasUnlocked}).");
                if (!wasUnlocked)
                    bulkUnlock.Unlock();
                Plugin.Log.LogInfo($"{bulkUnlock.GetType().Name} unlocked after repair: {SaveManager.IsBulkUnlockUnlocked(bulkUnlock)}.");
            }
        }
    }
}
