/*
 * Builds the list of story cutscenes the current save slot has already seen, and plays the
 * pin-count story beats that have come due. GetSeenCutscenes rebuilds each cutscene from the same
 * line tables the live dialogue uses. Each cutscene is included only if its key is recorded in
 * OriginsCharacterIntroProgress. HasPendingStory and ShowPendingBeats share one rule: a beat is
 * due once the completed pin quest count reaches its threshold and its key is unseen, and the
 * Rodman ending is due at FinalPinCount. ShowPendingBeats marks a key seen only after all of its
 * lines have been yielded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CursedWordsOrigins
{
    /// <summary>
    /// An immutable record of one cutscene, with the seen-key it is listed under, a display title
    /// and its ordered dialogue lines.
    /// </summary>
    internal sealed class OriginsStoryCutscene
    {
        internal string Key { get; }
        internal string Title { get; }
        /// <summary>
        /// Holds the array it was given, so cutscenes built from IntroductionLines or a beat's
        /// Lines share that same array.
        /// </summary>
        internal (string Text, Emotions Emotion)[] Lines { get; }

        internal OriginsStoryCutscene(string key, string title, params (string Text, Emotions Emotion)[] lines)
        {
            Key = key;
            Title = title;
            Lines = lines;
        }
    }

    internal static class OriginsPinStory
    {
        /// <summary>
        /// The Rodman ending needs 11 completed pin quests, one more than the last beat's threshold
        /// of 10.
        /// </summary>
        private const int FinalPinCount = 11;
        /// <summary>
        /// These key strings are what the per-slot seen file stores, so changing one makes every
        /// existing save treat that scene as unseen.
        /// </summary>
        private const string RodmanEndingKey = "Edward.PinStory.RodmanJoins.v1";
        internal const string IntroductionKey = "Origins.Introduction.v1";

        /// <summary>
        /// The result is ordered as introduction, Edward, Michael, beats by ascending pin count,
        /// then the Rodman ending. It is an empty list, never null, when nothing has been seen.
        /// </summary>
        internal static List<OriginsStoryCutscene> GetSeenCutscenes()
        {
            List<OriginsStoryCutscene> cutscenes = new List<OriginsStoryCutscene>();

            if (OriginsCharacterIntroProgress.HasSeen(IntroductionKey))
            {
                cutscenes.Add(new OriginsStoryCutscene(IntroductionKey, "Origins introduction", IntroductionLines));
            }

            // The Edward and Michael lines here repeat the ones ShowCharacterIntroIfNeeded plays.
            // Editing only one copy makes the listed cutscene differ from what the player saw.
            if (OriginsCharacterIntroProgress.HasSeen(OriginsCharacterIntroProgress.EdwardIntroKey))
            {
                cutscenes.Add(new OriginsStoryCutscene(OriginsCharacterIntroProgress.EdwardIntroKey, "Edward's introduction",
                    ("I'm Edward. My brother Michael and I started the Secret Syntactic Society together. This is my first pin: the Pin of Pins!", Emotions.Happy),
                    ("Michael helps keep our game clear. I love imagining all the new ways we could play it.", Emotions.Normal),
                    ("Let's go find some new rules to play with!", Emotions.Happy)));
            }

            if (OriginsCharacterIntroProgress.HasSeen(OriginsCharacterIntroProgress.MichaelIntroKey))
            {
                cutscenes.Add(new OriginsStoryCutscene(OriginsCharacterIntroProgress.MichaelIntroKey, "Michael's introduction",
                    ("I'm Michael. Edward and I started the Secret Syntactic Society together to share the game we both loved.", Emotions.Angry),
                    ("Words on the Street was one of my old favorites. I used to play it with friends, and I was always the one keeping the rules straight. Edward wasn't very interested in that game though...", Emotions.Angry),
                    ("I care about keeping the rules clear. Edward is always imagining what else the game could do. That's why we approach it differently.", Emotions.Angry),
                    ("I keep notes on the fairies. I can describe what the fairies do, but I still don't know why they're here.", Emotions.Neutral),
                    ("And please, spell properly. Ordinary, colourless letters build a streak; curses, wildcards, or coloured tiles break it. Keep the streak going, and the score bonus will grow.", Emotions.Angry)));
            }

            // Walks Beats in array order, which is also the order ShowPendingBeats plays them in.
            foreach (StoryBeat beat in Beats)
            {
                if (OriginsCharacterIntroProgress.HasSeen(beat.Key))
                    cutscenes.Add(new OriginsStoryCutscene(beat.Key, GetBeatTitle(beat.PinCount), beat.Lines));
            }

            if (OriginsCharacterIntroProgress.HasSeen(RodmanEndingKey))
            {
                cutscenes.Add(new OriginsStoryCutscene(RodmanEndingKey, "Rodman joins the Society", RodmanEndingLines));
            }

            return cutscenes;
        }

        /// <summary>
        /// Every beat currently in Beats uses one of these counts. The default only labels a beat
        /// added with another count, e.g. 3 gives "Pin 3 story".
        /// </summary>
        private static string GetBeatTitle(int pinCount)
        {
            switch (pinCount)
            {
                case 2: return "The Society's beginnings";
                case 4: return "Michael leaves";
                case 6: return "Edward misses Michael";
                case 8: return "Edward understands";
                case 10: return "Ready to share the game";
                default: return "Pin " + pinCount + " story";
            }
        }

        /// <summary>
        /// Internal so other code can show the introduction; GetSeenCutscenes passes this very
        /// array rather than a copy.
        /// </summary>
        internal static readonly (string Text, Emotions Emotion)[] IntroductionLines =
        {
            ("Welcome to Cursed Words: Origins! This story leads up to Rodman joining the Society in the base game's tutorial.", Emotions.Normal),
            ("Edward and his older brother Michael founded the Secret Syntactic Society together to share the game they loved.", Emotions.Happy),
            ("Pin quests are special runs with their own rules. Complete one to earn its pin and unlock it for Edward's Pin of Pins.", Emotions.Normal),
            ("When the Pin of Pins upgrades, choose one of two unlocked original pins to borrow its effects. A pin you choose can't appear again in that run.", Emotions.Happy),
            ("Regular runs start with 3 stages. Your first completed pin quest raises them to 4; the next raises them to 5, the maximum.", Emotions.Sad)
        };

        private static readonly (string Text, Emotions Emotion)[] RodmanEndingLines =
        {
            ("Come along, Rodman! There's somewhere I want to show you.", Emotions.Happy),
            ("Here we are! Before I show you around, though, there's one important thing: you need to be inducted.", Emotions.Normal),
            ("Let's see... I should have a spare pin around here somewhere... Ah, here it is!", Emotions.Happy),
            ("With this pin, you're officially a member of the Secret Syntactic Society Michael and I started together.", Emotions.Normal),
            ("Oh, and who am I? My name's E♞?A56—but you can call me E!", Emotions.Happy),
            ("Welcome aboard, Rodman! Go on, have a look around. Your first item's on me—we're Society buddies now!", Emotions.Normal)
        };

        /// <summary>
        /// Thresholds must stay in ascending order, because both the listing and the playback walk
        /// this array front to back.
        /// </summary>
        private static readonly StoryBeat[] Beats =
        {
            new StoryBeat(2, "Edward.PinStory.CoFounders.v1",
                ("Edward and I started the Society together. We wanted to share the game we both loved.", Emotions.Angry),
                ("Michael made sure everyone understood the rules. I got to imagine what we could add to them.", Emotions.Normal)),
            new StoryBeat(4, "Edward.PinStory.MichaelLeaves.v1",
                ("I kept changing the rules between games. I thought that was how we kept our game exciting.", Emotions.Happy),
                ("We made the Society to share our game, Edward—not to change it until I don't recognize it.", Emotions.Frustrated),
                ("Michael left the Society. I thought he was rejecting my ideas. I didn't understand that he felt I was changing something we'd made together.", Emotions.Sad)),
            new StoryBeat(6, "Edward.PinStory.MissingMichael.v1",
                ("I kept making new rules, but without Michael there to test them with me, they felt different.", Emotions.Normal),
                ("He wasn't just checking my rules. He was part of the game we made.", Emotions.Sad)),
            new StoryBeat(8, "Edward.PinStory.Understanding.v1",
                ("I never asked Michael which parts of our game he wanted to keep. I just assumed that because it was ours, I could change all of it.", Emotions.Sad),
                ("I still think new rules can be wonderful. I just wish I'd remembered that we were supposed to make them together.", Emotions.Normal)),
            new StoryBeat(10, "Edward.PinStory.ReadyToShare.v1",
                ("I want to invite someone new to play. I should tell them why Michael and I made this Society before I show them all the ways the rules can change.", Emotions.Normal),
                ("Maybe sharing the game means making room for the old rules and the new ones.", Emotions.Happy))
        };

        private sealed class StoryBeat
        {
            internal int PinCount { get; }
            internal string Key { get; }
            internal (string Text, Emotions Emotion)[] Lines { get; }

            internal StoryBeat(int pinCount, string key, params (string Text, Emotions Emotion)[] lines)
            {
                PinCount = pinCount;
                Key = key;
                Lines = lines;
            }
        }

        /// <summary>
        /// For example, with 5 completed quests the beats at 2 and 4 qualify, so the result is true
        /// if either key is unseen. The Rodman clause can only be true from 11 on. Each HasSeen
        /// call re-reads the seen file.
        /// </summary>
        internal static bool HasPendingStory()
        {
            int completedPinCount = OriginsPinQuestRules.GetCompletedPinQuestCount();
            return Beats.Any(beat => beat.PinCount <= completedPinCount && !OriginsCharacterIntroProgress.HasSeen(beat.Key))
                || (completedPinCount >= FinalPinCount && !OriginsCharacterIntroProgress.HasSeen(RodmanEndingKey));
        }

        /// <summary>
        /// Yields each line's coroutine from showLine so the caller's coroutine waits for it. The
        /// count is read once, so several beats can play in one call: jumping to 6 with nothing
        /// seen plays beats 2, 4 and 6 in order. A beat stopped partway is not marked and replays
        /// in full later.
        /// </summary>
        internal static IEnumerator ShowPendingBeats(DialogueController dialogueController, Func<DialogueController, string, Emotions, IEnumerator> showLine)
        {
            int completedPinCount = OriginsPinQuestRules.GetCompletedPinQuestCount();
            foreach (StoryBeat beat in Beats)
            {
                if (completedPinCount < beat.PinCount || OriginsCharacterIntroProgress.HasSeen(beat.Key))
                    continue;

                foreach ((string text, Emotions emotion) in beat.Lines)
                    yield return showLine(dialogueController, text, emotion);

                OriginsCharacterIntroProgress.MarkSeen(beat.Key);
            }

            // Reached only after every due beat has played, so at 11 or more the ending always
            // follows the last beat within the same call.
            if (completedPinCount < FinalPinCount || OriginsCharacterIntroProgress.HasSeen(RodmanEndingKey))
            {
                yield break;
            }

            foreach ((string text, Emotions emotion) in RodmanEndingLines)
                yield return showLine(dialogueController, text, emotion);

            OriginsCharacterIntroProgress.MarkSeen(RodmanEndingKey);
        }
    }
}
