/*
 * Registers Michael as an always-unlocked modded character. His sprite is the NewHappy emotion
 * sprite, and MichaelsRulebook is passed to the base constructor.
 */
using System;
using System.Collections.Generic;
using CWAPI.Characters;
using UnityEngine;

namespace CursedWordsOrigins
{
    public sealed class Michael : ModdedCharacter
    {
        /// <summary>
        /// Uses the same emotion sprite that EdwardArt assigns to Michael's portraits.
        /// </summary>
        public override Sprite CharacterSprite => DialogueUtility.GetEmotionSprite(Emotions.NewHappy);

        public Michael() : base("Michael", "Michael",
            "Edward's older brother and co-founder of the Secret Syntactic Society. He prizes clear spelling, and records what the fairies do.",
            new MichaelsRulebook(), null, new Color32(0x2D, 0x50, 0x91, 0xFF), new Color32(0xBE, 0xC3, 0xCD, 0xFF),
            Vector3.zero, Vector3.zero, new List<Type>(), Emotions.Level3, false, "") { }

        /// <summary>
        /// Michael is available from the start with no unlock condition.
        /// </summary>
        public override bool CheckUnlocked() => true;
    }
}
