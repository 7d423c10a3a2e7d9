/*
 * Harmony prefixes that rewrite Michael's sticker and stamp shop offers before the game fills each
 * slot. Each unfrozen slot is checked against every other filled slot in both stock arrays and,
 * for stickers, against the types of stickers Michael already owns at their upgrade cap. A
 * clashing offer is swapped for a random unlocked or owned type, or the slot is emptied if no such
 * type exists. The first unfrozen sticker slot is then re-rolled from the compatible, non-unique
 * sticker pool. The Rulebook discount is applied to whatever item ends up in the slot.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace CursedWordsOrigins
{
    // For Michael, replaces sticker offers that duplicate another shop slot or a maxed sticker,
    // fills the first unfrozen sticker slot with a compatible sticker when one is available,
    // and applies the discount from Michael's Rulebook.
    [HarmonyPatch(typeof(ShopController), nameof(ShopController.PopulateStickerInStock))]
    static partial class MichaelsShopSlot
    {
        /// <summary>
        /// Fixed tag set, built once when the class is first used and shared by every call;
        /// changing it changes which items count as compatible for both the guaranteed slot and the
        /// discount.
        /// </summary>
        static readonly HashSet<ItemTag> CompatibleTags = new HashSet<ItemTag>
        {
            ItemTag.Regular,
            ItemTag.WordUpgrade,
            ItemTag.Recursion,
            ItemTag.SwapTile,
            ItemTag.Reroll,
            ItemTag.SwapHand,
            ItemTag.SwapHandMechanic,
            ItemTag.LetterTypesRelatedTile,
            ItemTag.BonusNoUpgrade,
            ItemTag.PointsPerWord,
            ItemTag.Fabric,
            ItemTag.ItemCounterModifier
        };

        /// <summary>
        /// Harmony injects the controller's private sticker and stamp stock arrays through the
        /// triple-underscore parameters, so the other slots' current offers can be read while this
        /// slot is being filled.
        /// </summary>
        static void Prefix(ItemInStock itemInStock, int index, ItemInStock[] ____stickersInStock, ItemInStock[] ____stampsInStock)
        {
            Player player = GameStatics.GetPlayer();
            // Any other character, an empty offer or a missing stock array leaves the game's
            // behaviour untouched, and no discount is applied.
            if (!(player?.GetCharacter() is Michael) || itemInStock?.MyItem == null || ____stickersInStock == null || ____stampsInStock == null)
                return;
            // A frozen slot keeps both the player's held item and its existing price, so neither
            // replacement nor discount runs.
            if (itemInStock.IsFrozen)
                return;

            // The guaranteed slot is the first sticker slot that is empty or unfrozen. For
            // example, with slots [frozen, unfrozen, unfrozen] it is 1. If every slot is frozen
            // the result is -1, which never equals a real index.
            int guaranteedStickerIndex = Array.FindIndex(____stickersInStock, stock => stock == null || !stock.IsFrozen);
            // Owned stickers that can no longer be upgraded are collected by type, so no slot
            // offers another copy of them.
            HashSet<Type> maxedStickerTypes = new HashSet<Type>(player.Stickers
                .Where(IsAtMaxUpgradeLevel)
                .Select(sticker => sticker.GetType()));
            bool isSticker = itemInStock.MyItem.IsSticker();
            // Compatibility is demanded only when this slot is the guaranteed sticker slot; every
            // other slot may take any type.
            bool requireCompatible = isSticker && index == guaranteedStickerIndex;
            if (maxedStickerTypes.Contains(itemInStock.MyItem.GetType()) ||
                AppearsInAnotherShopSlot(itemInStock.MyItem, index, isSticker, ____stickersInStock, ____stampsInStock))
            {
                // The current type, the other slots' types and maxed sticker types are all
                // excluded from the replacement pool.
                Type replacementType = GetReplacementType(
                    player, itemInStock.MyItem, index, isSticker, requireCompatible, maxedStickerTypes,
                    ____stickersInStock, ____stampsInStock);
                // Emptying the slot and returning also skips the guaranteed-sticker step and the
                // discount for this slot.
                if (replacementType == null)
                {
                    Plugin.Log.LogWarning($"No unique replacement is available for Michael's shop item '{itemInStock.MyItem.Name}'. " +
                        "Leaving that slot empty rather than showing a duplicate.");
                    itemInStock.MyItem = null;
                    itemInStock.ResetCost();
                    return;
                }

                // The replacement is built with its parameterless constructor, and ResetCost makes
                // the price follow the new item instead of the old one.
                itemInStock.MyItem = (Item)Activator.CreateInstance(replacementType);
                itemInStock.ResetCost();
            }

            // The guaranteed slot is re-rolled even when its offer needed no replacement above,
            // and this overrides any replacement picked there.
            if (index == guaranteedStickerIndex)
            {
                List<Type> candidateTypes = MichaelsShopSlot.GetAvailableStickerTypes(player, maxedStickerTypes, requireCompatible: true);
                if (candidateTypes.Count == 0)
                {
                    // ClearUniqueSticker empties the slot only when the current offer is unique;
                    // any other offer is kept.
                    Plugin.Log.LogWarning("No unlocked compatible sticker is available for Michael; keeping the game's normal sticker offer for this slot.");
                    ClearUniqueSticker(itemInStock);
                }
                else
                {
                    Plugin.Log.LogDebug("Michael's compatible sticker candidates: " +
                        string.Join(", ", candidateTypes.Select(type => type.Name)));
                    // Types already offered in other slots are excluded, so the guaranteed sticker
                    // never duplicates another offer.
                    HashSet<Type> otherShopItems = GetOtherShopItemTypes(index, isSticker: true,
                        ____stickersInStock, ____stampsInStock);
                    List<Type> availableTypes = candidateTypes
                        .Where(itemType => !otherShopItems.Contains(itemType))
                        .ToList();

                    if (availableTypes.Count > 0)
                    {
                        // Unity's integer Random.Range excludes the upper bound, so every index
                        // from 0 to Count-1 can be drawn.
                        Type itemType = availableTypes[UnityEngine.Random.Range(0, availableTypes.Count)];
                        itemInStock.MyItem = (Item)Activator.CreateInstance(itemType);
                        itemInStock.ResetCost();
                    }
                    else
                    {
                        ClearUniqueSticker(itemInStock);
                    }
                }
            }

            // The discount is always computed from the cost of the item that finally occupies the
            // slot.
            ApplyDiscount(player, itemInStock);
        }

        /// <summary>
        /// Draws from Michael's owned stickers plus the unlocked item pool, so an owned sticker
        /// below the cap can be offered again to upgrade it. When compatibility is required, unique
        /// stickers and incompatible ones are also dropped. Null sources become empty sequences,
        /// and Distinct returns each type once.
        /// </summary>
        static List<Type> GetAvailableStickerTypes(Player player, HashSet<Type> maxedStickerTypes,
            bool requireCompatible)
        {
            IEnumerable<Item> stickers = player.Stickers ?? Array.Empty<Item>();
            IEnumerable<Item> unlockedItems = ItemPools.GetUnlockedItems() ?? new List<Item>();
            return stickers.Concat(unlockedItems)
                .Where(item => item != null && item.IsSticker() &&
                    !maxedStickerTypes.Contains(item.GetType()) &&
                    (!requireCompatible || item.Rarity != ItemRarity.Unique) &&
                    (!requireCompatible || IsCompatibleItem(item)))
                .Select(item => item.GetType())
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// The owned list added to the pool depends on the slot kind: stickers for a sticker slot,
        /// stamps for a stamp slot. Maxed types are excluded only for stickers. If the compatible
        /// pool is empty after removing other slots' types, the method calls itself once with
        /// compatibility off, and that second call cannot recurse again. It returns null when even
        /// the relaxed pool is empty.
        /// </summary>
        internal static Type GetReplacementType(
            Player player, Item currentItem, int index, bool isSticker, bool requireCompatible,
            HashSet<Type> maxedStickerTypes, ItemInStock[] stickersInStock, ItemInStock[] stampsInStock)
        {
            IEnumerable<Item> ownedItems = isSticker ? player.Stickers : player.Stamps;
            List<Type> unlockedTypes = (ItemPools.GetUnlockedItems() ?? new List<Item>())
                .Concat(ownedItems ?? Array.Empty<Item>())
                .Where(item => item != null && item.GetType() != currentItem.GetType() &&
                    (isSticker ? item.IsSticker() : item.IsStamp()) &&
                    (!isSticker || !maxedStickerTypes.Contains(item.GetType())) &&
                    (!requireCompatible || item.Rarity != ItemRarity.Unique) &&
                    (!requireCompatible || IsCompatibleItem(item)))
                .Select(item => item.GetType())
                .Distinct()
                .ToList();
            HashSet<Type> otherShopTypes = GetOtherShopItemTypes(index, isSticker, stickersInStock, stampsInStock);
            List<Type> availableTypes = unlockedTypes.Where(type => !otherShopTypes.Contains(type)).ToList();
            // Prefer a compatible item, but never expose a duplicate offer
            // when the unlocked compatible pool is too small.
            if (availableTypes.Count == 0 && requireCompatible)
                return GetReplacementType(player, currentItem, index, isSticker, false,
                    maxedStickerTypes, stickersInStock, stampsInStock);
            return availableTypes.Count > 0 ? availableTypes[UnityEngine.Random.Range(0, availableTypes.Count)] : null;
        }

        internal static bool AppearsInAnotherShopSlot(Item item, int index, bool isSticker,
            ItemInStock[] stickersInStock, ItemInStock[] stampsInStock)
        {
            // The type check finds clashes with both sticker and stamp slots, not only slots of
            // the same kind.
            return GetOtherShopItemTypes(index, isSticker, stickersInStock, stampsInStock).Contains(item.GetType());
        }

        internal static HashSet<Type> GetOtherShopItemTypes(int index, bool isSticker,
            ItemInStock[] stickersInStock, ItemInStock[] stampsInStock)
        {
            // The slot being filled is excluded only from its own array: a sticker slot skips its
            // own sticker index but keeps every stamp slot, and a stamp slot does the reverse.
            // Empty slots are ignored.
            IEnumerable<ItemInStock> stickerOffers = stickersInStock
                .Where((stock, slotIndex) => (!isSticker || slotIndex != index) && stock?.MyItem != null);
            IEnumerable<ItemInStock> stampOffers = stampsInStock
                .Where((stock, slotIndex) => (isSticker || slotIndex != index) && stock?.MyItem != null);
            return new HashSet<Type>(stickerOffers.Concat(stampOffers).Select(stock => stock.MyItem.GetType()));
        }

        // A compatible item is a sticker or stamp with no relevant colours, no reroll function,
        // and only compatible tags and dependency tags.
        internal static bool IsCompatibleItem(Item item)
        {
            // A null colour list counts the same as an empty one, and both the item's tags and its
            // dependency tags must pass the tag check.
            return item != null && (item.IsSticker() || item.IsStamp()) &&
                (item.RelevantColours == null || item.RelevantColours.Count == 0) &&
                !item.ItemFunctionTags.Contains(ItemFunctionTag.Reroll) &&
                HasOnlyCompatibleTags(item.Tags) &&
                HasOnlyCompatibleTags(item.DependencyTags);
        }

        // A missing tag list has no incompatible tag.
        static bool HasOnlyCompatibleTags(List<ItemTag> tags)
        {
            return tags == null || tags.All(CompatibleTags.Contains);
        }

        static bool IsAtMaxUpgradeLevel(Item item)
        {
            // Stamps never count as maxed, so stamp offers are never rejected for being at the
            // upgrade cap.
            return item != null && item.IsSticker() && !item.CanBeUpgraded();
        }

        static void ClearUniqueSticker(ItemInStock itemInStock)
        {
            // Only unique offers are cleared, so a non-unique, non-compatible sticker stays in the
            // guaranteed slot.
            if (itemInStock?.MyItem?.Rarity != ItemRarity.Unique)
                return;

            Plugin.Log.LogWarning("No non-unique compatible sticker is available for Michael; leaving the guaranteed sticker slot empty.");
            itemInStock.MyItem = null;
            itemInStock.ResetCost();
        }

        internal static void ApplyDiscount(Player player, ItemInStock itemInStock)
        {
            // Only a character whose item is Michael's Rulebook gets a discount, and only
            // compatible items are discounted.
            if (!(player.GetCharacter().GetCharacterItem() is MichaelsRulebook rulebook) ||
                itemInStock?.MyItem == null || !IsCompatibleItem(itemInStock.MyItem))
                return;

            int discount = rulebook.GetShopDiscountPercentage();
            if (discount <= 0)
                return;

            int basePrice = itemInStock.MyItem.GetCost();
            // The price is rounded up by adding 99 before the integer division, and long
            // arithmetic prevents overflow. For example, price 7 with 25% off gives (525 + 99) /
            // 100 = 6. Price 1 with 100% off gives 0, which is then raised to 1.
            long discountedPrice = ((long)basePrice * (100 - discount) + 99L) / 100L;
            // A zero-cost item remains eligible but must not become a priced -1 sale item.
            itemInStock.SetCost(basePrice > 0 ? Math.Max(1, (int)discountedPrice) : basePrice);
        }
    }

    // For Michael, replaces stamp offers that duplicate another shop slot and applies
    // the discount from Michael's Rulebook.
    [HarmonyPatch(typeof(ShopController), nameof(ShopController.PopulateStampInStock))]
    static class MichaelsCompatibleStampDiscount
    {
        /// <summary>
        /// Follows the same flow as the sticker prefix for a stamp slot, but passes an empty
        /// maxed-type set and never requires compatibility, because stamps have no guaranteed slot.
        /// </summary>
        static void Prefix(ItemInStock itemInStock, int index, ItemInStock[] ____stickersInStock, ItemInStock[] ____stampsInStock)
        {
            Player player = GameStatics.GetPlayer();
            if (!(player?.GetCharacter() is Michael) || itemInStock?.MyItem == null || ____stickersInStock == null || ____stampsInStock == null)
                return;
            if (itemInStock.IsFrozen)
                return;

            if (MichaelsShopSlot.AppearsInAnotherShopSlot(itemInStock.MyItem, index, false,
                ____stickersInStock, ____stampsInStock))
            {
                Type replacementType = MichaelsShopSlot.GetReplacementType(
                    player, itemInStock.MyItem, index, false, false, new HashSet<Type>(),
                    ____stickersInStock, ____stampsInStock);
                if (replacementType == null)
                {
                    Plugin.Log.LogWarning($"No unique replacement is available for Michael's shop stamp '{itemInStock.MyItem.Name}'. " +
                        "Leaving that slot empty rather than showing a duplicate.");
                    itemInStock.MyItem = null;
                    itemInStock.ResetCost();
                    return;
                }

                itemInStock.MyItem = (Item)Activator.CreateInstance(replacementType);
                itemInStock.ResetCost();
            }

            MichaelsShopSlot.ApplyDiscount(player, itemInStock);
        }
    }
}
