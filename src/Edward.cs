/*
 * Adds a STORY tab to the settings menu by cloning an existing tab and its options panel, then
 * fills that panel with paged replay buttons for the cutscenes already seen. A single static page
 * index is shared by every refresh, and each Previous or Next click rebuilds the whole panel. A
 * postfix on save reset clears that slot's intro progress. The plugin entry point binds a config
 * option, initializes the save profile and applies every Harmony patch in the assembly. It
 * re-applies CWAPI's tile-scoring transpiler only when that transpiler is absent, reports Steam
 * DLC ownership, and defines Edward, a modded character whose unlock check always passes.
 */
using CWAPI.Characters;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CursedWordsOrigins
{
    /// <summary>
    /// Runs before the menu's own OnEnable every time the settings menu opens. The first run builds
    /// the tab, and every run rebuilds the panel's contents.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SettingsMenuController), "OnEnable")]
    internal static class OriginsStorySettingsTabPatch
    {
        /// <summary>
        /// These three names act as markers that later calls look up. If one is renamed, the
        /// existing objects are no longer found and a second tab or content block gets built.
        /// </summary>
        private const string StoryTabName = "OriginsStoryReplayTab";
        private const string StoryPanelName = "OriginsStoryReplayPanel";
        private const string StoryContentName = "OriginsStoryReplayContent";
        /// <summary>
        /// Six per page fill three rows of two columns. For example, 13 seen cutscenes give 3
        /// pages.
        /// </summary>
        private const int CutscenesPerPage = 6;

        /// <summary>
        /// Kept across refreshes and menu openings. RefreshReplayPanel clamps it, so it stays valid
        /// when fewer cutscenes are available.
        /// </summary>
        private static int _currentPage;

        /// <summary>
        /// Harmony fills ____tabs from the controller's private _tabs field: three underscores for
        /// the injection plus the field's own name. Edits to this list are edits to the menu's real
        /// tab list.
        /// </summary>
        private static void Prefix(SettingsMenuController __instance, List<SettingsTab> ____tabs)
        {
            if (__instance == null || ____tabs == null || ____tabs.Count == 0)
            {
                Plugin.Log.LogError("Cannot create the Origins story tab because the settings menu has no tabs.");
                return;
            }

            // Reflection handle for SettingsTab's private _optionsGO. Every use is guarded by ?.
            // or happens after a successful GetValue, in case the field is missing.
            var optionsField = HarmonyLib.AccessTools.Field(typeof(SettingsTab), "_optionsGO");
            // The lookup by name means the clone is made only once. Later openings reuse the tab
            // and only refresh its panel.
            var storyTab = ____tabs.FirstOrDefault(tab => tab != null && tab.name == StoryTabName);

            if (storyTab == null)
            {
                SettingsTab templateTab = ____tabs.FirstOrDefault(tab => tab != null);
                if (templateTab == null)
                {
                    Plugin.Log.LogError("Cannot create the Origins story tab because no settings tab can be cloned.");
                    return;
                }

                var templateOptions = optionsField?.GetValue(templateTab) as GameObject;
                if (templateOptions == null)
                {
                    Plugin.Log.LogError("Cannot create the Origins story tab because the template options panel is missing.");
                    return;
                }

                // Cloned into the template's parent so the new tab sits in the same row as the
                // existing tabs.
                storyTab = UnityEngine.Object.Instantiate(templateTab, templateTab.transform.parent);
                storyTab.name = StoryTabName;
                storyTab.gameObject.SetActive(true);
                storyTab.MySettingsMenuController = __instance;
                storyTab.IsActiveTab = false;

                // Any reference to an object outside the cloned hierarchy keeps pointing at the
                // original. When the clone's panel is still the template's own panel, a separate
                // copy is made so the story content never overwrites the template tab's options.
                GameObject storyPanel = optionsField.GetValue(storyTab) as GameObject;
                if (storyPanel == null || storyPanel == templateOptions)
                {
                    storyPanel = UnityEngine.Object.Instantiate(templateOptions, templateOptions.transform.parent);
                }

                storyPanel.name = StoryPanelName;
                // Stays hidden until the menu selects this tab.
                storyPanel.SetActive(false);
                optionsField.SetValue(storyTab, storyPanel);

                var label = storyTab.GetComponentInChildren<TMPro.TMP_Text>(true);
                if (label != null)
                    label.SetText("STORY");
                else
                    Plugin.Log.LogError("The cloned settings tab has no text label to rename to STORY.");

                var button = storyTab.GetComponentInChildren<UnityEngine.UI.Button>(true);
                // A tab with no button could never be selected, so both clones are destroyed
                // before they reach _tabs. The next opening then tries again from scratch.
                if (button == null)
                {
                    Plugin.Log.LogError("Cannot wire the Origins story tab because the cloned tab has no button.");
                    UnityEngine.Object.Destroy(storyTab.gameObject);
                    UnityEngine.Object.Destroy(storyPanel);
                    return;
                }

                button.onClick.AddListener(() => __instance.SelectTab(storyTab));
                // Added only after the click is wired, so the menu never handles a tab that cannot
                // be selected.
                ____tabs.Add(storyTab);
                storyTab.transform.SetAsLastSibling();
            }

            // Read back from the field so new and reused tabs take the same path from here.
            var storyOptions = optionsField?.GetValue(storyTab) as GameObject;
            if (storyOptions == null)
            {
                Plugin.Log.LogError("The Origins story tab is missing its options panel.");
                return;
            }

            // Rebuilt on every opening so cutscenes seen since the last visit appear.
            RefreshReplayPanel(__instance, storyOptions);
            storyOptions.transform.SetAsLastSibling();

            // _parentRT is looked up by reflection. The layout rebuild is skipped when the field
            // or its value is missing.
            var parentRect = HarmonyLib.AccessTools.Field(typeof(SettingsMenuController), "_parentRT")?
                .GetValue(__instance) as RectTransform;
            if (parentRect != null)
                UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(parentRect);
        }

        /// <summary>
        /// Rebuilds the panel from scratch. It is called when the menu opens and again from each
        /// page-navigation click with the same menu and panel.
        /// </summary>
        private static void RefreshReplayPanel(SettingsMenuController settingsMenu, GameObject panel)
        {
            // The first text in the menu, counting inactive objects, is used only as a source for
            // its font.
            var template = settingsMenu.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (template == null)
            {
                Plugin.Log.LogError("Cannot populate the Origins story tab because no settings text style is available.");
                return;
            }

            // Destroy takes effect at the end of the frame, so the new content can be built
            // immediately afterwards.
            var existing = panel.transform.Find(StoryContentName);
            if (existing != null)
                UnityEngine.Object.Destroy(existing.gameObject);

            // Hides the options inherited from the cloned template so that only the story content
            // is visible.
            foreach (Transform child in panel.transform)
            {
                if (child.name != StoryContentName)
                    child.gameObject.SetActive(false);
            }

            var content = new GameObject(StoryContentName, typeof(RectTransform));
            content.transform.SetParent(panel.transform, false);
            var rect = (RectTransform)content.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Insets the content 30 units from each side and 20 units from the top and bottom of
            // the panel.
            rect.offsetMin = new Vector2(30f, 20f);
            rect.offsetMax = new Vector2(-30f, -20f);
            content.SetActive(true);
            // Forces layout so that rect.rect.width reflects the new offsets before it is read.
            Canvas.ForceUpdateCanvases();

            // Uses a minimum width of 400. A panel whose content is 300 wide is laid out as if it
            // were 400 wide.
            float contentWidth = Mathf.Max(400f, rect.rect.width);

            // Text y values are offsets from the content's centre: the title sits at 174 and the
            // description at 124.
            AddText(
                content.transform, template, "STORY REPLAYS",
                32f, 48f, TMPro.FontStyles.Bold, contentWidth - 24f, 174f);
            AddText(
                content.transform, template,
                "Replay any story scene you've already watched. Replays don't affect story progress.",
                22f, 72f, TMPro.FontStyles.Normal, contentWidth - 24f, 124f);

            var seenCutscenes = OriginsPinStory.GetSeenCutscenes();
            Plugin.Log.LogInfo(
                $"Origins story replay tab populated with {seenCutscenes.Count} previously seen cutscenes.");

            // With nothing seen, only the hint is shown. No buttons or page navigation are built,
            // and _currentPage is left untouched.
            if (seenCutscenes.Count == 0)
            {
                AddText(
                    content.transform, template,
                    "Story scenes will appear here after you see them.",
                    24f, 64f, TMPro.FontStyles.Italic, contentWidth - 24f, 40f);
                return;
            }

            // Ceiling division. For 13 cutscenes, (13 + 5) / 6 = 3 pages.
            int pageCount = (seenCutscenes.Count + CutscenesPerPage - 1) / CutscenesPerPage;
            // pageCount is at least 1 here, so the range is valid. For example, page 4 with only 3
            // pages becomes page 2, the last one.
            _currentPage = Mathf.Clamp(_currentPage, 0, pageCount - 1);

            // Each column takes half of the width minus 60, with a minimum of 180. A content width
            // of 700 gives buttons 320 wide.
            float buttonWidth = Mathf.Max(180f, (contentWidth - 60f) / 2f);
            int firstCutscene = _currentPage * CutscenesPerPage;
            // The last page can be partial. With 13 cutscenes on page 2, the first index is 12 and
            // the page size is min(6, 1) = 1.
            int pageSize = Math.Min(CutscenesPerPage, seenCutscenes.Count - firstCutscene);
            for (int offset = 0; offset < pageSize; offset++)
            {
                int column = offset % 2;
                int row = offset / 2;
                // The two columns sit either side of the centre with a 12-unit gap. With width
                // 320, x is -166 or +166.
                float x = column == 0 ? -(buttonWidth / 2f + 6f) : buttonWidth / 2f + 6f;
                // Rows 0, 1 and 2 give top values of -84, -18 and 48. AddReplayButton negates
                // these, giving top edges at y 84, 18 and -48 from the content's centre, like the
                // texts and the page navigation.
                float top = -84f + row * 66f;
                AddReplayButton(
                    content.transform, template, settingsMenu,
                    seenCutscenes[firstCutscene + offset], buttonWidth, x, top);
            }

            AddPageNavigation(
                content.transform, template, settingsMenu, panel,
                _currentPage, pageCount);
        }

        /// <summary>
        /// Previous and Next flank the page label at y -184. Each appears only when there is a page
        /// in that direction, so page 1 of 1 shows only the label.
        /// </summary>
        private static void AddPageNavigation(
            Transform parent,
            TMPro.TMP_Text template,
            SettingsMenuController settingsMenu,
            GameObject panel,
            int page,
            int pageCount)
        {
            if (page > 0)
            {
                AddNavigationButton(
                    parent, template, "Previous", 140f, 44f, -152f, -184f,
                    () =>
                    {
                        // Changes the shared page index and then rebuilds the same panel. The
                        // clamp in RefreshReplayPanel keeps the index in range.
                        _currentPage--;
                        RefreshReplayPanel(settingsMenu, panel);
                    });
            }

            AddText(
                parent, template, $"Page {page + 1} of {pageCount}",
                20f, 44f, TMPro.FontStyles.Normal, 164f, -184f);

            if (page < pageCount - 1)
            {
                AddNavigationButton(
                    parent, template, "Next", 140f, 44f, 152f, -184f,
                    () =>
                    {
                        _currentPage++;
                        RefreshReplayPanel(settingsMenu, panel);
                    });
            }
        }

        /// <summary>
        /// Builds a centre-anchored, filled button at (x, y) with a child label inset 8 by 4 units,
        /// and attaches the given click action.
        /// </summary>
        private static void AddNavigationButton(
            Transform parent,
            TMPro.TMP_Text template,
            string title,
            float width,
            float height,
            float x,
            float y,
            UnityEngine.Events.UnityAction onClick)
        {
            // The Image provides the fill and serves as the button's target graphic for tint
            // transitions.
            var buttonObject = new GameObject("Story_" + title, typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
            buttonObject.transform.SetParent(parent, false);
            var buttonRect = (RectTransform)buttonObject.transform;
            buttonRect.anchorMin = new Vector2(0.5f, 0.5f);
            buttonRect.anchorMax = new Vector2(0.5f, 0.5f);
            buttonRect.pivot = new Vector2(0.5f, 0.5f);
            buttonRect.anchoredPosition = new Vector2(x, y);
            buttonRect.sizeDelta = new Vector2(width, height);
            var image = buttonObject.GetComponent<UnityEngine.UI.Image>();
            image.color = new Color(0.18f, 0.24f, 0.34f, 1f);
            var button = buttonObject.GetComponent<UnityEngine.UI.Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(onClick);

            var label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(buttonObject.transform, false);
            var labelRect = (RectTransform)label.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(8f, 4f);
            labelRect.offsetMax = new Vector2(-8f, -4f);
            TMPro.TMP_Text labelText = label.AddComponent<TMPro.TextMeshProUGUI>();
            CopyTextStyle(template, labelText, 20f, TMPro.FontStyles.Normal);
            labelText.text = title;
            labelText.alignment = TMPro.TextAlignmentOptions.Center;
            buttonObject.SetActive(true);
        }

        /// <summary>
        /// Creates a centred, non-clickable TMP label. Its y value is measured from the parent's
        /// centre, and the text also becomes the object's name.
        /// </summary>
        private static void AddText(
            Transform parent,
            TMPro.TMP_Text template,
            string text,
            float fontSize,
            float height,
            TMPro.FontStyles style,
            float width,
            float y)
        {
            var label = new GameObject(text, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI));
            label.transform.SetParent(parent, false);
            label.name = text;
            TMPro.TMP_Text labelText = label.GetComponent<TMPro.TMP_Text>();
            CopyTextStyle(template, labelText, fontSize, style);
            labelText.text = text;
            labelText.alignment = TMPro.TextAlignmentOptions.Center;
            var rect = (RectTransform)label.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;
            rect.anchoredPosition = new Vector2(0f, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Builds a 54-unit-tall button, its top edge pivoted on the parent's centre. It is
        /// positioned by x and a negated top value, and clicking it replays the given cutscene.
        /// </summary>
        private static void AddReplayButton(
            Transform parent,
            TMPro.TMP_Text template,
            SettingsMenuController settingsMenu,
            OriginsStoryCutscene cutscene,
            float width,
            float x,
            float top)
        {
            var buttonObject = new GameObject("Replay_" + cutscene.Key, typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(UnityEngine.UI.Button));
            buttonObject.transform.SetParent(parent, false);

            var image = buttonObject.GetComponent<UnityEngine.UI.Image>();
            image.color = new Color(0.18f, 0.24f, 0.34f, 1f);

            var button = buttonObject.GetComponent<UnityEngine.UI.Button>();
            button.targetGraphic = image;
            // Each button's lambda captures its own cutscene parameter, so every button replays
            // its own scene. The settings menu is passed along with it.
            button.onClick.AddListener(() => OriginsMainMenuTutorialPatch.ReplayCutscene(settingsMenu, cutscene));

            var rect = (RectTransform)buttonObject.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(x, -top);
            rect.sizeDelta = new Vector2(width, 54f);

            var label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(buttonObject.transform, false);
            var labelRect = (RectTransform)label.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.localRotation = Quaternion.identity;
            labelRect.localScale = Vector3.one;
            labelRect.offsetMin = new Vector2(12f, 4f);
            labelRect.offsetMax = new Vector2(-12f, -4f);

            TMPro.TMP_Text labelText = label.AddComponent<TMPro.TextMeshProUGUI>();
            CopyTextStyle(template, labelText, 18f, TMPro.FontStyles.Normal);
            labelText.text = cutscene.Title;
            labelText.alignment = TMPro.TextAlignmentOptions.Center;
            labelText.raycastTarget = false;

            buttonObject.SetActive(true);
        }

        /// <summary>
        /// Only the font comes from the template. Colour, size, style and wrapping are set here,
        /// and raycasts are turned off so the text never takes clicks away from a button
        /// underneath.
        /// </summary>
        private static void CopyTextStyle(TMPro.TMP_Text template, TMPro.TMP_Text target, float fontSize, TMPro.FontStyles fontStyle)
        {
            target.font = template.font;
            target.color = Color.white;
            target.fontSize = fontSize;
            target.fontStyle = fontStyle;
            target.textWrappingMode = TMPro.TextWrappingModes.Normal;
            target.raycastTarget = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(SaveManager), nameof(SaveManager.ResetSave))]
    internal static class OriginsResetTutorialProgressPatch
    {
        /// <summary>
        /// Runs after ResetSave finishes. Harmony binds slotIndex by name to ResetSave's parameter
        /// of the same name.
        /// </summary>
        private static void Postfix(int slotIndex)
        {
            OriginsCharacterIntroProgress.ResetSlotProgress(slotIndex);
        }
    }

    /// <summary>
    /// The hard dependency stops BepInEx from loading this plugin unless CursedAPI is present, and
    /// makes that plugin load first.
    /// </summary>
    [BepInEx.BepInPlugin("example.cursedwordsorigins", "Cursed Words: Origins", "1.0.0"), BepInEx.BepInDependency("Purely_K2.CursedAPI", BepInEx.BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BepInEx.BaseUnityPlugin
    {
        /// <summary>
        /// Passed as the Steam app id checked in OwnsMichaelDlc.
        /// </summary>
        private const uint MichaelDlcAppId = 0;

        /// <summary>
        /// Keeps the Steam warning to one occurrence per session, even though OwnsMichaelDlc may be
        /// called repeatedly.
        /// </summary>
        private static bool _steamInitializationWarningLogged;

        internal static Plugin Instance { get; private set; }
        /// <summary>
        /// Usable only after Awake has set Instance. Every Log call in this document depends on
        /// that.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log => Instance.Logger;
        internal static BepInEx.Configuration.ConfigEntry<bool> UseEdwardBackground { get; private set; }


        private void Awake()
        {
            // Set first so that Log works for everything Awake calls afterwards.
            Instance = this;
            UseEdwardBackground = Config.Bind(
                "Visuals",
                "Use Edward Background",
                true,
                "Use the Edward DLC main-menu background when The Madness of Michael DLC is owned.");
            OriginsSaveProfile.Initialize();
            var harmony = new HarmonyLib.Harmony("example.cursedwordsorigins");
            harmony.PatchAll(typeof(Plugin).Assembly);
            // Runs after PatchAll. Because CWAPI loads first, any transpiler it already applied is
            // visible to the check inside.
            PatchModdedTileScoring();
            Logger.LogInfo("Cursed Words: Origins Harmony patches registered.");
        }

        /// <summary>
        /// Finds one specific CalculateOverallScore overload and CWAPI's transpiler by reflection.
        /// It applies the transpiler only when both are found and it is not already on the method.
        /// </summary>
        private void PatchModdedTileScoring()
        {
            var expectedParameters = new[]
            {
                typeof(System.Collections.Generic.List<TileSelection>),
                typeof(System.Collections.Generic.List<string>),
                typeof(System.Collections.Generic.List<Item>),
                typeof(System.Collections.Generic.List<HistoricWord>),
                typeof(System.Collections.Generic.List<BossModifier>),
                typeof(GridData),
                typeof(int),
            };

            // A candidate matches only if its name is CalculateOverallScore, its first seven
            // parameter types match in order, and an eighth parameter named submittedWords has a
            // type named SubmittedWords. That eighth type is matched by name because the code does
            // not reference it directly.
            var scoreMethod = typeof(ScoreCalculation)
                .GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                .FirstOrDefault(method =>
                {
                    if (method.Name != "CalculateOverallScore")
                        return false;

                    var parameters = method.GetParameters();
                    // Requires exactly one parameter beyond the seven expected types.
                    if (parameters.Length != expectedParameters.Length + 1)
                        return false;

                    for (int index = 0; index < expectedParameters.Length; index++)
                    {
                        if (parameters[index].ParameterType != expectedParameters[index])
                            return false;
                    }

                    return parameters[expectedParameters.Length].Name == "submittedWords" &&
                           parameters[expectedParameters.Length].ParameterType.Name == "SubmittedWords";
                });
            // The transpiler sits on a nested type that may be non-public, so both lookups include
            // non-public members.
            var scoreTranspiler = typeof(CWAPI.Tiles.ModdedTileType)
                .GetNestedType("ApplyModdedTileBonuses", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                ?.GetMethod("Transpiler", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

            // If either side is missing, the method logs a warning and leaves scoring unpatched.
            if (scoreMethod == null || scoreTranspiler == null)
            {
                Logger.LogWarning("Could not locate CWAPI's modded tile scoring patch for this game version.");
                return;
            }

            // If CWAPI already applies this transpiler, leave its patch intact.
            var patchInfo = HarmonyLib.Harmony.GetPatchInfo(scoreMethod);
            // Compares the patch methods themselves, so a transpiler from any other source does
            // not count as present.
            if (patchInfo != null && patchInfo.Transpilers.Any(patch => patch.PatchMethod == scoreTranspiler))
                return;

            var harmony = new HarmonyLib.Harmony("example.cursedwordsorigins");
            harmony.Patch(scoreMethod, transpiler: new HarmonyLib.HarmonyMethod(scoreTranspiler));
            Logger.LogInfo("Applied CWAPI tile scoring compatibility patch.");
        }

        /// <summary>
        /// Returns false without touching Steam when Steam is not initialized. Otherwise it returns
        /// Steam's subscription answer for the app id.
        /// </summary>
        internal static bool OwnsMichaelDlc()
        {
            if (!SteamManager.Initialized)
            {
                if (!_steamInitializationWarningLogged)
                {
                    Log.LogWarning("Steam is not initialized; using the normal Michael background.");
                    _steamInitializationWarningLogged = true;
                }
                return false;
            }

            return Steamworks.SteamApps.BIsSubscribedApp(new Steamworks.AppId_t(MichaelDlcAppId));
        }
    }

    public sealed class Edward : ModdedCharacter
    {
        /// <summary>
        /// Fetched on every access rather than stored, using the same JIFF emotion that is passed
        /// to the base constructor.
        /// </summary>
        public override Sprite CharacterSprite => DialogueUtility.GetEmotionSprite(Emotions.JIFF);

        public Edward() : base(
            "Edward",
            "Edward",
            "The playful co-founder of the Secret Syntactic Society who makes up new rules as he goes.",
            new EdwardsPin(),
            null,
            new Color32(90, 156, 224, 255),
            new Color32(242, 190, 80, 255),
            Vector3.zero,
            Vector3.zero,
            new List<Type>(),
            Emotions.JIFF,
            false,
            "")
        {
        }

        /// <summary>
        /// Always unlocked, whatever the save state is.
        /// </summary>
        public override bool CheckUnlocked()
        {
            return true;
        }
    }
}
