/*
 * Defines the curse-mixing scoring pins. Each one collects the distinct curse types in the scored
 * word's tiles, checks either how many there are or whether a required set is present, and writes
 * a word-score token onto the calculation step. EdwardsCurseReward holds the shared setup, art and
 * helpers. Each sealed subclass only picks its rarity, cost, optional upgradeable value and
 * trigger rule in ApplyWordBonus. No state is shared between pins apart from their own
 * UpgradeableComponents list.
 */
using System.Collections.Generic;
using System.Linq;
using CWAPI.Items;

namespace CursedWordsOrigins
{
    /// <summary>
    /// Base for every pin here: tags it as a Scoring item and gives all subclasses the same sprite
    /// and the three helpers below.
    /// </summary>
    public abstract class EdwardsCurseReward : ModdedItem
    {
        /// <summary>
        /// Sets the function tags to Curse by default; Pocket Storm and Edward's New Rule overwrite
        /// them with Scoring in their own constructors.
        /// </summary>
        protected EdwardsCurseReward(string name, ItemRarity rarity, int cost)
        {
            Name = name;
            Rarity = rarity;
            Cost = cost;
            Tags = new List<ItemTag> { ItemTag.Scoring };
            ItemFunctionTags = new List<ItemFunctionTag> { ItemFunctionTag.Curse };
        }

        public override string SpritePath => "CursedWordsOrigins.Resources.EdwardsPin.png";

        /// <summary>
        /// Flattens each tile's curse types into a set, so repeats across tiles count once and
        /// CurseType.None is dropped. For example, tiles carrying {Number}, {Number, Card} and
        /// {None} give {Number, Card}. A null list is treated as an empty word and gives an empty
        /// set.
        /// </summary>
        protected static HashSet<CurseType> GetCurseTypes(List<Tile> tiles)
        {
            return new HashSet<CurseType>((tiles ?? new List<Tile>()).SelectMany(tile => tile.GetCurseTypes()).Where(type => type != CurseType.None));
        }

        /// <summary>
        /// True only when every listed type is in the set; extra types in the word do not matter.
        /// </summary>
        protected static bool HasCombination(HashSet<CurseType> curseTypes, params CurseType[] requiredTypes)
        {
            return requiredTypes.All(curseTypes.Contains);
        }

        /// <summary>
        /// Zero or negative amounts leave the step untouched, so a rule that computes 0 adds no
        /// token. A positive amount replaces whatever token the step already held.
        /// </summary>
        protected void AddWordScore(ScoreCalcVizInfo step, long amount)
        {
            if (amount > 0)
                step.WordBonus = new WordBonusToken(amount);
        }
    }

    /// <summary>
    /// Scales with variety: the per-type value multiplied by the number of distinct curse types,
    /// once the word has at least two.
    /// </summary>
    public sealed class EdwardsCurseSampler : EdwardsCurseReward
    {
        public EdwardsCurseSampler() : base("Curse Sampler", ItemRarity.Common, 12)
        {
            UpgradeableComponents = new List<UpgradeableComponent> { new UpgradeableComponent(1, 3, 3) };
        }

        public override string GetDescription()
        {
            // The description reads the live VariableValue, so it stays in step with upgrades.
            return "Get +" + UpgradeableComponents[0].VariableValue + " WORD SCORE for each different curse type in a word with at least two curse types.";
        }

