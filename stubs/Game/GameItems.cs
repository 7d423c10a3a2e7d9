// Stand-in for the game's items, tiles, grids and word scoring: plain rules, enough for the mod's
// items and patches to run as they do in the game. Not the game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public enum ItemRarity { Common, Uncommon, Rare, Legend, Unique, Negative }
public enum ItemCategory { Sticker, Stamp, Pin }
public enum ItemSpriteUsage { Normal }
public enum ItemTag { Regular, Scoring, WordUpgrade, Recursion, SwapTile, Reroll, SwapHand, SwapHandMechanic, LetterTypesRelatedTile, BonusNoUpgrade, PointsPerWord, Fabric, ItemCounterModifier }
public enum ItemFunctionTag { Other, Scoring, Curse, Reroll }
/// <summary>Normal and Standard are one value: both name the plain letter tile.</summary>
public enum TileType { Standard = 0, Normal = 0, Red, Blue, Violet, Orange, Yellow, Green, Cyan, Indigo }
/// <summary>Regular and Letter are one value: both name a plain letter glyph.</summary>
public enum GlyphType { Letter = 0, Regular = 0, Number, ChessPiece, Suit }
public enum CurseType { None, Hangman, Wobbly, Number, Card, Item }
public enum ChessPiece { Pawn, Knight, Bishop, Rook, Queen, King }
public enum CardSuit { Hearts, Diamonds, Clubs, Spades }

public sealed class ItemSpriteData
{
    public ItemSpriteUsage Usage;
    public string SpriteName;
    public ItemSpriteData(ItemSpriteUsage usage, string spriteName) { Usage = usage; SpriteName = spriteName; }
}

public sealed class UpgradeableComponent
{
    public const int MaximumLevel = 5;
    public int Level;
    public int Increment;
    public int VariableValue;
    public UpgradeableComponent(int level, int increment, int variableValue) { Level = level; Increment = increment; VariableValue = variableValue; }
}

public class Item
{
    public string Name;
    public ItemRarity Rarity;
    public ItemCategory Category;
    public int Cost = 5;
    public int TimesUpgraded;
    public bool IsHumanBoyFavouriteSticker;
    public List<UpgradeableComponent> UpgradeableComponents = new List<UpgradeableComponent>();
    public List<Color> PinColors = new List<Color>();
    public List<ItemTag> Tags = new List<ItemTag>();
    public List<ItemTag> DependencyTags = new List<ItemTag>();
    public List<ItemFunctionTag> ItemFunctionTags = new List<ItemFunctionTag>();
    public List<ItemTag> ArchetypeExclusionTags = new List<ItemTag>();
    public List<TileType> RelevantColours = new List<TileType>();
    public List<ItemSpriteData> SpriteData = new List<ItemSpriteData>();

    public virtual string GetDescription() => Name;
    public virtual string GetDescription(bool forPinDraft = false) => GetDescription();
    public virtual bool CheckUnlocked() => SaveManager.IsItemUnlocked(GetType());
    public bool IsSticker() => Category == ItemCategory.Sticker;
    public bool IsStamp() => Category == ItemCategory.Stamp;
    public int GetCost() => Cost;
    public bool CanBeUpgraded() => UpgradeableComponents.Any(component => component.Level < UpgradeableComponent.MaximumLevel);

    public virtual void Upgrade(int componentIndex, bool isUpgradingBoth = false)
    {
        foreach (UpgradeableComponent component in isUpgradingBoth ? UpgradeableComponents : UpgradeableComponents.Skip(componentIndex).Take(1))
        {
            component.Level++;
            component.VariableValue += component.Increment;
        }
    }

    public void Downgrade(int componentIndex)
    {
        UpgradeableComponent component = UpgradeableComponents[componentIndex];
        component.Level--;
        component.VariableValue -= component.Increment;
    }

    public virtual GridData ApplyStartOfGridEffect(GridData gridData, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll) => gridData;
    public virtual GridData FinalStartOfGridEffect(GridData gridData, int gridNumber, int numberOfGrids, List<HistoricWord> previousWords, List<BoardGenVizInfo> vizSteps, bool isReroll) => gridData;

