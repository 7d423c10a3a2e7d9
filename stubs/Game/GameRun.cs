// Stand-in for the game's characters, runs, challenges, saves and achievements: plain rules, enough for
// the mod's patches to run as they do in the game. Not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

public enum Emotions { Normal, Happy, Sad, Angry, Neutral, Frustrated, Worried, Determined, CuriousClosedMouth, CuriousOpenMouth, JIFF, NewHappy, Falling, Level3 }
public enum NodeType { Encounter, Shop, FinalBoss }

public static class DialogueUtility
{
    private static readonly Dictionary<Emotions, Sprite> Sprites = new Dictionary<Emotions, Sprite>();

    public static readonly List<Color> CrownColours = new List<Color>
    {
        new Color(0.8f, 0.5f, 0.2f, 1f), new Color(0.75f, 0.75f, 0.75f, 1f), new Color(1f, 0.84f, 0f, 1f),
        new Color(0.3f, 0.8f, 0.9f, 1f), new Color(0.6f, 0.3f, 0.9f, 1f)
    };

    /// <summary>One sprite per emotion, the same object each time.</summary>
    public static Sprite GetEmotionSprite(Emotions emotion)
    {
        if (!Sprites.TryGetValue(emotion, out Sprite sprite))
            Sprites[emotion] = sprite = new Sprite { name = "Emotion_" + emotion };
        return sprite;
    }
}

public class Character
{
    private readonly string _name;
    private readonly Item _characterItem;
    public string DisplayName;
    public string Description;
    public Color MainColour;
    public Color SecondaryColour;
    public List<Type> StartingItems;
    public Emotions DefaultEmotion;
    public bool IsDlc;

    public Character(string name, string displayName, string description, Item characterItem, Sprite portrait, Color mainColour, Color secondaryColour,
        Vector3 portraitOffset, Vector3 portraitScale, List<Type> startingItems, Emotions defaultEmotion, bool isDlc, string unlockAchievement)
    {
        _name = name;
        DisplayName = displayName;
        Description = description;
        _characterItem = characterItem;
        MainColour = mainColour;
        SecondaryColour = secondaryColour;
        StartingItems = startingItems;
        DefaultEmotion = defaultEmotion;
        IsDlc = isDlc;
    }

    public virtual Sprite CharacterSprite => DialogueUtility.GetEmotionSprite(DefaultEmotion);
    public string GetName() => _name;
    public Item GetCharacterItem() => _characterItem;
    public virtual bool CheckUnlocked() => false;
}

public sealed class Rodman : Character
{
    public Rodman() : base("Rodman", "Rodman", "The newest member of the Society.", new HumanHands(), null, Color.white, Color.white,
        Vector3.zero, Vector3.one, new List<Type> { typeof(Newspaper) }, Emotions.Normal, false, "") { }
    public override bool CheckUnlocked() => true;
}

public sealed class Fairy : Character
{
    public Fairy() : base("Fairy", "Fairy", "A guest of the secret clubhouse.", new Rainbow(), null, Color.white, Color.white,
        Vector3.zero, Vector3.one, new List<Type>(), Emotions.Happy, true, "") { }
}

public abstract class Challenge
{
    public string ChallengeName;
    public string Description;
    public bool IsCompleted;
    public List<(string, Emotions)> StartOfChallengeDialogue = new List<(string, Emotions)>();
    public abstract Type ChallengeUnlock { get; }
    /// <summary>Null lets the player's chosen character play it.</summary>
    public virtual Character GetCharacter() => null;
    public virtual List<Type> GetStartingItems() => null;

    public virtual void UnlockItem()
    {
        IsCompleted = true;
        if (!SaveManager.IsItemUnlocked(ChallengeUnlock))
            ItemPools.AddNewlyUnlockedItem(ChallengeUnlock);
    }
}

public sealed class NoShopChallenge : Challenge
{
    public NoShopChallenge() { ChallengeName = "Closed for Business"; Description = "No shops."; }
    public override Type ChallengeUnlock => typeof(Parrot);
}

public sealed class LongWordsChallenge : Challenge
{
    public LongWordsChallenge() { ChallengeName = "Long Words"; Description = "Only long words score."; }
    public override Type ChallengeUnlock => typeof(Builder);
}

public static class ChallengeRuns
{
    /// <summary>Each challenge type and the item that completing it unlocks.</summary>
    public static readonly Dictionary<Type, Type> ItemUnlocks = new Dictionary<Type, Type>
    {
        { typeof(NoShopChallenge), typeof(Parrot) },
        { typeof(LongWordsChallenge), typeof(Builder) }
    };

