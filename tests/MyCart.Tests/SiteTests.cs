/*
 * Runs xUnit checks against one shared Site fixture through Shopper clients, covering the 404
 * page, logout, login redirects, per-customer product prices and the product page. Each test gets
 * a Shopper from the fixture, sometimes built from a seeded id, and checks the page HTML, JSON or
 * response headers.
 */
namespace MyCart.Tests
{
    public static class Seed
    {
        public const string Jane = "000000000001", Pierre = "000000000002", Acme = "000000000003";
    }

    public class SiteTests : IClassFixture<Site>
    {
        private readonly Site site;

        public SiteTests(Site site)
        {
            this.site = site;
        }

        [Fact]
        public void NotFoundPageIsServed()
        {
            Assert.Contains("Page not found", site.Shopper().Page("/Home/page404"));
        }

        [Fact]
        public void LogoutAbandonsTheSessionAndExpiresEveryCookie()
        {
            Shopper shopper = site.Shopper(Seed.Jane, "anon-1");
            HttpResponseMessage response = shopper.Get("/Home/Logout");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Keeps only Set-Cookie values that have an expires attribute and takes the text
            // before the first '=' as the cookie name, so "AID=; expires=..." yields "AID".
            List<string> expired = response.Headers.GetValues("Set-Cookie").Where(c => c.Contains("expires=")).Select(c => c.Split('=')[0]).ToList();
            Assert.Contains("AID", expired);
            Assert.Contains("ASP.NET_SessionId", expired);
            // The same shopper now gets a redirect for cart data, so the old session no longer
            // grants access.
            Assert.Equal(HttpStatusCode.Redirect, shopper.Get("/Home/GetCartData").StatusCode);
        }

        [Fact]
        public void WithoutSessionOrValidTokenTheShopperIsSentToLogin()
        {
            Shopper shopper = site.Shopper();
            // Decoding the Location header lets the ReturnUrl, built from site.BaseUrl, compare as
            // plain text.
            Assert.Equal("/Account/Login?ReturnUrl=" + site.BaseUrl + "/Home/Index", WebUtility.UrlDecode(shopper.Get("/").Headers.Location.OriginalString));
            // A token for an id outside the seed data, and a ct that is not base64, both redirect
            // to login instead of failing.
            Assert.StartsWith("/Account/Login?ReturnUrl=", shopper.Get("/?ct=" + Shopper.Token("999999999999")).Headers.Location.OriginalString);
            Assert.StartsWith("/Account/Login?ReturnUrl=", shopper.Get("/?ct=not-base64").Headers.Location.OriginalString);
        }

        [Fact]
        public void ProductDetailsCarryThisCustomersPrice()
        {
            Assert.Equal(60, site.Shopper(Seed.Jane).Json("/Home/GetProductDetails?pid=103").P("product.CustomerPrice").GetDecimal());
            Shopper pierre = site.Shopper(Seed.Pierre);
            // Product 103 costs 60 for Jane but 80 for Pierre, so the price depends on the
            // customer.
            Assert.Equal(80, pierre.Json("/Home/GetProductDetails?pid=103").P("product.CustomerPrice").GetDecimal());
            // An unknown pid returns a JSON string message, not a product object.
            Assert.Equal("No CCTypes Found!", pierre.Json("/Home/GetProductDetails?pid=999999").GetString());
        }

        [Fact]
        public void ProductPageLoadsItsProduct()
        {
            Assert.Contains("GetProductDetails?pid=103", site.Shopper(Seed.Jane).Page("/Home/Product?ProductId=103"));
        }
    }
}
