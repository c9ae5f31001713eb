/*
 * Profiles the local machine for a remote fingerprint server. A caller builds a Config and passes
 * it to EvbeZoMobile.Init, which validates the org id and server name into a fresh
 * EvbeZoMobileCore. DoProfile then runs Run on a background thread and reports the final status
 * through the config's callback. Run fetches a configuration, has the core gather time zone,
 * screen, disk, WiFi, font, BIOS and hashed machine identifiers, optionally does a DNS lookup and
 * a TLS proxy check, and posts the encoded parameter map. Cancel flips the run's CancelState,
 * which the core polls between gathering steps and turns into a THM_Cancelled result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using EvbeZo.Core;
using EvbeZo.Core.Logging;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Windows.Forms;

namespace EvbeZo
{

    /// <summary>
    /// Holds the caller's settings for Init. The setters are public but the getters internal, so
    /// code outside this assembly can write these values but not read them back. Options is a bit
    /// set built from the BaseConfig flags.
    /// </summary>
    public class Config : EvbeZo.Core.BaseConfig
    {

        public string FPServer { internal get; set; }
        public string OrgID { internal get; set; }
        public int Timeout { internal get; set; }
        public ulong Options { internal get; set; }
        public string ApiKey { internal get; set; }

        public CallBack CallBack { get; set; }

        /// <summary>
        /// The defaults are the built-in server name, a 10-second timeout (turned into 10000 ms by
        /// Run), no API key, every flag in THM_OPTION_ALL and no callback. orgID has no default,
        /// and Init rejects one that fails validation.
        /// </summary>
        public Config(string orgID, string fingerprintServer = "h-sdk.profiling.example", int timeout = 10, string apiKey = null, ulong options = THM_OPTION_ALL, CallBack callBack = null)
        {
            this.FPServer = fingerprintServer;
            this.OrgID = orgID;
            this.Timeout = timeout;
            this.Options = options;
            this.ApiKey = apiKey;
            this.CallBack = callBack;
        }
    }

    /// <summary>
    /// Profiles the device against the fingerprint server that a Config names.
    /// </summary>
    public class EvbeZoMobile
    {
        /// <summary>
        /// Kept from the last successful Init; DoProfile reads its CallBack and Run reads its
        /// Timeout at run time.
        /// </summary>
        private Config config;
        /// <summary>
        /// Null until Init succeeds, which is what DoProfile checks before starting a run.
        /// </summary>
        private EvbeZoMobileCore core;
        /// <summary>
        /// State of the most recent DoProfile; Cancel reaches only this run, since each DoProfile
        /// replaces it.
        /// </summary>
        private CancelState state;

        /// <summary>
        /// Applies the config; returns the first failing status, and DoProfile refuses to run
        /// until a call succeeds.
        /// </summary>
        public THMStatusCode Init(Config config)
        {
            // The new core is filled in fully before being stored, so a failing Init leaves any
            // earlier config and core in place. The org id is checked first and the server name
            // only when that passes, so a bad org id is reported as THM_InvalidOrgID even if the
            // server name is also bad.
            var newCore = new EvbeZoMobileCore();
            THMStatusCode status = newCore.SetOrgID(config.OrgID);
            if (status == THMStatusCode.THM_OK)
            {
                status = newCore.SetFingerprintServer(config.FPServer);
            }
            if (status != THMStatusCode.THM_OK)
            {
                return status;
            }
            newCore.ApiKey = config.ApiKey;
            newCore.ProgrammaticallySetOptions = config.Options;
            // Only bits 1 through 15 pass the mask, since THM_OPTION_VALID_DYNAMIC sets exactly
            // those. For example, options 65 (bit 0 plus THM_OPTION_TCP_FP) leaves 64 here. The
            // unmasked value stays in ProgrammaticallySetOptions and is reported as "opts" next to
            // this "dyOpt".
            newCore.Options = config.Options & BaseConfig.THM_OPTION_VALID_DYNAMIC;
            // GetEntryAssembly can return null when there is no managed entry point; SetURLS then
            // falls back to its default package name for the referer and profile URLs.
            Assembly app = Assembly.GetEntryAssembly();
            newCore.SetURLS(app == null ? null : app.GetName().Name);
            // ParseConfigFromServerResponse parses into this object, so it must exist before Run.
            newCore.Config = new TDConfiguration();
            this.config = config;
            core = newCore;
            return THMStatusCode.THM_OK;
        }

        /// <summary>
        /// Starts one profiling run in the background; its end is reported through Config.CallBack.
        /// </summary>
        public THMStatusCode DoProfile(string sessionID = null, List<string> customAttributes = null)
        {
            // Without a successful Init there is no core or config to run with.
            if (core == null)
            {
                return THMStatusCode.THM_Internal_Error;
            }
            // A fresh CancelState per run, so cancelling an earlier run does not carry over to
            // this one.
            state = new CancelState();
            core.State = state;
            core.SetSessionID(sessionID);
            core.CustomAttributes = customAttributes;
            // Start time for the "cpi" and "apd" intervals that are computed when the risk body is
            // built.
            core.ProfilingStartTime = DateTime.Now;
            // The session id and callback are copied into locals so the callback reports this
            // run's values even if another DoProfile or Init changes them while the thread runs.
            string session = core.SessionID;
            CallBack callBack = config.CallBack;
            // IsBackground lets the process exit without waiting for an unfinished run. The method
            // returns THM_OK as soon as the thread starts, and the real outcome arrives only
            // through the callback.
            new Thread(() =>
            {
                THMStatusCode status = Run();
                if (callBack != null)
                {
                    callBack(session, status);
                }
            }) { IsBackground = true }.Start();
            return THMStatusCode.THM_OK;
        }

        /// <summary>
        /// Does nothing before the first DoProfile. Cancellation only takes effect at the core's
        /// checkForInterrupt points, so a network call already in progress runs to its own timeout.
        /// </summary>
        public void Cancel()
        {
            if (state != null)
            {
                state.Cancel();
            }
        }

        /// <summary>
        /// The steps run in a fixed order: configuration fetch, data gathering, optional DNS
        /// lookup, optional TLS proxy check, then the risk data post. Any exception ends the run
        /// and is mapped to a status: cancellation to THM_Cancelled, an HTTP error status to
        /// THM_Internal_Error, network and TLS failures to THM_Connection_Error, and anything else
        /// is logged and becomes THM_Internal_Error.
        /// </summary>
        private THMStatusCode Run()
        {
            // Config.Timeout is in seconds; 10 becomes 10000 ms, used for the HTTP, connect and
            // socket timeouts.
            int timeout = config.Timeout * 1000;
            try
            {
                var headers = core.GetConfigurationHTTPHeaders("EvbeZoMobile/" + core.Version);
                // The parsed configuration must be usable, or the run stops before any device data
                // is gathered or sent.
                if (!core.ParseConfigFromServerResponse(Send(core.GetConfigurationURL(), headers, null, timeout)))
                {
                    return THMStatusCode.THM_Configuration_Error;
                }
                core.PrepareRiskTransaction();
                // Null when the combined host label would be too long, in which case the lookup
                // below is skipped.
                string host = core.GetDNSIPHostName();
                if ((core.Options & BaseConfig.THM_OPTION_DNS) != 0 && host != null)
                {
                    try
                    {
                        // Only the query itself matters here; the returned addresses are
                        // discarded, and a failed resolution does not end the run.
                        Dns.GetHostAddresses(host);
                    }
                    catch (SocketException)
                    {
                    }
                }
                if ((core.Options & BaseConfig.THM_OPTION_TCP_FP) != 0)
                {
                    SendProxyCheck(timeout);
                }
                byte[] body = Encoding.UTF8.GetBytes(core.GetRiskBodyParameterMap().GetUrlEncodedParamString());
                // The body of the risk data answer is not inspected; reaching here without an
                // exception counts as success.
                Send(core.GetRiskDataURL(), core.GetRiskDataHTTPHeaders(), body, timeout);
                return THMStatusCode.THM_OK;
            }
            catch (ThreadInterruptedException)
            {
                return THMStatusCode.THM_Cancelled;
            }
            catch (WebException e)
            {
                // GetResponse throws a WebException with ProtocolError for an HTTP error status,
                // which is reported as an internal error. Timeouts and connection failures,
                // including the timeout thrown by SendProxyCheck, carry other statuses and become
                // connection errors.
                return e.Status == WebExceptionStatus.ProtocolError ? THMStatusCode.THM_Internal_Error : THMStatusCode.THM_Connection_Error;
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is AggregateException || e is AuthenticationException)
            {
                // AggregateException comes from waiting on ConnectAsync in SendProxyCheck when the
                // connection fails, and AuthenticationException from a failed TLS handshake.
                return THMStatusCode.THM_Connection_Error;
            }
            catch (Exception e)
            {
                // Also catches the ArgumentNullException from WebRequest.Create when a core URL
                // method returned null.
                logger.ConditionalFatal(e);
                return THMStatusCode.THM_Internal_Error;
            }
        }

        /// <summary>
        /// A GET, or a POST of body, with the core's headers; returns the answer's body.
        /// </summary>
        private static byte[] Send(Uri url, Dictionary<string, string> headers, byte[] body, int timeout)
        {
            // HttpWebRequest defaults to GET, so a null body leaves the request a GET.
            var request = (HttpWebRequest)WebRequest.Create(url);
            // Timeout covers waiting for the request stream and the response, and ReadWriteTimeout
            // covers reads and writes on those streams; both are in milliseconds.
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            foreach (var header in headers)
            {
                // User-Agent, Referer and Content-Type are restricted headers that HttpWebRequest
                // accepts only through its properties; setting them through Headers throws
                // ArgumentException.
                switch (header.Key)
                {
                    case "User-Agent": request.UserAgent = header.Value; break;
                    case "Referer": request.Referer = header.Value; break;
                    case "Content-Type": request.ContentType = header.Value; break;
                    default: request.Headers[header.Key] = header.Value; break;
                }
            }
            if (body != null)
            {
                request.Method = "POST";
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            // A non-success status makes GetResponse throw, so only a successful answer is copied,
            // and its whole body is buffered in memory.
            using (WebResponse response = request.GetResponse())
            using (var answer = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(answer);
                return answer.ToArray();
            }
        }

        /// <summary>
        /// Sends the proxy-check handle over TLS to the fingerprint server.
        /// </summary>
        private void SendProxyCheck(int timeout)
        {
            // Connects to port 443 of the validated server name. The same name is used for the TLS
            // handshake, so certificate validation checks against it.
            using (var client = new TcpClient())
            {
                // Wait returns false when the timeout passes first, which becomes a timeout
                // WebException. A connect failure instead surfaces from Wait as an
                // AggregateException.
                if (!client.ConnectAsync(core.GetFingerprintServer(), 443).Wait(timeout))
                {
                    throw new WebException("Proxy check timed out", WebExceptionStatus.Timeout);
                }
                client.SendTimeout = timeout;
                client.ReceiveTimeout = timeout;
                using (var tls = new SslStream(client.GetStream()))
                {
                    // Uses default certificate validation; a failed handshake throws
                    // AuthenticationException, which Run reports as a connection error.
                    tls.AuthenticateAsClient(core.GetFingerprintServer());
                    byte[] handle = core.GetProxyCheckBody();
                    // Only writes; no answer is read before the stream and client are closed.
                    tls.Write(handle, 0, handle.Length);
                }
            }
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();
    }
}

namespace  EvbeZo.Core
{

    /// <summary>
    /// Option flags, one bit each, combined into Config.Options and tested with bitwise AND. No
    /// flag uses bit 0. THM_OPTION_ALL leaves out THM_OPTION_GATHER_URLS and
    /// THM_OPTION_ALTERNATE_ID, while THM_OPTION_VALID_DYNAMIC holds all of bits 1 to 15 and serves
    /// as the mask Init applies.
    /// </summary>
    public class BaseConfig
    {
        internal const int THM_OPTION_BROWSER_STRING = (1 << 1);
        internal const int THM_OPTION_MIME_TYPES = (1 << 2);
        internal const int THM_OPTION_TIME_ZONE = (1 << 3);
        internal const int THM_OPTION_SCREEN_DIM = (1 << 4);
        internal const int THM_OPTION_BROWSER_PLUGINS = (1 << 5);
        /// <summary>
        /// A composite of three single flags, not a separate bit.
        /// </summary>
        internal const int THM_OPTION_WEBVIEW = THM_OPTION_BROWSER_STRING | THM_OPTION_MIME_TYPES | THM_OPTION_BROWSER_PLUGINS;
        internal const int THM_OPTION_TCP_FP = (1 << 6);
        internal const int THM_OPTION_TCP_TARPIT = (1 << 7);
        internal const int THM_OPTION_GATHER_URLS = (1 << 8);
        internal const int THM_OPTION_ALTERNATE_ID = (1 << 9);
        internal const int THM_OPTION_DNS = (1 << 10);
        internal const int THM_OPTION_SELF_HASH = (1 << 11);
        internal const int THM_OPTION_INSTALLED_HASH = (1 << 12);
        internal const int THM_OPTION_RUNNING_HASH = (1 << 13);
        internal const int THM_OPTION_CHECK_URLS = (1 << 14);
        internal const int THM_OPTION_WIFI_INFO = (1 << 15);
        internal const int THM_OPTION_ALL_HASH = THM_OPTION_INSTALLED_HASH | THM_OPTION_RUNNING_HASH;
        public const int THM_OPTION_ALL = THM_OPTION_BROWSER_STRING | THM_OPTION_MIME_TYPES | THM_OPTION_TIME_ZONE | THM_OPTION_SCREEN_DIM | THM_OPTION_BROWSER_PLUGINS | THM_OPTION_TCP_FP | THM_OPTION_TCP_TARPIT | THM_OPTION_DNS | THM_OPTION_SELF_HASH | THM_OPTION_INSTALLED_HASH | THM_OPTION_RUNNING_HASH | THM_OPTION_CHECK_URLS | THM_OPTION_WIFI_INFO;
        internal const int THM_OPTION_VALID_DYNAMIC = THM_OPTION_BROWSER_STRING | THM_OPTION_MIME_TYPES | THM_OPTION_TIME_ZONE | THM_OPTION_SCREEN_DIM | THM_OPTION_BROWSER_PLUGINS | THM_OPTION_TCP_FP | THM_OPTION_TCP_TARPIT | THM_OPTION_GATHER_URLS | THM_OPTION_ALTERNATE_ID | THM_OPTION_DNS | THM_OPTION_SELF_HASH | THM_OPTION_INSTALLED_HASH | THM_OPTION_RUNNING_HASH | THM_OPTION_CHECK_URLS | THM_OPTION_WIFI_INFO;
    }
}

namespace  EvbeZo.Core{
    /// <summary>
    /// Holds the state created by one Init: the validated org id and server, session id, options,
    /// and the device values PrepareRiskTransaction gathers. EvbeZoMobile calls its setters from
    /// Init. Each run then uses, in order, the configuration URL and headers, response parsing,
    /// data gathering, and finally the risk URL, headers and body.
    /// </summary>
    internal class EvbeZoMobileCore ///runs the main SDK logic
    {
        internal TDConfiguration Config { get; set; }
        internal string SessionID { get; private set; }
        internal string ApiKey { get; set; }

        internal string Version { get; private set; }
        internal string Source { get; private set; }
        internal ulong Options { get; set; }
        /// <summary>
        /// The options as the caller gave them, before masking; reported as "opts".
        /// </summary>
        internal ulong ProgrammaticallySetOptions { get; set; }
        /// <summary>
        /// Polled by checkForInterrupt; when null, the run cannot be cancelled.
        /// </summary>
        internal CancelState State { get; set; }

        private String Cookie;
        private string RefererURL;
        internal String OrgId { get; private set; }
        internal List<String> CustomAttributes { get; set; }

        private string UserAgent;
        private String SSID;
        private String BSSID;
        private int RSSI;
        private string NetworkType;
        private ulong BootTime;
        private string Language;
        private string Locale;
        private long FreeSpace;
        private long TotalSpace;
        private long GMTOffset;
        private long DSTDiff;
        private double ScreenWidth;
        private double ScreenHeight;
        private string DeviceFingerprint;
        private string DeviceState;
        private string SelfHash;
        private string HTML5Cookie;
        private string AppVersionName;
        private string BrowserStringFromJS;
        private string FlashCookie;
        private string FontCount;
        private string FontHash;
        private string DeviceName;
        private string MimeTypes;
        private long MimeTypesCount;

        /// <summary>
        /// Set by SetURLS and sent as "lh" in the risk body.
        /// </summary>
        private string ProfileURL;
        /// <summary>
        /// Profiling information for performance analysis.
        /// Counts cycles/invocations.
        /// </summary>
        private UInt64 ProfilesSinceInit = 0;

        /// <summary>
        /// Total PrepareRiskTransaction interval.
        /// </summary>
        private long PrepareRiskTransactionInterval = 0;

        /// <summary>
        /// Wall clock time of ProfileX call start (location checkin, device state).
        /// Used for subsequent performance analysis profiling.
        /// </summary>
        internal DateTime ProfilingStartTime { get; set; }

        /// <summary>
        /// Log of last profiling interval.
        /// </summary>
        internal int LastProfilingInterval { get; set; }

        private string Manufacturer { get; set; }
        private string Brand { get; set; }
        private string Model { get; set; }

        /// <summary>
        /// The server starts at the built-in default, so the core has a usable host even before
        /// SetFingerprintServer runs.
        /// </summary>
        internal EvbeZoMobileCore()
        {

            m_fp_server = s_defaultFingerprintServer;
            Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // An exact match of this one assembly version string is reported as "development"
            // instead of the number.
            if (String.Compare(Version, "1.0.0.9999") == 0)
            {
                Version = "development";
            }
        }

        /// <summary>
        /// Throws ThreadInterruptedException rather than returning a flag. A cancel therefore
        /// unwinds straight out of PrepareRiskTransaction to Run's catch, which reports
        /// THM_Cancelled.
        /// </summary>
        private void checkForInterrupt()
        {
            if (State != null)
            {
                if (State.IsCancelled())
                {
                    throw new System.Threading.ThreadInterruptedException();
                }
            }
        }

        internal String GetFingerprintServer()
        {
            return m_fp_server;
        }

        internal bool
        SetURLS(string packageName)
        {
            if (String.IsNullOrEmpty(packageName))
            {
                packageName = "EvbeZoMobileSDK";
            }
            RefererURL = "http://" + packageName;
            ProfileURL = "http://" + packageName + "/mobile";
            return true;
        }

        /// <summary>
        /// Accepts only a bare host name. Null falls back to the default, anything with a slash is
        /// rejected, and the name must come back unchanged as the Host of an https URL. For
        /// example, "host:8080" parses, but its Host is "host", so it fails; a name with uppercase
        /// letters also fails because Uri lowercases the host. On failure m_fp_server keeps its
        /// earlier value.
        /// </summary>
        internal THMStatusCode SetFingerprintServer(string fp_server)
        {
            if (fp_server == null)
            {
                fp_server = s_defaultFingerprintServer;
            }

            /// .NET likes to create a UriBuilder and check the format, but we want to avoid the exceptions 
            /// so let's do some manual error checking, instead.
            if (fp_server.Contains("/"))
            {
                return THMStatusCode.THM_Internal_Error;
            }

            String constructedURL = "https://" + fp_server;
            Uri parsedURL = null;
            if (!Uri.TryCreate(constructedURL, UriKind.Absolute, out parsedURL))
            {
                return THMStatusCode.THM_Internal_Error;
            }
            if (parsedURL.Host != fp_server)
            {
                return THMStatusCode.THM_Internal_Error;
            }
            if (parsedURL.Scheme != Uri.UriSchemeHttps)
            {
                return THMStatusCode.THM_Internal_Error;
            }

            m_fp_server = fp_server;
            return THMStatusCode.THM_OK;
        }


        /// <summary>
        /// On an invalid id, OrgId keeps its previous value and the error is logged.
        /// </summary>
        internal THMStatusCode SetOrgID(string orgID)
        {
            if (!StringUtils.validateOrgId(orgID))
            {
                logger.Error("Invalid org id");
                return THMStatusCode.THM_InvalidOrgID;
            }
            OrgId = orgID;
            return THMStatusCode.THM_OK;
        }

        internal void SetSessionID(string sessionID)
        {
            // The stored id is the sanitized form. That form is what DoProfile passes to the
            // callback and what goes into URLs, hashes and the proxy-check body.
            SessionID = StringUtils.sanitizeSessionID(sessionID);
        }

        internal Uri GetConfigurationURL()
        {
            var configParams = new HttpParameterMap();

            configParams.Add("org_id", OrgId);
            configParams.Add("session_id", SessionID);
			configParams.Add("os", InfoGatherer.GetConfOS());
			configParams.Add("osVersion", InfoGatherer.GetOSVersion());
            configParams.Add("api_key", ApiKey != null ? ApiKey : "");		
			configParams.Add("sdk_version", Version);

            try
            {
                UriBuilder b = new UriBuilder("https://", m_fp_server, 443, "/fp/mobile/conf",
                                                  "?" + configParams.GetUrlEncodedParamString());
                return b.Uri;
            }
            catch (ArgumentOutOfRangeException e)
            {
                logger.ConditionalFatal(e);
            }
            catch (ArgumentException e)
            {
                logger.ConditionalFatal(e);
            }

            return null;
        }
	
        /// <summary>
        /// UserAgent is replaced only by a non-empty agent, so an empty argument keeps the earlier
        /// one. BrowserStringFromJS always takes the argument and is later sent as "lq".
        /// </summary>
        internal Dictionary<string, string> GetConfigurationHTTPHeaders(String userAgent)
        {
            if (!String.IsNullOrEmpty(userAgent))
            {
                UserAgent = userAgent;
            }
            BrowserStringFromJS = userAgent;
			
            return new Dictionary<String, String>(4)
                {
                    { "User-Agent", UserAgent },
                    { "Accept-Language", InfoGatherer.GetLanguage() },
                    { "Referer", RefererURL }
                };
        }

        /// <summary>
        /// Config must already be set, which Init does. The bytes are decoded with the system
        /// default code page and parsed into Config; the result is whether Config reports itself
        /// usable.
        /// </summary>
        internal bool ParseConfigFromServerResponse(Byte[] data)
        {
            // Valid strings are pure ANSI/ASCII, so overhead very low.
            string responseString = System.Text.Encoding.Default.GetString(data);
			
            Config.ParseConfig(responseString);

            return Config.IsUsable();
        }


        /// <summary>
        /// With no Cookie value, the Cookie header is sent empty rather than omitted; otherwise it
        /// is "thx_guid=" followed by the value.
        /// </summary>
        internal Dictionary<String, String> GetRiskDataHTTPHeaders()
        {
            return new Dictionary<String, String>(5)
                {
                    { "User-Agent", UserAgent },
                    { "Cookie", Cookie == null ? "" : "thx_guid=" + Cookie },
                    { "Accept-Encoding", "gzip, deflate" },
                    { "Referer", RefererURL},
                    { "Content-Type", "application/x-www-form-urlencoded" },
                    { "Accept-Language", InfoGatherer.GetLanguage() }
                };
        }

        /// <summary>
        /// Profiling information for performance analysis. 
        /// </summary>
        /// <returns>JSON string to be transmitted under 'atr' request parameter.
        /// When adding new entries, be wary that keys are expected to remain unchanged until FP platform is also changed.
        /// e.g. 'opts' & 'dyOpt' is still expected in documentation, and server code changed to handle. Avoid this.</returns>
        internal String GetProfileInfo(DateTime timeOfCall)
        {
            // The JSON is built by hand without escaping, and every value is numeric except the
            // fixed orientation word. "cpi" is the milliseconds from ProfilingStartTime to
            // timeOfCall, for example 1500 for a call 1.5 s after DoProfile. "lpi" appears only
            // when non-zero and is cleared after each call.
            StringBuilder atr = new StringBuilder();
            atr.Append("{");
            atr.Append("\"opts\":").Append(ProgrammaticallySetOptions).Append(",");
            atr.Append("\"dyOpt\":").Append(Options).Append(",");
            atr.Append("\"psi\":").Append(ProfilesSinceInit).Append(",");
            atr.Append("\"pr\":").Append(PrepareRiskTransactionInterval).Append(",");
            var currentProfilingInterval = (int) timeOfCall.Subtract(ProfilingStartTime).TotalMilliseconds;
            atr.Append("\"cpi\":").Append(currentProfilingInterval.ToString()).Append(",");	
            if (LastProfilingInterval != 0) 
            {
                atr.Append("\"lpi\":").Append(LastProfilingInterval.ToString()).Append(",");
            }
           
            // Equal sides count as landscape, so when screen dimensions were not gathered both are
            // 0 and this reports "landscape".
            atr.Append("\"ori\":\"").Append(ScreenWidth >= ScreenHeight ? "landscape" : "portrait").Append("\"");

            atr.Append("}");

            LastProfilingInterval = 0;
            return atr.ToString();
        }

        /// <summary>
        /// Builds the plain parameter map and url-encodes it, then combines that string with
        /// SessionID through StringUtils.Xor. It returns a second map holding only the org id,
        /// session id, the combined "ja" value and fixed "h" and "m" values, and only this outer
        /// map is sent. The final boolean on some Add calls is passed through to HttpParameterMap.
        /// </summary>
        internal HttpParameterMap GetRiskBodyParameterMap()
        {
            HttpParameterMap p = new HttpParameterMap();

            //Common Base Attributes
            p.Add("w", Config.W);
            p.Add("c", GMTOffset.ToString());
            p.Add("z", DSTDiff.ToString());

            // The larger side always comes first; for example, a 768 by 1024 screen gives
            // "1024x768".
            if (ScreenWidth >= ScreenHeight)
            {
                p.Add("f", ScreenWidth + "x" + ScreenHeight);
            }
            else
            {
                p.Add("f", ScreenHeight + "x" + ScreenWidth);
            }

            p.Add("lh", ProfileURL, true);
            p.Add("dr", RefererURL, true);
			
            //Mime Type - no PII
            if (MimeTypesCount > 0)
            {
                // Sent only when MIME gathering ran and found at least one type.
                p.Add("mt", MimeTypes);
                p.Add("mn", MimeTypesCount.ToString());
            }

            // MD5 of the org id and session id concatenated with no separator.
            p.Add("hh", StringUtils.MD5(OrgId + SessionID));
            p.Add("mdf", DeviceFingerprint, true);
            p.Add("mds", DeviceState, true);

            //Custom attributes
            if (CustomAttributes != null && CustomAttributes.Count > 0)
            {
                // At most five custom attributes are sent, as aca0 to aca4; the rest of the list
                // is ignored.
                int i = 0;
                foreach (String aStr in CustomAttributes)
                {
                    p.Add("aca" + (i++), aStr, true);

                    if (i >= 5)
                        break;
                }
            }

            p.Add("ah", SelfHash);
            p.Add("lq", BrowserStringFromJS);
            p.Add("ftsn"/*"fontCount"*/, FontCount);
            p.Add("fts"/*"fontList"*/, FontHash, true);
            p.Add("aov", InfoGatherer.GetOSVersion(), true);

            p.Add("al", Language, true);
            p.Add("alo", Locale, true);
            p.Add("ab", Brand + ", " + Manufacturer, true);
            p.Add("am", Model, true);
            p.Add("aos", InfoGatherer.GetOS(), true);
            // Loads OS info from config
            p.Add("cos", InfoGatherer.GetConfOS(), true);
            p.Add("anh", DeviceName, true);
            p.Add("fg", FlashCookie);
            p.Add("ls", HTML5Cookie);
            p.Add("at", "agent_sdk");
            p.Add("av", Version + (String.IsNullOrEmpty(Source) ? "" : " : " + Source));

            // A zero boot time or disk size is sent as an empty string rather than "0".
            p.Add("abt", BootTime == 0 ? "" : BootTime.ToString());
            p.Add("anv", AppVersionName);
            p.Add("afs", FreeSpace == 0 ? "" : FreeSpace.ToString());
            p.Add("ats", TotalSpace == 0 ? "" : TotalSpace.ToString());

            // The WiFi fields go out only when both names were stored, which
            // PrepareRiskTransaction does only together with a non-zero RSSI.
            if (!String.IsNullOrEmpty(BSSID) && !String.IsNullOrEmpty(SSID))
            {
                p.Add("wbs", BSSID);
                p.Add("wss", SSID);
                p.Add("wrr", RSSI.ToString());
                p.Add("wc", NetworkType);
            }
            /// PA
            var callEndTime = DateTime.Now;
            // Taken after all other fields, so "apd" and "cpi" cover the time from DoProfile to
            // the end of gathering.
            p.Add("atr", GetProfileInfo(callEndTime));
            p.Add("apd", ((int)callEndTime.Subtract(ProfilingStartTime).TotalMilliseconds).ToString());

            var urlEncodedParameterString = p.GetUrlEncodedParamString();
			
            // JA
            var ja = new HttpParameterMap();
            ja.Add("org_id", OrgId);
            ja.Add("session_id", SessionID);
            ja.Add("ja", StringUtils.Xor(urlEncodedParameterString, SessionID));
			
            ja.Add("h", "0").Add("m", "2");

            return ja;
        }

        /// <summary>
        /// A fixed path on port 443 of the validated server. Like GetConfigurationURL, it returns
        /// null after logging if UriBuilder rejects its arguments.
        /// </summary>
        internal Uri GetRiskDataURL()
        {
            try
            {
                UriBuilder b = new UriBuilder("https://", m_fp_server, 443, "/fp/clear.png");
                return b.Uri;
            }
            catch (ArgumentOutOfRangeException e)
            {
                logger.ConditionalFatal(e);
            }
            catch (ArgumentException e)
            {
                logger.ConditionalFatal(e);
            }

            return null;
        }

        /// <summary>
        /// Gathers the device values that GetRiskBodyParameterMap later sends, checking for
        /// cancellation between steps. Time zone, screen, MIME types, self hash and WiFi depend on
        /// their option bits; the rest is gathered every time. Fields from a skipped step keep
        /// whatever an earlier run on this core left.
        /// </summary>
        internal void PrepareRiskTransaction()
        {
            var t0 = Stopwatch.StartNew();
            // Counts calls since Init created this core; reported as "psi".
            ProfilesSinceInit++;

            checkForInterrupt();

            if ((Options & (BaseConfig.THM_OPTION_TIME_ZONE)) != 0 )
            {
                logger.Info("Get Timezone Info");
                // Determine timezone info. 
                TimeZoneInfo tz = TimeZoneInfo.Local;

                //Since the GMT offset could be negative, we cannot check for 0 as an error since BaseUTCOffSet can legitimately be 0
                GMTOffset = (Int32) tz.BaseUtcOffset.TotalMinutes;

                // GMTOffset is in minutes, such as -300 for UTC-5. DSTDiff takes the first
                // adjustment rule with a non-zero daylight delta, for example 60 for a one-hour
                // shift; if no rule has one, it keeps its previous value.
                if (tz.SupportsDaylightSavingTime)
                {
                    TimeZoneInfo.AdjustmentRule[] rules = tz.GetAdjustmentRules();
                    foreach (TimeZoneInfo.AdjustmentRule rule in rules)
                    {
                        if (rule.DaylightDelta.TotalMinutes != 0)
                        {
                            DSTDiff = (Int32)rule.DaylightDelta.TotalMinutes;
                            break;
                        }
                    }
                }
                else
                {
                    DSTDiff = 0;
                }
            }
            checkForInterrupt();

            if ((Options & (BaseConfig.THM_OPTION_SCREEN_DIM)) != 0)
            {
                logger.Info("Getting Screen Dimensions");
                ScreenWidth = Screen.PrimaryScreen.Bounds.Width;
                ScreenHeight = Screen.PrimaryScreen.Bounds.Height;
            }
            checkForInterrupt();

            int mime_type_count = 0;
            if ((Options & (BaseConfig.THM_OPTION_MIME_TYPES)) != 0)
            {
                logger.Info("Getting file types for mime");
                MimeTypes = InfoGatherer.GetFileType(out mime_type_count);
                MimeTypesCount = mime_type_count;
            }

            checkForInterrupt();
            // Computed once per core; later runs reuse the stored hash.
            if ((Options & (BaseConfig.THM_OPTION_SELF_HASH)) != 0 && SelfHash == null)
            {
                logger.Info("Get the self hash");
                SelfHash = InfoGatherer.GetAppHash();
            }
            checkForInterrupt();
            BootTime = InfoGatherer.GetBootTime();
            AppVersionName = InfoGatherer.GetAppNameVersion();
            checkForInterrupt();
            //Total and Free Space
			logger.Info("Getting Total and Free space");
            FreeSpace = InfoGatherer.GetFreeSpace();
            TotalSpace = InfoGatherer.GetTotalSpace();
            checkForInterrupt();
            //WiFi
            if ((Options & (BaseConfig.THM_OPTION_WIFI_INFO)) != 0)
            {
                // SSID, BSSID and RSSI are stored only together, when both names are non-empty and
                // RSSI is non-zero. The network type is stored regardless and defaults to "wired"
                // when none is reported.
                logger.Info("Getting WiFi Info");
                String ssid, bssid, networkType;
                int rssi = 0;
                InfoGatherer.GetWifiInfo(
                    out ssid, out bssid, out rssi, out networkType);
                if (!String.IsNullOrEmpty(ssid) && !String.IsNullOrEmpty(bssid) && rssi != 0)
                {
                    SSID = ssid;
                    BSSID = bssid;
                    RSSI = rssi;
                }
                if (networkType != null)
                {
                    NetworkType = networkType;
                }
                else
                {
                    NetworkType = "wired";
                }

            }
            
            checkForInterrupt();
            logger.Info("Getting Language");
            Language = InfoGatherer.GetLanguage();
            logger.Info("Getting Locale");
            Locale = InfoGatherer.GetLocale();
            checkForInterrupt();

            //Font
            int fontCount;
            logger.Info("Getting fonts");
            FontHash = InfoGatherer.GetFontListHash(out fontCount);
            FontCount = fontCount.ToString();
            checkForInterrupt();
            //BIOS info
            logger.Info("Getting Bios information");
            var biosData = BiosData.GetInfo();
            String manufacturer = "";
            String brand = "";
            String model = "";
            // Missing BIOS entries become "unknown"; the "ab" field later joins Brand and
            // Manufacturer with a comma.
            Manufacturer = biosData.TryGetValue("Manufacturer", out manufacturer) ? manufacturer : "unknown";
            Brand = biosData.TryGetValue("Product Name", out brand) ? brand : "unknown";
            Model = biosData.TryGetValue("Version", out model) ? model : "unknown";
            checkForInterrupt();
            logger.Info("Getting Device name");
            // The machine name is sent only as a SHA1 hash.
            DeviceName = StringUtils.SHA1(System.Environment.MachineName);
            DeviceFingerprint = InfoGatherer.GetDeviceFingerprint();
            DeviceState = InfoGatherer.GetDeviceState();
            checkForInterrupt();
            logger.Info("Getting ID for FLG");
            // Both identifiers are MD5 hashes of hardware values: the joined MAC addresses plus
            // the machine GUID here, and the joined BIOS values plus the hard disk id below.
            FlashCookie = StringUtils.MD5(String.Join(",", InfoGatherer.GetMacAddress().ToArray()) + InfoGatherer.GetMachineGuid());
            logger.Info("Getting ID for LSC");
            HTML5Cookie = StringUtils.MD5(String.Join(",", biosData.Values) + InfoGatherer.GetHardDiskID());

            t0.Stop();
            // Milliseconds for the whole gathering, sent as "pr"; a cancelled run throws before
            // this line and leaves the previous value.
            PrepareRiskTransactionInterval = t0.ElapsedMilliseconds;
        }

        /// <summary>
        /// The label is OrgId, a dash, the SHA1 of SessionID and "-mob". At 64 characters or more
        /// it would exceed the 63-character DNS label limit, so null is returned and Run skips the
        /// lookup. The second label is "q" for one specific server name and "d" otherwise.
        /// </summary>
        internal String GetDNSIPHostName()
        {
            string match = OrgId + "-" + StringUtils.SHA1(SessionID)+ "-mob";

            if (match.Length >= 64)
            {
                logger.Debug("Combined session id and org id are too long for host name fragment");
                return null;
            }

            string prefix = "d"; // prod is default
            if (GetFingerprintServer().Equals("qa2-h.profiling.example"))
            {
                prefix = "q";
            }
            return (match + "." + prefix + ".aa.profiling.example");
        }

        /// <summary>
        /// UTF-8 text carrying the session id, org id and the configuration's W value;
        /// SendProxyCheck writes it without framing and reads no reply.
        /// </summary>
        internal Byte[] GetProxyCheckBody()
        {
            string s = "<handle sig=FF44EE55 session_id=" + SessionID + " org_id=" + OrgId + " w=" + Config.W + " />";
            return Encoding.UTF8.GetBytes(s);
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Always either a host name that passed SetFingerprintServer or the default.
        /// </summary>
        private string m_fp_server;
        private const string s_defaultFingerprintServer = "h-sdk.profiling.example";
    }
}