    /// <summary>One step credited to this item, filled by its tile and word bonuses; none when they add nothing.</summary>
    public virtual List<ScoreCalcVizInfo> ApplyItemToScore(List<ScoreCalcVizInfo> scoreCalcSteps, List<string> words, int gridNumber, List<List<TileSelection>> tileSelections, List<HistoricWord> previousWords, GridData gridData, List<TileSelection> submissionTileSelections)
    {
        var step = new ScoreCalcVizInfo { RelevantItem = this };
        List<Tile> tiles = submissionTileSelections.Select(selection => selection.Tile).ToList();
        for (int index = 0; index < tiles.Count; index++)
            ApplyTileBonus(step, index, tiles, submissionTileSelections, previousWords, gridData);
        ApplyWordBonus(step, gridNumber, tiles, words, submissionTileSelections, previousWords, gridData, gridData?.GridTiles ?? tiles);
        return step.WordBonus == null && step.TileBonus == 0 ? new List<ScoreCalcVizInfo>() : new List<ScoreCalcVizInfo> { step };
    }

    public virtual void ApplyTileBonus(ScoreCalcVizInfo step, int index, List<Tile> tiles, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData) { }
    public virtual void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles) { }
    public virtual IEnumerator DoStartOfGridAnimation() { yield break; }
    public virtual void StartOfEncounterSetUp() { }
    public virtual void OnAcquire() { }
    public virtual List<string> GetAccumulatorWords() => new List<string>();
    public virtual List<List<string>> GetAccumulatorPairs() => new List<List<string>>();
}

public sealed class WordBonusToken
{
    public long Amount;
    public bool IsMultiplier;
    public WordBonusToken(long amount, bool isMultiplier = false) { Amount = amount; IsMultiplier = isMultiplier; }
}

public sealed class ScoreCalcVizInfo
{
    public Item RelevantItem;
    public WordBonusToken WordBonus;
    public long TileBonus;
}

public sealed class TileSelection
{
    public Tile Tile;
    public TileSelection(Tile tile) => Tile = tile;
}

public sealed class HistoricWord
{
    public List<string> Words = new List<string>();
    public List<Tile> Tiles = new List<Tile>();
}

public sealed class BossModifier { }

public sealed class SubmittedWords
{
    public List<string> Words;
    public SubmittedWords(List<string> words) => Words = words;
}

public class Tile
{
    private TileType _tileType;
    private GlyphType _glyphType;
    private readonly List<CurseType> _curses = new List<CurseType>();
    public Vector2Int Coordinates;
    public string Letter = "A";
    public int Number;
    public ChessPiece Piece;
    public CardSuit Suit;
    public bool Gone, IsInTheVoid, HasBeenDestroyed, IsConsumable, IsCopy, IsVariableLetter;

    public TileType GetTileType() => _tileType;
    public GlyphType GetGlyphType() => _glyphType;
    public void SetTileType(TileType tileType) => _tileType = tileType;
    public void SetLetter(string letter) { Letter = letter; _glyphType = GlyphType.Letter; }
    public void SetNumber(int number) { Number = number; _glyphType = GlyphType.Number; }
    public void SetChessPiece(ChessPiece piece) { Piece = piece; _glyphType = GlyphType.ChessPiece; }
    public void SetSuit(CardSuit suit) { Suit = suit; _glyphType = GlyphType.Suit; }
    public void SetTileToBeConsumable() => IsConsumable = true;
    public void AddCurse(CurseType curse) { if (curse != CurseType.None && !_curses.Contains(curse)) _curses.Add(curse); }
    public bool IsDisplayingAsVariableLetter(GridData gridData, List<Tile> word) => IsVariableLetter;

    /// <summary>The tile's curses, or CurseType.None alone when it carries none.</summary>
    public List<CurseType> GetCurseTypes() => _curses.Count == 0 ? new List<CurseType> { CurseType.None } : _curses.ToList();

    /// <summary>Copies what the source tile shows, keeping this tile's place on the grid.</summary>
    public void SetAsCopy(Tile source, bool isConsumable)
    {
        _tileType = source._tileType;
        _glyphType = source._glyphType;
        Letter = source.Letter;
        Number = source.Number;
        Piece = source.Piece;
        Suit = source.Suit;
        _curses.Clear();
        _curses.AddRange(source._curses);
        IsCopy = true;
        IsConsumable = isConsumable;
    }

    public static void RandomlyCurseTile(Tile tile, bool allowRepeat)
    {
        CurseType[] curses = { CurseType.Hangman, CurseType.Wobbly, CurseType.Number, CurseType.Card, CurseType.Item };
        tile.AddCurse(curses[UnityEngine.Random.Range(0, curses.Length)]);
    }
}

