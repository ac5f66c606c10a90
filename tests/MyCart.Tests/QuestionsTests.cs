namespace MyCart.Tests
{
    public class QuestionsTests : IClassFixture<Site>
    {
        private readonly Site site;

        public QuestionsTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void QuestionsOfTheCartsProductsAreListedOnce()
        {
            // Question ids are sorted because the listing order is not fixed. Each id must appear
            // once even if several items share it.
            JsonElement infos = site.ShopperWithCart(Seed.Jane).Json("/Home/GetAdditionalInfo").P("user.0.Infos");
            Assert.Equal(new long[] { 1, 2, 3 }, infos.EnumerateArray().Select(q => q.P("QuestionId").GetInt64()).OrderBy(id => id));
            Assert.All(infos.EnumerateArray(), q => Assert.Equal("101", q.P("productID").GetString()));
        }

        [Fact]
        public void AnswersAreSavedAndTakenBack()
        {
            Shopper jane = site.ShopperWithCart(Seed.Jane);
            // The answer code "M" is stored and shown as the text "Medium".
            Assert.True(jane.Answer(new Dictionary<long, string> { [1] = "Vegetarian", [2] = "M" }).P("success").GetBoolean());
            Assert.Equal("Vegetarian", jane.Question(1).P("AnswerText").GetString());
            Assert.Equal("Medium", jane.Question(2).P("AnswerText").GetString());
            // A null answer takes back only question 1; question 2 stays answered.
            jane.Answer(new Dictionary<long, string> { [1] = null });
            Assert.False(jane.Question(1).P("IsAnswered").GetBoolean());
            Assert.True(jane.Question(2).P("IsAnswered").GetBoolean());
            // An empty body must still report success.
            Assert.True(jane.Post("/Home/SaveAdditionalInfo", new { }).P("success").GetBoolean());
        }

        [Fact]
        public void ProductQuestionsComeWithEmergencyContacts()
        {
            Shopper jane = site.ShopperWithCart(Seed.Jane);
            // Asks for product 101's questions, the cart line and the emergency contacts in one
            // call. An empty product code gives "No data found!".
            JsonElement user = jane.Json("/Home/GetOrderAdditionalInfos?productcode=101").P("user");
            Assert.Equal("Annual Meeting 2027", user.P("CartItems.0.Description").GetString());
            Assert.Equal(3, user.P("AdditionalInfo").GetArrayLength());
            Assert.Equal("John Doe", user.P("EmergencyContactInfos.0.Name").GetString());
            Assert.Equal("No data found!", jane.Json("/Home/GetOrderAdditionalInfos?productcode=").P("msg").GetString());
        }

        [Fact]
        public void AnswersOutsideAnOrderTakeItsNumber()
        {
            Shopper jane = site.ShopperWithCart(Seed.Jane);
            jane.Answer(new Dictionary<long, string> { [1] = "Vegan" });
            // Answers given outside an order take the order number passed here.
            Assert.True(jane.Json("/Home/UpdateAdditionalInfoForOrder?OrderNo=555").P("status").GetBoolean());
            Assert.Equal("555", jane.MeetingQuestion(1).P("OrderNumber").GetString());
            // A shopper with no session gets status false.
            Assert.False(site.Shopper().Json("/Home/UpdateAdditionalInfoForOrder?OrderNo=555").P("status").GetBoolean());
        }
    }
}