        public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles)
        {
            var curseTypes = GetCurseTypes(tiles);
            // With a VariableValue of 3, a word with Number, Card and Wobbly has three types and
            // earns 3 × 3 = 9; a word with one type earns nothing.
            if (curseTypes.Count >= 2)
                AddWordScore(step, curseTypes.Count * UpgradeableComponents[0].VariableValue);
        }
    }

    /// <summary>
    /// Flat bonus for a fixed pair of curse types.
    /// </summary>
    public sealed class EdwardsBlankMischief : EdwardsCurseReward
    {
        public EdwardsBlankMischief() : base("Blank Mischief", ItemRarity.Common, 14) { }

        public override string GetDescription()
        {
            return "Get +15 WORD SCORE when a word contains both Blank and Wobbly curses.";
        }

        public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles)
        {
            // The check uses CurseType.Hangman together with Wobbly; other types in the word are
            // ignored.
            if (HasCombination(GetCurseTypes(tiles), CurseType.Hangman, CurseType.Wobbly))
                AddWordScore(step, 15);
        }
    }

    /// <summary>
    /// Flat +20 for a word that holds both Number and Card.
    /// </summary>
    public sealed class EdwardsNumberCardTrick : EdwardsCurseReward
    {
        public EdwardsNumberCardTrick() : base("Number Card Trick", ItemRarity.Common, 15) { }

        public override string GetDescription()
        {
            return "Get +20 WORD SCORE when a word contains both Number and Card curses.";
        }

        public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles)
        {
            if (HasCombination(GetCurseTypes(tiles), CurseType.Number, CurseType.Card))
                AddWordScore(step, 20);
        }
    }

    /// <summary>
    /// Multiplier pin: it sets a token of 125 with the second argument true, which the description
    /// presents as ×1.25.
    /// </summary>
    public sealed class EdwardsPocketStorm : EdwardsCurseReward
    {
        public EdwardsPocketStorm() : base("Pocket Storm", ItemRarity.Common, 16)
        {
            ItemFunctionTags = new List<ItemFunctionTag> { ItemFunctionTag.Scoring };
        }

        public override string GetDescription()
        {
            return "Get \u00d71.25 WORD SCORE when a word contains both Scattered Item and Wobbly curses.";
        }

        public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles)
        {
            // This sets WordBonus directly instead of going through AddWordScore, because the
            // multiplier token is not an additive amount.
            if (HasCombination(GetCurseTypes(tiles), CurseType.Item, CurseType.Wobbly))
                step.WordBonus = new WordBonusToken(125, true);
        }
    }

    /// <summary>
    /// Flat upgradeable bonus that needs only variety (three or more distinct types), with no
    /// particular types required.
    /// </summary>
    public sealed class EdwardsRuleCollision : EdwardsCurseReward
    {
        public EdwardsRuleCollision() : base("Rule Collision", ItemRarity.Common, 18)
        {
            UpgradeableComponents = new List<UpgradeableComponent> { new UpgradeableComponent(1, 10, 10) };
        }

        public override string GetDescription()
        {
            return "Get +" + UpgradeableComponents[0].VariableValue + " WORD SCORE when a word contains three or more different curse types.";
        }

        public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles)
        {
            // Exactly three types is enough; two types earn nothing however many tiles carry them.
            if (GetCurseTypes(tiles).Count >= 3)
                AddWordScore(step, UpgradeableComponents[0].VariableValue);
        }
    }

    /// <summary>
    /// Compares the word against the most recent entry in previousWords and pays for each curse
    /// type the two words share.
    /// </summary>
    public sealed class EdwardsCursedEcho : EdwardsCurseReward
    {
        public EdwardsCursedEcho() : base("Cursed Echo", ItemRarity.Common, 18)
        {
            ItemFunctionTags = new List<ItemFunctionTag> { ItemFunctionTag.Curse };
        }

        public override string GetDescription()
        {
            return "Get +5 WORD SCORE for each curse type shared by the current word and the previous word, when both use at least two types.";
        }

        public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles)
        {
            var currentTypes = GetCurseTypes(tiles);
            // Nothing is paid for a word with fewer than two types, or when there is no history
            // yet.
            if (currentTypes.Count < 2 || previousWords == null || previousWords.Count == 0)
                return;

            // The last element of previousWords is taken as the previous word.
            var previousTypes = GetCurseTypes(previousWords[previousWords.Count - 1].Tiles);
            // For example, current {Number, Card, Wobbly} and previous {Card, Wobbly} share two
            // types, giving 2 × 5 = 10. If no types are shared the amount is 0, and AddWordScore
            // then adds nothing.
            if (previousTypes.Count >= 2)
                AddWordScore(step, currentTypes.Intersect(previousTypes).Count() * 5);
        }
    }

    /// <summary>
    /// Needs all three of Number, Hangman and Wobbly in the same word; the upgradeable value is
    /// paid once, not once per type.
    /// </summary>
    public sealed class EdwardsTriplePlay : EdwardsCurseReward
    {
        public EdwardsTriplePlay() : base("Triple Play", ItemRarity.Common, 20)
        {
            UpgradeableComponents = new List<UpgradeableComponent> { new UpgradeableComponent(1, 20, 20) };
        }

        public override string GetDescription()
        {
            return "Get +" + UpgradeableComponents[0].VariableValue + " WORD SCORE when a word contains Number, Blank, and Wobbly curses together.";
        }

        public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles)
        {
            if (HasCombination(GetCurseTypes(tiles), CurseType.Number, CurseType.Hangman, CurseType.Wobbly))
                AddWordScore(step, UpgradeableComponents[0].VariableValue);
        }
    }

    /// <summary>
    /// Top-tier multiplier for a word with four or more distinct curse types.
    /// </summary>
    public sealed class EdwardsNewRule : EdwardsCurseReward
    {
        public EdwardsNewRule() : base("Edward's New Rule", ItemRarity.Common, 22)
        {
            ItemFunctionTags = new List<ItemFunctionTag> { ItemFunctionTag.Scoring };
        }

        public override string GetDescription()
        {
            return "Get \u00d71.5 WORD SCORE when a word contains four or more different available curse types.";
        }

        public override void ApplyWordBonus(ScoreCalcVizInfo step, int gridNumber, List<Tile> tiles, List<string> words, List<TileSelection> selections, List<HistoricWord> previousWords, GridData gridData, List<Tile> allTiles)
        {
            // Like Pocket Storm, this writes a multiplier token (150, true) that the description
            // presents as ×1.5, and it replaces any token already on the step.
            if (GetCurseTypes(tiles).Count >= 4)
                step.WordBonus = new WordBonusToken(150, true);
        }
    }
}