public sealed class GridData
{
    public int Width, Height;
    public List<Tile> GridTiles = new List<Tile>();
    public bool HasLostChallenge;
    public Tile GetTileAtCoordinates(Vector2Int coordinates) => GridTiles.FirstOrDefault(tile => tile.Coordinates == coordinates);
}

public sealed class BoardGenVizInfo
{
    public GridData Grid;
    public List<Tile> AffectedTiles;
    public Tile[] PlayerConsumableTiles;

    public BoardGenVizInfo(GridData grid, string message, List<Tile> affectedTiles, bool isItemStep, Item relevantItem, bool isVoidStep, bool isCurseStep, bool isFinalStep, Tile[] playerConsumableTiles)
    {
        Grid = grid;
        AffectedTiles = affectedTiles;
        PlayerConsumableTiles = playerConsumableTiles;
    }
}

public static class ChessPieces
{
    public static ChessPiece GetRandomChessPiece() => (ChessPiece)UnityEngine.Random.Range(0, 6);
}

public static class PlayingCardUtility
{
    public static CardSuit GetRandomCardSuit() => (CardSuit)UnityEngine.Random.Range(0, 4);
}

public static class ConsumableTileUtility
{
    /// <summary>A copy of the rack with the tile in its first empty slot.</summary>
    public static Tile[] AddTileToArray(Tile tile, Tile[] tiles)
    {
        Tile[] result = (Tile[])tiles.Clone();
        int slot = Array.IndexOf(result, null);
        if (slot >= 0)
            result[slot] = tile;
        return result;
    }
}

public sealed class Alphabet
{
    private const string WeightedLetters = "EEEEEEAAAAIIIIOOOONNNRRRTTTLLSSUDDGBCMPFHVWYKJXQZ";
    public string GetRandomLetterWeighted() => WeightedLetters[UnityEngine.Random.Range(0, WeightedLetters.Length)].ToString();
}

public sealed class Vocabulary
{
    public static Vocabulary ActiveLanguageVocabulary { get; } = new Vocabulary();
    public Alphabet LanguageAlphabet { get; } = new Alphabet();
}

public class GridUtilitySingleton
{
    public static GridUtilitySingleton Instance { get; } = new GridUtilitySingleton();
    public const int GridSize = 5;

    /// <summary>Builds the board, then lets every owned item change it, first and final effects in turn.</summary>
    public GridData GenerateGrid(int gridNumber, int numberOfGrids, bool isReroll, List<BoardGenVizInfo> vizSteps)
    {
        Player player = GameStatics.GetPlayer();
        GridData gridData = GenerateBasicGridData(GridSize, GridSize, vizSteps);
        List<HistoricWord> previousWords = player?.CurrentRunProgress?.CurrentRunStatistics.WordsSubmittedThisRun ?? new List<HistoricWord>();
        foreach (Item item in player?.GetAllItems() ?? new List<Item>())
            gridData = item.ApplyStartOfGridEffect(gridData, gridNumber, numberOfGrids, previousWords, vizSteps, isReroll);
        foreach (Item item in player?.GetAllItems() ?? new List<Item>())
            gridData = item.FinalStartOfGridEffect(gridData, gridNumber, numberOfGrids, previousWords, vizSteps, isReroll);
        return gridData;
    }

    /// <summary>A width by height board of plain letter tiles; the first step shows it with the player's rack.</summary>
    public GridData GenerateBasicGridData(int width, int height, List<BoardGenVizInfo> vizSteps)
    {
        var gridData = new GridData { Width = width, Height = height };
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var tile = new Tile { Coordinates = new Vector2Int(x, y) };
                tile.SetLetter(Vocabulary.ActiveLanguageVocabulary.LanguageAlphabet.GetRandomLetterWeighted());
                gridData.GridTiles.Add(tile);
            }
        vizSteps?.Add(new BoardGenVizInfo(gridData, null, null, false, null, false, false, false, GameStatics.GetPlayer()?.ConsumableTiles));
        return gridData;
    }

    /// <summary>The tiles that may extend the word: any tile still there to start, then the last tile's unused neighbours.</summary>
    public List<TileSelection> GetValidNextTiles(List<Tile> currentTiles, GridData gridData)
    {
        IEnumerable<Tile> open = gridData.GridTiles.Where(tile => !tile.Gone && !currentTiles.Contains(tile));
        if (currentTiles.Count > 0)
        {
            Vector2Int last = currentTiles[currentTiles.Count - 1].Coordinates;
            open = open.Where(tile => Math.Abs(tile.Coordinates.x - last.x) <= 1 && Math.Abs(tile.Coordinates.y - last.y) <= 1);
        }
        return open.Select(tile => new TileSelection(tile)).ToList();
    }
}

