using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyCart.Tests
{
    // The site as serve.sh starts it, with fresh seed data, on free ports; one for each test class.
    public sealed class Site : IDisposable
    {
        private readonly Process server;
        public readonly string BaseUrl;

        public Site()
        {
            string root = AppContext.BaseDirectory;
            // Walks up from the test output folder until the folder holding serve.sh is found. The
            // trailing '/' is trimmed so GetDirectoryName moves up a level instead of returning
            // the same folder.
            while (!File.Exists(Path.Combine(root, "serve.sh")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            // Both listeners stay open while their ports are read, so the two numbers differ. They
            // are stopped before the server starts so it can bind them.
            TcpListener[] ports = { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
            Array.ForEach(ports, p => p.Start());
            int[] numbers = ports.Select(p => ((IPEndPoint)p.LocalEndpoint).Port).ToArray();
            Array.ForEach(ports, p => p.Stop());
            // The first port serves the site. The second is passed to serve.sh for its own use.
            BaseUrl = "http://127.0.0.1:" + numbers[0];
            server = Process.Start(new ProcessStartInfo("bash", $"serve.sh {numbers[0]} {numbers[1]}") { WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true });
            StringBuilder output = new StringBuilder();
            // Output is collected only to be shown if startup fails.
            server.OutputDataReceived += (s, e) => output.AppendLine(e.Data);
            server.ErrorDataReceived += (s, e) => output.AppendLine(e.Data);
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            using HttpClient http = new HttpClient();
            // Polls every 250 ms for up to 120 s. A refused connection reaches .Result as an
            // AggregateException and is ignored while the site is starting.
            for (DateTime until = DateTime.Now.AddSeconds(120); ; Thread.Sleep(250))
            {
                if (server.HasExited || DateTime.Now > until)
                {
                    // xUnit never disposes a fixture whose constructor threw, so the process is
                    // killed here.
                    Dispose();
                    throw new Exception("The site did not start:\n" + output);
                }
                try
                {
                    if (http.GetAsync(BaseUrl + "/Home/page404").Result.IsSuccessStatusCode)
                    {
                        break;
                    }
                }
                catch (AggregateException)
                {
                }
            }
        }

        public Shopper Shopper(string customer = null, string anonymousId = null)
        {
            Shopper shopper = new Shopper(BaseUrl);
            if (anonymousId != null)
            {
                // The cookie is set before sign-in so the site sees the anonymous cart on the
                // sign-in request.
                shopper.Cookies.Add(new Uri(BaseUrl), new Cookie("AID", anonymousId));
            }
            if (customer != null)
            {
                // Signing in is a root request with a ct token. It must redirect to the cart and
                // leaves the session cookie in this shopper's container.
                Assert.Equal("/Home/Cart", shopper.Get("/?ct=" + MyCart.Tests.Shopper.Token(customer)).Headers.Location.OriginalString);
            }
            return shopper;
        }

        // A signed-in shopper whose cart GetCartData has loaded, as the Cart page does before any other call.
        public Shopper ShopperWithCart(string customer)
        {
            Shopper shopper = Shopper(customer);
            shopper.Json("/Home/GetCartData");
            return shopper;
        }

        public void Dispose()
        {
            // Kills the whole process tree, so anything serve.sh started goes too.
            server.Kill(true);
            server.WaitForExit();
        }
    }

    public sealed class Shopper
    {
        private readonly HttpClient http;
        public readonly CookieContainer Cookies = new CookieContainer();

        public Shopper(string baseUrl)
        {
            // Redirects are not followed so tests can read Location. The shared container keeps
            // the session across calls.
            http = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false }) { BaseAddress = new Uri(baseUrl) };
        }

        public static string Token(string customer)
        {
            // Base64 of the customer id plus "|0"; for Jane it encodes "000000000001|0".
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(customer + "|0"));
        }

        public HttpResponseMessage Get(string path)
        {
            return http.GetAsync(path).Result;
        }

        public string Page(string path)
        {
            HttpResponseMessage response = Get(path);
            // A redirect fails here instead of being parsed as content.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        public JsonElement Json(string path)
        {
            return JsonDocument.Parse(Page(path)).RootElement;
        }

        public JsonElement Post(string path, object body)
        {
            // The status code is not checked; tests read status and msg from the JSON.
            return JsonDocument.Parse(http.PostAsJsonAsync(path, body).Result.Content.ReadAsStringAsync().Result).RootElement;
        }

        // The cart's items with their sub-items, as GetCartData lists them.
        public List<JsonElement> CartItems()
        {
            // Each item is followed by its own sub-items in one flat list.
            return Json("/Home/GetCartData").P("user.CartItems").EnumerateArray().SelectMany(i => i.P("SubCartItems").EnumerateArray().Prepend(i)).ToList();
        }

        public List<string> CartDescriptions()
        {
            return CartItems().Select(i => i.P("Description").GetString()).ToList();
        }

        public JsonElement Question(long questionId, string path = "/Home/GetAdditionalInfo", string infos = "user.0.Infos")
        {
            // Throws if no question has this id.
            return Json(path).P(infos).EnumerateArray().First(q => q.P("QuestionId").GetInt64() == questionId);
        }

        // A meeting question as the product's questions list it, with its answer's order number.
        public JsonElement MeetingQuestion(long questionId)
        {
            return Question(questionId, "/Home/GetOrderAdditionalInfos?productcode=101", "user.AdditionalInfo");
        }

        // Answers the cart's questions: question id -> SelectedSubCode, or null to take the answer back.
        public JsonElement Answer(Dictionary<long, string> answers)
        {
            // index2 is the question's position in the first group, or -1 if absent. A null answer
            // is sent as value "false".
            List<JsonElement> infos = Json("/Home/GetAdditionalInfo").P("user.0.Infos").EnumerateArray().ToList();
            return Post("/Home/SaveAdditionalInfo", new
            {
                data = answers.Select(a => new { index1 = 0, index2 = infos.FindIndex(q => q.P("QuestionId").GetInt64() == a.Key), QuestionId = a.Key, value = a.Value == null ? "false" : "true", SelectedSubCode = a.Value })
            });
        }
    }

    public static class JsonPath
    {
        // Follows a dotted path of property names and array indexes.
        public static JsonElement P(this JsonElement element, string path)
        {
            foreach (string step in path.Split('.'))
            {
                // A step on an array is an index; otherwise it is a case-sensitive property name
                // that must exist.
                element = element.ValueKind == JsonValueKind.Array ? element[int.Parse(step)] : element.GetProperty(step);
            }
            return element;
        }
    }
}
