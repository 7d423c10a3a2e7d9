/*
 * Redirects the pin draft screen for EdwardsPin. Once the draft initialises, the pin builds its
 * upgrade choices and both sides are repopulated. The Populate postfix then shows a candidate pin
 * and its description on each side instead of the normal upgrade. The pips display is skipped for
 * this pin.
 */
using HarmonyLib;

namespace CursedWordsOrigins
{
    [HarmonyPatch(typeof(PinDraftVisualController), "Initialise")]
    internal static class EdwardsPinDraftInitialisePatch
    {
        private static void Postfix(PinDraftVisualController __instance, Item ____pin)
        {
            // PrepareUpgradeChoices must run before the two Populate calls, because the Populate
            // postfix reads UpgradeChoices.
            if (!(____pin is EdwardsPin pin)) return;
            pin.PrepareUpgradeChoices();
            __instance.Populate(true);
            __instance.Populate(false);
        }
    }

    [HarmonyPatch(typeof(PinDraftVisualController), "Populate")]
    internal static class EdwardsPinDraftPopulatePatch
    {
        private static void Postfix(bool isLeft, Item ____pin, ItemObject[] ____pinItemObjects, TMPro.TextMeshProUGUI ____upgradeDetailsTMP)
        {
            if (!(____pin is EdwardsPin pin)) return;
            // The left panel shows choice 1 and the right panel shows choice 0.
            int index = isLeft ? 1 : 0;
            // With no choices, the panel shows the pin itself and an unlock hint.
            if (pin.UpgradeChoices.Count == 0)
            {
                ____pinItemObjects[index].Populate(____pin);
                ____upgradeDetailsTMP.SetText("Complete a pin quest to unlock original pins for Edward's upgrades.");
                return;
            }

            Item choice = pin.UpgradeChoices[index];
            ____pinItemObjects[index].Populate(choice);
            ____upgradeDetailsTMP.SetText("ADD " + choice.Name.ToUpper() + "<br><br>" + choice.GetDescription());
        }
    }

    [HarmonyPatch(typeof(PipsController), "Populate")]
    internal static class EdwardsPinDraftPipsPatch
    {
        /// <summary>
        /// Returning false skips the original pips drawing whenever the pin is an EdwardsPin.
        /// </summary>
        private static bool Prefix(Item pin) => !(pin is EdwardsPin);
    }
}
