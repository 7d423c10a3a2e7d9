/*
 * Adjusts character selection and the in-run portrait for Edward and Michael. EdwardArt swaps in a
 * fixed emotion sprite, shrinks the select-screen image around its centre, and remembers which
 * pulse animation belongs to the active portrait. The PopulateElements prefix and postfix apply or
 * undo this per character. The postfix also wraps the returned coroutine so the sprite is
 * re-applied after every step. Separate patches move Edward's tile just before Michael's and clamp
 * the crown index to the available crown colours.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using CWAPI.Utilities;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CursedWordsOrigins
{
    /// <summary>
    /// Holds the shared portrait state: the cached original transforms and the portrait animation
    /// whose pulse is suppressed.
    /// </summary>
    internal static class EdwardArt
    {
        private const float CharacterSelectScale = 0.25f;

        /// <summary>
        /// Keyed by Image, and filled the first time an image is scaled. Later calls start from the
        /// cached values instead of the already shrunk ones, so repeated scaling never compounds.
        /// </summary>
        private static readonly Dictionary<Image, (Vector3 scale, Vector3 position)>
            CharacterSelectOriginalTransforms =
                new Dictionary<Image, (Vector3, Vector3)>();

        /// <summary>
        /// Michael gets the NewHappy sprite and every other character gets Falling. The animator is
        /// disabled so it cannot swap the sprite back. Both failure paths log and leave the image
        /// unchanged.
        /// </summary>
        internal static void Apply(Image image, Animator animator, Character character)
        {
            if (image == null) { Plugin.Log.LogError("Origins character portrait image was not found."); return; }
            Emotions emotion = character is Michael ? Emotions.NewHappy : Emotions.Falling;
            Sprite emotionSprite = DialogueUtility.GetEmotionSprite(emotion);
            if (emotionSprite == null)
            {
                Plugin.Log.LogError("The character portrait for '" + character.GetName() + "' was not available.");
                return;
            }
            image.sprite = emotionSprite;
            image.preserveAspect = true;
            if (animator != null) animator.enabled = false;
        }

        internal static void ApplyCharacterSelect(Image image, Animator animator, Character character)
        {
            Apply(image, animator, character);
        }

        internal static void SetCharacterSelectScale(Image image)
        {
            if (image == null) return;
            RectTransform rect = image.rectTransform;
            // Caching only on first sight means a restore always returns to the state before any
            // shrinking.
            if (!CharacterSelectOriginalTransforms.TryGetValue(image, out (Vector3 scale, Vector3 position) original))
            {
                original = (rect.localScale, rect.localPosition);
                CharacterSelectOriginalTransforms.Add(image, original);
            }

            // Offset from the pivot to the rect's centre, in local units. For example, pivot (0,
            // 0) on a 400 × 600 rect gives (200, 300).
            Vector3 rectOffset = new Vector3(
                (0.5f - rect.pivot.x) * rect.rect.width,
                (0.5f - rect.pivot.y) * rect.rect.height,
                0f);
            // Shifting by 0.75 of the scaled offset keeps the centre in place while the scale
            // drops to 0.25. The centre was at position + offset × scale, and after the change it
            // is position + 0.75 × offset × scale + 0.25 × offset × scale, the same point.
            rect.localPosition = original.position + Vector3.Scale(rectOffset, original.scale * 0.75f);
            rect.localScale = original.scale * CharacterSelectScale;
        }

        /// <summary>
        /// Does nothing for images that were never scaled.
        /// </summary>
        internal static void RestoreCharacterSelectScale(Image image)
        {
            if (image != null && CharacterSelectOriginalTransforms.TryGetValue(image, out var original))
            {
                image.rectTransform.localScale = original.scale;
                image.rectTransform.localPosition = original.position;
            }
        }

        internal static void SetActiveCharacterPortraitAnimation(UIElementGenericAnimations animation)
        {
            activeCharacterPortraitAnimation = animation;
        }

        internal static bool IsActiveCharacterPortraitAnimation(UIElementGenericAnimations animation)
        {
            return animation == activeCharacterPortraitAnimation;
        }

        /// <summary>
        /// A single static slot, so only the most recently shown Edward or Michael portrait has its
        /// pulse suppressed; null suppresses nothing.
        /// </summary>
        private static UIElementGenericAnimations activeCharacterPortraitAnimation;
    }

    /// <summary>
    /// When Edward's tile comes after Michael's, Edward's tile is moved into Michael's slot and
    /// Michael's tile follows it.
    /// </summary>
    [HarmonyPatch(typeof(CharacterSelectVisualController), "PopulateCharacterSelectPanel")]
    internal static class OriginsCharacterSelectOrderPatch
    {
        private static void Postfix(ref List<CharacterSelectTile> __result)
        {
            int edwardIndex = __result.FindIndex(tile => tile.MyCharacter is Edward);
            int michaelIndex = __result.FindIndex(tile => tile.MyCharacter is Michael);
            if (edwardIndex < 0 || michaelIndex < 0 || edwardIndex < michaelIndex) return;
            CharacterSelectTile edwardTile = __result[edwardIndex];
            CharacterSelectTile michaelTile = __result[michaelIndex];
            // Removing the higher index first keeps michaelIndex valid. For example, Michael at 2
            // and Edward at 5 become Edward at 2 and Michael at 3, and the tiles between shift
            // down by one.
            __result.RemoveAt(edwardIndex);
            __result.RemoveAt(michaelIndex);
            __result.Insert(michaelIndex, edwardTile);
            __result.Insert(michaelIndex + 1, michaelTile);
            // Sibling order is rewritten to match the list, so the layout follows the new order.
            for (int i = 0; i < __result.Count; i++)
                __result[i].transform.SetSiblingIndex(i);
        }
    }

    [HarmonyPatch(typeof(CharacterSelectTile), "Populate")]
    internal static class OriginsCharacterTileCrownPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            OriginsCharacterCrownPatch.ReplaceAscensionLookup(instructions);
    }

    [HarmonyPatch(typeof(CharacterSelectVisualController), "PopulateElements")]
    internal static class OriginsCharacterPanelCrownPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            OriginsCharacterCrownPatch.ReplaceAscensionLookup(instructions);
    }

    internal static class OriginsCharacterCrownPatch
    {
        /// <summary>
        /// Rewrites every call to GetHighestCompletedAscension(Character) in the patched method
        /// into the clamped version below. Throws if either method cannot be resolved, so patching
        /// fails outright instead of leaving calls half redirected.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ReplaceAscensionLookup(IEnumerable<CodeInstruction> instructions)
        {
            var original = AccessTools.Method(typeof(SaveManager), nameof(SaveManager.GetHighestCompletedAscension), new[] { typeof(Character) });
            var replacement = AccessTools.Method(typeof(OriginsCharacterCrownPatch), nameof(GetDisplayHighestCompletedAscension));
            if (original == null || replacement == null) throw new System.InvalidOperationException("Could not prepare the character crown display patch.");
            foreach (var instruction in instructions)
            {
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && Equals(instruction.operand, original))
                    instruction.operand = replacement;
                yield return instruction;
            }
        }

        /// <summary>
        /// Caps the value at the last crown colour index. With 5 colours, an ascension of 7 shows
        /// as 4.
        /// </summary>
        private static int GetDisplayHighestCompletedAscension(Character character) =>
            System.Math.Min(DialogueUtility.CrownColours.Count - 1, SaveManager.GetHighestCompletedAscension(character));
    }

    [HarmonyPatch(typeof(UIElementGenericAnimations), "ActionPulse")]
    internal static class EdwardCharacterSelectPulsePatch
    {
        /// <summary>
        /// Skips the pulse only for the portrait animation registered by EdwardArt.
        /// </summary>
        private static bool Prefix(UIElementGenericAnimations __instance)
        {
            return !EdwardArt.IsActiveCharacterPortraitAnimation(__instance);
        }
    }

    [HarmonyPatch(typeof(CharacterSelectVisualController), "PopulateElements")]
    internal static class EdwardCharacterSelectVisualPatch
    {
        /// <summary>
        /// Runs before the panel is built: Edward and Michael get the sprite, the shrink and pulse
        /// suppression; any other character gets the original transform and the animator back and
        /// clears the suppression.
        /// </summary>
        private static void Prefix(Character character, Image ____characterImage, Animator ____characterAnimator,
            UIElementGenericAnimations ____characterPortraitUIEGA)
        {
            if (character is Edward || character is Michael)
            {
                EdwardArt.ApplyCharacterSelect(____characterImage, ____characterAnimator, character);
                EdwardArt.SetCharacterSelectScale(____characterImage);
                EdwardArt.SetActiveCharacterPortraitAnimation(____characterPortraitUIEGA);
            }
            else
            {
                EdwardArt.RestoreCharacterSelectScale(____characterImage);
                if (____characterAnimator != null) ____characterAnimator.enabled = true;
                EdwardArt.SetActiveCharacterPortraitAnimation(null);
            }
        }

        /// <summary>
        /// The original returns a coroutine that can redraw the portrait, so for Edward and Michael
        /// it is wrapped to keep the custom art applied.
        /// </summary>
        private static void Postfix(Character character, ref IEnumerator __result, Image ____characterImage, Animator ____characterAnimator)
        {
            if (__result == null || ____characterImage == null) return;
            if (!(character is Edward) && !(character is Michael))
            {
                EdwardArt.RestoreCharacterSelectScale(____characterImage);
                return;
            }
            __result = new EdwardVisualEnumerator(__result, ____characterImage, ____characterAnimator, character);
        }
    }

    /// <summary>
    /// Passes every call through to the wrapped coroutine. After each step it re-applies the
    /// portrait, so anything that step wrote to the image is replaced.
    /// </summary>
    internal sealed class EdwardVisualEnumerator : IEnumerator, System.IDisposable
    {
        private readonly IEnumerator inner;
        private readonly Image image;
        private readonly Animator animator;
        private readonly Character character;

        internal EdwardVisualEnumerator(IEnumerator inner, Image image, Animator animator, Character character)
        {
            this.inner = inner;
            this.image = image;
            this.animator = animator;
            this.character = character;
        }

        public object Current => inner.Current;

        public bool MoveNext()
        {
            // The inner step runs first and the art is applied after it. On the final call, when
            // hasNext is false, the art is still applied once more.
            bool hasNext = inner.MoveNext();
            EdwardArt.ApplyCharacterSelect(image, animator, character);
            return hasNext;
        }

        public void Reset() { inner.Reset(); }

        public void Dispose()
        {
            (inner as System.IDisposable)?.Dispose();
        }
    }

    [HarmonyPatch(typeof(PlayerCharacterController), "PopulateCharacterAnimator")]
    internal static class EdwardInRunVisualPatch
    {
        /// <summary>
        /// Applies the same portrait whenever the in-run character animator is populated for Edward
        /// or Michael.
        /// </summary>
        private static void Postfix(Image ____portraitImage, Animator ____portraitAnimator)
        {
            Player player = GameStatics.GetPlayer();
            if (player?.GetCharacter() is Edward || player?.GetCharacter() is Michael)
                EdwardArt.Apply(____portraitImage, ____portraitAnimator, player.GetCharacter());
        }
    }
}