public static class ScoreCalculation
{
    public const long PointsPerTile = 10;

    /// <summary>
    /// The word's base score (10 a tile), then each item's steps in turn: an additive token adds its
    /// amount, a multiplier token multiplies by amount / 100.
    /// </summary>
    public static long CalculateOverallScore(List<TileSelection> tileSelections, List<string> words, List<Item> items, List<HistoricWord> previousWords, List<BossModifier> bossModifiers, GridData gridData, int gridNumber, SubmittedWords submittedWords)
    {
        long score = tileSelections.Count * PointsPerTile;
        var steps = new List<ScoreCalcVizInfo>();
        foreach (Item item in items)
        {
            foreach (ScoreCalcVizInfo step in item.ApplyItemToScore(steps.ToList(), words, gridNumber, new List<List<TileSelection>> { tileSelections }, previousWords, gridData, tileSelections))
            {
                score += step.TileBonus;
                if (step.WordBonus != null)
                    score = step.WordBonus.IsMultiplier ? score * step.WordBonus.Amount / 100 : score + step.WordBonus.Amount;
                steps.Add(step);
            }
        }
        LastSteps = steps;
        return score;
    }

    /// <summary>The steps of the last scored word, as the score display shows them.</summary>
    public static List<ScoreCalcVizInfo> LastSteps { get; private set; } = new List<ScoreCalcVizInfo>();
}

public abstract class BulkUnlock
{
    public static readonly List<BulkUnlock> BaseGameBulkUnlocks = new List<BulkUnlock> { new RainbowUnlock(), new NumbersUnlock(), new CursedUnlock(), new ChessUnlock(), new CardsUnlock() };
    public static readonly List<BulkUnlock> DLCBulkUnlocks = new List<BulkUnlock> { new ScatteredItemsUnlock() };

    public void Unlock()
    {
        SaveManager.CurrentSave.UnlockedBulkUnlocks.Add(GetType().Name);
        SaveManager.Save();
    }
}

public sealed class RainbowUnlock : BulkUnlock { }
public sealed class NumbersUnlock : BulkUnlock { }
public sealed class CursedUnlock : BulkUnlock { }
public sealed class ChessUnlock : BulkUnlock { }
public sealed class CardsUnlock : BulkUnlock { }
public sealed class ScatteredItemsUnlock : BulkUnlock { }

public static class ItemPools
{
    /// <summary>Every item type the game can offer; GetUnlockedItems keeps those whose CheckUnlocked holds.</summary>
    public static readonly List<Type> AllItemTypes = new List<Type>
    {
        typeof(CarpStreamers), typeof(Abacus), typeof(MilkyWay), typeof(Bucket), typeof(Rainbow), typeof(SuperEight),
        typeof(Bicycle), typeof(RandomAccessMemory), typeof(MahjongRedDragon), typeof(HumanHands), typeof(WadOfCash),
        typeof(LuffingJibCrane), typeof(Newspaper), typeof(Brick), typeof(Builder), typeof(Onigiri), typeof(TileNinja), typeof(Parrot), typeof(Sushi)
    };

    public static readonly List<Type> NewlyUnlockedItems = new List<Type>();

    public static List<Item> GetUnlockedItems() => AllItemTypes.Select(type => (Item)Activator.CreateInstance(type)).Where(item => item.CheckUnlocked()).ToList();

    public static void AddNewlyUnlockedItem(Type itemType)
    {
        SaveManager.UnlockItem(itemType);
        NewlyUnlockedItems.Add(itemType);
    }

    public static void AddItemsToPools(List<Type> itemTypes)
    {
        foreach (Type itemType in itemTypes.Where(type => !AllItemTypes.Contains(type)))
            AllItemTypes.Add(itemType);
    }
}

public abstract class Pin : Item
{
    protected Pin(string name, string description, ItemTag tag, TileType? colour = null)
    {
        Name = name;
        Description = description;
        Category = ItemCategory.Pin;
        Rarity = ItemRarity.Legend;
        Tags.Add(tag);
        if (colour != null)
            RelevantColours.Add(colour.Value);
        PinColors.Add(Color.white);
        UpgradeableComponents.Add(new UpgradeableComponent(1, 1, 1));
    }

    protected readonly string Description;
    public override string GetDescription() => Description;
}

