/*
 * Plays Edward's or Michael's introduction and a one-time stage-count tip on the first stage of a
 * normal run, and records what was shown in a per-slot text file. A Harmony postfix wraps the
 * game's grid transition coroutine, so the dialogue starts only after that transition has
 * finished. Each line waits for a flag set by a second patch on the dialogue controller's
 * next-click callback. _introInProgress keeps clicks from other dialogue from setting it.
 * OriginsCharacterIntroProgress stores seen keys one per line, and the pin story code reads and
 * writes the same store.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace CursedWordsOrigins
{
    /// <summary>
    /// Shows the selected character's introduction the first time they play this mod.
    /// </summary>
    [HarmonyPatch(typeof(EncounterController), "TransitionGridIn")]
    internal static class OriginsCharacterIntroPatch
    {
        /// <summary>
        /// Static, so these flags are shared by every encounter. _introInProgress both blocks a
        /// second intro from starting and gates OnDialogueAdvance.
        /// </summary>
        private static bool _introInProgress;
        private static bool _dialogueAdvanceRequested;

        /// <summary>
        /// ____dialogueController is Harmony's injection of the instance field named
        /// _dialogueController. The original coroutine is not lost; it is handed to the wrapper,
        /// which runs it first.
        /// </summary>
        private static void Postfix(ref IEnumerator __result, DialogueController ____dialogueController)
        {
            __result = ShowCharacterIntroAfterGridIsReady(__result, GameStatics.GetPlayer(), ____dialogueController);
        }

        /// <summary>
        /// Drives the original enumerator by hand and forwards each yielded value, so Unity waits
        /// exactly as it would have. Pin quest runs, which have active challenges, end here with no
        /// intro.
        /// </summary>
        private static IEnumerator ShowCharacterIntroAfterGridIsReady(IEnumerator gridTransition, Player player, DialogueController dialogueController)
        {
            while (gridTransition.MoveNext()) yield return gridTransition.Current;
            if (OriginsPinQuestRules.HasActiveChallenges(player?.CurrentRunProgress)) yield break;
            yield return ShowCharacterIntroIfNeeded(player, dialogueController);
        }

        internal static IEnumerator ShowCharacterIntroIfNeeded(Player player, DialogueController dialogueController)
        {
            // A null player makes both checks false, so the || chain below stops at the first
            // clause before dereferencing player.
            bool isOriginsCharacter = player?.GetCharacter() is Edward || player?.GetCharacter() is Michael;
            if (!isOriginsCharacter || player.CurrentRunProgress == null
                || OriginsPinQuestRules.HasActiveChallenges(player.CurrentRunProgress)
                || !player.CurrentRunProgress.IsFirstStage()
                || _introInProgress)
            {
                yield break;
            }

            string introKey = player.GetCharacter() is Michael ? OriginsCharacterIntroProgress.MichaelIntroKey : OriginsCharacterIntroProgress.EdwardIntroKey;
            // Replaying forces the character intro even when it is seen; the later MarkSeen then
            // changes nothing.
            bool showCharacterIntro = !OriginsCharacterIntroProgress.HasSeen(introKey) || GameStatics.IsReplayingIntro;
            int completedPinQuests = OriginsPinQuestRules.GetCompletedPinQuestCount();
            int stageCount = GameStatics.GetNumberOfStages();
            // For example, 4 stages gives the key "Edward.StageCountTutorial.4". After a second
            // quest raises runs to 5, the key for 5 is unseen, so a new tip plays once. With no
            // completed quest the tip never shows.
            string stageTutorialKey = OriginsCharacterIntroProgress.GetStageCountTutorialKey(stageCount);
            bool showStageCountTutorial = completedPinQuests > 0 && !OriginsCharacterIntroProgress.HasSeen(stageTutorialKey);
            if (!showCharacterIntro && !showStageCountTutorial)
                yield break;

            // Set before the first yield so a second call during this dialogue returns early. The
            // finally clears it when the iterator ends or is disposed.
            _introInProgress = true;
            try
            {
                if (showCharacterIntro)
                {
                    if (player.GetCharacter() is Michael)
                    {
                        yield return ShowDialogueLine(dialogueController, "I'm Michael. Edward and I started the Secret Syntactic Society together to share the game we both loved.", Emotions.Angry);
                        yield return ShowDialogueLine(dialogueController, "Words on the Street was one of my old favorites. I used to play it with friends, and I was always the one keeping the rules straight. Edward wasn't very interested in that game though...", Emotions.Angry);
                        yield return ShowDialogueLine(dialogueController, "I care about keeping the rules clear. Edward is always imagining what else the game could do. That's why we approach it differently.", Emotions.Angry);
                        yield return ShowDialogueLine(dialogueController, "I keep notes on the fairies. I can describe what the fairies do, but I still don't know why they're here.", Emotions.Neutral);
                        yield return ShowDialogueLine(dialogueController, "And please, spell properly. Ordinary, colourless letters build a streak; curses, wildcards, or coloured tiles break it. Keep the streak going, and the score bonus will grow.", Emotions.Angry);
                    }
                    else
                    {
                        yield return ShowDialogueLine(dialogueController, "I'm Edward. My brother Michael and I started the Secret Syntactic Society together. This is my first pin: the Pin of Pins!", Emotions.Happy);
                        yield return ShowDialogueLine(dialogueController, "Michael helps keep our game clear. I love imagining all the new ways we could play it.", Emotions.Normal);
                        yield return ShowDialogueLine(dialogueController, "Let's go find some new rules to play with!", Emotions.Happy);
                    }

                    // Marked only after every line has played, so an interrupted intro shows again
                    // next time.
                    OriginsCharacterIntroProgress.MarkSeen(introKey);
                }

                if (showStageCountTutorial)
                {
                    // Five or more stages picks the maximum message; 4 stages picks the
                    // first-quest message.
                    string stageMessage = stageCount >= 5
                        ? "Your completed quests have stretched each run to 5 stages. That's the maximum, so future quests won't add more."
                        : "Your first completed pin quest has stretched each run to 4 stages. Complete another quest and they'll grow to 5, the maximum.";
                    yield return ShowDialogueLine(dialogueController, stageMessage, Emotions.Normal);
                    OriginsCharacterIntroProgress.MarkSeen(stageTutorialKey);
                }
            }
            finally
            {
                _introInProgress = false;
            }
        }

        /// <summary>
        /// The flag is cleared before showing the line so an earlier click can't skip it. It is
        /// then polled every frame until a click arrives, and a 0.35 second pause follows before
        /// the next line.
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
        /// Ignored unless an intro is running, so clicks in the game's other dialogue leave the
        /// flag untouched.
        /// </summary>
        internal static void OnDialogueAdvance()
        {
            if (_introInProgress)
                _dialogueAdvanceRequested = true;
        }
    }

    [HarmonyPatch(typeof(DialogueController), "ClickNextCallback")]
    internal static class OriginsCharacterIntroAdvancePatch
    {
        /// <summary>
        /// Every next-click is forwarded to both the intro and the main-menu tutorial waiters.
        /// </summary>
        private static void Postfix()
        {
            OriginsCharacterIntroPatch.OnDialogueAdvance();
            OriginsMainMenuTutorialPatch.OnDialogueAdvance();
        }
    }

    /// <summary>
    /// Keeps seen keys for the current save slot as a text file with one key per line. Keys are
    /// compared ordinally, so case matters.
    /// </summary>
    internal static class OriginsCharacterIntroProgress
    {
        internal const string EdwardIntroKey = "Edward.Intro.v4";
        internal const string MichaelIntroKey = "Michael.Intro.v3";

        internal static string GetStageCountTutorialKey(int stageCount)
        {
            return "Edward.StageCountTutorial." + stageCount;
        }

        /// <summary>
        /// Re-reads the whole file on each call with no cache, so it always reflects the latest
        /// MarkSeen.
        /// </summary>
        internal static bool HasSeen(string key)
        {
            return ReadSeenKeys().Contains(key);
        }

        /// <summary>
        /// A key already present is not written again, so the file holds no duplicates from this
        /// method.
        /// </summary>
        internal static void MarkSeen(string key)
        {
            string path = GetPath(GameStatics.SaveSlot);
            HashSet<string> seenKeys = ReadSeenKeys();
            if (!seenKeys.Add(key))
                return;

            // AppendAllText creates the file when it is missing, which is the first mark in a
            // slot.
            File.AppendAllText(path, key + System.Environment.NewLine);
        }

        private static HashSet<string> ReadSeenKeys()
        {
            string path = GetPath(GameStatics.SaveSlot);
            if (!File.Exists(path))
                return new HashSet<string>(System.StringComparer.Ordinal);

            return new HashSet<string>(File.ReadAllLines(path), System.StringComparer.Ordinal);
        }

        /// <summary>
        /// A slotIndex of 0 means the current slot; for example, 0 with SaveSlot 2 deletes the slot
        /// 2 file. A missing file is left alone.
        /// </summary>
        internal static void ResetSlotProgress(int slotIndex)
        {
            string path = GetPath(slotIndex == 0 ? GameStatics.SaveSlot : slotIndex);
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// For example, slot 2 maps to "slot_2_character_intros.txt" inside the profile directory.
        /// </summary>
        private static string GetPath(int slotIndex)
        {
            return Path.Combine(OriginsSaveProfile.EnsureProfileDirectory(), "slot_" + slotIndex + "_character_intros.txt");
        }
    }
}
