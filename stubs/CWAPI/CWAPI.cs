// Working replacement for the game's modding-API plug-in (namespace CWAPI), written from the mod's
// calls: it registers the modded characters, items and challenges of every loaded plug-in with the
// game, keeps modded challenge completion in its own save file, loads item sprites from embedded
// resources and adds its tile-scoring transpiler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using CWAPI.Challenges;
using CWAPI.Characters;
using CWAPI.Items;
using CWAPI.Saves;
using CWAPI.Tiles;
using CWAPI.Utilities;
using HarmonyLib;
using UnityEngine;

namespace CWAPI
{
    [BepInPlugin("Purely_K2.CursedAPI", "CursedAPI", "1.0.0")]
    public sealed class CursedAPIPlugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony("Purely_K2.CursedAPI").PatchAll(typeof(CursedAPIPlugin).Assembly);
        }

        /// <summary>
        /// Runs once every plug-in has woken, so the mods' assemblies are all known. Completion is read
        /// when the game loads its save, not here.
        /// </summary>
        private void Start()
        {
            Registration.RegisterAll(Chainloader.PluginInfos.Values.Select(plugin => plugin.GetType().Assembly).Distinct());
        }
    }

    internal static class Registration
    {
        /// <summary>
        /// Hands every non-abstract modded class to the game: characters to the roster, items (but not
        /// a character's own item) to the item pools, one instance of each challenge to the challenge
        /// table and to ChallengeUtils.ModdedChallenges.
        /// </summary>
        internal static void RegisterAll(IEnumerable<Assembly> assemblies)
        {
            List<Type> types = assemblies.SelectMany(assembly => assembly.GetTypes())
                .Where(type => !type.IsAbstract && type.GetConstructor(Type.EmptyTypes) != null)
                .OrderBy(type => type.FullName, StringComparer.Ordinal)
                .ToList();
            var characterItems = new HashSet<Type>();
            foreach (Type type in types.Where(typeof(ModdedCharacter).IsAssignableFrom))
            {
                var character = (ModdedCharacter)Activator.CreateInstance(type);
                characterItems.Add(character.GetCharacterItem()?.GetType());
                if (!CharacterSelectController.CharacterTypes.Contains(type))
                    CharacterSelectController.CharacterTypes.Add(type);
            }
            foreach (Type type in types.Where(type => typeof(ModdedItem).IsAssignableFrom(type) && !characterItems.Contains(type) && !ItemPools.AllItemTypes.Contains(type)))
                ItemPools.AllItemTypes.Add(type);
            foreach (Type type in types.Where(type => typeof(ModdedChallenge).IsAssignableFrom(type) && !ChallengeRuns.ItemUnlocks.ContainsKey(type)))
            {
                var challenge = (ModdedChallenge)Activator.CreateInstance(type);
                ChallengeUtils.ModdedChallenges.Add(challenge);
                ChallengeRuns.Challenges.Add(challenge);
                ChallengeRuns.ItemUnlocks[type] = challenge.ChallengeUnlock;
            }
        }
    }
}

namespace CWAPI.Characters
{
    public abstract class ModdedCharacter : Character
    {
        protected ModdedCharacter(string name, string displayName, string description, Item characterItem, Sprite portrait, Color mainColour, Color secondaryColour,
            Vector3 portraitOffset, Vector3 portraitScale, List<Type> startingItems, Emotions defaultEmotion, bool isDlc, string unlockAchievement)
            : base(name, displayName, description, characterItem, portrait, mainColour, secondaryColour, portraitOffset, portraitScale, startingItems, defaultEmotion, isDlc, unlockAchievement)
        {
        }
    }
}

namespace CWAPI.Items
{
    public abstract class ModdedItem : Item
    {
        private static readonly Dictionary<Type, Sprite> Sprites = new Dictionary<Type, Sprite>();

        protected ModdedItem() => Category = ItemCategory.Sticker;

        /// <summary>The name of the embedded PNG resource, in the item's own assembly, that is its sprite.</summary>
        public virtual string SpritePath => null;

        /// <summary>Loaded once per item type; a missing resource is logged as an error and gives null.</summary>
        public Sprite Sprite
        {
            get
            {
                if (Sprites.TryGetValue(GetType(), out Sprite sprite))
                    return sprite;
                using (Stream stream = SpritePath == null ? null : GetType().Assembly.GetManifestResourceStream(SpritePath))
                {
                    var texture = new Texture2D(1, 1) { name = SpritePath };
                    var data = new MemoryStream();
                    stream?.CopyTo(data);
                    if (stream == null || !texture.LoadImage(data.ToArray()))
                        CursedAPIPlugin.Log?.LogError($"Could not load the sprite '{SpritePath}' for {Name}.");
                    else
                        sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
                return Sprites[GetType()] = sprite;
            }
        }
    }
}

namespace CWAPI.Challenges
{
    public abstract class ModdedChallenge : Challenge
    {
        /// <summary>Completes the challenge as the game does, puts its item in the pools and saves.</summary>
        public override void UnlockItem()
        {
            base.UnlockItem();
            ItemPools.AddItemsToPools(new List<Type> { ChallengeUnlock });
            SaveManager.Save();
        }
    }
}

namespace CWAPI.Utilities
{
    public static class ChallengeUtils
    {
        public static readonly List<ModdedChallenge> ModdedChallenges = new List<ModdedChallenge>();
    }
}

namespace CWAPI.Saves
{
    /// <summary>Keeps each modded challenge's completion, one type name a line, in a file beside the game's save.</summary>
    [HarmonyPatch]
    public static class ModdedSaveManager
    {
        public static string GetSavePath() => Path.Combine(Application.persistentDataPath, "modded_save_" + GameStatics.SaveSlot + ".txt");

        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Save)), HarmonyPostfix]
        public static void SaveToFile()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(GetSavePath(), ChallengeUtils.ModdedChallenges.Where(challenge => challenge.IsCompleted).Select(challenge => challenge.GetType().FullName));
        }

        [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Load)), HarmonyPostfix]
        public static void LoadSaveFromFile()
        {
            var completed = new HashSet<string>(File.Exists(GetSavePath()) ? File.ReadAllLines(GetSavePath()) : Array.Empty<string>());
            foreach (ModdedChallenge challenge in ChallengeUtils.ModdedChallenges)
                challenge.IsCompleted = completed.Contains(challenge.GetType().FullName);
        }
    }
}

namespace CWAPI.Tiles
{
    /// <summary>A tile type added by a mod; registered ones are asked about every scored tile.</summary>
    public abstract class ModdedTileType
    {
        public static readonly List<ModdedTileType> Registered = new List<ModdedTileType>();

        public abstract void ApplyBonus(TileSelection selection);

        [HarmonyPatch(typeof(ScoreCalculation), nameof(ScoreCalculation.CalculateOverallScore))]
        internal static class ApplyModdedTileBonuses
        {
            /// <summary>Makes the score calculation first hand its tile selections to ApplyBonuses.</summary>
            internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0);
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ApplyModdedTileBonuses), nameof(ApplyBonuses)));
                foreach (CodeInstruction instruction in instructions)
                    yield return instruction;
            }

            public static void ApplyBonuses(List<TileSelection> tileSelections)
            {
                foreach (TileSelection selection in tileSelections)
                    foreach (ModdedTileType tileType in Registered)
                        tileType.ApplyBonus(selection);
            }
        }
    }
}
