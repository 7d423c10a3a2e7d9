/*
 * Runs pin quests with Edward through grid generation, encounters, node travel and dialogue to
 * check what each quest does to a run. StartQuest begins a run at a chosen stage, and Generate
 * builds a grid while collecting its visualization steps, so a test can check both the grid and
 * how many steps were recorded. The tests cover grid changes per quest, the RedTileShuffleQuest
 * offering quota and its failure paths, the HandsTiedQuest word-length limit, and the once-only
 * character intro and stage tip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CursedWordsOrigins.Tests
{
    public class QuestRunTests : HostTest
    {
        /// <summary>
        /// The stage is set after the run starts, so stage-dependent quest rules read the chosen
        /// stage.
        /// </summary>
        private static Player StartQuest(OriginsPinQuest quest, int stage)
        {
            Player player = GameStatics.StartRun(new Edward(), quest);
            player.CurrentRunProgress.CurrentStage = stage;
            return player;
        }

        /// <summary>
        /// GenerateGrid fills the passed list with its visualization steps; returning it beside the
        /// grid lets tests count the steps a quest adds.
        /// </summary>
        private static (GridData Grid, List<BoardGenVizInfo> Steps) Generate(bool isReroll = false)
        {
            var steps = new List<BoardGenVizInfo>();
            return (GridUtilitySingleton.Instance.GenerateGrid(1, 1, isReroll, steps), steps);
        }

        [Fact]
        public void EachQuestReshapesTheGridByStage()
        {
            // Each entry pairs a quest with a predicate on the grid and run at stage 3.
            // RedBlueTideQuest expects two red and two blue tiles, and every other quest expects
            // three changed tiles. GrowingVoidQuest's removed tiles must avoid each row and column
            // whose index is a multiple of 4. SpectrumShiftQuest counts Violet and every later
            // TileType value, and must add Violet to the run's colours.
            var checks = new (OriginsPinQuest Quest, Func<GridData, Player, bool> Holds)[]
            {
                (Quest<RedBlueTideQuest>(), (grid, _) => grid.GridTiles.Count(tile => tile.GetTileType() == TileType.Red) == 2 && grid.GridTiles.Count(tile => tile.GetTileType() == TileType.Blue) == 2),
                (Quest<GrowingVoidQuest>(), (grid, _) => grid.GridTiles.Count(tile => tile.IsInTheVoid && tile.Gone) == 3 && grid.GridTiles.Where(tile => tile.Gone).All(tile => tile.Coordinates.x % 4 != 0 && tile.Coordinates.y % 4 != 0)),
                (Quest<NumberCrunchQuest>(), (grid, _) => grid.GridTiles.Count(tile => tile.GetGlyphType() == GlyphType.Number) == 3),
                (Quest<BottomlessBucketQuest>(), (grid, _) => grid.GridTiles.Count(tile => tile.GetCurseTypes()[0] != CurseType.None) == 3),
                (Quest<SpectrumShiftQuest>(), (grid, player) => grid.GridTiles.Count(tile => tile.GetTileType() >= TileType.Violet) == 3 && player.CurrentRunProgress.AvailableColours.Contains(TileType.Violet)),
                (Quest<EightSquareGambitQuest>(), (grid, _) => grid.GridTiles.Count(tile => tile.GetGlyphType() == GlyphType.ChessPiece) == 3),
                (Quest<CycleOfSuitsQuest>(), (grid, _) => grid.GridTiles.Count(tile => tile.GetGlyphType() == GlyphType.Suit) == 3),
            };
            foreach (var (quest, holds) in checks)
            {
                Player player = StartQuest(quest, 3);
                var (grid, steps) = Generate();
                Assert.True(holds(grid, player), quest.ChallengeName);
                // Each quest run records two steps, one more than the single step generation
                // records when run progress is null below.
                Assert.Equal(2, steps.Count);
            }

            // MemoryLeakQuest at stage 2: OLD and ZIP are submitted on row 2 and JAM on row 1,
            // each letter at its index along the row.
            Player replaying = StartQuest(Quest<MemoryLeakQuest>(), 2);
            foreach (string word in new[] { "OLD", "ZIP", "JAM" })
                replaying.SubmitWord(new GridData(), word.Select((letter, x) => LetterTile(letter.ToString(), x, word == "JAM" ? 1 : 2)).ToList());
            var (replayed, replaySteps) = Generate();
            // The regenerated grid shows ZIP on row 2 and JAM on row 1, with six copy tiles in
            // all, three for each word.
            Assert.Equal("ZIP", string.Concat(Enumerable.Range(0, 3).Select(x => replayed.GetTileAtCoordinates(new Vector2Int(x, 2)).Letter)));
            Assert.Equal("JAM", string.Concat(Enumerable.Range(0, 3).Select(x => replayed.GetTileAtCoordinates(new Vector2Int(x, 1)).Letter)));
            Assert.Equal(6, replayed.GridTiles.Count(tile => tile.IsCopy));
            Assert.Equal(2, replaySteps.Count);

            // With run progress cleared after the quest starts, generation records one step, so
            // the quest's change is skipped.
            StartQuest(Quest<RedBlueTideQuest>(), 1).CurrentRunProgress = null;
            Assert.Single(Generate().Steps);
        }

        [Fact]
        public void DragonsTributeCountsOffersAndFailsShortRuns()
        {
            // RedTileShuffleQuest at stage 1: the encounter offers a red consumable tile first.
            Player player = StartQuest(Quest<RedTileShuffleQuest>(), 1);
            TopBarController topBar = TopBarController.Create();
            EncounterController encounter = EncounterController.Create();
            encounter.StartEncounter();
            Tile offered = player.ConsumableTiles[0];
            Assert.Equal(TileType.Red, offered.GetTileType());
            Assert.True(offered.IsConsumable);
            // A reroll's last step leaves the second consumable slot empty.
            Assert.Null(Generate(isReroll: true).Steps.Last().PlayerConsumableTiles[1]);

            topBar.Populate();
            // Of these two removals only one is counted, giving 1 of the 3 the top bar shows.
            player.RemoveTileFromInventory(offered, true);
            player.RemoveTileFromInventory(new Tile(), false);
            Assert.Equal("Dragon's Tribute: 1/3", topBar.ChallengeName.text);

            // Leaving a shop with the tribute short still moves on to an encounter, but marks the
            // quota failed and makes the next grid a lost challenge.
            player.CurrentRunProgress.CurrentNodeType = NodeType.Shop;
            Assert.Equal(SceneNames.EncounterSceneName, player.CurrentRunProgress.GoToNextNodeAndGetSceneName());
            Assert.Equal(NodeType.Encounter, player.CurrentRunProgress.CurrentNodeType);
            Assert.True(Quest<RedTileShuffleQuest>().FailedTributeQuota);
            Assert.True(Generate().Grid.HasLostChallenge);

            // A fresh quest run clears the failure and offers a red tile again.
            player = StartQuest(Quest<RedTileShuffleQuest>(), 1);
            encounter.StartEncounter();
            Assert.False(encounter.CurrentGrid.HasLostChallenge);
            Assert.Equal(TileType.Red, player.ConsumableTiles[0].GetTileType());
        }

        [Fact]
        public void DragonsTributeShortAtTheFinalBossIsAChallengeLoss()
        {
            // At stage 3 the shop leads to the final boss; six removals here still leave the
            // tribute short.
            Player player = StartQuest(Quest<RedTileShuffleQuest>(), 3);
            player.CurrentRunProgress.CurrentNodeType = NodeType.Shop;
            for (int tile = 0; tile < 6; tile++)
                player.RemoveTileFromInventory(new Tile(), true);
            Assert.Equal(SceneNames.FinalBossSceneName, player.CurrentRunProgress.GoToNextNodeAndGetSceneName());

            EncounterController encounter = EncounterController.Create();
            // A win at the final boss comes out as EndGame (false, true), and the quest stays
            // incomplete.
            encounter.ShowEndGame(true, false);
            Assert.Equal((false, true), encounter.EndGame);
            Assert.False(Quest<RedTileShuffleQuest>().IsCompleted);
        }

        [Fact]
        public void HandsTiedLimitsWordLengthByStage()
        {
            Player player = StartQuest(Quest<HandsTiedQuest>(), 4);
            var (grid, _) = Generate();
            // Takes the first length tiles of row 0 as a word path, to ask whether another tile
            // may follow.
            List<Tile> row(int length) => grid.GridTiles.Where(tile => tile.Coordinates.y == 0 && tile.Coordinates.x < length).ToList();
            // At stage 4 a 4-letter path can grow and a 5-letter one cannot, so the limit is 5
            // letters; at stage 7 it drops to 3.
            Assert.NotEmpty(GridUtilitySingleton.Instance.GetValidNextTiles(row(4), grid));
            Assert.Empty(GridUtilitySingleton.Instance.GetValidNextTiles(row(5), grid));

            TopBarController topBar = TopBarController.Create();
            player.CurrentRunProgress.CurrentStage = 7;
            topBar.Populate();
            Assert.Equal("Hands Tied: up to 3 letters", topBar.ChallengeName.text);
            Assert.Empty(GridUtilitySingleton.Instance.GetValidNextTiles(row(3), grid));
        }

        [Fact]
        public void CharacterIntroPlaysOnceAfterTheGridTransition()
        {
            // Michael's intro is not shown when the encounter starts; after thirty coroutine steps
            // its first line appears, and playing it through shows five lines.
            GameStatics.StartRun(new Michael());
            EncounterController encounter = EncounterController.Create();
            encounter.StartEncounter();
            Assert.Empty(encounter.Dialogue.Shown);
            for (int frame = 0; frame < 30; frame++)
                CoroutineRunner.Step();
            Assert.Single(encounter.Dialogue.Shown);

            PlayDialogue(encounter.Dialogue);
            Assert.Equal(5, encounter.Dialogue.Shown.Count);
            Assert.StartsWith("I'm Michael.", encounter.Dialogue.Shown[0].Text);
            // Once played the intro is recorded as seen, so the next run shows no dialogue;
            // resetting save slot 0 clears that record.
            Assert.True(OriginsCharacterIntroProgress.HasSeen(OriginsCharacterIntroProgress.MichaelIntroKey));

            GameStatics.StartRun(new Michael());
            encounter = EncounterController.Create();
            encounter.StartEncounter();
            PlayDialogue(encounter.Dialogue);
            Assert.Empty(encounter.Dialogue.Shown);

            SaveManager.ResetSave(0);
            Assert.False(OriginsCharacterIntroProgress.HasSeen(OriginsCharacterIntroProgress.MichaelIntroKey));
        }

        [Fact]
        public void StageTipPlaysOncePerStageCountAndQuestRunsShowNothing()
        {
            // Edward's intro is marked seen so the only dialogue left is the tip raised by one
            // completed quest.
            OriginsCharacterIntroProgress.MarkSeen(OriginsCharacterIntroProgress.EdwardIntroKey);
            Complete(Quest<RedBlueTideQuest>());
            GameStatics.StartRun(new Edward());
            EncounterController encounter = EncounterController.Create();
            encounter.StartEncounter();
            PlayDialogue(encounter.Dialogue);
            Assert.StartsWith("Your first completed pin quest has stretched each run to 4 stages.", encounter.Dialogue.Shown.Single().Text);

            // A second encounter at the same stage count shows no tip.
            encounter = EncounterController.Create();
            encounter.StartEncounter();
            PlayDialogue(encounter.Dialogue);
            Assert.Empty(encounter.Dialogue.Shown);

            // Even with slot 0's progress reset, a run with a quest shows no dialogue at all.
            OriginsCharacterIntroProgress.ResetSlotProgress(0);
            GameStatics.StartRun(new Edward(), Quest<HandsTiedQuest>());
            encounter = EncounterController.Create();
            encounter.StartEncounter();
            PlayDialogue(encounter.Dialogue);
            Assert.Empty(encounter.Dialogue.Shown);
        }
    }
}
