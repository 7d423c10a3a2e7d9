/*
 * Wraps a growing set of other pin items inside one pin. PrepareUpgradeChoices must run before
 * Upgrade: it fills UpgradeChoices with two fresh instances of unlocked pin types not yet taken,
 * and Upgrade moves the picked one into ChosenPins and merges its tags and colours into this pin.
 * Board, scoring, animation and setup hooks then loop over ChosenPins in the order they were
 * chosen. When Human Hands is among them, a favourite sticker is tracked, and the levels granted
 * to it are undone if another sticker replaces it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CWAPI.Items;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CursedWordsOrigins
{
	public sealed class EdwardsPin : ModdedItem
	{
		/// <summary>
		/// The only pin types that can be offered; PrepareUpgradeChoices also drops any type that
		/// is locked in the save data or already chosen.
		/// </summary>
		private static readonly Type[] OriginalPins =
		{
			typeof(CarpStreamers),
			typeof(Abacus),
			typeof(MilkyWay),
			typeof(Bucket),
			typeof(Rainbow),
			typeof(SuperEight),
			typeof(Bicycle),
			typeof(RandomAccessMemory),
			typeof(MahjongRedDragon),
			typeof(HumanHands),
			typeof(WadOfCash)
		};

		/// <summary>
		/// Favourite state for a chosen Human Hands pin; HumanHandsStickerLevelsApplied records how
		/// many levels were given to the current favourite so they can be taken back later.
		/// </summary>
		public Item HumanHandsFavouriteSticker;
        public Item HumanHandsFavouriteStamp;
        public int HumanHandsStickerLevelsApplied;
        public bool IsSelectingHumanHandsFavourite;

        /// <summary>
        /// ChosenPins holds one instance per pin type, kept in the order picked; UpgradeChoices
        /// holds the two offers between PrepareUpgradeChoices and Upgrade.
        /// </summary>
        public List<Item> ChosenPins = new List<Item>();
		public List<Item> UpgradeChoices = new List<Item>();

		public EdwardsPin()
		{
			Name = "Pin of Pins";
			Rarity = ItemRarity.Negative;
			// Two components, one for each offered choice, since Upgrade's component index selects
			// the offer.
			UpgradeableComponents = new List<UpgradeableComponent>
			{
				new UpgradeableComponent(1, 1, 1),
				new UpgradeableComponent(1, 1, 1)
			};
			PinColors = new List<Color>
			{
				new Color32(90, 156, 224, 255),
				new Color32(242, 190, 80, 255)
			};
		}

		public override string SpritePath => "CursedWordsOrigins.Resources.EdwardsPin.png";

		/// <summary>
		/// Always counts as unlocked.
		/// </summary>
		public override bool CheckUnlocked()
		{
			return true;
		}

		public override string GetDescription()
		{
			// With nothing chosen yet, only the upgrade instructions are shown.
			if (ChosenPins.Count == 0)
				return "UPGRADE: Choose an unlocked original pin to add its effects. Each chosen pin can only be selected once.";

			// Lists the chosen names, then each chosen pin's own description, and adds the
			// favourite panel only while Human Hands is held.
			return "CHOSEN PINS: " + string.Join(", ", ChosenPins.Select(pin => pin.Name)) + "<br><br>" + string.Join("<br><br>", ChosenPins.Select(pin => pin.GetDescription())) + (HasHumanHands ? "<br><br>" + GetHumanHandsSelectionDescription() : string.Empty);
		}

		public bool HasHumanHands => ChosenPins.Any(pin => pin is HumanHands);

		public string GetHumanHandsSelectionDescription()
		{
			var stickerName = HumanHandsFavouriteSticker?.Name ?? "Not selected";
			var stampName = HumanHandsFavouriteStamp?.Name ?? "Not selected";
			// The wording follows IsSelectingHumanHandsFavourite, so it changes once a selection
			// is in progress.
			var instructions = IsSelectingHumanHandsFavourite ? "Selection ready: click a Sticker or Stamp to choose it." : "Click Pin of Pins, then click a Sticker or Stamp to choose it without moving it.";
			return $"HUMAN HANDS<br>Favourite Sticker: {stickerName}<br>Favourite Stamp: {stampName}<br>{instructions}";
		}

		public void SetHumanHandsFavouriteSticker(Item sticker)
		{
			// Choosing the current favourite again returns early, which keeps its levels from
			// being stacked twice.
			if (HumanHandsFavouriteSticker == sticker)
				return;

			if (HumanHandsFavouriteSticker != null)
			{
				HumanHandsFavouriteSticker.IsHumanBoyFavouriteSticker = false;
				// Removes at most the recorded number of levels and stops at level 1; a sticker
				// already at level 2 with 3 recorded loses only one.
				for (var i = 0; i < HumanHandsStickerLevelsApplied; i++)
				{
					if (HumanHandsFavouriteSticker.UpgradeableComponents[0].Level <= 1)
						break;
					HumanHandsFavouriteSticker.Downgrade(0);
				}
			}

			HumanHandsFavouriteSticker = sticker;
			// Reads the levels to grant from the chosen Human Hands pin's first component, so it
			// needs a Human Hands in ChosenPins or First throws.
			HumanHandsStickerLevelsApplied = ChosenPins.OfType<HumanHands>().First().UpgradeableComponents[0].VariableValue;
			for (var i = 0; i < HumanHandsStickerLevelsApplied; i++)
				sticker.Upgrade(0);
			sticker.IsHumanBoyFavouriteSticker = true;
		}

		public override string GetDescription(bool forPinDraft = false)
		{
			if (!forPinDraft)
				return GetDescription();

			var zws = GameStatics.ZeroWidthCharacter;
			return "Choose an original pin" + zws + "0" + zws + " or " + zws + "0" + zws;
		}

		public void PrepareUpgradeChoices()
		{
			// Compares by runtime type, so a type already chosen is never offered again.
			var chosenTypes = new HashSet<Type>(ChosenPins.Select(pin => pin.GetType()));
			var available = OriginalPins.Where(type => !chosenTypes.Contains(type) && SaveManager.IsItemUnlocked(type)).ToList();
			UpgradeChoices.Clear();
			if (available.Count == 0)
				return;

			// The first offer is drawn and then removed from the list, so the second offer is a
			// different type whenever two or more remain.
			var firstIndex = UnityEngine.Random.Range(0, available.Count);
			var firstType = available[firstIndex];
			available.RemoveAt(firstIndex);
			UpgradeChoices.Add((Item)Activator.CreateInstance(firstType));

			// With a single type left, both offers are separate instances of that same type.
			var secondType = available.Count == 0 ? firstType : available[UnityEngine.Random.Range(0, available.Count)];
			UpgradeChoices.Add((Item)Activator.CreateInstance(secondType));
		}

		public override void Upgrade(int componentIndex, bool isUpgradingBoth = false)
		{
			// Without prepared choices, the upgrade does nothing and TimesUpgraded is left
			// unchanged.
			if (UpgradeChoices.Count == 0)
				return;

			// Component 0 takes the second offer and component 1 the first; the clamp keeps the
			// index inside a shorter list.
			var chosenPin = UpgradeChoices[Mathf.Clamp(componentIndex == 0 ? 1 : 0, 0, UpgradeChoices.Count - 1)];
			// A pin whose type is already held is not added again, but the upgrade still counts
			// and the offers are cleared.
			if (ChosenPins.All(pin => pin.GetType() != chosenPin.GetType()))
			{
				// Random Access Memory is set up right away and upgraded on whichever memory slot
				// received an item, so it already holds something when added.
				if (chosenPin is RandomAccessMemory ram)
				{
					ram.StartOfEncounterSetUp();
					if (ram.ItemToAddToMemory1 != null)
						ram.Upgrade(0);
					else if (ram.ItemToAddToMemory2 != null)
						ram.Upgrade(1);
					else
						Plugin.Log.LogError("Random Access Memory had no items available to initialize for Pin of Pins.");
				}
				else if (chosenPin is HumanHands)
				{
					// Human Hands is upgraded on both components, and this pin is also upgraded on
					// both through the base class.
					chosenPin.Upgrade(0, true);
					base.Upgrade(0, true);
				}

				ChosenPins.Add(chosenPin);
				// Merges tags and colours without duplicates, so this pin carries the union across
				// every chosen pin.
				foreach (var tag in chosenPin.Tags)
				{
					if (!Tags.Contains(tag))
						Tags.Add(tag);
				}

				foreach (var tag in chosenPin.DependencyTags)
				{
					if (!DependencyTags.Contains(tag))
						DependencyTags.Add(tag);
				}

				foreach (var tag in chosenPin.ItemFunctionTags)
				{
					if (!ItemFunctionTags.Contains(tag))
						ItemFunctionTags.Add(tag);
				}

				foreach (var tag in chosenPin.ArchetypeExclusionTags)
				{
					if (!ArchetypeExclusionTags.Contains(tag))
						ArchetypeExclusionTags.Add(tag);
				}

				foreach (var colour in chosenPin.RelevantColours)
				{
					if (!RelevantColours.Contains(colour))
						RelevantColours.Add(colour);
				}
			}

			TimesUpgraded++;
			UpgradeChoices.Clear();
			Achievements.TryUnlockStacked();
		}

		public override GridData ApplyStartOfGridEffect(GridData gridData, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll)
		{
			// Each pin receives the grid returned by the previous one, so choice order decides how
			// board effects stack.
			foreach (var pin in ChosenPins)
				gridData = pin.ApplyStartOfGridEffect(gridData, gridNumber, numberOfGrids, previousWords, vizSteps, isReroll);
			return gridData;
		}

		public override GridData FinalStartOfGridEffect(GridData gridData, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll)
		{
			foreach (var pin in ChosenPins)
				gridData = pin.FinalStartOfGridEffect(gridData, gridNumber, numberOfGrids, previousWords, vizSteps, isReroll);
			return gridData;
		}

		public override List<ScoreCalcVizInfo> ApplyItemToScore(List<ScoreCalcVizInfo> scoreCalcSteps, List<string> words, int gridNumber, List<List<TileSelection>> tileSelections, List<HistoricWord> previousWords, GridData gridData, List<TileSelection> submissionTileSelections)
		{
			// Before any pin is chosen, the base scoring is used.
			if (ChosenPins.Count == 0)
				return base.ApplyItemToScore(scoreCalcSteps, words, gridNumber, tileSelections, previousWords, gridData, submissionTileSelections);

			var addedSteps = new List<ScoreCalcVizInfo>();
			foreach (var pin in ChosenPins)
			{
				// Each pin sees the incoming steps plus those added by earlier pins; for pins A
				// then B, B sees the original steps and A's steps.
				var availableSteps = new List<ScoreCalcVizInfo>(scoreCalcSteps);
				availableSteps.AddRange(addedSteps);
				var pinSteps = pin.ApplyItemToScore(availableSteps, words, gridNumber, tileSelections, previousWords, gridData, submissionTileSelections);
				foreach (var step in pinSteps)
				{
					// Steps credited to the inner pin are re-credited to this pin, so the score
					// display names Pin of Pins.
					if (step.RelevantItem == pin)
						step.RelevantItem = this;
				}
				addedSteps.AddRange(pinSteps);
			}

			// Only the added steps are returned; for pins A then B, that is A's steps followed by
			// B's.
			return addedSteps;
		}

		public override void ApplyTileBonus(ScoreCalcVizInfo step, int index, List<Tile> tiles, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData)
		{
			foreach (var pin in ChosenPins)
				pin.ApplyTileBonus(step, index, tiles, selections, previousWords, gridData);
		}

		public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles)
		{
			foreach (var pin in ChosenPins)
				pin.ApplyWordBonus(step, gridNumber, tiles, words, selections, previousWords, gridData, allTiles);
		}

		public override System.Collections.IEnumerator DoStartOfGridAnimation()
		{
			// Yields each chosen pin's animation in turn, so Unity finishes one pin's animation
			// before starting the next.
			foreach (var pin in ChosenPins)
				yield return pin.DoStartOfGridAnimation();
		}

		public override void StartOfEncounterSetUp()
		{
			foreach (var pin in ChosenPins)
				pin.StartOfEncounterSetUp();
		}

		public override void OnAcquire()
		{
			foreach (var pin in ChosenPins)
				pin.OnAcquire();
		}

		/// <summary>
		/// Collects the accumulator words of all chosen pins and removes duplicates.
		/// </summary>
		public override List<string> GetAccumulatorWords() => ChosenPins.SelectMany(pin => pin.GetAccumulatorWords()).Distinct().ToList();
		public override List<List<string>> GetAccumulatorPairs() => ChosenPins.SelectMany(pin => pin.GetAccumulatorPairs()).Distinct().ToList();
	}
}
