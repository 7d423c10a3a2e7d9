// Stand-in for the game's screens (MonoBehaviours) and the scenes that wire them: each Create builds
// the plain hierarchy a scene would hold. Not the game's code; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Builds scene objects for the screens below.</summary>
public static class Scene
{
    public static GameObject Child(Transform parent, string name, params Type[] components)
    {
        var child = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        child.transform.SetParent(parent, false);
        return child;
    }

    public static TextMeshProUGUI Text(Transform parent, string name, string text = "")
    {
        var label = Child(parent, name, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    /// <summary>An inactive object with the component, so its OnEnable waits until it is shown.</summary>
    public static T Screen<T>(string name) where T : Component
    {
        var screen = new GameObject(name, typeof(RectTransform));
        screen.SetActive(false);
        return screen.AddComponent<T>();
    }
}

public class DialogueController : MonoBehaviour
{
    public readonly List<(string Text, Emotions Emotion)> Shown = new List<(string, Emotions)>();

    /// <summary>Shows one line; here it is printed to the console.</summary>
    public void DialogueEvent((string, Emotions) dialogue, bool isAutomatic, bool waitForClick)
    {
        Shown.Add(dialogue);
        Console.WriteLine($"[{dialogue.Item2}] {dialogue.Item1}");
    }

    /// <summary>The player's click on the dialogue's next arrow.</summary>
    public void ClickNextCallback() { }
}

public class MainMenuController : MonoBehaviour
{
    private DialogueController _dialogueController;
    private GameObject _standardBackground;
    private GameObject _edwardBackground;
    public DialogueController Dialogue => _dialogueController;
    public GameObject StandardBackground => _standardBackground;
    public GameObject EdwardBackground => _edwardBackground;

    public static MainMenuController Create()
    {
        var menu = Scene.Screen<MainMenuController>("MainMenu");
        menu._standardBackground = Scene.Child(menu.transform, "StandardBackground", typeof(Image));
        menu._edwardBackground = Scene.Child(menu.transform, "EdwardBackground", typeof(Image));
        menu._edwardBackground.SetActive(false);
        menu._dialogueController = Scene.Child(menu.transform, "Dialogue").AddComponent<DialogueController>();
        return menu;
    }

    /// <summary>Opens the menu: the engine runs Start when the scene starts.</summary>
    public void Open()
    {
        gameObject.SetActive(true);
        // Unity runs a component's Start only once, before its first frame. Here each call to Open
        // runs it again, so every call reloads the save and rebuilds the list of unearned
        // achievements.
        Start();
    }

    private void Start()
    {
        SaveManager.Load();
        Achievements.SetAllUnearnedAchievements();
    }
}

public class SettingsTab : MonoBehaviour
{
    private GameObject _optionsGO;
    public SettingsMenuController MySettingsMenuController;
    public bool IsActiveTab;
    public GameObject Options => _optionsGO;

    internal void Wire(GameObject options) => _optionsGO = options;
}

public class SettingsMenuController : MonoBehaviour
{
    private List<SettingsTab> _tabs = new List<SettingsTab>();
    private RectTransform _parentRT;
    public IReadOnlyList<SettingsTab> Tabs => _tabs;

    /// <summary>Two tabs (AUDIO, VIDEO), each a button with a label, and an options panel each.</summary>
    public static SettingsMenuController Create()
    {
        var menu = Scene.Screen<SettingsMenuController>("SettingsMenu");
        menu._parentRT = (RectTransform)menu.transform;
        Transform tabBar = Scene.Child(menu.transform, "Tabs").transform;
        Transform panels = Scene.Child(menu.transform, "Panels").transform;
        foreach (string title in new[] { "AUDIO", "VIDEO" })
        {
            var tab = Scene.Child(tabBar, title + "Tab", typeof(Image), typeof(Button)).AddComponent<SettingsTab>();
            Scene.Text(tab.transform, "Label", title);
            GameObject options = Scene.Child(panels, title + "Options");
            Scene.Text(options.transform, "Option", title + " VOLUME");
            tab.Wire(options);
            tab.MySettingsMenuController = menu;
            tab.GetComponent<Button>().onClick.AddListener(() => menu.SelectTab(tab));
            menu._tabs.Add(tab);
        }
        return menu;
    }

    private void OnEnable()
    {
        SelectTab(_tabs.FirstOrDefault(tab => tab.IsActiveTab) ?? _tabs.FirstOrDefault());
    }

    public void SelectTab(SettingsTab selected)
    {
        foreach (SettingsTab tab in _tabs)
        {
            tab.IsActiveTab = tab == selected;
            tab.Options?.SetActive(tab == selected);
        }
    }
}

public class UIElementGenericAnimations : MonoBehaviour
{
    public int PulseCount;
    public void ActionPulse() => PulseCount++;
}

public class CharacterSelectTile : MonoBehaviour
{
    public Character MyCharacter;
    private Image _crownImage;
    public Image Crown => _crownImage;

    public static CharacterSelectTile Create(Transform parent, string name)
    {
        var tile = Scene.Child(parent, name, typeof(Image)).AddComponent<CharacterSelectTile>();
        tile._crownImage = Scene.Child(tile.transform, "Crown", typeof(Image)).GetComponent<Image>();
        return tile;
    }

    /// <summary>Shows the character and, once a run is won, the crown of its highest ascension.</summary>
    public void Populate(Character character, CharacterSelectVisualController controller, bool isUnlocked, bool isSaveSlot)
    {
        MyCharacter = character;
        GetComponent<Image>().sprite = character.CharacterSprite;
        int ascension = SaveManager.GetHighestCompletedAscension(character);
        _crownImage.gameObject.SetActive(ascension >= 0);
        if (ascension >= 0)
            _crownImage.color = DialogueUtility.CrownColours[ascension];
    }
}

public class CharacterSelectController : MonoBehaviour
{
    /// <summary>The roster: the game's characters, and the secret clubhouse's; the API plug-in adds modded ones.</summary>
    public static readonly List<Type> CharacterTypes = new List<Type> { typeof(Rodman) };
    public static readonly List<Type> DlcCharacterTypes = new List<Type> { typeof(Fairy) };

    private Dictionary<Type, bool> _characters = new Dictionary<Type, bool>();
    private Dictionary<Type, bool> _dlcCharacters = new Dictionary<Type, bool>();
    private Character _activeCharacter;
    private bool _inSecretClubhouseMode;
    public Character ActiveCharacter => _activeCharacter;
    public bool InSecretClubhouseMode => _inSecretClubhouseMode;

    public static CharacterSelectController Create(Character activeCharacter = null)
    {
        var controller = Scene.Screen<CharacterSelectController>("CharacterSelect");
        controller._activeCharacter = activeCharacter ?? new Rodman();
        return controller;
    }

    /// <summary>Each roster character and whether it is unlocked.</summary>
    public Dictionary<Type, bool> GetCharacters()
    {
        _characters = CharacterTypes.ToDictionary(type => type, type => SaveManager.IsCharacterUnlocked((Character)Activator.CreateInstance(type)));
        _dlcCharacters = DlcCharacterTypes.ToDictionary(type => type, type => SaveManager.IsCharacterUnlocked((Character)Activator.CreateInstance(type)));
        return _characters;
    }
}

public class CharacterSelectVisualController : MonoBehaviour
{
    private Image _characterImage;
    private Animator _characterAnimator;
    private UIElementGenericAnimations _characterPortraitUIEGA;
    private Image _crownImage;
    private Transform _panel;
    private CharacterSelectController _characterSelectController;
    public Image Portrait => _characterImage;
    public Animator PortraitAnimator => _characterAnimator;
    public UIElementGenericAnimations PortraitAnimations => _characterPortraitUIEGA;
    public Image Crown => _crownImage;
    public Transform Panel => _panel;

    public static CharacterSelectVisualController Create(CharacterSelectController characterSelectController)
    {
        var visuals = Scene.Screen<CharacterSelectVisualController>("CharacterSelectVisuals");
        visuals._characterSelectController = characterSelectController;
        GameObject portrait = Scene.Child(visuals.transform, "Portrait", typeof(Image), typeof(Animator), typeof(UIElementGenericAnimations));
        visuals._characterImage = portrait.GetComponent<Image>();
        visuals._characterAnimator = portrait.GetComponent<Animator>();
        visuals._characterPortraitUIEGA = portrait.GetComponent<UIElementGenericAnimations>();
        var rect = (RectTransform)portrait.transform;
        rect.sizeDelta = new Vector2(400f, 600f);
        rect.pivot = new Vector2(0f, 0f);
        rect.localPosition = new Vector3(10f, 20f, 0f);
        visuals._crownImage = Scene.Child(visuals.transform, "Crown", typeof(Image)).GetComponent<Image>();
        visuals._panel = Scene.Child(visuals.transform, "Panel").transform;
        return visuals;
    }

    /// <summary>One tile per roster character, the game's list first, each a child of the panel.</summary>
    public List<CharacterSelectTile> PopulateCharacterSelectPanel()
    {
        foreach (Transform child in _panel)
            Destroy(child.gameObject);
        var tiles = new List<CharacterSelectTile>();
        foreach (KeyValuePair<Type, bool> entry in _characterSelectController.GetCharacters())
        {
            CharacterSelectTile tile = CharacterSelectTile.Create(_panel, entry.Key.Name + "Tile");
            tile.Populate((Character)Activator.CreateInstance(entry.Key), this, entry.Value, false);
            tiles.Add(tile);
        }
        return tiles;
    }

    /// <summary>Shows the portrait, animated by the returned coroutine, with its crown and a pulse.</summary>
    public IEnumerator PopulateElements(Character character)
    {
        _characterImage.sprite = character.CharacterSprite;
        int ascension = SaveManager.GetHighestCompletedAscension(character);
        _crownImage.gameObject.SetActive(ascension >= 0);
        if (ascension >= 0)
            _crownImage.color = DialogueUtility.CrownColours[ascension];
        _characterPortraitUIEGA.ActionPulse();
        return AnimatePortrait(character);
    }

    private IEnumerator AnimatePortrait(Character character)
    {
        for (int frame = 0; frame < 3; frame++)
        {
            _characterImage.sprite = character.CharacterSprite;
            yield return null;
        }
    }
}

public class PlayerCharacterController : MonoBehaviour
{
    private Image _portraitImage;
    private Animator _portraitAnimator;
    public Image Portrait => _portraitImage;

    public static PlayerCharacterController Create()
    {
        var controller = Scene.Screen<PlayerCharacterController>("PlayerCharacter");
        GameObject portrait = Scene.Child(controller.transform, "Portrait", typeof(Image), typeof(Animator));
        controller._portraitImage = portrait.GetComponent<Image>();
        controller._portraitAnimator = portrait.GetComponent<Animator>();
        return controller;
    }

    public void PopulateCharacterAnimator()
    {
        _portraitImage.sprite = GameStatics.GetPlayer().GetCharacter().CharacterSprite;
        _portraitAnimator.enabled = true;
    }
}

public class SaveSlotController : MonoBehaviour
{
    private CharacterSelectTile[] _characterTiles;
    public CharacterSelectTile[] Tiles => _characterTiles;

    public static SaveSlotController Create(int tileCount = 3)
    {
        var slot = Scene.Screen<SaveSlotController>("SaveSlot");
        Transform row = Scene.Child(slot.transform, "Characters").transform;
        slot._characterTiles = Enumerable.Range(0, tileCount).Select(index => CharacterSelectTile.Create(row, "Tile" + index)).ToArray();
        return slot;
    }

    /// <summary>A tile per game character played in the save; new files show the default character only.</summary>
    public void Populate(SaveFile saveFile, bool isNewFile)
    {
        List<Type> shown = isNewFile ? new List<Type> { typeof(Rodman) } : CharacterSelectController.CharacterTypes.Concat(CharacterSelectController.DlcCharacterTypes).ToList();
        for (int index = 0; index < _characterTiles.Length; index++)
        {
            _characterTiles[index].gameObject.SetActive(index < shown.Count);
            if (index < shown.Count)
                _characterTiles[index].Populate((Character)Activator.CreateInstance(shown[index]), null, true, true);
        }
    }
}

public class ChallengesCanvasController : MonoBehaviour
{
    private TextMeshProUGUI _challengesCompletedTMP;
    private List<Challenge> _challenges = new List<Challenge>();
    public List<Challenge> Challenges => _challenges;
    public TextMeshProUGUI CompletedText => _challengesCompletedTMP;

    public static ChallengesCanvasController Create()
    {
        var canvas = Scene.Screen<ChallengesCanvasController>("Challenges");
        canvas._challengesCompletedTMP = Scene.Text(canvas.transform, "Completed");
        return canvas;
    }

    /// <summary>Lists every challenge of the challenge table and counts the completed ones.</summary>
    public void Start()
    {
        _challenges = ChallengeRuns.ItemUnlocks.Keys.Select(ChallengeRuns.GetChallenge).ToList();
        _challengesCompletedTMP.SetText($"{_challenges.Count(challenge => challenge.IsCompleted)} of {_challenges.Count} COMPLETED");
    }
}

public class ItemObject : MonoBehaviour
{
    public Item MyItem;
    public void Populate(Item item) => MyItem = item;
}

public class PipsController : MonoBehaviour
{
    public int PipsDrawn;
    public void Populate(Item pin) => PipsDrawn = pin.UpgradeableComponents.Sum(component => component.Level);
}

public class PinDraftVisualController : MonoBehaviour
{
    private Item _pin;
    private ItemObject[] _pinItemObjects;
    private TextMeshProUGUI _upgradeDetailsTMP;
    private PipsController _pipsController;
    public ItemObject[] PinItemObjects => _pinItemObjects;
    public TextMeshProUGUI UpgradeDetails => _upgradeDetailsTMP;
    public PipsController Pips => _pipsController;

    public static PinDraftVisualController Create()
    {
        var draft = Scene.Screen<PinDraftVisualController>("PinDraft");
        draft._pinItemObjects = new[] { "RightPin", "LeftPin" }.Select(name => Scene.Child(draft.transform, name).AddComponent<ItemObject>()).ToArray();
        draft._upgradeDetailsTMP = Scene.Text(draft.transform, "UpgradeDetails");
        draft._pipsController = Scene.Child(draft.transform, "Pips").AddComponent<PipsController>();
        return draft;
    }

    /// <summary>Opens the draft for a character pin's upgrade.</summary>
    public void Initialise(Item pin)
    {
        _pin = pin;
        _pipsController.Populate(pin);
        Populate(true);
        Populate(false);
    }

    /// <summary>The left side (object 1) shows component 0's upgrade, the right side (object 0) component 1's.</summary>
    public void Populate(bool isLeft)
    {
        _pinItemObjects[isLeft ? 1 : 0].Populate(_pin);
        _upgradeDetailsTMP.SetText(_pin.GetDescription(true));
    }

    /// <summary>The player's choice of a side upgrades that side's component.</summary>
    public void ChooseSide(bool isLeft) => _pin.Upgrade(isLeft ? 0 : 1);
}

public class InventoryVisualController : MonoBehaviour
{
    public Item InspectedItem;
    public int StickerRedraws;
    public int InspectRefreshes;

    public void OnItemClicked(ItemObject clickedItemObject) => InspectedItem = clickedItemObject?.MyItem;
    public void PopulateStickers() => StickerRedraws++;
    public void RefreshInspect() => InspectRefreshes++;
}

public sealed class ItemInStock
{
    private int _cost;
    public Item MyItem;
    public bool IsFrozen;
    public int Cost => _cost;

    public ItemInStock(Item item)
    {
        MyItem = item;
        ResetCost();
    }

    public void ResetCost() => _cost = MyItem?.GetCost() ?? 0;
    public void SetCost(int cost) => _cost = cost;
}

public sealed class TileInStock
{
    private readonly int _price;
    public Tile Tile;
    public TileInStock(Tile tile, int price) { Tile = tile; _price = price; }
    public int GetPrice() => _price;
}

public class ShopController : MonoBehaviour
{
    private ItemInStock[] _stickersInStock = new ItemInStock[3];
    private ItemInStock[] _stampsInStock = new ItemInStock[2];
    private int _rerollPrice = 3;
    public ItemInStock[] StickersInStock => _stickersInStock;
    public ItemInStock[] StampsInStock => _stampsInStock;

    public static ShopController Create() => Scene.Screen<ShopController>("Shop");

    /// <summary>Fills every unfrozen slot with an offer drawn from the unlocked pools.</summary>
    public void RefreshStock()
    {
        List<Item> unlocked = ItemPools.GetUnlockedItems();
        for (int index = 0; index < _stickersInStock.Length; index++)
            PopulateStickerInStock(_stickersInStock[index]?.IsFrozen == true ? _stickersInStock[index] : Draw(unlocked.Where(item => item.IsSticker()).ToList()), index);
        for (int index = 0; index < _stampsInStock.Length; index++)
            PopulateStampInStock(_stampsInStock[index]?.IsFrozen == true ? _stampsInStock[index] : Draw(unlocked.Where(item => item.IsStamp()).ToList()), index);
    }

    private static ItemInStock Draw(List<Item> pool) => new ItemInStock(pool.Count == 0 ? null : pool[UnityEngine.Random.Range(0, pool.Count)]);

    public void PopulateStickerInStock(ItemInStock itemInStock, int index) => _stickersInStock[index] = itemInStock;
    public void PopulateStampInStock(ItemInStock itemInStock, int index) => _stampsInStock[index] = itemInStock;
    public int GetRerollPrice() => _rerollPrice;
}

public class TopBarController : MonoBehaviour
{
    private TextMeshProUGUI _challengeNameTMP;
    public TextMeshProUGUI ChallengeName => _challengeNameTMP;

    public static TopBarController Create()
    {
        var topBar = Scene.Screen<TopBarController>("TopBar");
        topBar._challengeNameTMP = Scene.Text(topBar.transform, "ChallengeName");
        return topBar;
    }

    /// <summary>Shows the active challenge's name.</summary>
    public void Populate()
    {
        _challengeNameTMP.SetText(GameStatics.GetPlayer()?.CurrentRunProgress.ActiveChallenges.FirstOrDefault()?.ChallengeName ?? string.Empty);
    }
}

public class EncounterController : MonoBehaviour
{
    private DialogueController _dialogueController;
    public GridData CurrentGrid;
    public List<BoardGenVizInfo> VizSteps = new List<BoardGenVizInfo>();
    public (bool IsWin, bool IsChallengeLoss)? EndGame;
    public DialogueController Dialogue => _dialogueController;

    public static EncounterController Create()
    {
        var encounter = Scene.Screen<EncounterController>("Encounter");
        encounter._dialogueController = Scene.Child(encounter.transform, "Dialogue").AddComponent<DialogueController>();
        return encounter;
    }

    /// <summary>
    /// Sets up every item, builds the grid, gives the player the rack of its last step, as the game
    /// shows it, and starts its transition.
    /// </summary>
    public Coroutine StartEncounter(bool isReroll = false)
    {
        Player player = GameStatics.GetPlayer();
        foreach (Item item in player.GetAllItems())
            item.StartOfEncounterSetUp();
        VizSteps = new List<BoardGenVizInfo>();
        CurrentGrid = GridUtilitySingleton.Instance.GenerateGrid(1, 1, isReroll, VizSteps);
        player.ConsumableTiles = VizSteps[VizSteps.Count - 1].PlayerConsumableTiles;
        return StartCoroutine(TransitionGridIn());
    }

    /// <summary>Plays each item's start-of-grid animation, then a frame for the grid to settle.</summary>
    public IEnumerator TransitionGridIn()
    {
        foreach (Item item in GameStatics.GetPlayer()?.GetAllItems() ?? new List<Item>())
            yield return item.DoStartOfGridAnimation();
        yield return null;
    }

    /// <summary>A challenge run won without a challenge loss completes its challenges.</summary>
    public void ShowEndGame(bool isWin, bool isChallengeLoss)
    {
        EndGame = (isWin, isChallengeLoss);
        if (isWin && !isChallengeLoss)
            foreach (Challenge challenge in GameStatics.GetPlayer()?.CurrentRunProgress.ActiveChallenges ?? new List<Challenge>())
                challenge.UnlockItem();
        SaveManager.Save();
    }
}
