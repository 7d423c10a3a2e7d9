// Starts the host stand-in once per test run, as the game does, and gives every test a fresh save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using CWAPI.Utilities;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CursedWordsOrigins.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this constructor runs before each one:
    /// one-time host loading, then a reset of all shared state.
    /// </summary>
    public abstract class HostTest
    {
        /// <summary>
        /// A new GUID per process keeps data and config from earlier runs out of this one.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "CursedWordsOriginsTests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the text of every BepInEx log message. It is cleared at the end of each
        /// constructor, so a test sees only the lines it caused.
        /// </summary>
        public static readonly List<string> Log = new List<string>();
        private static bool _loaded;

        protected HostTest()
        {
            // The paths are set before LoadPlugins because loading creates the config file and the
            // save profile under them.
            if (!_loaded)
            {
                _loaded = true;
                Application.persistentDataPath = Path.Combine(Root, "data");
                BepInEx.Paths.ConfigPath = Path.Combine(Root, "config");
                BepInEx.Logging.Logger.LogMessage += (sender, args) => Log.Add(args.Data?.ToString());
                Chainloader.LoadPlugins(typeof(CWAPI.CursedAPIPlugin).Assembly, typeof(Plugin).Assembly);
            }
            // Coroutines are stopped before the run ends, so nothing left from the last test acts
            // on the reset state.
            CoroutineRunner.StopAll();
            GameStatics.EndRun();
            GameStatics.SaveSlot = 1;
            SaveManager.ResetSave(1);
            OriginsCharacterIntroProgress.ResetSlotProgress(1);
            // Challenge objects live in a static list and keep their completion across tests
            // unless it is cleared here.
            foreach (var challenge in ChallengeUtils.ModdedChallenges)
                challenge.IsCompleted = false;
            SteamManager.SetInitializedForTest(false);
            Steamworks.SteamApps.SetOwnedForTest(new Steamworks.AppId_t(0), false);
            Achievements.SetAllUnearnedAchievements();
            // The log is cleared last, so messages from the reset steps never reach a test.
            Log.Clear();
        }

        /// <summary>Completes the quests and saves, as a won quest run does.</summary>
        protected static void Complete(params OriginsPinQuest[] quests)
        {
            foreach (OriginsPinQuest quest in quests)
                quest.IsCompleted = true;
            SaveManager.Save();
        }

        /// <summary>
        /// Single throws when there is no registered quest of type T, or more than one.
        /// </summary>
        protected static T Quest<T>() where T : OriginsPinQuest => ChallengeUtils.ModdedChallenges.OfType<T>().Single();

        /// <summary>Steps frames until the coroutines end, clicking once for the line showing and each new one.</summary>
        protected static void PlayDialogue(DialogueController dialogue, int maximumFrames = 2000)
        {
            // shown starts at -1 so the first frame clicks even before any line appears, then once
            // more each time Shown grows. The loop stops when coroutines run out or after
            // maximumFrames, so a stuck dialogue cannot loop forever.
            int shown = -1;
            for (int frame = 0; frame < maximumFrames && CoroutineRunner.Count > 0; frame++)
            {
                if (dialogue.Shown.Count > shown)
                {
                    shown = dialogue.Shown.Count;
                    dialogue.ClickNextCallback();
                }
                CoroutineRunner.Step();
            }
        }

        protected static Tile LetterTile(string letter, int x = 0, int y = 0)
        {
            var tile = new Tile { Coordinates = new Vector2Int(x, y) };
            tile.SetLetter(letter);
            return tile;
        }

        /// <summary>
        /// Makes one tile per character along row 0, so "CAT" gives C at (0,0), A at (1,0) and T at
        /// (2,0).
        /// </summary>
        protected static List<Tile> Word(string letters) => letters.Select((letter, index) => LetterTile(letter.ToString(), index, 0)).ToList();
    }
}
