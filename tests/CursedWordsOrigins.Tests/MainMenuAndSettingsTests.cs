/*
 * Drives the main menu's story dialogue and the two settings tabs Origins adds: a story replay tab
 * and a visuals tab for the menu background. Story progress is the set of seen keys that
 * OriginsCharacterIntroProgress keeps for slot 1, and one test compares that file's bytes to prove
 * a replay writes nothing. The helpers open menus, find a tab's content by name, read button
 * labels and measure vertical spans for a layout check.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CursedWordsOrigins.Tests
{
    public class MainMenuAndSettingsTests : HostTest
    {
        private static string SeenFile => Path.Combine(OriginsSaveProfile.EnsureProfileDirectory(), "slot_1_character_intros.txt");

        private static MainMenuController OpenMainMenu()
        {
            MainMenuController menu = MainMenuController.Create();
            menu.Open();
            return menu;
        }

        private static SettingsMenuController OpenSettings()
        {
            SettingsMenuController settings = SettingsMenuController.Create();
            // Activating the settings object builds its content, and the tests toggle it off and
            // on later to make it rebuild.
            settings.gameObject.SetActive(true);
            return settings;
        }

        /// <summary>
        /// Single fails on a missing or duplicated tab, while Find returns null for a missing
        /// child, which the NotNull and Null assertions rely on.
        /// </summary>
        private static Transform Content(SettingsMenuController settings, string tabName, string contentName) =>
            settings.Tabs.Single(tab => tab.name == tabName).Options.transform.Find(contentName);

        private static string Label(Transform button) => button.GetComponentInChildren<TMP_Text>(true).text;

        /// <summary>A point-anchored rect's bottom and top, measured from the centre of a parent of the given height.</summary>
        private static (float Bottom, float Top) VerticalSpan(RectTransform rect, float parentHeight)
        {
            // The anchor sits (anchorMin.y - 0.5) times the parent height from the centre, plus
            // anchoredPosition. The bottom lies pivot.y of the height below that point and the top
            // lies the rest above. Example: height 460, anchor 1, position -50, pivot 0.5 and size
            // 40 give 180, so the span is 160 to 200.
            float pivot = (rect.anchorMin.y - 0.5f) * parentHeight + rect.anchoredPosition.y;
            return (pivot - rect.pivot.y * rect.sizeDelta.y, pivot + (1f - rect.pivot.y) * rect.sizeDelta.y);
        }

        [Fact]
        public void MainMenuPlaysTheIntroductionOnceThenTheDueBeatsLineByLine()
        {
            // With two quests done and the introduction unseen, the menu owes the introduction
            // followed by one story beat.
            Complete(Quest<RedBlueTideQuest>(), Quest<GrowingVoidQuest>());
            MainMenuController menu = OpenMainMenu();

            // Twenty frames with no click show only one line, because the dialogue waits for a
            // click before the next line.
            for (int frame = 0; frame < 20; frame++)
                CoroutineRunner.Step();
            Assert.Single(menu.Dialogue.Shown);

            PlayDialogue(menu.Dialogue);
            var expected = OriginsPinStory.IntroductionLines.Select(line => line.Text).ToList();
            Assert.Equal(expected, menu.Dialogue.Shown.Take(expected.Count).Select(line => line.Text));
            // The introduction lines are followed by exactly two lines from the co-founders beat,
            // and both keys are then marked seen.
            Assert.Equal(expected.Count + 2, menu.Dialogue.Shown.Count);
            Assert.StartsWith("Edward and I started the Society", menu.Dialogue.Shown[expected.Count].Text);
            Assert.True(OriginsCharacterIntroProgress.HasSeen(OriginsPinStory.IntroductionKey));
            Assert.True(OriginsCharacterIntroProgress.HasSeen("Edward.PinStory.CoFounders.v1"));

            // A second menu finds nothing left to play.
            MainMenuController again = OpenMainMenu();
            PlayDialogue(again.Dialogue);
            Assert.Empty(again.Dialogue.Shown);
        }

        [Fact]
        public void RodmanEndingPlaysAfterElevenQuests()
        {
            // The introduction is marked seen in advance, so Shown holds only beat lines, and
            // index 11 is the ending's line.
            OriginsCharacterIntroProgress.MarkSeen(OriginsPinStory.IntroductionKey);
            Complete(CWAPI.Utilities.ChallengeUtils.ModdedChallenges.OfType<OriginsPinQuest>().ToArray());
            MainMenuController menu = OpenMainMenu();
            PlayDialogue(menu.Dialogue);

            Assert.Equal("Come along, Rodman! There's somewhere I want to show you.", menu.Dialogue.Shown[11].Text);
            Assert.True(OriginsCharacterIntroProgress.HasSeen("Edward.PinStory.RodmanJoins.v1"));
            Assert.False(OriginsPinStory.HasPendingStory());
        }

        [Fact]
        public void StoryTabPagesTheSeenScenesAndReplaysWithoutMarking()
        {
            MainMenuController menu = OpenMainMenu();
            PlayDialogue(menu.Dialogue);
            // Playing the dialogue above already marked the introduction, so with these seven keys
            // there are 8 seen scenes: 6 on page 1 and 2 on page 2.
            foreach (string key in new[] { OriginsCharacterIntroProgress.EdwardIntroKey, OriginsCharacterIntroProgress.MichaelIntroKey,
                "Edward.PinStory.CoFounders.v1", "Edward.PinStory.MichaelLeaves.v1", "Edward.PinStory.MissingMichael.v1",
                "Edward.PinStory.Understanding.v1", "Edward.PinStory.ReadyToShare.v1" })
                OriginsCharacterIntroProgress.MarkSeen(key);

            SettingsMenuController settings = OpenSettings();
            SettingsTab storyTab = settings.Tabs.Single(tab => tab.name == "OriginsStoryReplayTab");
            Assert.Equal("STORY", storyTab.GetComponentInChildren<TMP_Text>(true).text);
            storyTab.GetComponent<Button>().Press();
            Assert.True(storyTab.IsActiveTab);
            Assert.True(storyTab.Options.activeSelf);

            Transform content = Content(settings, "OriginsStoryReplayTab", "OriginsStoryReplayContent");
            Assert.Equal(6, content.Cast<Transform>().Count(child => child.name.StartsWith("Replay_")));
            Assert.NotNull(content.Find("Page 1 of 2"));
            // On a content 460 high, every replay button lies inside it, clear of the texts and the page navigation.
            var spans = content.Cast<Transform>().ToLookup(child => child.name.StartsWith("Replay_"), child => VerticalSpan((RectTransform)child, 460f));
            // Two spans count as clear when one's top is at or below the other's bottom, or the
            // other way round, so touching edges pass.
            Assert.All(spans[true], button => Assert.True(button.Bottom >= -230f && button.Top <= 230f
                && spans[false].All(other => button.Top <= other.Bottom || button.Bottom >= other.Top), $"{button}"));
            // The first page has no Previous button. The content is looked up again after pressing
            // Next because the page is rebuilt.
            Assert.Null(content.Find("Story_Previous"));
            content.Find("Story_Next").GetComponent<Button>().Press();

            content = Content(settings, "OriginsStoryReplayTab", "OriginsStoryReplayContent");
            Assert.Equal(2, content.Cast<Transform>().Count(child => child.name.StartsWith("Replay_")));
            Assert.NotNull(content.Find("Page 2 of 2"));
            Assert.NotNull(content.Find("Story_Previous"));

            // Turning the settings off and on must neither add a second story tab nor reset the
            // page.
            settings.gameObject.SetActive(false);
            settings.gameObject.SetActive(true);
            Assert.Single(settings.Tabs, tab => tab.name == "OriginsStoryReplayTab");
            Assert.NotNull(Content(settings, "OriginsStoryReplayTab", "OriginsStoryReplayContent").Find("Page 2 of 2"));

            // The seen file's bytes and the shown count are saved first. Replaying a scene must
            // show its two lines and leave the file byte-for-byte the same.
            byte[] seenBefore = File.ReadAllBytes(SeenFile);
            int shownBefore = menu.Dialogue.Shown.Count;
            Content(settings, "OriginsStoryReplayTab", "OriginsStoryReplayContent").Find("Replay_Edward.PinStory.ReadyToShare.v1").GetComponent<Button>().Press();
            PlayDialogue(menu.Dialogue);
            Assert.Equal(2, menu.Dialogue.Shown.Count - shownBefore);
            Assert.StartsWith("I want to invite someone new", menu.Dialogue.Shown[shownBefore].Text);
            Assert.Equal(seenBefore, File.ReadAllBytes(SeenFile));

            // With only the introduction seen, the rebuilt tab has a single page, so the
            // introduction counts as a scene.
            OriginsCharacterIntroProgress.ResetSlotProgress(1);
            OriginsCharacterIntroProgress.MarkSeen(OriginsPinStory.IntroductionKey);
            settings.gameObject.SetActive(false);
            settings.gameObject.SetActive(true);
            Assert.NotNull(Content(settings, "OriginsStoryReplayTab", "OriginsStoryReplayContent").Find("Page 1 of 1"));
        }

        [Fact]
        public void StoryTabShowsTheHintWhenNothingWasSeen()
        {
            SettingsMenuController settings = OpenSettings();
            Transform content = Content(settings, "OriginsStoryReplayTab", "OriginsStoryReplayContent");
            // The hint is a child named by its own text, and there are no replay or navigation
            // children.
            Assert.NotNull(content.Find("Story scenes will appear here after you see them."));
            Assert.DoesNotContain(content.Cast<Transform>(), child => child.name.StartsWith("Replay_") || child.name.StartsWith("Story_"));
        }

        [Fact]
        public void VisualsTabKeepsEdwardLockedWithoutTheDlc()
        {
            MainMenuController menu = OpenMainMenu();
            // UseEdwardBackground starts true, yet without DLC ownership the standard background
            // shows.
            Assert.True(menu.StandardBackground.activeSelf);
            Assert.False(menu.EdwardBackground.activeSelf);

            SettingsMenuController settings = OpenSettings();
            Assert.Single(settings.Tabs, tab => tab.name == "OriginsVisualsTab");
            Transform content = Content(settings, "OriginsVisualsTab", "OriginsVisualsContent");
            Transform edward = content.Find("Origins_EdwardBackground");
            Assert.Equal("EDWARD\nDLC (LOCKED)", Label(edward));
            Assert.Equal("MICHAEL\nStandard\nSELECTED", Label(content.Find("Origins_MichaelBackground")));
            // Invoking the locked button's onClick directly changes neither the setting nor the
            // background.
            edward.GetComponent<Button>().onClick.Invoke();
            Assert.True(Plugin.UseEdwardBackground.Value);
            Assert.False(menu.EdwardBackground.activeSelf);

            // Choosing Michael writes false to the config entry and shows the standard background.
            // The entry is static and shared, so it is set back to true at the end.
            content.Find("Origins_MichaelBackground").GetComponent<Button>().Press();
            Assert.False(Plugin.UseEdwardBackground.Value);
            Assert.True(menu.StandardBackground.activeSelf);
            Assert.Equal("MICHAEL\nStandard\nSELECTED", Label(Content(settings, "OriginsVisualsTab", "OriginsVisualsContent").Find("Origins_MichaelBackground")));
            Plugin.UseEdwardBackground.Value = true;
        }

        [Fact]
        public void VisualsTabLetsTheDlcOwnerChooseEdward()
        {
            MainMenuController menu = OpenMainMenu();
            // Ownership is set after the menu opens but before the settings are built, so the
            // settings see it and pressing Edward switches the backgrounds of the menu that is
            // already open.
            SteamManager.SetInitializedForTest(true);
            Steamworks.SteamApps.SetOwnedForTest(new Steamworks.AppId_t(0), true);
            Plugin.UseEdwardBackground.Value = false;
            SettingsMenuController settings = OpenSettings();

            Transform edward = Content(settings, "OriginsVisualsTab", "OriginsVisualsContent").Find("Origins_EdwardBackground");
            Assert.Equal("EDWARD\nDLC", Label(edward));
            edward.GetComponent<Button>().Press();

            Assert.True(Plugin.UseEdwardBackground.Value);
            Assert.True(menu.EdwardBackground.activeSelf);
            Assert.False(menu.StandardBackground.activeSelf);
        }
    }
}