    public static readonly List<Challenge> Challenges = new List<Challenge> { new NoShopChallenge(), new LongWordsChallenge() };

    public static Challenge GetChallenge(Type challengeType) => Challenges.First(challenge => challenge.GetType() == challengeType);
}

public sealed class RunStatistics
{
    public List<HistoricWord> WordsSubmittedThisRun = new List<HistoricWord>();
}

public sealed class RunProgress
{
    public List<Challenge> ActiveChallenges = new List<Challenge>();
    public int CurrentStage = 1;
    public NodeType CurrentNodeType = NodeType.Encounter;
    public List<TileType> AvailableColours = new List<TileType> { TileType.Red, TileType.Blue };
    public RunStatistics CurrentRunStatistics = new RunStatistics();
    public bool SecretBossesAvailable;

    public bool IsChallengeActive(Type challengeType) => ActiveChallenges.Any(challenge => challenge.GetType() == challengeType);
    public Challenge GetActiveChallengeOfType(Type challengeType) => ActiveChallenges.FirstOrDefault(challenge => challenge.GetType() == challengeType);
    public bool IsFirstStage() => CurrentStage == 1;
    public NodeType GetCurrentNodeType() => CurrentNodeType;

    /// <summary>Each stage is an encounter then a shop; the shop of the last stage leads to the final boss.</summary>
    public string GoToNextNodeAndGetSceneName()
    {
        if (CurrentNodeType == NodeType.Encounter)
            CurrentNodeType = NodeType.Shop;
        else if (CurrentNodeType == NodeType.Shop && CurrentStage < GameStatics.GetNumberOfStages())
        {
            CurrentStage++;
            CurrentNodeType = NodeType.Encounter;
        }
        else
            CurrentNodeType = NodeType.FinalBoss;
        return CurrentNodeType == NodeType.Shop ? SceneNames.ShopSceneName : CurrentNodeType == NodeType.FinalBoss ? SceneNames.FinalBossSceneName : SceneNames.EncounterSceneName;
    }

    /// <summary>The secret bosses open once the run reaches its last stage.</summary>
    public void CheckSecretBossesConditions()
    {
        SecretBossesAvailable = CurrentStage >= GameStatics.GetNumberOfStages();
    }
}

public static class SceneNames
{
    public const string EncounterSceneName = "Encounter";
    public const string ShopSceneName = "Shop";
    public const string FinalBossSceneName = "FinalBoss";
}

public sealed class Player
{
    private readonly Character _character;
    private Item _favouriteStamp;
    private Item _favouriteSticker;
    public RunProgress CurrentRunProgress = new RunProgress();
    public Item[] Stickers = new Item[5];
    public Item[] Stamps = new Item[3];
    public Tile[] ConsumableTiles = new Tile[3];

    public Player(Character character) => _character = character;

    public Character GetCharacter() => _character;
    public List<Item> GetAllItems() => new[] { _character.GetCharacterItem() }.Concat(Stickers).Concat(Stamps).Where(item => item != null).ToList();

    /// <summary>Puts a sticker or stamp in its first free slot and runs its acquire effect.</summary>
    public void AddItem(Item item)
    {
        Item[] slots = item.IsStamp() ? Stamps : Stickers;
        int slot = Array.IndexOf(slots, null);
        if (slot < 0)
            return;
        slots[slot] = item;
        item.OnAcquire();
    }

    public bool IsHumanBoyFavouriteStamp(Item item) => item != null && item == _favouriteStamp;
    public Item GetHBFavouriteStamp() => _favouriteStamp;
    public Item GetHBFavouriteSticker() => _favouriteSticker;

    /// <summary>The game's Human Hands favours the first sticker and stamp owned.</summary>
    public void RefreshFavouriteSticker()
    {
        _favouriteSticker = Stickers.FirstOrDefault(item => item != null);
        _favouriteStamp = Stamps.FirstOrDefault(item => item != null);
        foreach (Item sticker in Stickers.Where(item => item != null))
            sticker.IsHumanBoyFavouriteSticker = sticker == _favouriteSticker;
    }

    public void RemoveTileFromInventory(Tile tile, bool isAppliedToGrid)
    {
        int slot = Array.IndexOf(ConsumableTiles, tile);
        if (slot >= 0)
            ConsumableTiles[slot] = null;
    }

