namespace MyCart.Tests
{
    public class CartEditingTests : IClassFixture<Site>
    {
        private readonly Site site;

        public CartEditingTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void RemovingTheBookTakesOnlyTheBook()
        {
            Shopper jane = site.Shopper(Seed.Jane);
            Assert.True(jane.Json("/Home/RemoveCartItem?WebShoppingCartItemId=3").P("success").GetBoolean());
            Assert.False(jane.Json("/Home/RemoveCartItem?WebShoppingCartItemId=3").P("success").GetBoolean());
            List<string> items = jane.CartDescriptions();
            Assert.DoesNotContain("Practice Guide (book)", items);
            Assert.Contains("Ethics Webinar", items);
        }

        [Fact]
        public void RemovingTheMeetingTakesItsSubsystemAndAnswers()
        {
            Shopper jane = site.ShopperWithCart(Seed.Jane);
            jane.Answer(new Dictionary<long, string> { [1] = "Vegetarian" });
            Assert.True(jane.Json("/Home/RemoveCartItem?WebShoppingCartItemId=1").P("success").GetBoolean());
            List<JsonElement> items = jane.CartItems();
            Assert.DoesNotContain(items, i => i.P("Subsystem").GetString() == "MTG");
            Assert.Contains(items, i => i.P("Description").GetString() == "Ethics Webinar");
            Assert.False(jane.MeetingQuestion(1).P("IsAnswered").GetBoolean());
            Assert.True(jane.Json("/Home/CheckShippingCountryIsEligible").P("success").GetBoolean());
        }

        [Fact]
        public void RemovingFromTheAnonymousCart()
        {
            Shopper anonymous = site.Shopper(null, "anon-1");
            Assert.True(anonymous.Json("/Home/RemoveCartItem?WebShoppingCartItemId=9").P("success").GetBoolean());
            anonymous.Page("/Home/Cart");
            Assert.Empty(anonymous.CartItems());
        }

        [Fact]
        public void UpdateSetsQuantitiesAndShipVia()
        {
            Shopper jane = site.ShopperWithCart(Seed.Jane);
            JsonElement updated = jane.Post("/Home/UpdateCartItems", new { oitems = new[] { new { WebShoppingCartItemId = 4, Quantity = 3 }, new { WebShoppingCartItemId = 5, Quantity = 2 } }, shipviacode = "UPS" });
            Assert.True(updated.P("success").GetBoolean());
            Assert.Equal(3, jane.Json("/Home/GetOrderAdditionalInfos?productcode=104").P("user.CartItems.0.Quantity").GetInt32());
            Assert.Equal("SELECTED", updated.P("user.ShippViaCodes").EnumerateArray().First(c => c.P("VALUE").GetString() == "UPS").P("SELECTED").GetString());
            List<JsonElement> items = jane.CartItems();
            Assert.Equal(3, items.First(i => i.P("WebShoppingCartItemId").GetInt64() == 4).P("Quantity").GetInt32());
            Assert.Equal(2, items.First(i => i.P("WebShoppingCartItemId").GetInt64() == 5).P("Quantity").GetInt32());
            Assert.All(items, i => Assert.Equal("UPS", i.P("ShipViaCode").GetString()));
        }

        [Fact]
        public void ValidateCartSendsARenewalToJoin()
        {
            Shopper pierre = site.ShopperWithCart(Seed.Pierre);
            Assert.Equal("/Join?orderno=1000000001", pierre.Json("/Home/ValidateCart").P("JoinRedirectUrl").GetString());
            JsonElement jane = site.Shopper(Seed.Jane).Json("/Home/ValidateCart");
            Assert.True(jane.P("isOnlyorderitemsincart").GetBoolean());
            Assert.Equal("", jane.P("JoinRedirectUrl").GetString());
        }

        [Fact]
        public void ShipToAddressMustBeInAShippingCountry()
        {
            Assert.False(site.Shopper(Seed.Pierre).Json("/Home/CheckShippingCountryIsEligible").P("success").GetBoolean());
            Assert.True(site.Shopper(Seed.Jane).Json("/Home/CheckShippingCountryIsEligible").P("success").GetBoolean());
        }
    }
}
