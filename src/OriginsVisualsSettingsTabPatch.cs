/*
 * Adds a VISUALS tab to the game's settings menu by cloning an existing tab and its options panel,
 * then fills that panel with two buttons that choose the main menu background. The prefix runs on
 * every OnEnable and finds its tab by name, so the clone is made once and later openings only
 * rebuild the panel contents. Reflection reaches the tab's private panel field and the menu's
 * parent transform. Choosing a background writes Plugin.UseEdwardBackground, asks
 * OriginsMainMenuTutorialPatch to apply it, and rebuilds the panel so the highlight follows the
 * setting. The Edward choice is refused without the DLC.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace CursedWordsOrigins
{
    /// <summary>
    /// Adds an Origins tab to the game's existing settings menu.
    /// </summary>
    [HarmonyPatch(typeof(SettingsMenuController), "OnEnable")]
    internal static class OriginsVisualsSettingsTabPatch
    {
        /// <summary>
        /// These names mark the added objects so they can be found again on later openings.
        /// </summary>
        private const string VisualsTabName = "OriginsVisualsTab";
        private const string VisualsPanelName = "OriginsVisualsPanel";
        private const string VisualsContentName = "OriginsVisualsContent";

        /// <summary>
        /// As a prefix it runs before the original OnEnable, so the tab list already holds the
        /// clone when that runs. Every failure logs and returns, leaving the menu as it was.
        /// </summary>
        private static void Prefix(SettingsMenuController __instance, System.Collections.Generic.List<SettingsTab> ____tabs)
        {
            if (__instance == null || ____tabs == null || ____tabs.Count == 0)
            {
                Plugin.Log.LogError("Cannot create the Origins visuals tab because the settings menu has no tabs.");
                return;
            }

            FieldInfo panelField = AccessTools.Field(typeof(SettingsTab), "_optionsGO");
            if (panelField == null)
            {
                Plugin.Log.LogError("Cannot create the Origins visuals tab because the settings panel field is missing.");
                return;
            }

            // Looking the tab up by name lets repeated openings reuse the clone instead of adding
            // another.
            SettingsTab visualsTab = ____tabs.FirstOrDefault(tab => tab != null && tab.name == VisualsTabName);
            if (visualsTab == null)
            {
                // The first non-null tab serves as the template for both the tab and its panel.
                SettingsTab templateTab = ____tabs.FirstOrDefault(tab => tab != null);
                if (templateTab == null)
                {
                    Plugin.Log.LogError("Cannot create the Origins visuals tab because no settings tab can be cloned.");
                    return;
                }

                GameObject templatePanel = panelField.GetValue(templateTab) as GameObject;
                if (templatePanel == null)
                {
                    Plugin.Log.LogError("Cannot create the Origins visuals tab because the template panel is missing.");
                    return;
                }

                // Instantiated under the template's parent, so the clone sits in the same tab bar.
                visualsTab = UnityEngine.Object.Instantiate(templateTab, templateTab.transform.parent);
                visualsTab.name = VisualsTabName;
                visualsTab.gameObject.SetActive(true);
                visualsTab.MySettingsMenuController = __instance;
                // Starts unselected; its panel is hidden below to match.
                visualsTab.IsActiveTab = false;

                // The cloned tab may still point at the template's panel, so give it a panel of its own.
                GameObject visualsPanel = panelField.GetValue(visualsTab) as GameObject;
                if (visualsPanel == null || visualsPanel == templatePanel)
                {
                    visualsPanel = UnityEngine.Object.Instantiate(templatePanel, templatePanel.transform.parent);
                }

                visualsPanel.name = VisualsPanelName;
                visualsPanel.SetActive(false);
                panelField.SetValue(visualsTab, visualsPanel);

                TMP_Text label = visualsTab.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                    label.SetText("VISUALS");
                else
                    Plugin.Log.LogError("The cloned settings tab has no label to rename to VISUALS.");

                // Without a button the tab could never be selected. Both clones are destroyed
                // before the tab is added to the list, so the next OnEnable tries again from
                // scratch.
                Button tabButton = visualsTab.GetComponentInChildren<Button>(true);
                if (tabButton == null)
                {
                    Plugin.Log.LogError("Cannot wire the Origins visuals tab because the cloned tab has no button.");
                    UnityEngine.Object.Destroy(visualsTab.gameObject);
                    UnityEngine.Object.Destroy(visualsPanel);
                    return;
                }

                // Added only when the tab is created, so the listener is never attached twice.
                tabButton.onClick.AddListener(() => __instance.SelectTab(visualsTab));
                ____tabs.Add(visualsTab);
                visualsTab.transform.SetAsLastSibling();
            }

            GameObject panel = panelField.GetValue(visualsTab) as GameObject;
            if (panel == null)
            {
                Plugin.Log.LogError("The Origins visuals tab is missing its settings panel.");
                return;
            }

            // Runs on every opening, so the labels always show the current setting and DLC
            // ownership.
            RefreshVisualsPanel(__instance, panel);
            panel.transform.SetAsLastSibling();

            RectTransform settingsParent = AccessTools.Field(typeof(SettingsMenuController), "_parentRT")?.GetValue(__instance) as RectTransform;
            if (settingsParent != null)
            {
                // Rebuilds the layout now, so the added tab is sized on this frame rather than the
                // next.
                LayoutRebuilder.ForceRebuildLayoutImmediate(settingsParent);
            }
        }

        /// <summary>
        /// Removes the previous content row and builds a fresh one; both OnEnable and every
        /// background click call it.
        /// </summary>
        private static void RefreshVisualsPanel(SettingsMenuController settingsMenu, GameObject panel)
        {
            TMP_Text textTemplate = settingsMenu.GetComponentInChildren<TMP_Text>(true);
            if (textTemplate == null)
            {
                Plugin.Log.LogError("Cannot populate the Origins visuals tab because no settings text style is available.");
                return;
            }

            Transform existingContent = panel.transform.Find(VisualsContentName);
            // Destroy is deferred to the end of the frame, so the old row still exists during the
            // loop below. Because it keeps VisualsContentName, the loop leaves it active.
            if (existingContent != null)
                UnityEngine.Object.Destroy(existingContent.gameObject);

            // Hides the controls copied from the template panel, so only this content shows.
            foreach (Transform child in panel.transform)
            {
                if (child.name != VisualsContentName)
                    child.gameObject.SetActive(false);
            }

            GameObject content = new GameObject(VisualsContentName, typeof(RectTransform));
            content.transform.SetParent(panel.transform, false);
            RectTransform contentRt = (RectTransform)content.transform;
            contentRt.anchorMin = Vector2.zero;
            contentRt.anchorMax = Vector2.one;
            // Insets the content 30 units from the left and right edges and 20 from the top and
            // bottom of the panel.
            contentRt.offsetMin = new Vector2(30f, 20f);
            contentRt.offsetMax = new Vector2(-30f, -20f);

            // Vertical positions are measured from the content's centre: the title at 150, the
            // description at 94, the buttons at 0 and the note at -76.
            AddVisualsText(content.transform, textTemplate, "MAIN MENU BACKGROUND", 32f, 48f, FontStyles.Bold, 620f, 150f);
            AddVisualsText(content.transform, textTemplate, "Choose Michael's standard background or Edward's dedicated DLC background.", 20f, 58f, FontStyles.Normal, 620f, 94f);

            // Read once per rebuild and used for the Edward label, its interactable state and the
            // note text.
            bool hasMichaelDlc = Plugin.OwnsMichaelDlc();
            // Both buttons are 240 wide, centred at -140 and 140, so they span -260 to -20 and 20
            // to 260, leaving a 40-unit gap.
            AddBackgroundChoice(content.transform, textTemplate, "MICHAEL\nStandard", false, -140f, true,
                () => SelectBackground(settingsMenu, panel, false));
            AddBackgroundChoice(content.transform, textTemplate, hasMichaelDlc ? "EDWARD\nDLC" : "EDWARD\nDLC (LOCKED)", true, 140f, hasMichaelDlc,
                () => SelectBackground(settingsMenu, panel, true));

            AddVisualsText(content.transform, textTemplate,
                hasMichaelDlc ? "The Madness of Michael DLC detected." : "Edward's background requires The Madness of Michael DLC and Steam ownership.",
                18f, 48f, FontStyles.Normal, 620f, -76f);

            content.SetActive(true);
            Canvas.ForceUpdateCanvases();
        }

        private static void SelectBackground(SettingsMenuController settingsMenu, GameObject panel, bool useEdward)
        {
            // Ownership is checked again on click, because the panel may have been built before
            // ownership changed.
            if (useEdward && !Plugin.OwnsMichaelDlc())
                return;

            Plugin.UseEdwardBackground.Value = useEdward;
            OriginsMainMenuTutorialPatch.ApplyConfiguredBackground();
            RefreshVisualsPanel(settingsMenu, panel);
        }

        private static void AddBackgroundChoice(Transform parent, TMP_Text textTemplate, string title, bool isEdward, float x, bool interactable, UnityAction onClick)
        {
            // Edward counts as selected only when the setting is on and the button is unlocked;
            // otherwise Michael does. For example, with the setting on but no DLC, Michael shows
            // as selected.
            bool selected = isEdward ? Plugin.UseEdwardBackground.Value && interactable : !Plugin.UseEdwardBackground.Value || !Plugin.OwnsMichaelDlc();
            GameObject choice = new GameObject((isEdward ? "Origins_Edward" : "Origins_Michael") + "Background", typeof(RectTransform), typeof(Image), typeof(Button));
            choice.transform.SetParent(parent, false);
            RectTransform choiceRt = (RectTransform)choice.transform;
            choiceRt.anchorMin = new Vector2(0.5f, 0.5f);
            choiceRt.anchorMax = new Vector2(0.5f, 0.5f);
            choiceRt.pivot = new Vector2(0.5f, 0.5f);
            choiceRt.anchoredPosition = new Vector2(x, 0f);
            choiceRt.sizeDelta = new Vector2(240f, 72f);

            Image background = choice.GetComponent<Image>();
            // Locked buttons are grey, the selected one a lighter blue and the other a dark blue.
            background.color = !interactable ? new Color(0.20f, 0.20f, 0.20f, 1f) : selected ? new Color(0.18f, 0.42f, 0.56f, 1f) : new Color(0.18f, 0.24f, 0.34f, 1f);
            Button button = choice.GetComponent<Button>();
            button.targetGraphic = background;
            button.interactable = interactable;
            button.onClick.AddListener(onClick);

            GameObject label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(choice.transform, false);
            RectTransform labelRt = (RectTransform)label.transform;
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = new Vector2(8f, 4f);
            labelRt.offsetMax = new Vector2(-8f, -4f);

            TMP_Text text = label.AddComponent<TextMeshProUGUI>();
            text.font = textTemplate.font;
            text.color = interactable ? Color.white : new Color(0.65f, 0.65f, 0.65f, 1f);
            text.fontSize = 20f;
            text.fontStyle = selected ? FontStyles.Bold : FontStyles.Normal;
            // The Michael button is always interactable, so it shows SELECTED whenever it is
            // selected; a locked Edward never does.
            text.text = selected && interactable ? title + "\nSELECTED" : title;
            text.alignment = TextAlignmentOptions.Center;
            // Turning off raycasts on the label lets clicks reach the button's Image, which is the
            // button's target graphic.
            text.raycastTarget = false;

            choice.SetActive(true);
        }

        private static void AddVisualsText(Transform parent, TMP_Text template, string text, float fontSize, float height, FontStyles style, float width, float y)
        {
            // Each text object is named after its own text.
            GameObject textObject = new GameObject(text, typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);
            TMP_Text textComponent = textObject.GetComponent<TMP_Text>();
            textComponent.font = template.font;
            textComponent.color = Color.white;
            textComponent.fontSize = fontSize;
            textComponent.fontStyle = style;
            // Wraps text within the given width, e.g. 620 for every call in this file, instead of
            // letting it run past the panel.
            textComponent.textWrappingMode = TextWrappingModes.Normal;
            textComponent.text = text;
            textComponent.alignment = TextAlignmentOptions.Center;
            textComponent.raycastTarget = false;

            RectTransform rt = (RectTransform)textObject.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0f, y);
            rt.sizeDelta = new Vector2(width, height);
        }
    }
}
