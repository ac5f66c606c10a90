namespace MyCart.Tests
{
    public class CheckoutTests : IClassFixture<Site>
    {
        private readonly Site site;

        public CheckoutTests(Site site)
        {
            this.site = site;
        }

        /// <summary>
        /// The expiry is next year so the card is never expired on the day the test runs.
        /// StateAssociation is sent as the string "true", not a boolean.
        /// </summary>
        private static object Card(string number)
        {
            return new { ccinfo = new { CardType = "VISA", CardNumber = number, ExpirationMonth = 12, ExpirationYear = DateTime.Today.Year + 1, NameOnCard = "Jane Doe" }, StateAssociation = "true" };
        }

        [Fact]
        public void PayingSavesTheOrderAndTheConfirmationShowsIt()
        {
            using HttpListener webex = new HttpListener();
            // Counts requests the site sends to port 8099 during checkout. Each one is closed at
            // once with an empty response.
            webex.Prefixes.Add("http://127.0.0.1:8099/");
            webex.Start();
            int calls = 0;
            Task.Run(() =>
            {
                for (HttpListenerContext call; (call = webex.GetContext()) != null; call.Response.Close())
                {
                    Interlocked.Increment(ref calls);
                }
            });
            Shopper jane = site.ShopperWithCart(Seed.Jane);
            Assert.Contains("There is no order to confirm", jane.Page("/Home/Confirmation"));
            // The question is answered and UPS shipping is chosen before paying, as the checkout
            // page does.
            jane.Answer(new Dictionary<long, string> { [1] = "Vegetarian" });
            jane.Json("/Home/GetTax?ShippingId=UPS");
            // A card ending in 2 is declined and one ending in 1 is accepted.
            JsonElement declined = jane.Post("/Home/Payment", Card("4111111111111112"));
            Assert.False(declined.P("status").GetBoolean());
            Assert.Contains("declined", declined.P("msg").GetString());
            JsonElement paid = jane.Post("/Home/Payment", Card("4111111111111111"));
            Assert.True(paid.P("status").GetBoolean());
            string number = paid.P("order.OrderNumber").GetString();
            Assert.Empty(jane.CartItems());
            Assert.Equal(number, jane.MeetingQuestion(1).P("OrderNumber").GetString());
            string confirmation = jane.Page("/Home/Confirmation");
            Assert.Contains(number, confirmation);
            Assert.Contains("Ethics Webinar", confirmation);
            // Only one call is expected: the declined payment must not reach the listener.
            Assert.Equal(1, calls);
            // Paying again after the cart was emptied must fail with this message.
            Assert.Equal("Error while creating Order!", jane.Post("/Home/Payment", Card("4111111111111111")).P("msg").GetString());
        }

        [Fact]
        public void ZeroDollarOrderIsSavedWithoutACard()
        {
            Shopper pierre = site.ShopperWithCart(Seed.Pierre);
            pierre.Json("/Home/GetTax");
            // With nothing off the total, saving without a card is refused. FREEORDER then lets
            // the same call succeed.
            Assert.False(pierre.Json("/Home/SaveOrder").P("status").GetBoolean());
            pierre.Json("/Home/ApplyCouponforOrder?Coupon=FREEORDER&actionstring=apply");
            Assert.True(pierre.Json("/Home/SaveOrder").P("status").GetBoolean());
        }
    }
}
