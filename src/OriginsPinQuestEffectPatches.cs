/*
 * Applies the pin quests' grid and shop effects while they are active, all as Harmony postfixes
 * that edit the vanilla result in place. Hands Tied caps word length by emptying the list of valid
 * next tiles. Three postfixes on GenerateBasicGridData reshape each new grid: one recolours red
 * and blue waves, one sends interior tiles into the Void, and one handles the number, curse,
 * colour, chess, suit and replay quests. Each patch that changes tiles appends a visualization
 * step that reuses the previous step's consumable rack. The remaining postfixes pass shop tile and
 * reroll prices through InflatePrice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CWAPI.Challenges;
using HarmonyLib;
using UnityEngine;

namespace CursedWordsOrigins
{
    /// <summary>
    /// While Hands Tied is active, stops a word from growing past the current
    /// stage's maximum length.
    /// </summary>
    [HarmonyPatch(typeof(GridUtilitySingleton), nameof(GridUtilitySingleton.GetValidNextTiles))]
    internal static class OriginsHandsTiedWordLengthPatch
    {
        /// <summary>
        /// An empty result leaves no tile that can extend the current word, so once the word holds
        /// the stage's maximum number of tiles it stops growing. With a limit of 4, three selected
        /// tiles still get their options, and a fourth leaves none. The stage is clamped to at
        /// least 1, so a stage of 0 never reaches the length rule.
        /// </summary>
        internal static void Postfix(List<Tile> currentTiles, ref List<TileSelection> __result)
        {
            Player player = GameStatics.GetPlayer();

            if (currentTiles == null || player?.CurrentRunProgress == null || !player.CurrentRunProgress.IsChallengeActive(typeof(HandsTiedQuest)))
            {
                return;
            }

            int currentStage = Math.Max(1, player.CurrentRunProgress.CurrentStage);
            int maximumWordLength = OriginsPinQuestRules.GetHandsTiedMaximumWordLength(currentStage);
            if (currentTiles.Count >= maximumWordLength)
            {
                __result.Clear();
            }
        }
    }

    /// <summary>
    /// Applies the grid effects of the remaining pin quests, touching as many
    /// letter tiles as the current stage number.
    /// </summary>
    [HarmonyPatch(typeof(GridUtilitySingleton), nameof(GridUtilitySingleton.GenerateBasicGridData))]
    internal static class OriginsAdditionalPinQuestGridPatch
    {
        /// <summary>
        /// Only the first active OriginsPinQuest is read, and quests whose effects are handled
        /// elsewhere (tides, void, prices, tribute, hands tied) return at once. Candidates are
        /// standard letter tiles still on the grid. Every branch except replay draws up to stage
        /// tiles without replacement, so stage 3 changes three tiles, or fewer on a grid with fewer
        /// candidates.
        /// </summary>
        internal static void Postfix(int width, int height, List<BoardGenVizInfo> vizSteps, ref GridData __result)
        {
            Player player = GameStatics.GetPlayer();
            if (player?.CurrentRunProgress == null || __result == null)
            {
                return;
            }

            OriginsPinQuest quest = player.CurrentRunProgress.ActiveChallenges.OfType<OriginsPinQuest>().FirstOrDefault();
            if (quest == null || quest is RedBlueTideQuest || quest is GrowingVoidQuest || quest is RisingPricesQuest || quest is RedTileShuffleQuest || quest is HandsTiedQuest)
            {
                return;
            }

            int stage = Math.Max(1, player.CurrentRunProgress.CurrentStage);
            List<Tile> candidates = __result.GridTiles.Where(tile => tile != null && !tile.Gone && tile.GetTileType() == TileType.Standard && tile.GetGlyphType() == GlyphType.Letter).ToList();
            List<Tile> affectedTiles = new List<Tile>();

            if (quest is NumberCrunchQuest)
            {
                foreach (Tile tile in TakeRandomTiles(candidates, stage))
                {
                    // Unity's integer Random.Range excludes its maximum, so each number is 1 to 9.
                    tile.SetNumber(UnityEngine.Random.Range(1, 10));
                    affectedTiles.Add(tile);
                }
            }
            else if (quest is BottomlessBucketQuest)
            {
                foreach (Tile tile in TakeRandomTiles(candidates, stage))
                {
                    Tile.RandomlyCurseTile(tile, false);
                    affectedTiles.Add(tile);
                }
            }
            else if (quest is SpectrumShiftQuest)
            {
                List<Tile> rainbowTiles = TakeRandomTiles(candidates, stage);
                RunProgress runProgress = player.CurrentRunProgress;
                for (int index = 0; index < rainbowTiles.Count; index++)
                {
                    Tile tile = rainbowTiles[index];
                    // Colours cycle through RainbowColours in draw order; at stage 8, the seventh
                    // and eighth tiles wrap back to Violet and Orange.
                    TileType colour = RainbowColours[index % RainbowColours.Length];
                    tile.SetTileType(colour);

                    // Each colour used is registered once in the run's AvailableColours, so a
                    // repeated colour is not added twice.
                    if (!runProgress.AvailableColours.Contains(colour))
                    {
                        runProgress.AvailableColours.Add(colour);
                    }

                    affectedTiles.Add(tile);
                }
            }
            else if (quest is EightSquareGambitQuest)
            {
                foreach (Tile tile in TakeRandomTiles(candidates, stage))
                {
                    tile.SetChessPiece(ChessPieces.GetRandomChessPiece());
                    affectedTiles.Add(tile);
                }
            }
            else if (quest is CycleOfSuitsQuest)
            {
                foreach (Tile tile in TakeRandomTiles(candidates, stage))
                {
                    tile.SetSuit(PlayingCardUtility.GetRandomCardSuit());
                    affectedTiles.Add(tile);
                }
            }
            else if (quest is MemoryLeakQuest)
            {
                List<HistoricWord> historicWords = player.CurrentRunProgress.CurrentRunStatistics.WordsSubmittedThisRun;
                // Restores only the most recent words, at most one per stage. With 5 words
                // submitted at stage 2, Skip(3) keeps the last two; with none submitted, nothing
                // is restored.
                int restoreCount = Math.Min(stage, historicWords.Count);
                IEnumerable<HistoricWord> restoredWords = historicWords.Skip(historicWords.Count - restoreCount);
                foreach (HistoricWord word in restoredWords)
                {
                    foreach (Tile wordTile in word.Tiles)
                    {
                        if (wordTile == null)
                        {
                            continue;
                        }

                        // Each saved tile is matched to the new grid by its coordinates; cells
                        // that are missing, gone, in the Void or destroyed keep their content.
                        Tile gridTile = __result.GetTileAtCoordinates(wordTile.Coordinates);
                        if (gridTile == null || gridTile.Gone || gridTile.IsInTheVoid || gridTile.HasBeenDestroyed)
                        {
                            continue;
                        }

                        gridTile.SetAsCopy(wordTile, false);
                        // Words that share a cell would add it twice, so each tile enters the
                        // affected list only once.
                        if (!affectedTiles.Contains(gridTile))
                        {
                            affectedTiles.Add(gridTile);
                        }
                    }
                }
            }

            // The extra visualization step lists the changed tiles and carries over the last
            // step's consumable rack, so the rack shown stays the same.
            if (affectedTiles.Count > 0 && vizSteps != null && vizSteps.Count > 0)
            {
                vizSteps.Add(new BoardGenVizInfo(__result, null, affectedTiles, false, null, false, false, false, vizSteps[vizSteps.Count - 1].PlayerConsumableTiles));
            }
        }

        /// <summary>
        /// The six colours Spectrum Shift assigns, in order, starting again after all six are used.
        /// </summary>
        private static readonly TileType[] RainbowColours = { TileType.Violet, TileType.Orange, TileType.Yellow, TileType.Green, TileType.Cyan, TileType.Indigo };

        /// <summary>
        /// Picks up to count tiles at random without replacement and removes each from candidates,
        /// so the caller's list shrinks. It returns fewer tiles when candidates run out, and none
        /// for a count of 0 or less.
        /// </summary>
        private static List<Tile> TakeRandomTiles(List<Tile> candidates, int count)
        {
            List<Tile> chosen = new List<Tile>();
            while (chosen.Count < count && candidates.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, candidates.Count);
                chosen.Add(candidates[index]);
                candidates.RemoveAt(index);
            }
            return chosen;
        }
    }

    /// <summary>Recolours growing red and blue waves of standard letter tiles, up to five of each.</summary>
    [HarmonyPatch(typeof(GridUtilitySingleton), nameof(GridUtilitySingleton.GenerateBasicGridData))]
    internal static class OriginsRedBlueTideGridPatch
    {
        /// <summary>
        /// Draws waveSize red tiles, then waveSize blue ones, from the standard letter tiles still
        /// on the grid. waveSize starts at 1, grows by one every two stages and stops at 5: stages
        /// 1 and 2 give 1, stage 3 gives 2, and stage 9 onward gives 5, so at most ten tiles
        /// change.
        /// </summary>
        internal static void Postfix(int width, int height, List<BoardGenVizInfo> vizSteps, ref GridData __result)
        {
            Player player = GameStatics.GetPlayer();

            if (player?.CurrentRunProgress == null || !player.CurrentRunProgress.IsChallengeActive(typeof(RedBlueTideQuest)))
            {
                return;
            }

            int stage = player.CurrentRunProgress.CurrentStage;
            int waveSize = Math.Min(1 + Math.Max(0, stage - 1) / 2, 5);
            List<Tile> candidates = __result.GridTiles
                .Where(tile => tile != null && !tile.Gone && tile.GetTileType() == TileType.Standard && tile.GetGlyphType() == GlyphType.Letter)
                .ToList();
            List<Tile> recolouredTiles = new List<Tile>();

            for (int index = 0; index < waveSize * 2 && candidates.Count > 0; index++)
            {
                int take = UnityEngine.Random.Range(0, candidates.Count);
                Tile tile = candidates[take];
                candidates.RemoveAt(take);

                // The first waveSize draws become red and the rest blue, so when candidates run
                // out early the blue wave is the one cut short.
                tile.SetTileType(index < waveSize ? TileType.Red : TileType.Blue);
                recolouredTiles.Add(tile);
            }

            if (recolouredTiles.Count > 0 && vizSteps.Count > 0)
            {
                vizSteps.Add(new BoardGenVizInfo(__result, null, recolouredTiles, false, null, false, false, false, vizSteps[vizSteps.Count - 1].PlayerConsumableTiles));
            }
        }
    }

    /// <summary>Sends as many random inner tiles into the Void as the current stage number.</summary>
    [HarmonyPatch(typeof(GridUtilitySingleton), nameof(GridUtilitySingleton.GenerateBasicGridData))]
    internal static class OriginsGrowingVoidGridPatch
    {
        /// <summary>
        /// Only interior tiles are eligible, so the outer ring where x is 0 or width-1, or y is 0
        /// or height-1, is never voided. A 5 by 5 grid leaves 9 candidates, so stage 12 voids all 9
        /// while stage 3 voids three.
        /// </summary>
        internal static void Postfix(int width, int height, List<BoardGenVizInfo> vizSteps, ref GridData __result)
        {
            Player player = GameStatics.GetPlayer();

            if (player?.CurrentRunProgress == null || !player.CurrentRunProgress.IsChallengeActive(typeof(GrowingVoidQuest)))
            {
                return;
            }

            List<Tile> candidates = __result.GridTiles
                .Where(tile => tile != null && !tile.Gone && tile.Coordinates.x > 0 && tile.Coordinates.x < width - 1 && tile.Coordinates.y > 0 && tile.Coordinates.y < height - 1)
                .ToList();

            int stage = player.CurrentRunProgress.CurrentStage;
            int voidTileCount = Math.Min(stage, candidates.Count);

            for (int index = 0; index < voidTileCount; index++)
            {
                int take = UnityEngine.Random.Range(0, candidates.Count);
                Tile tile = candidates[take];
                candidates.RemoveAt(take);

                // All three flags are set so every check treats the tile as voided; the replay
                // branch, for one, skips cells that have any of them.
                tile.IsInTheVoid = true;
                tile.HasBeenDestroyed = true;
                tile.Gone = true;
            }

            if (voidTileCount > 0 && vizSteps.Count > 0)
            {
                // Unlike the other grid patches, this step passes no list of affected tiles; it
                // keeps the previous step's rack.
                vizSteps.Add(new BoardGenVizInfo(__result, null, null, false, null, false, false, false, vizSteps[vizSteps.Count - 1].PlayerConsumableTiles));
            }
        }
    }

    /// <summary>Passes shop tile prices through the quest's price inflation.</summary>
    [HarmonyPatch(typeof(TileInStock), nameof(TileInStock.GetPrice))]
    internal static class OriginsLuxuryTilePricePatch
    {
        /// <summary>
        /// Every shop tile price passes through InflatePrice, with no challenge check here.
        /// </summary>
        internal static void Postfix(ref int __result)
        {
            __result = OriginsPinQuestRules.InflatePrice(__result);
        }
    }

    /// <summary>Passes the shop reroll price through the quest's price inflation.</summary>
    [HarmonyPatch(typeof(ShopController), nameof(ShopController.GetRerollPrice))]
    internal static class OriginsLuxuryRerollPricePatch
    {
        /// <summary>
        /// The reroll price is inflated the same way as item and tile prices, with InflatePrice
        /// alone deciding the result.
        /// </summary>
        internal static void Postfix(ref int __result)
        {
            __result = OriginsPinQuestRules.InflatePrice(__result);
        }
    }
}
