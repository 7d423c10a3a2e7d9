/*
 * Limits the game's menus to this mod's content and unlocks it. After other patches run, the
 * character roster and the save-slot tiles are cut down to Edward and Michael, and those
 * characters always report as unlocked. The global challenge table is briefly emptied of base-game
 * challenges while the challenge screen builds its list, then restored from a snapshot. The
 * completion count is rewritten to include only this mod's challenges. Access to challenges is
 * forced open, and the secret boss check is skipped.
 */
using CWAPI.Characters;
using CWAPI.Challenges;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CursedWordsOrigins
{
    static class OriginsContentFilter
    {
        /// <summary>
        /// A type belongs to this mod only if it is declared in the plugin's own assembly and
        /// derives from the CWAPI modded base type. Both conditions are required.
        /// </summary>
        internal static bool IsOriginsCharacter(Type characterType)
        {
            return characterType.Assembly == typeof(Plugin).Assembly &&
                typeof(ModdedCharacter).IsAssignableFrom(characterType);
        }

        internal static bool IsOriginsChallenge(Type challengeType)
        {
            return challengeType.Assembly == typeof(Plugin).Assembly &&
                typeof(ModdedChallenge).IsAssignableFrom(challengeType);
        }

        internal static void KeepOriginsCharacters(Dictionary<Type, bool> characters)
        {
            // The keys are copied into an array first, because removing entries while enumerating
            // the dictionary's own key collection would throw.
            foreach (Type characterType in characters.Keys.Where(type => !IsOriginsCharacter(type)).ToArray())
                characters.Remove(characterType);
        }

        internal static void EnsureOriginsCharacters(Dictionary<Type, bool> characters)
        {
            // Both characters are added or overwritten as available, even if the base game's
            // roster never listed them.
            characters[typeof(Edward)] = true;
            characters[typeof(Michael)] = true;
        }

        internal static IDictionary TemporarilyKeepOriginsChallenges()
        {
            // The Hashtable copy holds every entry, base-game ones included, so the full table can
            // be restored later.
            IDictionary snapshot = new System.Collections.Hashtable(ChallengeRuns.ItemUnlocks);
            foreach (Type baseGameChallengeType in ChallengeRuns.ItemUnlocks.Keys
                .Where(type => !IsOriginsChallenge(type)).ToArray())
            {
                ChallengeRuns.ItemUnlocks.Remove(baseGameChallengeType);
            }
            return snapshot;
        }

        internal static void RestoreChallenges(IDictionary snapshot)
        {
            if (snapshot == null)
                return;

            IDictionary original = ChallengeRuns.ItemUnlocks;
            // The live table is cleared and refilled in place, not replaced, so code that holds a
            // reference to it sees the restored entries.
            original.Clear();
            foreach (DictionaryEntry entry in snapshot)
                original.Add(entry.Key, entry.Value);
        }
    }

    [HarmonyPatch(typeof(CharacterSelectController), nameof(CharacterSelectController.GetCharacters))]
    static class OriginsCharacterRosterPatch
    {
        /// <summary>
        /// Priority.Last makes this postfix run after other postfixes, so their changes to the
        /// roster are filtered as well.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Dictionary<Type, bool> ____characters, Dictionary<Type, bool> ____dlcCharacters,
            ref Character ____activeCharacter, ref bool ____inSecretClubhouseMode)
        {
            OriginsContentFilter.KeepOriginsCharacters(____characters);
            OriginsContentFilter.KeepOriginsCharacters(____dlcCharacters);
            OriginsContentFilter.EnsureOriginsCharacters(____characters);

            // A surviving active character keeps its selection, and the clubhouse flag is set to
            // match the dictionary that lists it.
            if (____activeCharacter != null && OriginsContentFilter.IsOriginsCharacter(____activeCharacter.GetType()))
            {
                if (____characters.ContainsKey(____activeCharacter.GetType()))
                    ____inSecretClubhouseMode = false;
                else if (____dlcCharacters.ContainsKey(____activeCharacter.GetType()))
                    ____inSecretClubhouseMode = true;
            }
            else
            {
                // Otherwise the first remaining regular character is instantiated, and the DLC
                // roster is the fallback if no regular character is left.
                Type defaultType = ____characters.Keys.FirstOrDefault();
                if (defaultType != null)
                {
                    ____activeCharacter = (Character)Activator.CreateInstance(defaultType);
                    ____inSecretClubhouseMode = false;
                }
                else
                {
                    defaultType = ____dlcCharacters.Keys.FirstOrDefault();
                    if (defaultType != null)
                    {
                        ____activeCharacter = (Character)Activator.CreateInstance(defaultType);
                        ____inSecretClubhouseMode = true;
                    }
                    else
                        Plugin.Log.LogError("Origins character filtering left no playable characters.");
                }
            }
        }
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.IsCharacterUnlocked), typeof(Character))]
    static class OriginsCharacterUnlockPatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Character character, ref bool __result)
        {
            if (character != null && OriginsContentFilter.IsOriginsCharacter(character.GetType()))
                __result = true;
        }
    }

    [HarmonyPatch(typeof(SaveSlotController), nameof(SaveSlotController.Populate), typeof(SaveFile), typeof(bool))]
    static class OriginsSaveSlotCharactersPatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(bool isNewFile, CharacterSelectTile[] ____characterTiles)
        {
            // New files keep the game's own tiles, and only existing saves are repopulated.
            if (isNewFile)
                return;

            if (____characterTiles == null || ____characterTiles.Length < 2)
            {
                Plugin.Log.LogError("Save slot screen does not have two character tiles for Origins characters.");
                return;
            }

            // Every tile is hidden first, so extra tiles beyond the first two never show base-game
            // characters.
            foreach (CharacterSelectTile tile in ____characterTiles)
            {
                if (tile == null)
                    continue;
                tile.gameObject.SetActive(false);
            }

            PopulateOriginsCharacterTile(____characterTiles[0], new Edward());
            PopulateOriginsCharacterTile(____characterTiles[1], new Michael());
            // Each tile's parent layout is rebuilt immediately, so the newly shown tiles are
            // placed in the same frame.
            foreach (CharacterSelectTile tile in ____characterTiles.Take(2))
            {
                RectTransform layout = tile.transform.parent as RectTransform;
                if (layout != null)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(layout);
            }
        }

        static void PopulateOriginsCharacterTile(CharacterSelectTile tile, Character character)
        {
            if (tile == null)
                throw new InvalidOperationException($"Could not create the save-slot tile for {character.GetName()}.");

            tile.Populate(character, null, true, true);
            tile.gameObject.SetActive(true);
        }
    }

    [HarmonyPatch(typeof(ChallengesCanvasController), nameof(ChallengesCanvasController.Start))]
    static class OriginsChallengeListPatch
    {
        /// <summary>
        /// The snapshot is shared between Prefix, Postfix and Finalizer across a single Start call.
        /// </summary>
        static IDictionary _challengeSnapshot;

        [HarmonyPriority(Priority.Last)]
        static void Prefix()
        {
            _challengeSnapshot = OriginsContentFilter.TemporarilyKeepOriginsChallenges();
        }

        static void Postfix(TextMeshProUGUI ____challengesCompletedTMP)
        {
            // The base-game challenges come back right after Start, so the filtered table never
            // outlasts the list build.
            OriginsContentFilter.RestoreChallenges(_challengeSnapshot);
            _challengeSnapshot = null;

            // Both counts are limited to this mod's challenges: the total is read from the
            // restored table, and the completed count from CWAPI's modded list.
            int total = ChallengeRuns.ItemUnlocks.Keys.Count(OriginsContentFilter.IsOriginsChallenge);
            int completed = CWAPI.Utilities.ChallengeUtils.ModdedChallenges
                .Count(challenge => OriginsContentFilter.IsOriginsChallenge(challenge.GetType()) && challenge.IsCompleted);
            ____challengesCompletedTMP.SetText($"{completed} of {total} COMPLETED");
        }

        /// <summary>
        /// The finalizer runs after Start even when it throws, so the table is restored on failure
        /// too. After a normal Postfix the snapshot is already null, and RestoreChallenges does
        /// nothing. The exception is returned unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception)
        {
            OriginsContentFilter.RestoreChallenges(_challengeSnapshot);
            _challengeSnapshot = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.AreChallengesUnlocked))]
    static class OriginsChallengeAccessPatch
    {
        static void Postfix(ref bool __result)
        {
            __result = true;
        }
    }

    [HarmonyPatch(typeof(RunProgress), nameof(RunProgress.CheckSecretBossesConditions))]
    static class OriginsDisableSecretBossesPatch
    {
        static bool Prefix()
        {
            // Returning false from a Harmony prefix skips the original method, so secret boss
            // conditions are never evaluated.
            return false;
        }
    }
}
