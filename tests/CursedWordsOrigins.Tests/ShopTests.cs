/*
 * Checks Michael's shop rules and price changes by filling stock slots through the shop's populate
 * methods and reading the item and cost left in each slot. OpenShop starts a run and creates the
 * shop, so stock and prices follow that run's character and quest. The tests cover repeat
 * replacement and the guaranteed compatible sticker, the rulebook discount and its rounding, an
 * empty slot when no replacement exists, and stage-based inflation in a quest run.
 */
using System.Linq;
using Xunit;

namespace CursedWordsOrigins.Tests
{
    public class ShopTests : HostTest
    {
        private static (Player Player, ShopController Shop) OpenShop(Character character)
        {
            Player player = GameStatics.StartRun(character);
            return (player, ShopController.Create());
        }

        [Fact]
        public void MichaelsShopReplacesRepeatsAndGuaranteesACompatibleSticker()
        {
            var (player, shop) = OpenShop(new Michael());
            Item brick = new Brick();
            // A Brick at maximum level is held; the Brick offered for slot 2 below must then be
            // replaced.
            brick.UpgradeableComponents[0].Level = UpgradeableComponent.MaximumLevel;
            player.AddItem(brick);

            // A Parrot offered at slot 0 comes out as Newspaper or LuffingJibCrane, the guaranteed
            // compatible sticker.
            shop.PopulateStickerInStock(new ItemInStock(new Parrot()), 0);
            Item guaranteed = shop.StickersInStock[0].MyItem;
            Assert.True(guaranteed is Newspaper || guaranteed is LuffingJibCrane);

            // A second copy of the guaranteed type is replaced too, so all three slots hold
            // different types.
            shop.PopulateStickerInStock(new ItemInStock((Item)System.Activator.CreateInstance(guaranteed.GetType())), 1);
            shop.PopulateStickerInStock(new ItemInStock(new Brick()), 2);
            var types = shop.StickersInStock.Select(stock => stock.MyItem.GetType()).ToList();
            Assert.Equal(3, types.Distinct().Count());
            Assert.DoesNotContain(typeof(Brick), types);

            // Frozen stock is kept as it is: the Brick stays and costs 5.
            var frozen = new ItemInStock(new Brick()) { IsFrozen = true };
            shop.PopulateStickerInStock(frozen, 2);
            Assert.IsType<Brick>(frozen.MyItem);
            Assert.Equal(5, frozen.Cost);
        }

        [Fact]
        public void RulebookDiscountsCompatibleItemsRoundingUp()
        {
            var (player, shop) = OpenShop(new Michael());
            // Rulebook component 0 at level 4 gives 15% off: Newspaper, which costs 7 elsewhere,
            // comes to 5.95 and is charged 6.
            player.GetCharacter().GetCharacterItem().UpgradeableComponents[0].Level = 4;

            var newspaper = new ItemInStock(new Newspaper());
            shop.PopulateStampInStock(new ItemInStock(new Onigiri()), 0);
            shop.PopulateStickerInStock(newspaper, 1);
            Assert.IsType<Newspaper>(newspaper.MyItem);
            Assert.Equal(6, newspaper.Cost);
            Assert.Equal(5, shop.StampsInStock[0].Cost);

            var ninja = new ItemInStock(new TileNinja());
            shop.PopulateStampInStock(ninja, 1);
            Assert.Equal(6, ninja.Cost);

            // Edward's shop keeps a repeated Onigiri, so repeat replacement applies to Michael
            // alone.
            var (_, edwardsShop) = OpenShop(new Edward());
            var repeat = new ItemInStock(new Onigiri());
            edwardsShop.PopulateStampInStock(new ItemInStock(new Onigiri()), 0);
            edwardsShop.PopulateStampInStock(repeat, 1);
            Assert.IsType<Onigiri>(repeat.MyItem);
        }

        [Fact]
        public void RepeatWithNoReplacementEmptiesTheSlot()
        {
            // Only Onigiri stays unlocked, so no other stamp can replace the repeat.
            SaveManager.CurrentSave.UnlockedItems.RemoveAll(name => name != nameof(Onigiri));
            var (_, shop) = OpenShop(new Michael());
            shop.PopulateStampInStock(new ItemInStock(new Onigiri()), 0);
            var repeat = new ItemInStock(new Onigiri());
            shop.PopulateStampInStock(repeat, 1);

            // The slot ends empty and costs 0, and the missing replacement is logged.
            Assert.Null(repeat.MyItem);
            Assert.Equal(0, repeat.Cost);
            Assert.Contains(Log, line => line.StartsWith("No unique replacement is available for Michael's shop stamp 'Onigiri'."));
        }

        [Fact]
        public void LuxuryInflationRaisesPricesEachStage()
        {
            // In the rising-prices quest at stage 1, Newspaper costs 7 and a reroll 3; at stage 3
            // they become 10 and 5, and a tile priced 5 becomes 7.
            Player player = GameStatics.StartRun(new Edward(), Quest<RisingPricesQuest>());
            ShopController shop = ShopController.Create();
            Assert.Equal(7, new Newspaper().GetCost());
            Assert.Equal(3, shop.GetRerollPrice());

            player.CurrentRunProgress.CurrentStage = 3;
            Assert.Equal(10, new Newspaper().GetCost());
            Assert.Equal(7, new TileInStock(new Tile(), 5).GetPrice());
            Assert.Equal(5, shop.GetRerollPrice());

            // A run without the quest at stage 3 keeps the stage-1 prices.
            GameStatics.StartRun(new Edward()).CurrentRunProgress.CurrentStage = 3;
            Assert.Equal(7, new Newspaper().GetCost());
            Assert.Equal(5, new TileInStock(new Tile(), 5).GetPrice());
        }
    }
}