    /// <summary>
    /// The host's word submission: the word is kept in the run's history, scored with every owned
    /// item, then every unearned achievement is checked against it.
    /// </summary>
    public long SubmitWord(GridData gridData, List<Tile> tiles)
    {
        var word = new HistoricWord { Words = new List<string> { string.Concat(tiles.Select(tile => tile.Letter)) }, Tiles = tiles };
        List<HistoricWord> history = CurrentRunProgress.CurrentRunStatistics.WordsSubmittedThisRun;
        var previousWords = history.ToList();
        history.Add(word);
        long score = ScoreCalculation.CalculateOverallScore(tiles.Select(tile => new TileSelection(tile)).ToList(), word.Words, GetAllItems(),
            previousWords, new List<BossModifier>(), gridData, 1, new SubmittedWords(word.Words));
        Achievements.CheckSubmittedWord(gridData, word);
        return score;
    }
}

public static class GameStatics
{
    public const string ZeroWidthCharacter = "\u200B";
    private static Player _player;
    public static int SaveSlot = 1;
    public static bool IsReplayingIntro;

    public static Player GetPlayer() => _player;
    public static int GetNumberOfStages() => 3;

    /// <summary>
    /// Starts a run: a challenge brings its own character and starting items (when it names them) and
    /// its opening lines, shown through the dialogue when one is given.
    /// </summary>
    public static Player StartRun(Character character, Challenge challenge = null, DialogueController dialogue = null)
    {
        _player = new Player(challenge?.GetCharacter() ?? character);
        if (challenge != null)
            _player.CurrentRunProgress.ActiveChallenges.Add(challenge);
        foreach (Type itemType in challenge?.GetStartingItems() ?? character.StartingItems ?? new List<Type>())
            _player.AddItem((Item)Activator.CreateInstance(itemType));
        foreach ((string, Emotions) line in challenge?.StartOfChallengeDialogue ?? new List<(string, Emotions)>())
            dialogue?.DialogueEvent(line, false, true);
        return _player;
    }

    public static void EndRun() => _player = null;
}

public sealed class SaveFile
{
    public List<string> UnlockedItems { get; set; } = new List<string>
    {
        nameof(LuffingJibCrane), nameof(Newspaper), nameof(Brick), nameof(Builder), nameof(Onigiri), nameof(TileNinja), nameof(Parrot), nameof(Sushi)
    };
    public List<string> UnlockedBulkUnlocks { get; set; } = new List<string>();
    public List<string> UnlockedCharacters { get; set; } = new List<string>();
    public List<string> Achievements { get; set; } = new List<string>();
    public Dictionary<string, int> HighestCompletedAscensions { get; set; } = new Dictionary<string, int>();
    public bool ChallengesUnlocked { get; set; }
}

public sealed class SavedAchievement
{
    public Type AchievementType;
}

public static class SaveManager
{
    public static SaveFile CurrentSave { get; private set; } = new SaveFile();

    public static string GetSavePath(int slot) => Path.Combine(Application.persistentDataPath, "save_" + slot + ".json");

    public static void Save()
    {
        Directory.CreateDirectory(Application.persistentDataPath);
        File.WriteAllText(GetSavePath(GameStatics.SaveSlot), JsonSerializer.Serialize(CurrentSave));
    }

    public static void Load()
    {
        string path = GetSavePath(GameStatics.SaveSlot);
        CurrentSave = File.Exists(path) ? JsonSerializer.Deserialize<SaveFile>(File.ReadAllText(path)) : new SaveFile();
    }

    /// <summary>Slot 0 means the current slot.</summary>
    public static void ResetSave(int slotIndex)
    {
        int slot = slotIndex == 0 ? GameStatics.SaveSlot : slotIndex;
        File.Delete(GetSavePath(slot));
        if (slot == GameStatics.SaveSlot)
            CurrentSave = new SaveFile();
    }

    public static bool IsItemUnlocked(Type itemType) => IsItemUnlocked(CurrentSave, itemType);
    public static bool IsItemUnlocked(SaveFile saveFile, Type itemType) => saveFile.UnlockedItems.Contains(itemType.Name);

    public static void UnlockItem(Type itemType)
    {
        if (!CurrentSave.UnlockedItems.Contains(itemType.Name))
            CurrentSave.UnlockedItems.Add(itemType.Name);
    }

