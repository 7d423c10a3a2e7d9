/*
 * The mod's own profile folder, under the engine's persistent data path, where the per-slot seen
 * story and introduction keys are kept.
 */
using System.IO;
using UnityEngine;

namespace CursedWordsOrigins
{
    internal static class OriginsSaveProfile
    {
        private const string ProfileDirectoryName = "CursedWordsOrigins";

        /// <summary>
        /// Called once from Plugin.Awake so the folder exists before anything reads or writes it.
        /// </summary>
        internal static void Initialize()
        {
            EnsureProfileDirectory();
        }

        /// <summary>
        /// Creates the folder when it is missing and returns its path.
        /// </summary>
        internal static string EnsureProfileDirectory()
        {
            string path = Path.Combine(Application.persistentDataPath, ProfileDirectoryName);
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
