/*
 * The web client of the licensing library. Inside namespace
 * Brimeto.AuthAPI the name WebClient resolves to this class rather than System.Net.WebClient.
 * LicensingHost is the host every URL is built on and the issuer a lease token must name. It is
 * read on each use from the environment variable BRIMETO_LICENSING_HOST, else from the registry
 * value "LicensingHost" of the "Licensing" product (HKCU\Software\Brimeto\Licensing), else
 * DefaultLicensingHost, a .example domain (RFC 2606) that never resolves, so without a setting
 * every licensing call and report fails and leases stay NoAuth.
 * ReporterModel's feedback address is built on the same host (UserStatus.BaseURL).
 * The session cookie is kept in UserStatus.Cookie (a Cookie header value, "a=1; b=2"): it is sent
 * with each request to the licensing host, and every Set-Cookie answer from that host is merged
 * back into it, under the cross-process cookie lock. That is how login and logout persist.
 */
using System;
using System.Net;
using System.Threading;

namespace Brimeto.AuthAPI
{
    public class WebClient : System.Net.WebClient
    {
        public const string LicensingHostEnvironmentVariable = "BRIMETO_LICENSING_HOST";
        public const string LicensingHostSetting = "LicensingHost";
        public const string DefaultLicensingHost = "apps.feedback.example";

        public static string LicensingHost
        {
            get
            {
                var host = Environment.GetEnvironmentVariable(LicensingHostEnvironmentVariable);
                if (string.IsNullOrWhiteSpace(host)) host = UserStatus.LicensingProduct.GetProductSetting(LicensingHostSetting);
                if (string.IsNullOrWhiteSpace(host)) host = DefaultLicensingHost;
                return host.Trim();
            }
        }

        private static bool IsLicensingHost(Uri uri)
        {
            return uri != null && string.Equals(uri.Authority, LicensingHost, StringComparison.OrdinalIgnoreCase);
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            if (request is HttpWebRequest && IsLicensingHost(address))
            {
                string cookie = WithCookieLock(() => UserStatus.Cookie);
                if (!string.IsNullOrWhiteSpace(cookie)) request.Headers[HttpRequestHeader.Cookie] = cookie;
            }
            return request;
        }

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            try
            {
                var response = base.GetWebResponse(request);
                StoreCookies(response);
                return response;
            }
            catch (WebException e)
            {
                StoreCookies(e.Response);
                throw;
            }
        }

        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
        {
            try
            {
                var response = base.GetWebResponse(request, result);
                StoreCookies(response);
                return response;
            }
            catch (WebException e)
            {
                StoreCookies(e.Response);
                throw;
            }
        }

        /// <summary>
        /// Merges the answer's Set-Cookie header into the stored cookie; an expired cookie (as a
        /// logout sends) drops out of it. Stored cookies count as set for the path "/", so an
        /// answer replaces or expires them when it names Path=/.
        /// </summary>
        private static void StoreCookies(WebResponse response)
        {
            var uri = response?.ResponseUri;
            var setCookie = response?.Headers[HttpResponseHeader.SetCookie];
            if (string.IsNullOrWhiteSpace(setCookie) || !IsLicensingHost(uri)) return;

            WithCookieLock(() =>
            {
                var container = new CookieContainer();
                var stored = UserStatus.Cookie;
                if (!string.IsNullOrWhiteSpace(stored))
                {
                    foreach (var part in stored.Split(';'))
                    {
                        int eq = part.IndexOf('=');
                        if (eq <= 0) continue;
                        container.SetCookies(uri, part.Trim() + "; Path=/");
                    }
                }
                container.SetCookies(uri, setCookie);
                var header = container.GetCookieHeader(uri);
                UserStatus.Cookie = string.IsNullOrWhiteSpace(header) ? null : header;
                return header;
            });
        }

        /// <summary>
        /// Runs f holding the cross-process cookie lock, and releases the lock afterwards. If the
        /// lock is not granted in time, f runs without it.
        /// </summary>
        internal static T WithCookieLock<T>(Func<T> f)
        {
            Mutex m = UserStatus.GetGlobalCookieLock();
            try
            {
                return f();
            }
            finally
            {
                if (m != null)
                {
                    m.ReleaseMutex();
                    m.Dispose();
                }
            }
        }
    }
}
