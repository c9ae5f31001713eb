/*
 * Unit tests of EvbeZoMobileCore that need no server. NewCore gives a core the org id "demo1", a
 * session id, "Tests" for SetURLS and the reply "w=w1", so W is "w1". DecodeBody hex-decodes "ja"
 * and XORs it again with the session id sent beside it, which undoes StringUtils.Xor, and then
 * reads the inner query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using EvbeZo.Core;
using Xunit;

namespace EvbeZo.Tests
{
    public class CoreTests
    {
        internal static EvbeZoMobileCore NewCore(string sessionID = "abc")
        {
            var core = new EvbeZoMobileCore { Config = new TDConfiguration() };
            core.SetOrgID("demo1");
            core.SetSessionID(sessionID);
            core.SetURLS("Tests");
            core.ParseConfigFromServerResponse(Encoding.UTF8.GetBytes("w=w1"));
            return core;
        }

        internal static Dictionary<string, string> Params(string query)
        {
            // Keys are kept as sent and only values are decoded. A pair with no '=' or a repeated
            // key throws, which fails the test.
            return query.Split('&').Select(p => p.Split('='))
                .ToDictionary(kv => kv[0], kv => System.Net.WebUtility.UrlDecode(kv[1]));
        }

        /// <summary>
        /// The risk body as the server reads it: "ja" undone with the session id sent beside it.
        /// </summary>
        internal static Dictionary<string, string> DecodeBody(HttpParameterMap body)
        {
            var outer = Params(body.GetUrlEncodedParamString());
            string ja = outer["ja"];
            byte[] key = Encoding.UTF8.GetBytes(outer["session_id"]);
            // Each byte takes two hex characters. Byte i uses key byte i mod the key length, so
            // with "abc" bytes 0, 3 and 6 use 'a'.
            byte[] data = Enumerable.Range(0, ja.Length / 2)
                .Select(i => (byte)(Convert.ToByte(ja.Substring(i * 2, 2), 16) ^ key[i % key.Length])).ToArray();
            return Params(Encoding.UTF8.GetString(data));
        }

        [Fact]
        public void SetOrgIDAcceptsLettersAndDigitsOnly()
        {
            var core = new EvbeZoMobileCore();
            Assert.Equal(THMStatusCode.THM_OK, core.SetOrgID("demo1"));
            // A refused id leaves the earlier "demo1" in place.
            Assert.Equal(THMStatusCode.THM_InvalidOrgID, core.SetOrgID("demo-1"));
            Assert.Equal(THMStatusCode.THM_InvalidOrgID, core.SetOrgID(""));
            Assert.Equal(THMStatusCode.THM_InvalidOrgID, core.SetOrgID(null));
            Assert.Equal("demo1", core.OrgId);
        }

        [Fact]
        public void SetSessionIDKeepsSafeCharactersAndReplacesEmptyIds()
        {
            var core = new EvbeZoMobileCore();
            core.SetSessionID("a b$c-_1");
            Assert.Equal("abc-_1", core.SessionID);
            core.SetSessionID(null);
            string first = core.SessionID;
            // When nothing is left after filtering, as with null or "$$", the id becomes a fresh
            // 32-digit hex Guid, so the two ids differ.
            core.SetSessionID("$$");
            Assert.Matches("^[0-9a-f]{32}$", first);
            Assert.Matches("^[0-9a-f]{32}$", core.SessionID);
            Assert.NotEqual(first, core.SessionID);
        }

        [Fact]
        public void ConfigurationURLEncodesEachValueInOrder()
        {
            var core = NewCore();
            core.ApiKey = "k y&=";
            Uri url = core.GetConfigurationURL();
            Assert.Equal("https://h-sdk.profiling.example/fp/mobile/conf", url.GetLeftPart(UriPartial.Path));
            Assert.StartsWith("?org_id=demo1&session_id=abc&os=", url.Query);
            // UrlEncode turns "k y&=" into "k+y%26%3D". The space becomes '+', and '&' and '=' are
            // escaped so the value cannot split the query.
            Assert.Contains("&api_key=k+y%26%3D&sdk_version=", url.Query);
        }

        [Fact]
        public void ServerConfigurationIsUsableOnlyWithW()
        {
            var core = NewCore();
            // %20 and %26 decode to ' ' and '&'. An empty w, or a reply with no '=', leaves the
            // configuration unusable.
            Assert.True(core.ParseConfigFromServerResponse(Encoding.UTF8.GetBytes("x=1&w=a%20b%26")));
            Assert.Equal("a b&", core.Config.W);
            Assert.False(core.ParseConfigFromServerResponse(Encoding.UTF8.GetBytes("x=1&w=")));
            Assert.False(core.ParseConfigFromServerResponse(Encoding.UTF8.GetBytes("error")));
        }

        [Fact]
        public void RiskBodyIsXoredWithSessionIdAndHashesOrgWithSession()
        {
            var core = NewCore();
            // The second attribute has 300 characters, more than MaxFreeTextLength, so aca1 comes
            // back cut to 255. The first attribute shows that '&', '=' and 'é' survive both
            // encodings.
            core.CustomAttributes = new List<string> { "a&b=c é", new string('x', 300) };
            string outer = core.GetRiskBodyParameterMap().GetUrlEncodedParamString();
            Assert.StartsWith("org_id=demo1&session_id=abc&ja=", outer);
            Assert.EndsWith("&h=0&m=2", outer);

            var body = DecodeBody(core.GetRiskBodyParameterMap());
            Assert.Equal("w1", body["w"]);
            Assert.Equal("e25b6e5c4cb8e1469b08a7b0c5060f4d", body["hh"]);
            Assert.Equal("a&b=c é", body["aca0"]);
            Assert.Equal(new string('x', HttpParameterMap.MaxFreeTextLength), body["aca1"]);
            Assert.Equal("http://Tests/mobile", body["lh"]);
        }

        [Fact]
        public void DNSHostNameCarriesSessionSha1AndFitsOneLabel()
        {
            var core = NewCore();
            // The middle part is the SHA-1 of "abc". A 20-character org id makes the first label
            // 20 + 1 + 40 + 4 = 65 characters, over the DNS limit of 63, and the test expects
            // null.
            Assert.Equal("demo1-a9993e364706816aba3e25717850c26c9cd0d89d-mob.d.aa.profiling.example", core.GetDNSIPHostName());
            core.SetOrgID("demo1demo1demo1demo1");
            Assert.Null(core.GetDNSIPHostName());
        }

        [Fact]
        public void FingerprintServerMustBeAPlainHostName()
        {
            var core = new EvbeZoMobileCore();
            Assert.Equal(THMStatusCode.THM_OK, core.SetFingerprintServer("localhost"));
            // A port or a path gives THM_Internal_Error and leaves the earlier host in place.
            Assert.Equal(THMStatusCode.THM_Internal_Error, core.SetFingerprintServer("localhost:8443"));
            Assert.Equal(THMStatusCode.THM_Internal_Error, core.SetFingerprintServer("localhost/fp"));
            Assert.Equal("localhost", core.GetFingerprintServer());
            Assert.Equal("https://localhost/fp/clear.png", core.GetRiskDataURL().ToString());
        }

        [Fact]
        public void CancelledStateStopsPrepareRiskTransaction()
        {
            var core = NewCore();
            core.State = new CancelState();
            core.State.Cancel();
            // Cancelled before the call, PrepareRiskTransaction must throw
            // ThreadInterruptedException instead of returning.
            Assert.Throws<ThreadInterruptedException>(() => core.PrepareRiskTransaction());
        }
    }
}
