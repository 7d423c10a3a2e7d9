/*
 * Plays the Origins story on the main menu and applies the configured background. A Harmony
 * postfix on the menu's Start keeps the menu's dialogue controller and both backgrounds, applies
 * the "Use Edward Background" setting, and starts a coroutine that plays the introduction once and
 * then every story beat that has come due. Each line waits for a next-click that
 * OriginsCharacterIntroAdvancePatch forwards to OnDialogueAdvance. ReplayCutscene plays a seen
 * scene from the STORY tab the same way and marks nothing seen.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace CursedWordsOrigins
{
    [HarmonyPatch(typeof(MainMenuController), "Start")]
    internal static class OriginsMainMenuTutorialPatch
    {
        /// <summary>
        /// _storyInProgress blocks a second story or replay from starting and gates
        /// OnDialogueAdvance, as the intro patch's flag does.
        /// </summary>
        private static bool _storyInProgress;
        private static bool _dialogueAdvanceRequested;
        private static DialogueController _dialogueController;
        private static GameObject _standardBackground;
        private static GameObject _edwardBackground;

        private static void Postfix(MainMenuController __instance, DialogueController ____dialogueController,
            GameObject ____standardBackground, GameObject ____edwardBackground)
        {
            _dialogueController = ____dialogueController;
            _standardBackground = ____standardBackground;
            _edwardBackground = ____edwardBackground;
            ApplyConfiguredBackground();
            __instance.StartCoroutine(ShowMainMenuStory());
        }

        /// <summary>
        /// Edward's background shows only when the setting is on and the DLC is owned; otherwise the
        /// standard one does. Does nothing before a main menu has started.
        /// </summary>
        internal static void ApplyConfiguredBackground()
        {
            if (_standardBackground == null || _edwardBackground == null)
                return;

            bool useEdward = Plugin.UseEdwardBackground.Value && Plugin.OwnsMichaelDlc();
            _standardBackground.SetActive(!useEdward);
            _edwardBackground.SetActive(useEdward);
        }

        /// <summary>
        /// The introduction is marked seen only after its last line, so an interrupted one plays again
        /// next time. The due beats follow in the same coroutine.
        /// </summary>
        private static IEnumerator ShowMainMenuStory()
        {
            bool showIntroduction = !OriginsCharacterIntroProgress.HasSeen(OriginsPinStory.IntroductionKey);
            if (_storyInProgress || _dialogueController == null || (!showIntroduction && !OriginsPinStory.HasPendingStory()))
                yield break;

            _storyInProgress = true;
            try
            {
                if (showIntroduction)
                {
                    foreach ((string text, Emotions emotion) in OriginsPinStory.IntroductionLines)
                        yield return ShowDialogueLine(_dialogueController, text, emotion);
                    OriginsCharacterIntroProgress.MarkSeen(OriginsPinStory.IntroductionKey);
                }

                yield return OriginsPinStory.ShowPendingBeats(_dialogueController, ShowDialogueLine);
            }
            finally
            {
                _storyInProgress = false;
            }
        }

        /// <summary>
        /// Plays a seen cutscene's lines through the main menu's dialogue; no seen key changes.
        /// </summary>
        internal static void ReplayCutscene(SettingsMenuController settingsMenu, OriginsStoryCutscene cutscene)
        {
            if (_storyInProgress || _dialogueController == null)
            {
                Plugin.Log.LogWarning($"Cannot replay '{cutscene.Title}' while no main-menu dialogue is free.");
                return;
            }

            settingsMenu.StartCoroutine(PlayCutscene(cutscene));
        }

        private static IEnumerator PlayCutscene(OriginsStoryCutscene cutscene)
        {
            _storyInProgress = true;
            try
            {
                foreach ((string text, Emotions emotion) in cutscene.Lines)
                    yield return ShowDialogueLine(_dialogueController, text, emotion);
            }
            finally
            {
                _storyInProgress = false;
            }
        }

        /// <summary>
        /// Shows the line, then waits frame by frame for a click and pauses 0.35 seconds before the
        /// next line.
        /// </summary>
        private static IEnumerator ShowDialogueLine(DialogueController dialogueController, string text, Emotions emotion)
        {
            _dialogueAdvanceRequested = false;
            dialogueController.DialogueEvent((text, emotion), false, true);

            while (!_dialogueAdvanceRequested)
                yield return null;

            _dialogueAdvanceRequested = false;
            yield return new WaitForSeconds(0.35f);
        }

        /// <summary>
        /// Ignored unless a story or replay is playing, so other dialogue clicks change nothing.
        /// </summary>
        internal static void OnDialogueAdvance()
        {
            if (_storyInProgress)
                _dialogueAdvanceRequested = true;
        }
    }
}
