/*
 * Tracks the licence lease of one product identified by a UUID. CheckLicense downloads a lease
 * from the API, stores it as a per-UUID product setting, and falls back to the stored copy when
 * the download fails. A lease with status 200 carries a signed token, which is checked against the
 * RSA public key from SetupCommon before the client name, trial flag and capability strings are
 * read from it. SetupCommon must run before the other members, because it creates Settings, the
 * capability view and the key. The class also keeps the product's help-menu entries and reads and
 * writes the installed version and usage counters through RegistryHelper settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Threading;

using Brimeto.Utils;

using Jose;

using Newtonsoft.Json.Linq;

namespace Brimeto.AuthAPI
{
    public class LeaseManager : INotifyPropertyChanged
    {
        public string Name { get; private set; }
        public string Client { get; private set; }
        public string Uuid { get; private set; }

        public string Version { get; private set; }

        public LeaseState LeaseState { get; private set; }

        /// <summary>
        /// Stays false until the first CheckLicense completes, so WindowTitle can tell an unchecked
        /// NoAuth state from a checked one.
        /// </summary>
        public bool LicenseChecked { get; protected set; } = false;

        public NORRALINApplication Application { get; internal set; }

        public AppHelpEntry ActiveAppHelp { get; set; }
        /// <summary>
        /// This collection backs the read-only AppHelpEntries view, which is created once in
        /// SetupCommon. GenericAppHelpEntries holds the two built-in entries that
        /// ResetAppHelpEntries restores.
        /// </summary>
        public ObservableCollection<AppHelpEntry> MutableAppHelpEntries { get; private set; } = new ObservableCollection<AppHelpEntry>();
        public ReadOnlyObservableCollection<AppHelpEntry> AppHelpEntries { get; private set; }
        private List<AppHelpEntry> GenericAppHelpEntries { get; set; } = new List<AppHelpEntry>();
        /// <summary>
        /// Brings the collection back to the built-in entries, appends any custom ones and makes
        /// sure the active entry is listed, without replacing the collection instance that the
        /// read-only view wraps.
        /// </summary>
        public AppHelpEntry ResetAppHelpEntries(IEnumerable<AppHelpEntry> customAppHelpEntries = null,
                                                AppHelpEntry activeHelpEntry = null)
        {
            // ToArray snapshots the matches, so the collection can be changed inside the loop
            // without invalidating the enumeration.
            foreach (var stayed in MutableAppHelpEntries.Where(h => !GenericAppHelpEntries.Contains(h)).ToArray())
            {
                MutableAppHelpEntries.Remove(stayed);
            }
            // Re-adds built-in entries that an earlier call or an outside caller removed.
            foreach (var back in GenericAppHelpEntries.Where(h => !MutableAppHelpEntries.Contains(h)).ToArray())
            {
                MutableAppHelpEntries.Add(back);
            }
            if (customAppHelpEntries != null)
            {
                // Custom entries are appended without a duplicate check, so an entry that is
                // already present would be listed twice.
                foreach (var m in customAppHelpEntries) { MutableAppHelpEntries.Add(m); }
            }
            if ((activeHelpEntry != null) && !MutableAppHelpEntries.Contains(activeHelpEntry)) { MutableAppHelpEntries.Add(activeHelpEntry); }
            // The fallback Help entry is only returned and stored in ActiveAppHelp; it is never
            // added to the collection.
            var rv = activeHelpEntry ?? new AppHelpEntry { Icon = MaterialDesignThemes.Wpf.PackIconKind.Help, Title = View.Texts.Help };
            ActiveAppHelp = rv;
            return rv;
        }

        /// <summary>
        /// Filled from the token's capabilities claim in CheckLicense; CapabilityChecks wraps this
        /// same dictionary.
        /// </summary>
        private Dictionary<string, string> MutableCapabilityChecks { get; set; } = new Dictionary<string, string>();
        public ReadOnlyDictionary<string, string> CapabilityChecks { get; private set; }

        public string PubKeyString { get; private set; }

        /// <summary>
        /// Stays null when SetupCommon receives no key. In that case JWT.Decode in CheckLicense
        /// throws, and the lease ends as NoAuth.
        /// </summary>
        private RSACryptoServiceProvider PubKey { get; set; }

        private JObject PubKeyObject { get; set; }

        [Obsolete("WindowTitle is deprecated in lieu of newer WPF interfaces")]
        public string WindowTitle
        {
            get
            {
                if (LicenseChecked)
                {
                    // Placeholder {3} carries the trial suffix. For example, Name "Tool", Version
                    // "2.0", Client "Client" and a Trial state give "Tool v2.0 TRIAL for Client".
                    return string.Format("{0} v{1}{3} for {2}", Name, Version, Client, LeaseState == LeaseState.Trial ? " TRIAL" : "");
                }
                else
                {
                    return $"{Name} v{Version}";
                }
            }
        }
        public override string ToString()
        {
            return $"{Name} v{Version}";
        }

        /// <summary>
        /// Passes an empty version and no key, so no lease can be verified until SetupCommon runs
        /// again with a key.
        /// </summary>
        internal LeaseManager(string uuid, string name)
        {
            this.Uuid = uuid;
            SetupCommon(name, "", null);
        }

        internal void SetupCommon(string name, string version, string pubKey)
        {
            try
            {
                if (AppHelpEntries == null) AppHelpEntries = new ReadOnlyObservableCollection<AppHelpEntry>(MutableAppHelpEntries);
                // On a repeated call, clearing the list makes the ResetAppHelpEntries call below
                // drop the previous built-in entries and insert the newly built ones.
                GenericAppHelpEntries.Clear();
                {
                    AppHelpEntry h = new AppHelpEntry
                    {
                        Icon = MaterialDesignThemes.Wpf.PackIconKind.Library,
                        ToolTip = View.Texts.NeedHelpToolTip,
                        Title = View.Texts.NeedHelp,
                        Action = () =>
                        {
                            UserStatus.Status.AppNeedHelpCommand.Execute(Application);
                        }
                    };
                    GenericAppHelpEntries.Add(h);
                }
                {
                    AppHelpEntry h = new AppHelpEntry
                    {
                        Icon = MaterialDesignThemes.Wpf.PackIconKind.Bug,
                        ToolTip = View.Texts.DocsToolTip,
                        Title = View.Texts.Docs,
                        Action = () =>
                        {
                            var app = Application;
                            // The default is a relative docs path built from the API language code
                            // and Name. It is replaced by the application's "docs" URL when one is
                            // present.
                            var url = $"/{UserStatus.Status.APILangCode}/{Name}/docs/";
                            if (app?.Urls != null)
                            {
                                if (app.Urls.ContainsKey("docs")) url = app.Urls["docs"];
                            }
                            UserStatus.Status.OpenSSOUrlCommand.Execute(url);
                        }
                    };
                    GenericAppHelpEntries.Add(h);
                }
                ResetAppHelpEntries(null, null);
            }
            catch { }
            this.Name = name;
            this.Version = version;
            this.Client = "*Unregistered*";
            // Settings is keyed by Name, so the counters and InstalledVersion below belong to this
            // product name.
            this.Settings = new RegistryHelper(Name);
            this.LeaseState = LeaseState.NoAuth;
            // The wrapper shares MutableCapabilityChecks, so later clears and fills in
            // CheckLicense show through without recreating it.
            CapabilityChecks = new ReadOnlyDictionary<string, string>(MutableCapabilityChecks);
            this.PubKeyString = pubKey;
            if (this.PubKeyString != null)
            {
                // The key is expected as a JSON object with base64url fields "n" (modulus) and "e"
                // (exponent), the JWK layout of an RSA public key.
                PubKeyObject = JObject.Parse(PubKeyString);
                PubKey = new RSACryptoServiceProvider();
                PubKey.ImportParameters(new RSAParameters()
                {
                    Modulus = Base64Url.Decode((string)PubKeyObject["n"]),
                    Exponent = Base64Url.Decode((string)PubKeyObject["e"])
                });
            }
        }

        /// <summary>
        /// For example, Uuid "abc" gives "/abc/Lease".
        /// </summary>
        private string RelativeLeasePath => $"/{Uuid}/Lease";
        internal string LeaseString
        {
            get
            {
                return UserStatus.LicensingProduct.GetProductSetting(RelativeLeasePath);
            }
            private set
            {
                // Skips the storage write when the value is unchanged.
                if (LeaseString == value) return;
                UserStatus.LicensingProduct.SetProductSetting(RelativeLeasePath, value);
            }
        }
        public async Task<LeaseState> CheckLicense()
        {
            Exception _ex = null;
            LeaseState state = LeaseState.NoAuth;

            // The previous lease is kept so it can be reused when the download fails.
            var old_leaseStr = LeaseString;
            try
            {
                using (WebClient wc = new WebClient())
                {
                    // LeaseString is assigned only when the download succeeds; any exception
                    // leaves the stored lease untouched.
                    LeaseString = await wc.DownloadStringTaskAsync(AuthURL(old_leaseStr));
                }
            }
            catch (WebException wex)
            {
                _ex = wex;
                try
                {
                    // When no HTTP response arrived, response is null and StatusCode throws. The
                    // inner catch then keeps _ex as the WebException.
                    var response = wex.Response as HttpWebResponse;
                    HttpStatusCode code = response.StatusCode;
                    switch (code)
                    {
                        case HttpStatusCode.Unauthorized:
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.NotFound:
                            {
                                // Clearing both copies stops the fallback below from restoring a
                                // lease, so the state stays NoAuth.
                                old_leaseStr = null;
                                LeaseString = null;
                                _ex = null; // Don't count this like errors when we'll get a placebo...
                                break;
                            }
                        case HttpStatusCode.Conflict:
                            {
                                // The stored lease is still parsed below, and its own status sets
                                // state again.
                                state = LeaseState.Outdated;
                                break;
                            }
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }

            // Puts the previous lease back when storage reads empty while an earlier lease
            // existed.
            if ((LeaseString == null) && (old_leaseStr != null)) LeaseString = old_leaseStr;
            if (LeaseString != null)
            {
                try
                {
                    JObject lease = JObject.Parse(LeaseString);
                    // The lease's status field mirrors HTTP codes. A missing or non-numeric status
                    // throws and ends in NoAuth through the catch below.
                    switch ((int)lease["status"])
                    {
                        case 200:
                            {
                                string lease_proof = (string)lease["lease_proof"];
                                var jwtsettings = new JwtSettings();
                                // Checks the RS512 signature against PubKey and returns the
                                // payload JSON; a bad signature throws and ends as NoAuth.
                                var payload_str = JWT.Decode(lease_proof, PubKey, JwsAlgorithm.RS512, jwtsettings);
                                var payload = JObject.Parse(payload_str);
                                double now = DateHelper.CurrentTimestamp();
                                // Allows 90 minutes (5400 s) of clock skew. With now = 1,000,000,
                                // an exp of 995,000 passes because it is at least 994,600, and an
                                // iat of 1,006,000 fails because it exceeds 1,005,400.
                                bool valid = (now - 60 * 90 <= (double)payload["exp"]) &&
                                             ((double)payload["iat"] <= now + 60 * 90) &&
                                             ((double)payload["nbf"] <= now + 60 * 90) &&
                                             ((string)payload["iss"] == WebClient.LicensingHost) &&
                                             ((string)payload["aud"] == Uuid);
                                if (!valid) throw new FormatException("Invaild JWT");
                                var _product = (JObject)payload["product"];
                                var _uuid = (string)_product["uuid"];
                                if (_uuid != Uuid) throw new FormatException("Got wrong UUID");
                                var _client = (JObject)payload["client"];
                                // A missing trial claim counts as a full licence.
                                bool trial = ((payload["trial"] != null) && (bool)payload["trial"]);
                                this.Client = (string)_client["name"];

                                // Capabilities are cleared only on this path; Outdated and NoAuth
                                // results keep whatever an earlier check stored.
                                MutableCapabilityChecks.Clear();
                                try
                                {
                                    if (payload["capabilities"] != null)
                                    {
                                        // If the claim cannot convert to string pairs, ToObject
                                        // throws before the loop and the dictionary stays empty.
                                        foreach (var kp in payload["capabilities"].ToObject<Dictionary<string, string>>())
                                        {
                                            MutableCapabilityChecks[kp.Key] = kp.Value;
                                        }
                                    }
                                }
                                catch { }
                                state = trial ? LeaseState.Trial : LeaseState.Licensed;
                                break;
                            }
                        case 409:
                            {
                                state = LeaseState.Outdated;
                                break;
                            }
                        case 401:
                        case 403:
                        default:
                            {
                                state = LeaseState.NoAuth;
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    _ex = ex;
                    state = LeaseState.NoAuth;
                }
            }
            if (_ex != null)
            {
                SendException(_ex);
            }
            LeaseState = state;
            LicenseChecked = true;
            // Both change events are raised explicitly after the values are set, so listeners see
            // the final state.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LeaseState)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LicenseChecked)));
            return LeaseState;
        }

        private void SendException(Exception ex)
        {

        }

        /// <summary>
        /// For example, Uuid "abc", Version "1.2" and a stored lease give
        /// {BaseApiURL}/get_auth/abc/?v=1.2&amp;lease_proof=&lt;proof&gt;. Without a readable
        /// lease, the proof parameter is left out.
        /// </summary>
        private string AuthURL(string old_lease = null)
        {
            string v = null;
            if (!string.IsNullOrWhiteSpace(old_lease))
            {
                try
                {
                    v = string.Format("&lease_proof={0}", JObject.Parse(old_lease)["lease_proof"]);
                } catch { }
            }
            return $"{UserStatus.BaseApiURL}/get_auth/{Uuid}/?v={Version}{v ?? ""}";
        }

        public string InstalledVersion
        {
            get
            {
                // A value under the "NORRALIN"+Name key wins. The setter writes only to Settings,
                // so a non-empty value under the first key keeps overriding what is written.
                RegistryHelper legacySettings = new RegistryHelper("NORRALIN" + Name);
                string v = legacySettings.GetProductSetting("InstalledVersion");
                if (!string.IsNullOrWhiteSpace(v)) return v;
                return Settings.GetProductSetting("InstalledVersion");
            }
            set
            {
                // The comparison uses the combined getter, so a value equal to the one read from
                // the first key is not written.
                if (string.Equals(InstalledVersion, value, StringComparison.Ordinal)) return;
                Settings.SetProductSetting("InstalledVersion", value);
            }
        }

        public async Task<string> LatestVersion()
        {
            string lv = null;
            try
            {
                // Application is read again after the status update; the result is null if it is
                // still unset or if the update throws.
                if (Application == null) await UserStatus.Status.Update();
                lv = Application?.Version;
            }
            catch { }
            return lv;
        }

        private int GetCounter(string name)
        {
            var v = Settings.GetProductSetting(name);
            int num = 0;
            // A missing or non-numeric setting makes int.Parse throw, which yields 0.
            try { num = int.Parse(v); }
            catch { }
            return num;
        }

        public int LocalFilesProcessed
        {
            get
            {
                return GetCounter(nameof(LocalFilesProcessed));
            }
            set
            {
                // Writes the decimal text only when the count changes, for example
                // LocalFilesProcessed++ turning "4" into "5".
                if (LocalFilesProcessed == value) return;
                Settings.SetProductSetting(nameof(LocalFilesProcessed), value.ToString());
            }
        }

        public int LocalExecutions
        {
            get
            {
                return GetCounter(nameof(LocalExecutions));
            }
            set
            {
                if (LocalExecutions == value) return;
                Settings.SetProductSetting(nameof(LocalExecutions), value.ToString());
            }
        }

        public RegistryHelper Settings { get; private set; }

        /// <summary>
        /// Resolves to a "{Name}.bundle" folder under the roaming application-data folder's
        /// ApplicationPlugins path.
        /// </summary>
        public string BundleDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                      "Autodesk", "ApplicationPlugins", $"{Name}.bundle");

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
