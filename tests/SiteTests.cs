/*
 * The tests send HTTP requests to the site started by SiteFixture and assert on the bodies and on
 * the IXNETRO.LD.* diagnostic headers. They cover answer formats, call routing, the gates and the
 * result cache, script serving and its cache keys, page proxies run under node, parameter parsing
 * and gzip. Send and Header give access to raw responses, while m_site.Get gives bodies only. The
 * fixture is shared, so state on the server, such as the caches, the run count and script keys,
 * carries over between tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXNETRO.Library.Tests
{
    // Requests as a browser sends them, to the example site started by SiteFixture.
    public class SiteTests : IClassFixture<SiteFixture>
    {
        private readonly SiteFixture m_site;

        public SiteTests(SiteFixture site)
        {
            m_site = site;
        }

        /// <summary>
        /// Unlike m_site.Get, this returns the whole response, so headers and non-success answers
        /// can be checked. It adds Accept-Encoding only when a value is given.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string pathAndQuery, HttpContent content = null, string acceptEncoding = null)
        {
            var request = new HttpRequestMessage(method, m_site.BaseUrl + pathAndQuery) { Content = content };
            if (acceptEncoding != null)
                request.Headers.Add("Accept-Encoding", acceptEncoding);
            return m_site.Client.SendAsync(request).Result;
        }

        private static string Header(HttpResponseMessage response, string name)
        {
            IEnumerable<string> values;
            // Returns the first value, or null when the header is absent, so Assert.NotNull checks
            // that a header is present.
            return response.Headers.TryGetValues(name, out values) ? values.First() : null;
        }

        [Fact]
        public void GetCallAnswersJson()
        {
            // The result 2 + 3 comes back as bare JSON, with no quotes or wrapper.
            Assert.Equal("5", m_site.Get("Calc.ajax?IXNETROAjaxCallName=Sum&a=2&b=3"));
        }

        [Fact]
        public void AnswersJsonPTextAndXml()
        {
            Assert.Equal("/**/IXNETRO.Calc.HelloRetCall(\"Hello, Bob\")", m_site.Get("Calc.ajax?IXNETROAjaxCallName=Hello&name=Bob&IXNETROCallBackName=IXNETRO.Calc.HelloRetCall"));
            // A Text answer is the raw string, not a JSON string; %20 arrives decoded as a space.
            Assert.Equal("a b", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Plain&text=a%20b"));
            Assert.Contains("<Point xmlns:IXNETRO=\"http://www.vendor.example\"><X>7</X></Point>", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Xml&x=7"));
        }

        [Fact]
        public void ReachesVirtualNamesAndBlankWebNamesTwice()
        {
            Assert.Equal("8", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Twice&n=4"));
            Assert.StartsWith("[fallback handler", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Double&n=4"));

            // The first call to Blank reports that its class was found; the second reports the
            // cache. This test is the only one that calls Blank, so the order holds.
            var slow = Send(HttpMethod.Get, "Blank.ajax?IXNETROAjaxCallName=Echo&text=hi&loud=true");
            Assert.Equal("\"HI\"", slow.Content.ReadAsStringAsync().Result);
            Assert.NotNull(Header(slow, "IXNETRO.LD.Class_Found"));
            var fast = Send(HttpMethod.Get, "Blank.ajax?IXNETROAjaxCallName=Echo&text=hi&loud=false");
            Assert.Equal("\"hi\"", fast.Content.ReadAsStringAsync().Result);
            Assert.NotNull(Header(fast, "IXNETRO.LD.Cache"));
        }

        [Fact]
        public void AuthorizationAndPermissionGateTheCall()
        {
            // Without a user value, the call is refused and the answer is a JSON string, not an
            // error status.
            Assert.Equal("\"Unauthorized\"", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Secret"));
            Assert.Equal("\"secret\"", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Secret&user=ann"));
            Assert.Equal("\"Not allowed\"", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Admin&role=guest"));
            Assert.Equal("\"admin\"", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Admin&role=admin"));
        }

        [Fact]
        public void CacheResultAnswersEqualArgumentsFromTheCacheAfterTheGates()
        {
            // The second call with equal arguments must match the first exactly, although a real
            // run would have raised the count.
            var first = m_site.Get("Checks.ajax?IXNETROAjaxCallName=Counted&n=1&user=ann&role=admin");
            Assert.Equal(first, m_site.Get("Checks.ajax?IXNETROAjaxCallName=Counted&n=1&user=ann&role=admin"));
            // New arguments miss the cache and run the method.
            Assert.StartsWith("\"2 after ", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Counted&n=2&user=ann&role=admin"));
            // After the replace, the texts differ only if the run count moved. This shows that n =
            // 2 really ran again rather than reusing the n = 1 entry.
            Assert.NotEqual(first, m_site.Get("Checks.ajax?IXNETROAjaxCallName=Counted&n=2&user=ann&role=admin").Replace("2 after", "1 after"));

            // Hierarchy order: Authorization, then Permission, then the cache.
            Assert.Equal("\"Unauthorized\"", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Counted&n=1&role=guest"));
            // The n = 1 answer is already cached, yet a guest role is refused. The Permission gate
            // therefore runs before the cache is consulted.
            Assert.Equal("\"Not allowed\"", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Counted&n=1&user=ann&role=guest"));
        }

        [Fact]
        public void UnknownCallsFallThroughToTheConfiguredHandlers()
        {
            var response = Send(HttpMethod.Get, "Calc.ajax?IXNETROAjaxCallName=Nope");
            // The fallback text appears twice, and the headers show that the method was not found
            // and which handler factory took over.
            Assert.Equal("[fallback handler: /Calc.ajax][fallback handler: /Calc.ajax]", response.Content.ReadAsStringAsync().Result);
            Assert.NotNull(Header(response, "IXNETRO.LD.Not_Found"));
            Assert.NotNull(Header(response, "IXNETRO.LD.AnotherWebHandler_FallbackHandlerFactory"));
            // A path with no call name at all also goes to the handlers.
            Assert.Equal("[fallback handler: /Other.ajax][fallback handler: /Other.ajax]", m_site.Get("Other.ajax"));

            // strict/web.config names no handlers.
            Assert.Equal("IXNETRO Error: Not found this method!\n", m_site.Get("strict/Calc.ajax?IXNETROAjaxCallName=Nope"));
            // The a=x value fails integer parsing, and the parser's message is reported in the
            // ERROR_DESC header.
            var failed = Send(HttpMethod.Get, "strict/Calc.ajax?IXNETROAjaxCallName=Sum&a=x&b=1");
            Assert.Equal("IXNETRO Error: Input string was not in a correct format.", Header(failed, "IXNETRO.LD.ERROR_DESC"));
        }

        [Fact]
        public void ServesTheScriptAndRebuildsItOnClearCache()
        {
            // The script for key site-a holds only Sum, because Methods filters it.
            var script = m_site.Get("IXNETROScripts.ajax?cacheKey=site-a&Modules=Calc&Methods=Sum");
            Assert.Contains("IXNETRO.Calc.Sum = function(a,b,l_ixnetro_callback)", script);
            Assert.DoesNotContain("IXNETRO.Calc.Total", script);
            // The minified variant under its own key has no spaces around =.
            Assert.Contains("IXNETRO.Calc.Total=function(", m_site.Get("IXNETROScripts_min.ajax?cacheKey=site-b&Modules=Calc"));

            // A key that is already built returns its stored script and ignores the new Modules;
            // clearCache=true rebuilds it with Checks.
            Assert.Equal(script, m_site.Get("IXNETROScripts.ajax?cacheKey=site-a&Modules=Checks"));
            Assert.Contains("IXNETRO.Checks.Twice", m_site.Get("IXNETROScripts.ajax?cacheKey=site-a&Modules=Checks&clearCache=true"));

            // Without a cacheKey, no script is built and the error is reported in a header.
            var noKey = Send(HttpMethod.Get, "IXNETROScripts.ajax?Modules=Calc");
            Assert.NotNull(Header(noKey, "IXNETRO.LD.ERROR_DESC"));
        }

        [Fact]
        public void ServesTheScriptOnlyForPermittedKeysUpToTheLimit()
        {
            // strict/web.config permits the keys shop, blog and news, two of them for one script.
            const string query = "strict/IXNETROScripts.ajax?Modules=Checks&Methods=Twice&cacheKey=";
            // The unlisted key is refused. shop and blog fill the two-script limit, so news is
            // refused. shop still answers because its script already exists.
            Assert.StartsWith("IXNETRO Error:The cacheKey : other not exist in PermittedCacheKeyList.", m_site.Get(query + "other"));
            Assert.Contains("IXNETRO.Checks.Twice", m_site.Get(query + "shop"));
            Assert.Contains("IXNETRO.Checks.Twice", m_site.Get(query + "blog"));
            Assert.StartsWith("IXNETRO Error:MaxScriptKeyCacheForHash limit was reached for cachekey : news", m_site.Get(query + "news"));
            Assert.Contains("IXNETRO.Checks.Twice", m_site.Get(query + "shop"));
        }

        // Runs a page's proxies in jsdom against the real jQuery (proxies.js) and reads what they did.
        private JObject RunPage(string pathAndQuery)
        {
            // Node gets the script path and the page URL as quoted arguments and prints its
            // findings as JSON on stdout. If it prints anything other than JSON, Parse throws.
            var info = new ProcessStartInfo("node", "\"" + m_site.TestsFolder + "/proxies.js\" \"" + m_site.BaseUrl + pathAndQuery + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var node = Process.Start(info))
            {
                var output = node.StandardOutput.ReadToEnd();
                node.WaitForExit();
                return JObject.Parse(output);
            }
        }

        [Fact]
        public void PageProxiesCallTheHandlerByGetPostJsonPAndForm()
        {
            // The proxies call the page's folder, whatever its query string holds.
            var page = RunPage("Default.aspx?from=it's/home");
            // The three results come from calls that the proxies made by different request styles.
            Assert.Equal(new[] { "5", "Ann: 3.5", "Hello, Bob" }, new[] { (string)page["sum"], (string)page["total"], (string)page["hello"] });
            // The query value is not echoed into the page markup.
            Assert.DoesNotContain("it's", m_site.Get("Default.aspx?from=it's/home"));

            // The serializer behind object parameters writes JSON that the handler reads.
            var source = JObject.Parse((string)page["source"]);
            // A quote and a newline survive the round trip. Null members stay JSON null, even
            // inside a list.
            Assert.Equal("say \"hi\"\n", (string)source["Text"]);
            Assert.Equal(JTokenType.Null, source["Empty"].Type);
            Assert.Equal(JTokenType.Null, source["List"][1].Type);

            // jsdom does not send a submitted form: the test posts the one that Upload submitted, with a file in its file input.
            var form = page["form"];
            Assert.True((bool)form["inPage"]);
            Assert.True((bool)form["targetInPage"]);
            // The form is rebuilt from the fields it reported: each file input gets a three-byte
            // a.png, and every other field keeps its value.
            var multipart = new MultipartFormDataContent();
            foreach (var field in form["fields"])
            {
                if ((string)field["type"] == "file")
                    multipart.Add(new ByteArrayContent(new byte[] { 1, 2, 3 }), (string)field["name"], "a.png");
                else
                    multipart.Add(new StringContent((string)field["value"]), (string)field["name"]);
            }
            // The handler's answer names the file and reports its size, which proves the upload
            // reached it.
            Assert.Equal("\"Tom's photo: a.png (3 bytes)\"", m_site.Client.PostAsync((string)form["action"], multipart).Result.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void JsInServerPageRunsItsProxiesWhenRenderedFromTheCache()
        {
            const string page = "Default.aspx?UseJsInServer=true&Modules=Calc&cacheKey=proxy-page";
            // Both runs use one cacheKey, so the second page is rendered from the cache, and its
            // proxies must still work.
            Assert.Equal("5", (string)RunPage(page)["sum"]);
            Assert.Equal("5", (string)RunPage(page)["sum"]);
        }

        [Fact]
        public void PageHonoursModulesMethodsAndMinify()
        {
            // A comma separates method names; Plain carries extra pipe-separated options.
            var filtered = m_site.Get("Default.aspx?Modules=Checks&Methods=Plain|post|json,Twice");
            Assert.DoesNotContain("IXNETRO.Calc.Sum =", filtered);
            Assert.DoesNotContain("IXNETRO.Checks.Xml", filtered);
            Assert.Contains("IXNETRO.Checks.Twice = function(n,", filtered);
            // Plain's data object carries its call name and its one parameter.
            Assert.Contains("var l_ixnetro_data2Send  = {IXNETROAjaxCallName:'Plain',text:text};", filtered);

            // Minify drops the spaces around =.
            Assert.Contains("IXNETRO.Calc.Sum=function(", m_site.Get("Default.aspx?Minify=true&Modules=Calc"));
        }

        [Fact]
        public void ParsesEachParameterByItsType()
        {
            // Each argument is parsed by its parameter type. p arrives as URL-encoded JSON for a
            // Point with X = 3.
            Assert.Equal("255|-7|9000000000|1.25|0.5|2.75|z|2020-01-02|3", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Types&b=255&s=-7&l=9000000000&d=1.25&f=0.5&x=2.75&c=z&t=2020-01-02&p=%7B%22X%22%3A3%7D"));
        }

        [Fact]
        public void RefusesACallbackNameWithOtherCharacters()
        {
            // The parentheses make the callback name invalid. The body stays empty and the reason
            // goes to the ERROR_DESC header.
            var response = Send(HttpMethod.Get, "Calc.ajax?IXNETROAjaxCallName=Hello&name=Bob&IXNETROCallBackName=alert(1)");
            Assert.Equal("", response.Content.ReadAsStringAsync().Result);
            Assert.NotNull(Header(response, "IXNETRO.LD.ERROR_DESC"));
        }

        [Fact]
        public void RouteServesTheSameCall()
        {
            // The route form Calc/ajax reaches the same call as Calc.ajax.
            Assert.Equal("5", m_site.Get("Calc/ajax?IXNETROAjaxCallName=Sum&a=2&b=3"));
        }

        [Fact]
        public void CompressesMethodAndScriptAnswers()
        {
            foreach (var path in new[] { "Calc.ajax?IXNETROAjaxCallName=Sum&a=2&b=3", "IXNETROScripts.ajax?cacheKey=site-gzip&Modules=Calc" })
            {
                // The Client does not decompress, so the body stays gzip bytes and can be compared
                // after manual unzipping.
                var response = Send(HttpMethod.Get, path, null, "gzip");
                Assert.Equal("gzip", response.Content.Headers.ContentEncoding.Single());
                using (var unzip = new StreamReader(new GZipStream(response.Content.ReadAsStreamAsync().Result, CompressionMode.Decompress)))
                    Assert.Equal(m_site.Get(path), unzip.ReadToEnd());
            }
        }
    }
}