public sealed class CarpStreamers : Pin { public CarpStreamers() : base("Carp Streamers", "Red and blue tiles score more.", ItemTag.Scoring, TileType.Red) { } }
public sealed class Abacus : Pin { public Abacus() : base("Abacus", "Number tiles count as letters.", ItemTag.LetterTypesRelatedTile) { } }
public sealed class MilkyWay : Pin { public MilkyWay() : base("Milky Way", "The Void gives back score.", ItemTag.Regular) { } }
public sealed class Bucket : Pin { public Bucket() : base("Bucket", "Cursed tiles fill the bucket.", ItemTag.Scoring) { } }
public sealed class Rainbow : Pin { public Rainbow() : base("Rainbow", "Every colour counts.", ItemTag.Scoring, TileType.Violet) { } }
public sealed class SuperEight : Pin { public SuperEight() : base("Super Eight", "Chess pieces move tiles.", ItemTag.SwapTile) { } }
public sealed class Bicycle : Pin { public Bicycle() : base("Bicycle", "Card suits pay out.", ItemTag.PointsPerWord) { } }
public sealed class MahjongRedDragon : Pin { public MahjongRedDragon() : base("Mahjong Red Dragon", "Consumable tiles burn brighter.", ItemTag.Reroll, TileType.Red) { } }
public sealed class WadOfCash : Pin { public WadOfCash() : base("Wad of Cash", "Money earns interest.", ItemTag.BonusNoUpgrade) { } }

/// <summary>The levels it grants to the favourite sticker are its first component's VariableValue; the second is the stamp's.</summary>
public sealed class HumanHands : Pin
{
    public HumanHands() : base("Human Hands", "Your favourite sticker and stamp get stronger.", ItemTag.ItemCounterModifier)
    {
        UpgradeableComponents.Add(new UpgradeableComponent(1, 1, 1));
    }
}

/// <summary>At each encounter it remembers one owned sticker and one owned stamp, or null when none is owned.</summary>
public sealed class RandomAccessMemory : Pin
{
    public Item ItemToAddToMemory1;
    public Item ItemToAddToMemory2;

    public RandomAccessMemory() : base("Random Access Memory", "Copies an owned sticker or stamp each encounter.", ItemTag.Recursion)
    {
        UpgradeableComponents.Add(new UpgradeableComponent(1, 1, 1));
    }

    public override void StartOfEncounterSetUp()
    {
        Player player = GameStatics.GetPlayer();
        ItemToAddToMemory1 = player?.Stickers.FirstOrDefault(item => item != null);
        ItemToAddToMemory2 = player?.Stamps.FirstOrDefault(item => item != null);
    }
}

public abstract class ShopItem : Item
{
    protected ShopItem(string name, ItemCategory category, int cost, ItemTag tag, ItemRarity rarity = ItemRarity.Common)
    {
        Name = name;
        Category = category;
        Cost = cost;
        Rarity = rarity;
        Tags.Add(tag);
        UpgradeableComponents.Add(new UpgradeableComponent(1, 1, 1));
    }
}

public sealed class LuffingJibCrane : ShopItem { public LuffingJibCrane() : base("Luffing Jib Crane", ItemCategory.Sticker, 6, ItemTag.Regular) { } }
public sealed class Newspaper : ShopItem { public Newspaper() : base("Newspaper", ItemCategory.Sticker, 7, ItemTag.PointsPerWord) { } }
public sealed class Brick : ShopItem { public Brick() : base("Brick", ItemCategory.Sticker, 5, ItemTag.Regular) { RelevantColours.Add(TileType.Red); } }
public sealed class Builder : ShopItem { public Builder() : base("Builder", ItemCategory.Sticker, 9, ItemTag.WordUpgrade, ItemRarity.Unique) { } }
public sealed class Parrot : ShopItem { public Parrot() : base("Parrot", ItemCategory.Sticker, 8, ItemTag.Scoring) { } }
public sealed class Onigiri : ShopItem { public Onigiri() : base("Onigiri", ItemCategory.Stamp, 5, ItemTag.Regular) { } }
public sealed class TileNinja : ShopItem { public TileNinja() : base("Tile Ninja", ItemCategory.Stamp, 6, ItemTag.SwapTile) { ItemFunctionTags.Add(ItemFunctionTag.Reroll); } }
public sealed class Sushi : ShopItem { public Sushi() : base("Sushi", ItemCategory.Stamp, 4, ItemTag.Fabric) { } }
