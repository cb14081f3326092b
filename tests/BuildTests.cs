/*
 * Checks the library's building blocks one at a time: the JSON provider's output settings and its
 * reading, the expiry of a CacheItem, the Services cache, and Parameter's reading of appSettings.
 * The cache test works on the process-wide Services.Cache. The Parameter test depends on the test
 * configuration setting MaxScriptKeyCacheForHash to 3 and leaving WebHandlers and
 * OverrideMinifyOption unset.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IXNETRO.Library.BLL;
using IXNETRO.Library.Enums;
using Ixnetro.Library.JsonNetProvider;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXNETRO.Library.Tests
{
    public class Item
    {
        public string Name { get; set; }
        public Item Next { get; set; }
        public DateTime? When { get; set; }
        public List<int> Numbers { get; set; }
    }

    public class BuildTests
    {
        [Fact]
        public void JsonProviderSerializesWithItsSettingsAndDeserializes()
        {
            var json = new JSON();
            var shared = new Item { Name = "b" };
            // With ignoreNullData true and indented false, the test expects the null When to be
            // omitted and the $id reference markers to appear.
            var text = json.Serialize(new Item { Name = "a", Next = shared, Numbers = new List<int> { 1, 2 } }, true, false);
            Assert.DoesNotContain("When", text);
            Assert.Contains("\"$id\":\"1\"", text);
            Assert.Contains("\"Numbers\":[1,2]", text);
            // With ignoreNullData false, the null property is written out.
            Assert.Contains("\"When\":null", json.Serialize(shared, false, false));
            // Dates are expected in the JavaScript constructor form rather than as ISO text.
            Assert.Contains("new Date(", json.Serialize(new Item { When = new DateTime(2020, 1, 2) }, true, false));
            Assert.Contains("\n", json.Serialize(shared, true, true));

            var typed = (Item)json.DeSerialize("{\"Name\":\"x\",\"Numbers\":[3,4]}", typeof(Item));
            Assert.Equal(new List<int> { 3, 4 }, typed.Numbers);
            Assert.Equal(new[] { 5, 6 }, json.DeSerialize<int[]>("[5,6]"));
            // A null type gives back an untyped JObject.
            Assert.Equal("y", ((JObject)json.DeSerialize("{\"Name\":\"y\"}", null))["Name"].ToString());
        }

        [Fact]
        public void CacheItemExpiresBySlidingOrAbsoluteTime()
        {
            var sliding = new CacheItem("k", 1, TimeSpan.FromMilliseconds(300));
            var absolute = new CacheItem("k", 1, TimeSpan.Zero, TimeSpan.FromMilliseconds(300));
            var both = new CacheItem("k", 1, TimeSpan.FromMilliseconds(300), TimeSpan.FromMilliseconds(1));
            // The reads at 200 ms restart the sliding windows. As a result, sliding and both are
            // still alive at 400 ms and have expired by 600 ms, 400 ms after their last read.
            // Absolute is not extended by a read and has passed its 300 ms by 400 ms. The test
            // expects both, with its 1 ms fourth argument, to follow its 300 ms sliding time. The
            // 100 ms margins make this test depend on timing.
            Thread.Sleep(200);
            Assert.Equal(1, sliding.Value);
            Assert.Equal(1, absolute.Value);
            Assert.Equal(1, both.Value);
            Thread.Sleep(200);
            Assert.False(sliding.Expired);
            Assert.True(absolute.Expired);
            Assert.False(both.Expired);
            Thread.Sleep(200);
            Assert.True(sliding.Expired);
            Assert.True(both.Expired);
        }

        [Fact]
        public void ServicesCacheIgnoresCaseReplacesAndRemoves()
        {
            Services.Cache.Add(IXNETROAjaxCacheType.AjaxHashType, "first", "Build", "Key");
            Services.Cache.Add(IXNETROAjaxCacheType.AjaxHashType, "second", "build", "KEY");
            // The keys differ only in case, so the second Add replaced "first".
            Assert.Equal("second", Services.Cache[IXNETROAjaxCacheType.AjaxHashType, "BUILD", "key"]);
            // A different cache type has its own container and does not see the entry.
            Assert.False(Services.Cache.ContainsKey(IXNETROAjaxCacheType.AjaxHashMethod, "build", "key"));
            Services.Cache.Remove(IXNETROAjaxCacheType.AjaxHashType, "Build", "Key");
            Assert.Null(Services.Cache[IXNETROAjaxCacheType.AjaxHashType, "Build", "Key"]);
        }

        [Fact]
        public void ParameterReadsSettingsAndDefaults()
        {
            // This value comes from the test project's configuration, not from the default of 0.
            Assert.Equal(3, Parameter.MaxScriptKeyCacheForHash);
            Assert.Equal("ajax", Parameter.GetAjaxExtension);
            Assert.Empty(Parameter.GetWebHandlers);
            Assert.Null(Parameter.OverrideMinifyOption);
        }
    }
}
