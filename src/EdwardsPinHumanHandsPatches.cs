/*
 * Lets an EdwardsPin with HasHumanHands choose and report a favourite sticker and stamp. Clicking
 * the pin in the inventory toggles a selection mode. The next click on an owned sticker or stamp
 * stores it on the pin and ends the mode. The Player favourite lookups are patched to return the
 * stored items while they are still owned, and the player's own sticker refresh is suppressed so
 * it cannot override the choice.
 */
using HarmonyLib;

namespace CursedWordsOrigins
{
    [HarmonyPatch(typeof(InventoryVisualController), "OnItemClicked")]
    internal static class EdwardsPinHumanHandsSelectionPatch
    {
        /// <summary>
        /// Only records state on the pin; every path returns true, so the original click handling
        /// always runs.
        /// </summary>
        private static bool Prefix(InventoryVisualController __instance, ItemObject clickedItemObject)
        {
            Player player = GameStatics.GetPlayer();
            EdwardsPin pin = GetPinWithHumanHands(player);
            Item item = clickedItemObject?.MyItem;
            if (pin == null || item == null) return true;
            // Clicking the pin itself switches selection mode on or off.
            if (item == pin)
            {
                pin.IsSelectingHumanHandsFavourite = !pin.IsSelectingHumanHandsFavourite;
                return true;
            }
            if (!pin.IsSelectingHumanHandsFavourite) return true;
            // Membership is checked against the player's current arrays, so only items the player
            // owns can become favourites.
            if (System.Array.IndexOf(player.Stickers, item) >= 0)
            {
                pin.SetHumanHandsFavouriteSticker(item);
            }
            else if (System.Array.IndexOf(player.Stamps, item) >= 0)
            {
                pin.HumanHandsFavouriteStamp = item;
            }
            else
            {
                // Clicks on any other item leave selection mode on.
                return true;
            }
            pin.IsSelectingHumanHandsFavourite = false;
            return true;
        }

        /// <summary>
        /// Redraws the sticker panel and inspect view after the favourite sticker is clicked, so
        /// the new choice shows at once.
        /// </summary>
        private static void Postfix(InventoryVisualController __instance, ItemObject clickedItemObject)
        {
            Player player = GameStatics.GetPlayer();
            EdwardsPin pin = GetPinWithHumanHands(player);
            if (pin != null && clickedItemObject?.MyItem == pin.HumanHandsFavouriteSticker)
            {
                __instance.PopulateStickers();
                __instance.RefreshInspect();
            }
        }

        /// <summary>
        /// Returns the character's EdwardsPin only when it has HasHumanHands; otherwise it returns
        /// null.
        /// </summary>
        private static EdwardsPin GetPinWithHumanHands(Player player) =>
            !((player?.GetCharacter()?.GetCharacterItem() is EdwardsPin pin) && pin.HasHumanHands) ? null : pin;
    }

    [HarmonyPatch(typeof(Player), "IsHumanBoyFavouriteStamp")]
    internal static class EdwardsPinHumanHandsFavouriteStampPatch
    {
        /// <summary>
        /// Reports the stored stamp as the favourite only while it is still in the player's Stamps.
        /// </summary>
        private static void Postfix(Player __instance, Item item, ref bool __result)
        {
            if (__instance.GetCharacter()?.GetCharacterItem() is EdwardsPin pin
                && pin.HasHumanHands
                && pin.HumanHandsFavouriteStamp == item
                && System.Array.IndexOf(__instance.Stamps, item) >= 0)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetHBFavouriteStamp")]
    internal static class EdwardsPinHumanHandsFavouriteStampLookupPatch
    {
        /// <summary>
        /// Overrides the lookup result only when the stored stamp is set and still owned; otherwise
        /// the original result stands.
        /// </summary>
        private static void Postfix(Player __instance, ref Item __result)
        {
            if (__instance.GetCharacter()?.GetCharacterItem() is EdwardsPin pin
                && pin.HasHumanHands
                && pin.HumanHandsFavouriteStamp != null
                && System.Array.IndexOf(__instance.Stamps, pin.HumanHandsFavouriteStamp) >= 0)
            {
                __result = pin.HumanHandsFavouriteStamp;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "GetHBFavouriteSticker")]
    internal static class EdwardsPinHumanHandsFavouriteStickerLookupPatch
    {
        /// <summary>
        /// Same rule as the stamp lookup, checked against Stickers.
        /// </summary>
        private static void Postfix(Player __instance, ref Item __result)
        {
            if (__instance.GetCharacter()?.GetCharacterItem() is EdwardsPin pin
                && pin.HasHumanHands
                && pin.HumanHandsFavouriteSticker != null
                && System.Array.IndexOf(__instance.Stickers, pin.HumanHandsFavouriteSticker) >= 0)
            {
                __result = pin.HumanHandsFavouriteSticker;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "RefreshFavouriteSticker")]
    internal static class EdwardsPinHumanHandsStickerRefreshPatch
    {
        /// <summary>
        /// Returning false skips the game's own favourite-sticker refresh while the Human Hands pin
        /// is active, which keeps the stored choice in place.
        /// </summary>
        private static bool Prefix(Player __instance) =>
            !(__instance.GetCharacter()?.GetCharacterItem() is EdwardsPin pin) || !pin.HasHumanHands;
    }
}
