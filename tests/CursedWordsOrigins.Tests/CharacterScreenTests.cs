/*
 * Checks the character select screen, the in-run portrait and the save slot tiles on the host that
 * HostTest loads. Each test calls the controllers directly and advances coroutines through
 * CoroutineRunner rather than waiting for frames. One test reorders the static CharacterTypes list
 * and puts it back in a finally block, because that list outlives the test.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CursedWordsOrigins.Tests
{
    public class CharacterScreenTests : HostTest
    {
        /// <summary>
        /// Finds the rect's centre in parent space: the pivot-to-centre offset is (0.5 - pivot)
        /// times the size, scaled by localScale and added to localPosition. Example: width 100,
        /// pivot x 0 and scale 0.25 put the centre 12.5 to the right of localPosition.
        /// </summary>
        private static Vector3 Centre(RectTransform rect) =>
            rect.localPosition + Vector3.Scale(new Vector3((0.5f - rect.pivot.x) * rect.rect.width, (0.5f - rect.pivot.y) * rect.rect.height, 0f), rect.localScale);

        [Fact]
        public void EdwardsTileComesRightBeforeMichaels()
        {
            // Edward is moved to the end of CharacterTypes, so the assertion shows that the panel
            // still puts his tile just before Michael's instead of following list order.
            CharacterSelectController.CharacterTypes.Remove(typeof(Edward));
            CharacterSelectController.CharacterTypes.Add(typeof(Edward));
            try
            {
                var visuals = CharacterSelectVisualController.Create(CharacterSelectController.Create());
                var tiles = visuals.PopulateCharacterSelectPanel();

                Assert.Equal(new[] { "Edward", "Michael" }, tiles.Select(tile => tile.MyCharacter.GetName()));
                // The panel's child transforms must be the returned tiles in the same order, so
                // the on-screen hierarchy matches the list.
                Assert.Equal(tiles.Select(tile => tile.transform), visuals.Panel.Cast<Transform>());
            }
            finally
            {
                CharacterSelectController.CharacterTypes.Remove(typeof(Edward));
                // Edward is reinserted at Michael's index, directly before him, whether or not the
                // assertions passed.
                CharacterSelectController.CharacterTypes.Insert(CharacterSelectController.CharacterTypes.IndexOf(typeof(Michael)), typeof(Edward));
            }
        }

        [Fact]
        public void PortraitIsShrunkAroundItsCentreAndRestoredForOthers()
        {
            var visuals = CharacterSelectVisualController.Create(CharacterSelectController.Create());
            RectTransform rect = visuals.Portrait.rectTransform;
            // The starting scale, position and centre are captured so later checks can show that
            // shrinking keeps the centre fixed and that Rodman gets both values back exactly.
            Vector3 scale = rect.localScale, position = rect.localPosition, centre = Centre(rect);

            // The assertions right after StartCoroutine show that the sprite swap, animator
            // shutdown and quarter scale happen before any CoroutineRunner step, and that running
            // to the end keeps the emotion sprite.
            visuals.StartCoroutine(visuals.PopulateElements(new Michael()));
            Assert.Same(DialogueUtility.GetEmotionSprite(Emotions.NewHappy), visuals.Portrait.sprite);
            Assert.False(visuals.PortraitAnimator.enabled);
            Assert.Equal(0, visuals.PortraitAnimations.PulseCount);
            Assert.Equal(scale * 0.25f, rect.localScale);
            Assert.Equal(centre, Centre(rect));
            CoroutineRunner.RunAll();
            Assert.Same(DialogueUtility.GetEmotionSprite(Emotions.NewHappy), visuals.Portrait.sprite);

            // Edward also gets the shrunk portrait, but with the Falling emotion sprite.
            visuals.StartCoroutine(visuals.PopulateElements(new Edward()));
            CoroutineRunner.RunAll();
            Assert.Same(DialogueUtility.GetEmotionSprite(Emotions.Falling), visuals.Portrait.sprite);
            Assert.Equal(scale * 0.25f, rect.localScale);

            // Switching to Rodman restores the exact scale and position, plays one pulse, turns
            // the animator back on and shows his own CharacterSprite.
            visuals.StartCoroutine(visuals.PopulateElements(new Rodman()));
            CoroutineRunner.RunAll();
            Assert.Equal(scale, rect.localScale);
            Assert.Equal(position, rect.localPosition);
            Assert.Equal(1, visuals.PortraitAnimations.PulseCount);
            Assert.True(visuals.PortraitAnimator.enabled);
            Assert.Same(new Rodman().CharacterSprite, visuals.Portrait.sprite);
        }

        [Fact]
        public void CrownIsClampedToTheLastColour()
        {
            // An ascension of 7 is expected to show the colour at index 4, both on the large crown
            // and on Edward's tile.
            SaveManager.SetHighestCompletedAscension(typeof(Edward), 7);
            var visuals = CharacterSelectVisualController.Create(CharacterSelectController.Create());

            visuals.PopulateElements(new Edward());
            var tile = visuals.PopulateCharacterSelectPanel().First(candidate => candidate.MyCharacter is Edward);

            Assert.Equal(DialogueUtility.CrownColours[4], visuals.Crown.color);
            Assert.Equal(DialogueUtility.CrownColours[4], tile.Crown.color);
        }

        [Fact]
        public void InRunPortraitShowsTheCharactersEmotion()
        {
            GameStatics.StartRun(new Michael());
            PlayerCharacterController controller = PlayerCharacterController.Create();
            // The in-run portrait uses the same NewHappy emotion sprite that the select screen
            // shows for Michael.
            controller.PopulateCharacterAnimator();
            Assert.Same(DialogueUtility.GetEmotionSprite(Emotions.NewHappy), controller.Portrait.sprite);
        }

        [Fact]
        public void SaveSlotShowsEdwardAndMichaelOnExistingFilesOnly()
        {
            SaveSlotController slot = SaveSlotController.Create();
            // With false, the first two tiles hold Edward and Michael and the third is hidden.
            // With true, only the first tile shows, and it holds Rodman.
            slot.Populate(SaveManager.CurrentSave, false);
            Assert.IsType<Edward>(slot.Tiles[0].MyCharacter);
            Assert.IsType<Michael>(slot.Tiles[1].MyCharacter);
            Assert.Equal(new[] { true, true, false }, slot.Tiles.Select(tile => tile.gameObject.activeSelf));

            slot.Populate(SaveManager.CurrentSave, true);
            Assert.IsType<Rodman>(slot.Tiles[0].MyCharacter);
            Assert.Equal(new[] { true, false, false }, slot.Tiles.Select(tile => tile.gameObject.activeSelf));

            // A slot built with one tile has no room for the Origins pair, so Edward is not placed
            // there and a warning is logged instead.
            SaveSlotController narrow = SaveSlotController.Create(1);
            narrow.Populate(SaveManager.CurrentSave, false);
            Assert.IsNotType<Edward>(narrow.Tiles[0].MyCharacter);
            Assert.Contains("Save slot screen does not have two character tiles for Origins characters.", Log);
        }
    }
}
