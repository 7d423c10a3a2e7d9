/*
 * Checks what loading the plugins leaves behind: the config file and its value, the save profile
 * directory, at least one applied patch for each Harmony patch class, and item sprites. It also
 * checks that a changed config value reaches the file and that the tile-scoring transpiler on
 * CalculateOverallScore is added only once. ScoreMethod is the key used to read that method's
 * patch info.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace CursedWordsOrigins.Tests
{
    public class LoadingTests : HostTest
    {
        private static MethodBase ScoreMethod => AccessTools.Method(typeof(ScoreCalculation), nameof(ScoreCalculation.CalculateOverallScore));

        [Fact]
        public void LoadingRegistersConfigProfileAndEveryPatch()
        {
            Assert.True(Plugin.UseEdwardBackground.Value);
            string configPath = Path.Combine(BepInEx.Paths.ConfigPath, "example.cursedwordsorigins.cfg");
            Assert.Contains("Use Edward Background = true", File.ReadAllText(configPath));
            Assert.True(Directory.Exists(OriginsSaveProfile.EnsureProfileDirectory()));

            var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).ToList();
            // Every type marked with HarmonyPatch must declare at least one prefix, postfix,
            // transpiler or finalizer on some patched method, so a patch class that failed to
            // apply fails here.
            foreach (var patchClass in typeof(Plugin).Assembly.GetTypes().Where(type => type.GetCustomAttributes<HarmonyPatch>().Any()))
                Assert.Contains(patched, info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                    .Any(patch => patch.PatchMethod.DeclaringType == patchClass));
            Assert.Single(Harmony.GetPatchInfo(ScoreMethod).Transpilers);
            Assert.DoesNotContain(Log, line => line.Contains("Could not locate") || line.Contains("Applied CWAPI"));
            // Each concrete ModdedItem type is created through its parameterless constructor, and
            // its sprite texture is expected to be 1 wide.
            foreach (var itemType in typeof(Plugin).Assembly.GetTypes().Where(type => typeof(CWAPI.Items.ModdedItem).IsAssignableFrom(type) && !type.IsAbstract))
                Assert.Equal(1, ((CWAPI.Items.ModdedItem)System.Activator.CreateInstance(itemType)).Sprite.texture.width);
        }

        [Fact]
        public void ConfigValueIsReadBackOnTheNextStart()
        {
            string configPath = Path.Combine(BepInEx.Paths.ConfigPath, "example.cursedwordsorigins.cfg");
            Plugin.UseEdwardBackground.Value = false;
            try
            {
                // A new ConfigFile on the same path reads the value from disk. Bind's default of
                // true would appear if setting Value had not saved false, and the finally block
                // restores the shared static entry.
                Assert.False(new ConfigFile(configPath).Bind("Visuals", "Use Edward Background", true, "").Value);
            }
            finally
            {
                Plugin.UseEdwardBackground.Value = true;
            }
        }

        [Fact]
        public void TileScoringTranspilerIsAddedOnlyWhenMissing()
        {
            var transpiler = Harmony.GetPatchInfo(ScoreMethod).Transpilers.Single().PatchMethod;
            // The transpiler is removed, then the private PatchModdedTileScoring is called twice
            // by reflection. One transpiler and one log line afterwards show that the second call
            // saw the patch in place and did nothing.
            new Harmony("Purely_K2.CursedAPI").Unpatch(ScoreMethod, transpiler);
            var patchScoring = AccessTools.Method(typeof(Plugin), "PatchModdedTileScoring");

            patchScoring.Invoke(Plugin.Instance, null);
            patchScoring.Invoke(Plugin.Instance, null);

            Assert.Single(Harmony.GetPatchInfo(ScoreMethod).Transpilers);
            Assert.Single(Log, line => line == "Applied CWAPI tile scoring compatibility patch.");
        }
    }
}
