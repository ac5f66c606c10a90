namespace MyCart.Tests
{
    public class OrderTests : IClassFixture<Site>
    {
        private readonly Site site;

        public OrderTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void TaxOrderSummaryAddsShippingAndTaxToTheCart()
        {
            // GetTax with a ShippingId returns the full order summary.
            JsonElement order = site.ShopperWithCart(Seed.Jane).Json("/Home/GetTax?ShippingId=UPS").P("user.OrderSummary");
            List<string> lines = order.P("Details").EnumerateArray().Select(l => l.P("Description").GetString()).ToList();
            Assert.Contains("Pre-meeting Workshop", lines);
            Assert.Contains("Practice Guide (book)", lines);
            // 830 subtotal plus 15 shipping plus 54.6 tax gives the 899.6 due.
            Assert.Equal(830, order.P("SubTotal").GetDecimal());
            Assert.Equal(15, order.P("ShippingAmount").GetDecimal());
            Assert.Equal(54.6m, order.P("TaxAmount").GetDecimal());
            Assert.Equal(899.6m, order.P("TotalAmountDue").GetDecimal());
            // strAssociation is compared as a string, matching the "true" sent at payment.
            Assert.Equal("true", order.P("strAssociation").GetString());
        }

        [Fact]
        public void RenewalOrderIsTheSavedOrder()
        {
            // Without a ShippingId, Pierre's summary is his saved order 1000000001. Every line in
            // it must be marked as in the cart.
            JsonElement order = site.ShopperWithCart(Seed.Pierre).Json("/Home/GetTax").P("user.OrderSummary");
            Assert.Equal("1000000001", order.P("OrderNumber").GetString());
            Assert.All(order.P("Details").EnumerateArray(), l => Assert.True(l.P("IsInCart").GetBoolean()));
        }

        [Fact]
        public void CardTypesAreListed()
        {
            JsonElement types = site.Shopper(Seed.Jane).Json("/Home/GetCCTypes");
            Assert.True(types.P("success").GetBoolean());
            // Codes are compared in order, so the site's listing order matters.
            Assert.Equal(new[] { "VISA", "MC", "AMEX" }, types.P("msg").EnumerateArray().Select(t => t.P("CardTypeCode").GetString()));
        }

        [Fact]
        public void KnownCouponLowersTheTotal()
        {
            Shopper jane = site.ShopperWithCart(Seed.Jane);
            decimal total = jane.Json("/Home/GetTax?ShippingId=UPS").P("user.OrderSummary.TotalAmountDue").GetDecimal();
            // An unknown code leaves the total alone and reports this message.
            Assert.Equal("Coupon not found", jane.Json("/Home/ApplyCouponforOrder?Coupon=NOPE&actionstring=apply").P("msg").GetString());
            JsonElement applied = jane.Json("/Home/ApplyCouponforOrder?Coupon=SAVE10&actionstring=apply");
            Assert.True(applied.P("success").GetBoolean());
            // SAVE10 takes exactly 10 off. Removing it restores the earlier total, and a second
            // remove fails because nothing is applied.
            Assert.Equal(total - 10, applied.P("user.TotalAmountDue").GetDecimal());
            JsonElement removed = jane.Json("/Home/ApplyCouponforOrder?Coupon=SAVE10&actionstring=remove");
            Assert.True(removed.P("success").GetBoolean());
            Assert.Equal(total, removed.P("user.TotalAmountDue").GetDecimal());
            Assert.False(jane.Json("/Home/ApplyCouponforOrder?Coupon=SAVE10&actionstring=remove").P("success").GetBoolean());
        }

        [Fact]
        public void DefaultShipToAddressChanges()
        {
            Shopper jane = site.Shopper(Seed.Jane);
            // Afterwards exactly one address, id 2, carries the ship-to flag.
            JsonElement changed = jane.Json("/Home/ChangeDefaultAddress?CustomerAddressId=2&ShipToFlag=true");
            Assert.Equal(new long[] { 2 }, changed.P("user.Addresses").EnumerateArray().Where(a => a.P("ShipToFlag").GetBoolean()).Select(a => a.P("CustomerAddressId").GetInt64()));
            // Address id 3 is refused for Jane.
            Assert.False(jane.Json("/Home/ChangeDefaultAddress?CustomerAddressId=3&ShipToFlag=true").P("success").GetBoolean());
        }

        [Fact]
        public void AddressStructureGivesTheCountrysStates()
        {
            Shopper jane = site.Shopper(Seed.Jane);
            // Known countries list their states; an unknown country gives status false.
            Assert.Contains(jane.Json("/Home/GetAddressStructures?country=USA").P("States").EnumerateArray(), s => s.P("VALUE").GetString() == "IL");
            Assert.False(jane.Json("/Home/GetAddressStructures?country=XYZ").P("status").GetBoolean());
        }

        [Fact]
        public void SaveAddressAddsOnlyCompleteAddresses()
        {
            Shopper pierre = site.Shopper(Seed.Pierre);
            // The base query has no city, state or address type, so each call below adds the parts
            // it needs. The "+" stands for spaces.
            string address = "/Home/SaveAddress?AddressId=0&country=USA&address_1=5+Elm+St&postal_code=02108&shiptoflag=false&billtoflag=false&includeweb=false";
            JsonElement saved = pierre.Json(address.Replace("shiptoflag=false", "shiptoflag=true") + "&city=Boston&state=MA&addresstype=Home");
            Assert.True(saved.P("status").GetBoolean());
            // The new ship-to address must be the only ship-to address afterwards.
            Assert.Equal(new[] { "Boston" }, saved.P("user.Addresses").EnumerateArray().Where(a => a.P("ShipToFlag").GetBoolean()).Select(a => a.P("City").GetString()));
            // Each call leaves out exactly one required field to get that field's message.
            Assert.Equal("City is required.", pierre.Json(address + "&state=MA&addresstype=Home").P("msg").GetString());
            Assert.Equal("State is required.", pierre.Json(address + "&city=Boston&addresstype=Home").P("msg").GetString());
            // A billing save also returns card types, an order summary and the addresses with the
            // new billing one first.
            JsonElement billing = site.Shopper(Seed.Acme).Json(address.Replace("billtoflag=false", "billtoflag=true") + "&city=Boston&state=MA&addresstype=Billing").P("user");
            Assert.Equal(3, billing.P("CCTypes").GetArrayLength());
            Assert.Equal(JsonValueKind.Object, billing.P("OrderSummary").ValueKind);
            Assert.True(billing.P("Addresses.0.BillToFlag").GetBoolean());
        }
    }
}
