/*
 * Tests Edward's character item, EdwardsPin. Its draft offers unlocked pins, and choosing one adds
 * it to ChosenPins and takes on its tags, colours and description. The chosen pins' hooks then run
 * under EdwardsPin. RecordingPin writes each hook call to a shared list and adds a word bonus of
 * 1, so both call order and score can be checked. Further tests cover Random Access Memory setup
 * and picking Human Hands favourites through inventory clicks.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CursedWordsOrigins.Tests
{
    public class PinOfPinsTests : HostTest
    {
        /// <summary>A pin that records each hook it runs and pays +1 word score.</summary>
        private sealed class RecordingPin : Item
        {
            /// <summary>
            /// Both pins write to the same list, so the order in which A and B are called is
            /// visible.
            /// </summary>
            private readonly List<string> _calls;
            public RecordingPin(string name, List<string> calls) { Name = name; _calls = calls; }
            private void Record(string hook) => _calls.Add(Name + "." + hook);
            public override GridData ApplyStartOfGridEffect(GridData gridData, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll) { Record("Grid"); return gridData; }
            public override GridData FinalStartOfGridEffect(GridData gridData, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll) { Record("FinalGrid"); return gridData; }
            public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles) { Record("Word"); step.WordBonus = new WordBonusToken(1); }
            public override IEnumerator DoStartOfGridAnimation() { Record("Animation"); yield return null; }
            public override void StartOfEncounterSetUp() => Record("SetUp");
            public override void OnAcquire() => Record("Acquire");
            /// <summary>
            /// Each pin returns its name plus "SHARED". The merged list A, SHARED, B shows that the
            /// second SHARED is dropped and first-seen order is kept.
            /// </summary>
            public override List<string> GetAccumulatorWords() => new List<string> { Name, "SHARED" };
        }

        private static (PinDraftVisualController Draft, EdwardsPin Pin) OpenDraft(Player player)
        {
            var draft = PinDraftVisualController.Create();
            // The cast throws unless the run's character item is an EdwardsPin.
            var pin = (EdwardsPin)player.GetCharacter().GetCharacterItem();
            draft.Initialise(pin);
            return (draft, pin);
        }

        [Fact]
        public void DraftOffersUnlockedOriginalPinsAndChoosingOneMergesIt()
        {
            SaveManager.UnlockItem(typeof(CarpStreamers));
            SaveManager.UnlockItem(typeof(Bicycle));
            var (draft, pin) = OpenDraft(GameStatics.StartRun(new Edward()));

            // The names are sorted so the check does not depend on the order of the offer.
            Assert.Equal(new[] { "Bicycle", "Carp Streamers" }, pin.UpgradeChoices.Select(choice => choice.Name).OrderBy(name => name));
            Assert.Same(pin.UpgradeChoices[1], draft.PinItemObjects[1].MyItem);
            Assert.Same(pin.UpgradeChoices[0], draft.PinItemObjects[0].MyItem);
            Assert.Equal("ADD " + pin.UpgradeChoices[0].Name.ToUpper() + "<br><br>" + pin.UpgradeChoices[0].GetDescription(), draft.UpgradeDetails.text);
            Assert.Equal(0, draft.Pips.PipsDrawn);

            // ChooseSide(true) takes UpgradeChoices[1]. It is captured first because choosing
            // empties UpgradeChoices.
            Item left = pin.UpgradeChoices[1];
            draft.ChooseSide(true);
            Assert.Equal(new[] { left }, pin.ChosenPins);
            Assert.Empty(pin.UpgradeChoices);
            Assert.Equal(left.Tags, pin.Tags);
            Assert.Equal(left.RelevantColours, pin.RelevantColours);
            Assert.StartsWith("CHOSEN PINS: " + left.Name + "<br><br>", pin.GetDescription());

            // Initialising the draft again must not offer the type already chosen.
            draft.Initialise(pin);
            Assert.All(pin.UpgradeChoices, choice => Assert.NotEqual(left.GetType(), choice.GetType()));
        }

        [Fact]
        public void DraftShowsTheHintWithoutUnlockedPins()
        {
            var (draft, pin) = OpenDraft(GameStatics.StartRun(new Edward()));
            // With no unlocked pins, slot 0 shows the pin itself with the hint. A draft for
            // HumanHands draws 2 pips.
            Assert.Same(pin, draft.PinItemObjects[0].MyItem);
            Assert.StartsWith("Complete a pin quest", draft.UpgradeDetails.text);

            var rodmanDraft = PinDraftVisualController.Create();
            rodmanDraft.Initialise(new HumanHands());
            Assert.Equal(2, rodmanDraft.Pips.PipsDrawn);
        }

        [Fact]
        public void RandomAccessMemoryIsSetUpWhenChosen()
        {
            SaveManager.UnlockItem(typeof(RandomAccessMemory));
            Player player = GameStatics.StartRun(new Edward());
            var (draft, pin) = OpenDraft(player);
            draft.ChooseSide(true);
            // With an empty inventory, Random Access Memory logs that it had nothing to set up.
            // With a Newspaper owned, choosing it points its memory at the Newspaper at level 2.
            Assert.Contains("Random Access Memory had no items available to initialize for Pin of Pins.", Log);

            player = GameStatics.StartRun(new Edward());
            player.AddItem(new Newspaper());
            (draft, pin) = OpenDraft(player);
            draft.ChooseSide(false);
            var memory = (RandomAccessMemory)pin.ChosenPins.Single();
            Assert.IsType<Newspaper>(memory.ItemToAddToMemory1);
            Assert.Equal(2, memory.UpgradeableComponents[0].Level);
        }

        [Fact]
        public void ChosenPinsRunEveryHookInOrderUnderThePinOfPins()
        {
            var calls = new List<string>();
            Player player = GameStatics.StartRun(new Edward());
            var pin = (EdwardsPin)player.GetCharacter().GetCharacterItem();
            pin.ChosenPins.Add(new RecordingPin("A", calls));
            pin.ChosenPins.Add(new RecordingPin("B", calls));

            EncounterController.Create().StartEncounter();
            CoroutineRunner.RunAll();
            pin.OnAcquire();
            // Each hook stage runs A and then B before the next stage starts. OnAcquire is called
            // by hand after the encounter's coroutines finish.
            Assert.Equal(new[] { "A.SetUp", "B.SetUp", "A.Grid", "B.Grid", "A.FinalGrid", "B.FinalGrid", "A.Animation", "B.Animation", "A.Acquire", "B.Acquire" }, calls);

            calls.Clear();
            // CAT scores 30 plus 1 from each pin, and both score steps credit EdwardsPin instead
            // of the inner pins.
            Assert.Equal(30 + 2, player.SubmitWord(new GridData(), Word("CAT")));
            Assert.Equal(new[] { "A.Word", "B.Word" }, calls);
            Assert.Equal(2, ScoreCalculation.LastSteps.Count);
            Assert.All(ScoreCalculation.LastSteps, step => Assert.Same(pin, step.RelevantItem));
            Assert.Equal(new[] { "A", "SHARED", "B" }, pin.GetAccumulatorWords());
        }

        [Fact]
        public void HumanHandsFavouritesAreChosenThroughThePin()
        {
            SaveManager.UnlockItem(typeof(HumanHands));
            Player player = GameStatics.StartRun(new Edward());
            Item newspaper = new Newspaper(), crane = new LuffingJibCrane(), onigiri = new Onigiri();
            player.AddItem(newspaper);
            player.AddItem(crane);
            player.AddItem(onigiri);
            var (draft, pin) = OpenDraft(player);
            draft.ChooseSide(true);
            // Choosing Human Hands leaves both of its components at level 2.
            Assert.Equal(new[] { 2, 2 }, pin.ChosenPins.Single().UpgradeableComponents.Select(component => component.Level));

            var inventory = Scene.Screen<InventoryVisualController>("Inventory");
            // Click builds a new ItemObject for the item under the inventory and passes it to the
            // same click handler the player uses.
            void Click(Item item) { var itemObject = Scene.Child(inventory.transform, "Item").AddComponent<ItemObject>(); itemObject.Populate(item); inventory.OnItemClicked(itemObject); }

            Click(pin);
            Assert.True(pin.IsSelectingHumanHandsFavourite);
            // The item picked after clicking the pin becomes the favourite sticker: its component
            // goes to level 3, its flag is set and the stickers redraw once.
            Click(newspaper);
            Assert.False(pin.IsSelectingHumanHandsFavourite);
            Assert.Equal(3, newspaper.UpgradeableComponents[0].Level);
            Assert.True(newspaper.IsHumanBoyFavouriteSticker);
            Assert.Equal(1, inventory.StickerRedraws);

            Click(pin);
            // Picking a new sticker moves it: the newspaper drops back to level 1 and the crane
            // goes to level 3.
            Click(crane);
            Assert.Equal(1, newspaper.UpgradeableComponents[0].Level);
            Assert.False(newspaper.IsHumanBoyFavouriteSticker);
            Assert.Equal(3, crane.UpgradeableComponents[0].Level);

            Click(pin);
            // Clicking a Sushi leaves selection mode on, and the Onigiri clicked next becomes the
            // favourite stamp.
            Click(new Sushi());
            Assert.True(pin.IsSelectingHumanHandsFavourite);
            Click(onigiri);
            Assert.Same(onigiri, pin.HumanHandsFavouriteStamp);

            // After a refresh, the player's favourite sticker and stamp are the ones picked
            // through the pin.
            player.RefreshFavouriteSticker();
            Assert.Same(crane, player.GetHBFavouriteSticker());
            Assert.Same(onigiri, player.GetHBFavouriteStamp());
            Assert.True(player.IsHumanBoyFavouriteStamp(onigiri));
            Assert.False(newspaper.IsHumanBoyFavouriteSticker);
        }
    }
}