    public static bool IsBulkUnlockUnlocked(BulkUnlock bulkUnlock) => CurrentSave.UnlockedBulkUnlocks.Contains(bulkUnlock.GetType().Name);
    public static bool IsCharacterUnlocked(Character character) => character.CheckUnlocked() || CurrentSave.UnlockedCharacters.Contains(character.GetName());
    public static bool AreChallengesUnlocked() => CurrentSave.ChallengesUnlocked;

    /// <summary>-1 when the character has won no run yet.</summary>
    public static int GetHighestCompletedAscension(Character character) => GetHighestCompletedAscension(character.GetType());
    public static int GetHighestCompletedAscension(Type characterType) =>
        CurrentSave.HighestCompletedAscensions.TryGetValue(characterType.Name, out int ascension) ? ascension : -1;

    public static void SetHighestCompletedAscension(Type characterType, int ascension) => CurrentSave.HighestCompletedAscensions[characterType.Name] = ascension;

    public static List<SavedAchievement> GetAchievements() => CurrentSave.Achievements
        .Select(name => AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name)).FirstOrDefault(type => type != null))
        .Where(type => type != null)
        .Select(type => new SavedAchievement { AchievementType = type })
        .ToList();

    public static void AddAchievement(Achievement achievement) => CurrentSave.Achievements.Add(achievement.GetType().FullName);
}

public abstract class Achievement
{
    public string Name;
    public string SteamAchievementName;
    public string Description;
    public Type TypeOfItemUnlocked;
    public bool IsCrownReward;
    public int CrownRewardLevel;
    public Character CrownRewardCharacter;
    public virtual bool CheckSubmittedWord(GridData gridData, HistoricWord word) => false;
}

public sealed class WordsmithAchievement : Achievement
{
    public WordsmithAchievement() { Name = "Wordsmith"; SteamAchievementName = "WORDSMITH"; TypeOfItemUnlocked = typeof(Newspaper); }
    public override bool CheckSubmittedWord(GridData gridData, HistoricWord word) => word.Words.Any(text => text.Length >= 10);
}

/// <summary>Earned when a character's pin has been upgraded three times.</summary>
public sealed class StackedAchievement : Achievement
{
    public StackedAchievement() { Name = "Stacked"; SteamAchievementName = "STACKED"; TypeOfItemUnlocked = typeof(Sushi); }
}

public static class Achievements
{
    private static readonly List<Type> BaseAchievementTypes = new List<Type> { typeof(WordsmithAchievement), typeof(StackedAchievement) };
    private static List<Achievement> _unearnedAchievements = new List<Achievement>();

    public static List<Achievement> GetAllUnearnedAchievements() => _unearnedAchievements;

    public static void SetAllUnearnedAchievements()
    {
        var earned = new HashSet<Type>(SaveManager.GetAchievements().Select(achievement => achievement.AchievementType));
        _unearnedAchievements = BaseAchievementTypes.Where(type => !earned.Contains(type)).Select(type => (Achievement)Activator.CreateInstance(type)).ToList();
    }

    public static void CheckSubmittedWord(GridData gridData, HistoricWord word)
    {
        foreach (Achievement achievement in _unearnedAchievements.ToList())
            if (achievement.CheckSubmittedWord(gridData, word))
                Earn(achievement);
    }

    public static void TryUnlockCrownRewardAchievements()
    {
        foreach (Achievement achievement in _unearnedAchievements.Where(achievement => achievement.IsCrownReward).ToList())
            if (SaveManager.GetHighestCompletedAscension(achievement.CrownRewardCharacter) >= achievement.CrownRewardLevel)
                Earn(achievement);
    }

    public static void TryUnlockStacked()
    {
        if (GameStatics.GetPlayer()?.GetCharacter().GetCharacterItem()?.TimesUpgraded >= 3)
            foreach (Achievement achievement in _unearnedAchievements.OfType<StackedAchievement>().ToList())
                Earn(achievement);
    }

    /// <summary>Saves the achievement, unlocks its item and queues its Steam name.</summary>
    private static void Earn(Achievement achievement)
    {
        _unearnedAchievements.Remove(achievement);
        SaveManager.AddAchievement(achievement);
        if (achievement.TypeOfItemUnlocked != null && !SaveManager.IsItemUnlocked(achievement.TypeOfItemUnlocked))
            ItemPools.AddNewlyUnlockedItem(achievement.TypeOfItemUnlocked);
        SteamAchievementHandler.AddAchievementToQueue(achievement.SteamAchievementName);
        SaveManager.Save();
    }
}
