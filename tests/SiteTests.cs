using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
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

        private HttpResponseMessage Send(HttpMethod method, string pathAndQuery, HttpContent content = null, string acceptEncoding = null)
        {
            var request = new HttpRequestMessage(method, m_site.BaseUrl + pathAndQuery) { Content = content };
            if (acceptEncoding != null)
                request.Headers.Add("Accept-Encoding", acceptEncoding);
            return m_site.Client.SendAsync(request).Result;
        }

        private string Post(string pathAndQuery, params string[] fields)
        {
            var form = new List<KeyValuePair<string, string>>();
            for (var i = 0; i < fields.Length; i += 2)
                form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
            return Send(HttpMethod.Post, pathAndQuery, new FormUrlEncodedContent(form)).Content.ReadAsStringAsync().Result;
        }

        private static string Header(HttpResponseMessage response, string name)
        {
            IEnumerable<string> values;
            return response.Headers.TryGetValues(name, out values) ? values.First() : null;
        }

        [Fact]
        public void GetCallAnswersJson()
        {
            Assert.Equal("5", m_site.Get("Calc.ajax?IXNETROAjaxCallName=Sum&a=2&b=3"));
        }

        [Fact]
        public void PostFormAndMultipartBindTheirParameters()
        {
            Assert.Equal("\"Ann: 3.5\"", Post("Calc.ajax", "IXNETROAjaxCallName", "Total", "order", "{\"Customer\":\"Ann\",\"Prices\":[1.5,2]}"));

            var multipart = new MultipartFormDataContent();
            multipart.Add(new StringContent("Upload"), "IXNETROAjaxCallName");
            multipart.Add(new StringContent("photo"), "note");
            multipart.Add(new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", "a.png");
            Assert.Equal("\"photo: a.png (3 bytes)\"", Send(HttpMethod.Post, "Calc.ajax", multipart).Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void AnswersJsonPTextAndXml()
        {
            Assert.Equal("/**/IXNETRO.Calc.HelloRetCall(\"Hello, Bob\")", m_site.Get("Calc.ajax?IXNETROAjaxCallName=Hello&name=Bob&IXNETROCallBackName=IXNETRO.Calc.HelloRetCall"));
            Assert.Equal("a b", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Plain&text=a%20b"));
            Assert.Contains("<Point xmlns:IXNETRO=\"http://www.vendor.example\"><X>7</X></Point>", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Xml&x=7"));
        }

        [Fact]
        public void ReachesVirtualNamesAndBlankWebNamesTwice()
        {
            Assert.Equal("8", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Twice&n=4"));
            Assert.StartsWith("[fallback handler", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Double&n=4"));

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
            Assert.Equal("\"Unauthorized\"", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Secret"));
            Assert.Equal("\"secret\"", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Secret&user=ann"));
            Assert.Equal("\"Not allowed\"", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Admin&role=guest"));
            Assert.Equal("\"admin\"", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Admin&role=admin"));
        }

        [Fact]
        public void CacheResultAnswersEqualArgumentsFromTheCacheAfterTheGates()
        {
            var first = m_site.Get("Checks.ajax?IXNETROAjaxCallName=Counted&n=1&user=ann&role=admin");
            Assert.Equal(first, m_site.Get("Checks.ajax?IXNETROAjaxCallName=Counted&n=1&user=ann&role=admin"));
            Assert.StartsWith("\"2 after ", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Counted&n=2&user=ann&role=admin"));
            Assert.NotEqual(first, m_site.Get("Checks.ajax?IXNETROAjaxCallName=Counted&n=2&user=ann&role=admin").Replace("2 after", "1 after"));

            // Hierarchy order: Authorization, then Permission, then the cache.
            Assert.Equal("\"Unauthorized\"", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Counted&n=1&role=guest"));
            Assert.Equal("\"Not allowed\"", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Counted&n=1&user=ann&role=guest"));
        }

        [Fact]
        public void UnknownCallsFallThroughToTheConfiguredHandlers()
        {
            var response = Send(HttpMethod.Get, "Calc.ajax?IXNETROAjaxCallName=Nope");
            Assert.Equal("[fallback handler: /Calc.ajax][fallback handler: /Calc.ajax]", response.Content.ReadAsStringAsync().Result);
            Assert.NotNull(Header(response, "IXNETRO.LD.Not_Found"));
            Assert.NotNull(Header(response, "IXNETRO.LD.AnotherWebHandler_FallbackHandlerFactory"));
            Assert.Equal("[fallback handler: /Other.ajax][fallback handler: /Other.ajax]", m_site.Get("Other.ajax"));

            // strict/web.config names no handlers.
            Assert.Equal("IXNETRO Error: Not found this method!\n", m_site.Get("strict/Calc.ajax?IXNETROAjaxCallName=Nope"));
            var failed = Send(HttpMethod.Get, "strict/Calc.ajax?IXNETROAjaxCallName=Sum&a=x&b=1");
            Assert.Equal("IXNETRO Error: Input string was not in a correct format.", Header(failed, "IXNETRO.LD.ERROR_DESC"));
        }

        [Fact]
        public void ServesTheScriptAndRebuildsItOnClearCache()
        {
            var script = m_site.Get("IXNETROScripts.ajax?cacheKey=site-a&Modules=Calc&Methods=Sum");
            Assert.Contains("IXNETRO.Calc.Sum = function(a,b,l_ixnetro_callback)", script);
            Assert.DoesNotContain("IXNETRO.Calc.Total", script);
            Assert.Contains("IXNETRO.Calc.Total=function(", m_site.Get("IXNETROScripts_min.ajax?cacheKey=site-b&Modules=Calc"));

            Assert.Equal(script, m_site.Get("IXNETROScripts.ajax?cacheKey=site-a&Modules=Checks"));
            Assert.Contains("IXNETRO.Checks.Twice", m_site.Get("IXNETROScripts.ajax?cacheKey=site-a&Modules=Checks&clearCache=true"));

            var noKey = Send(HttpMethod.Get, "IXNETROScripts.ajax?Modules=Calc");
            Assert.NotNull(Header(noKey, "IXNETRO.LD.ERROR_DESC"));
        }

        [Fact]
        public void ServesTheScriptOnlyForPermittedKeysUpToTheLimit()
        {
            // strict/web.config permits the keys shop, blog and news, two of them for one script.
            const string query = "strict/IXNETROScripts.ajax?Modules=Checks&Methods=Twice&cacheKey=";
            Assert.StartsWith("IXNETRO Error:The cacheKey : other not exist in PermittedCacheKeyList.", m_site.Get(query + "other"));
            Assert.Contains("IXNETRO.Checks.Twice", m_site.Get(query + "shop"));
            Assert.Contains("IXNETRO.Checks.Twice", m_site.Get(query + "blog"));
            Assert.StartsWith("IXNETRO Error:MaxScriptKeyCacheForHash limit was reached for cachekey : news", m_site.Get(query + "news"));
            Assert.Contains("IXNETRO.Checks.Twice", m_site.Get(query + "shop"));
        }

        [Fact]
        public void PageProxiesCallTheHandler()
        {
            var page = m_site.Get("Default.aspx");
            Assert.Contains("src='http://ajax.googleapis.com/ajax/libs/jquery/1.4.2/jquery.min.js'", page);
            Assert.Contains("IXNETRO.Calc.Upload = function(fileId,note,l_ixnetro_callback)", page);
            Assert.Contains("enctype='multipart/form-data'", page);

            // The page's scripts run in node against a jQuery that records the requests they make.
            var scripts = string.Join("\n", Regex.Matches(page, @"<script type= 'text/javascript' language='javascript' >(.*?)</script>|<script type=""text/javascript"">(.*?)</script>", RegexOptions.Singleline)
                .Cast<Match>().Select(m => m.Groups[1].Value + m.Groups[2].Value));
            var harness = "var calls = [];\n"
                + "var jQuery = function() { var o = { attr: function(k, v) { calls.push(['get', v]); return o; }, end: function() { return o; }, appendTo: function() { return o; }, remove: function() { return o; } }; return o; };\n"
                + "jQuery.ajaxSetup = function() {};\n"
                + "jQuery.get = function(url) { calls.push(['get', url]); };\n"
                + "jQuery.post = function(url, data) { calls.push(['post', url, data]); };\n"
                + "var document = { getElementById: function() { return {}; } };\n"
                + scripts + "\nconsole.log(JSON.stringify(calls));";
            var file = Path.GetTempFileName();
            File.WriteAllText(file, harness);
            var node = Process.Start(new ProcessStartInfo("node", file) { UseShellExecute = false, RedirectStandardOutput = true });
            var calls = JArray.Parse(node.StandardOutput.ReadToEnd());
            node.WaitForExit();

            var answers = calls.Select(call => (string)call[0] == "get"
                ? m_site.Client.GetStringAsync((string)call[1]).Result
                : Post(((string)call[1]).Substring(m_site.BaseUrl.Length), ((JObject)call[2]).Properties().SelectMany(p => new[] { p.Name, (string)p.Value }).ToArray()));
            Assert.Equal(new[] { "5", "\"Ann: 3.5\"", "/**/IXNETRO.Calc.HelloRetCall(\"Hello, Bob\")" }, answers.ToArray());
        }

        [Fact]
        public void PageHonoursModulesMethodsMinifyAndJsInServer()
        {
            var filtered = m_site.Get("Default.aspx?Modules=Checks&Methods=Plain|post|json,Twice");
            Assert.DoesNotContain("IXNETRO.Calc.Sum =", filtered);
            Assert.DoesNotContain("IXNETRO.Checks.Xml", filtered);
            Assert.Contains("IXNETRO.Checks.Twice = function(n,", filtered);
            Assert.Contains("var l_ixnetro_data2Send  = {IXNETROAjaxCallName:'Plain',text:text};", filtered);

            Assert.Contains("IXNETRO.Calc.Sum=function(", m_site.Get("Default.aspx?Minify=true&Modules=Calc"));

            var tag = Regex.Match(m_site.Get("Default.aspx?UseJsInServer=true&Modules=Calc&cacheKey=page-key"), "<script src='([^']*)'").Groups[1].Value;
            Assert.Equal("IXNETROScripts.ajax?cacheKey=page-key&Modules=Calc", tag);
            // Scripts are cached by the names they hold, so this may be the minified one.
            Assert.Contains("IXNETRO.Calc.Sum", m_site.Get(tag));
        }

        [Fact]
        public void ParsesEachParameterByItsType()
        {
            Assert.Equal("255|-7|9000000000|1.25|0.5|2.75|z|2020-01-02|3", m_site.Get("Checks.ajax?IXNETROAjaxCallName=Types&b=255&s=-7&l=9000000000&d=1.25&f=0.5&x=2.75&c=z&t=2020-01-02&p=%7B%22X%22%3A3%7D"));
        }

        [Fact]
        public void RefusesACallbackNameWithOtherCharacters()
        {
            var response = Send(HttpMethod.Get, "Calc.ajax?IXNETROAjaxCallName=Hello&name=Bob&IXNETROCallBackName=alert(1)");
            Assert.Equal("", response.Content.ReadAsStringAsync().Result);
            Assert.NotNull(Header(response, "IXNETRO.LD.ERROR_DESC"));
        }

        [Fact]
        public void RouteServesTheSameCall()
        {
            Assert.Equal("5", m_site.Get("Calc/ajax?IXNETROAjaxCallName=Sum&a=2&b=3"));
        }

        [Fact]
        public void CompressesMethodAndScriptAnswers()
        {
            foreach (var path in new[] { "Calc.ajax?IXNETROAjaxCallName=Sum&a=2&b=3", "IXNETROScripts.ajax?cacheKey=site-gzip&Modules=Calc" })
            {
                var response = Send(HttpMethod.Get, path, null, "gzip");
                Assert.Equal("gzip", response.Content.Headers.ContentEncoding.Single());
                using (var unzip = new StreamReader(new GZipStream(response.Content.ReadAsStreamAsync().Result, CompressionMode.Decompress)))
                    Assert.Equal(m_site.Get(path), unzip.ReadToEnd());
            }
        }
    }
}
