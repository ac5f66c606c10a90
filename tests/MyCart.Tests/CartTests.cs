namespace MyCart.Tests
{
    public class CartTests : IClassFixture<Site>
    {
        private readonly Site site;

        public CartTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void AnonymousCartIsShownAndMovesToTheCustomerOnSignIn()
        {
            // The AID cookie names the anonymous cart. The same value is reused for Jane below so
            // that her sign-in finds this cart.
            Shopper anonymous = site.Shopper(null, "anon-1");
            anonymous.Page("/Home/Cart");
            Assert.Equal(new[] { "Journal Subscription" }, anonymous.CartDescriptions());
            // Signing in with an AID that already holds items keeps them. Jane's cart must then
            // show the anonymous item next to her own.
            Shopper jane = site.Shopper(Seed.Jane, "anon-1");
            Assert.Equal("MBR_INDIV", jane.Json("/Home/GetCartData").P("user.CurrentMemberships.0.ProductCode").GetString());
            Assert.Contains("Journal Subscription", jane.CartDescriptions());
            Assert.Contains("Annual Meeting 2027", jane.CartDescriptions());
        }

        [Fact]
        public void CartPageShowsTheCustomerAtMemberPricesWithoutVanishedProducts()
        {
            Shopper jane = site.Shopper(Seed.Jane);
            // The token is also sent on the cart URL itself. The page is then fetched without it
            // and must still show Jane from the session.
            jane.Get("/Home/Cart?ct=" + Shopper.Token(Seed.Jane));
            string page = jane.Page("/Home/Cart");
            foreach (string shown in new[] { "Jane Doe", "jane.doe@example.org", "555-0101", "MBR_INDIV" })
            {
                Assert.Contains(shown, page);
            }
            List<JsonElement> items = jane.CartItems();
            // Product 101 must be priced at 400 for Jane. Items the site can no longer find must
            // be dropped from the list.
            Assert.Equal(400, items.First(i => i.P("ProductId").GetInt64() == 101).P("Price").GetDecimal());
            Assert.DoesNotContain(items, i => i.P("Description").GetString() == "Retired Guide");
        }

        [Fact]
        public void CartDataHoldsItemsCodesAddressesAndFlags()
        {
            JsonElement user = site.Shopper(Seed.Jane).Json("/Home/GetCartData").P("user");
            List<string> items = user.P("CartItems").EnumerateArray().Select(i => i.P("Description").GetString()).ToList();
            Assert.Contains("Practice Guide (book)", items);
            Assert.DoesNotContain("Student Travel Fund", items);
            Assert.Equal(new[] { "UPS", "FEDEX" }, user.P("ShippViaCodes").EnumerateArray().Select(c => c.P("VALUE").GetString()));
            Assert.Equal(2, user.P("Addresses").GetArrayLength());
            Assert.False(user.P("CartInfo_isJoin").GetBoolean() || user.P("CartInfo_isRenew").GetBoolean());
            Assert.True(site.Shopper(Seed.Pierre).Json("/Home/GetCartData").P("user.CartInfo_isRenew").GetBoolean());
        }

        [Fact]
        public void CompanyIsSentToAccount()
        {
            // Redirects are not followed, so the Location header shows where a company account is
            // sent.
            Assert.Equal("/Account", site.Shopper(Seed.Acme).Get("/Home/Cart").Headers.Location.OriginalString);
        }

        [Fact]
        public void OrderNumberEndsOnTheCartOfThatOrder()
        {
            Shopper pierre = site.Shopper(Seed.Pierre);
            // An order number given on the root is carried to the cart URL unchanged.
            Assert.Equal("/Home/Cart?orderno=1000000001", pierre.Get("/?orderno=1000000001").Headers.Location.OriginalString);
            pierre.Page("/Home/Cart?orderno=1000000001");
            Assert.Equal("1000000001", pierre.Json("/Home/GetCartData").P("user.OrderNo").GetString());
        }
    }
}
