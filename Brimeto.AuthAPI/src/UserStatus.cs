/*
 * Holds the signed-in user's licensing state as one shared instance, which is built at type
 * initialisation from a JSON listing cached in the registry, so data is there before any network
 * call. Update downloads a fresh listing from the API, caches the raw text in the registry and
 * parses it, and falls back to the cache when the download or parse fails. Parsing fills Person,
 * Company, uuid-keyed caches of applications and lease managers, and an ordered, filter-flagged
 * application list bound by the UI. The constructor sets the language first, because every login
 * and listing URL depends on it. Commands resolve a dialog host from the clicked control to show
 * sign-in, trial and outdated-app dialogs, open site pages through an SSO redirect, and run
 * installs or updates.
 */
using MahApps.Metro.Controls;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PropertyChanged;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace Brimeto.AuthAPI
{
    /// <summary>
    /// Fody weaves property change notification into every public property, so each assignment to
    /// IsBusy, Person, Company and the others updates bindings.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class UserStatus
    {
        /// <summary>
        /// Shared registry settings store that backs the AppListCache, DebugTLS and Cookie keys
        /// read and written below.
        /// </summary>
        internal static readonly Brimeto.Utils.RegistryHelper LicensingProduct = new Brimeto.Utils.RegistryHelper("Licensing");

        // To detect proxies to the API and warn the user
        public bool DebugTLS { get; private set; } = false;
        /// <summary>
        /// Update sets this when a WebException wraps an AuthenticationException, and clears it
        /// after a successful download.
        /// </summary>
        public bool TlsProxyDetected { get; internal set; } = false;
        /// <summary>
        /// Update sets this false, and only the registry fallback sets it true again, so true means
        /// the shown data came from the cache.
        /// </summary>
        public bool ReadFromRegistry { get; private set; } = false;

        /// <summary>
        /// Clean resets this and only Update sets it, even when Update falls back to the cache, so
        /// the startup instance reads false until the first Update ends.
        /// </summary>
        public bool HasBeenInitialised { get; private set; } = false;
        public bool IsBusy { get; private set; } = false;

        public Person Person { get; protected set; } = null;
        public Company Company { get; protected set; } = null;
        /// <summary>
        /// Backing list that only this class changes; SortedApplications wraps it read-only, so a
        /// Clear or Add here reaches bound views.
        /// </summary>
        private ObservableCollection<CMLApplication> MutableSortedApplications { get; set; } = new ObservableCollection<CMLApplication>();
        public ReadOnlyObservableCollection<CMLApplication> SortedApplications { get; private set; }

        // Mechanism to filter the list of applications to, for example, only get those related to BIM or CAD
        public ApplicationFilter ApplicationFilter { get; set; }

        /// <summary>
        /// Fody calls this by naming convention when ApplicationFilterFunction notifies, and
        /// because that getter reads ApplicationFilter, setting the filter triggers it. The null
        /// check covers calls made before the constructor has created SortedApplications.
        /// </summary>
        private void OnApplicationFilterFunctionChanged()
        {
            Predicate<object> filter = this.ApplicationFilterFunction;
            if (SortedApplications != null)
            {
                foreach (var o in MutableSortedApplications)
                {
                    o.MatchesFilter = filter(o);
                }
            }
        }

        /// <summary>
        /// A new predicate is built on each read. With filter CAD, an application whose
        /// MainCategory is "autocad" gives true and one with "revit" gives false; the comparison is
        /// case-sensitive.
        /// </summary>
        public Predicate<object> ApplicationFilterFunction
        {
            get
            {
                var f = new Predicate<object>((o) => o is CMLApplication);
                switch (this.ApplicationFilter)
                {
                    case ApplicationFilter.BIM:
                        f = new Predicate<object>((o) => o is CMLApplication app && app.MainCategory == "revit");
                        break;
                    case ApplicationFilter.CAD:
                        f = new Predicate<object>((o) => o is CMLApplication app && app.MainCategory == "autocad");
                        break;
                    case ApplicationFilter.All:
                    default:
                        break;
                }
                return f;
            }
        }

        // Language the user has selected for the API
        public string APILangCode { get; private set; } = DefaultLangCode;
        private const string DefaultLangCode = "en";

        /// <summary>
        /// Stays invariant until the constructor's UpdateLanguage call replaces it.
        /// </summary>
        public CultureInfo APICultureInfo { get; private set; } = CultureInfo.InvariantCulture;
        public XmlLanguage APIXmlLanguage { get => XmlLanguage.GetLanguage(APICultureInfo.IetfLanguageTag); }

        /// <summary>
        /// The keys are the supported API languages, and UpdateLanguage picks APILangCode only from
        /// them, so the LoginURL lookup always finds an entry.
        /// </summary>
        private static readonly Dictionary<string, string> LangToLoginUrl = new Dictionary<string, string> {
            { "ca", "/ca/inici_sessio/" },
            { "de", "/de/anmelden/" },
            { "en", "/en/sign_in/" },
            { "es", "/es/inicio_sesion/" },
        };

        /// <summary>
        /// Built from the registry cache with no network access; Update has to be called afterwards
        /// to get live data. Declared after LangToLoginUrl, which the constructor reads, since
        /// static fields are set in the order they are written.
        /// </summary>
        public static UserStatus Status { get; private set; } = InstantiateFromRegistry();

        /// <summary>
        /// Tries the keyboard input language, then the current UI culture, then the default.
        /// Example: input "de" gives "de"; input "fr" with culture "es" gives "es"; "fr" for both
        /// gives "en". If reading the input language throws, r stays empty, which none of the login
        /// keys match.
        /// </summary>
        public static string GetUserLangCode(IEnumerable<string> supportedLanguageCodes, string defaultLangCode = DefaultLangCode)
        {
            string r = "";

            try
            {
                r = System.Windows.Input.InputLanguageManager.Current.CurrentInputLanguage.TwoLetterISOLanguageName;
            }
            catch
            { }

            if (supportedLanguageCodes.Contains(r))
            {
                return r;
            }

            r = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;

            if (supportedLanguageCodes.Contains(r))
            {
                return r;
            }

            return defaultLangCode;
        }

        /// <summary>
        /// Only the user data and list are reset; both uuid caches are kept, so application and
        /// lease manager objects keep their identity across refreshes.
        /// </summary>
        private void Clean()
        {
            this.Person = null;
            this.Company = null;
            HasBeenInitialised = false;
            MutableSortedApplications.Clear();
        }

        private Dictionary<string, CMLApplication> UuidToAppCache { get; set; } = new Dictionary<string, CMLApplication>();

        /// <summary>
        /// With create false an unknown uuid gives null; repeated calls with one uuid always return
        /// the same instance.
        /// </summary>
        public CMLApplication AppFromUUID(string uuid, bool create = false)
        {
            if (create && !UuidToAppCache.ContainsKey(uuid))
            {
                CMLApplication application = new CMLApplication(uuid);
                UuidToAppCache[uuid] = application;
            }

            if (UuidToAppCache.ContainsKey(uuid))
            {
                return UuidToAppCache[uuid];
            }

            return null;
        }

        private Dictionary<string, LeaseManager> UuidToLeaseManagerCache { get; set; } = new Dictionary<string, LeaseManager>();

        /// <summary>
        /// name is used only when the manager is created; an existing manager keeps the name it was
        /// made with.
        /// </summary>
        public LeaseManager LeaseManagerFromUUID(string uuid, string name, bool create = false)
        {
            if (create && !UuidToLeaseManagerCache.ContainsKey(uuid))
            {
                LeaseManager m = new LeaseManager(uuid, name);
                UuidToLeaseManagerCache[uuid] = m;
            }

            if (UuidToLeaseManagerCache.ContainsKey(uuid))
            {
                return UuidToLeaseManagerCache[uuid];
            }

            return null;
        }

        public LeaseManager LeaseManagerFromAssembly(string name, System.Reflection.Assembly assembly, string pubKey = null, bool create = false)
        {
            GuidAttribute guid = (GuidAttribute)assembly.GetCustomAttributes(typeof(GuidAttribute), true)[0];
            System.Version v = assembly.GetName().Version;
            string version = string.Format("{0}.{1}.{2}", v.Major, v.Minor, v.Build);
            return LeaseManagerFromData(name, guid.Value, version, pubKey, create);
        }

        /// <summary>
        /// Manager and application share one uuid. It returns null when create is false and no
        /// manager exists for that uuid.
        /// </summary>
        public LeaseManager LeaseManagerFromData(string name, string uuid, string version, string pubKey = null, bool create = false)
        {
            LeaseManager lm = LeaseManagerFromUUID(uuid, name, create);
            if (lm != null)
            {
                lm.Application = AppFromUUID(uuid, create);
                lm.SetupCommon(name, version, pubKey);
                return lm;
            }
            return null;
        }

        /// <summary>
        /// If the person or company key is absent the indexer yields null and ToObject throws;
        /// Update and UpdateFromRegistry both catch that.
        /// </summary>
        private void UpdateFromJson(JObject jo)
        {
            this.Person = jo["person"].ToObject<Person>();
            // A person with neither email nor name counts as signed out, so the Person == null
            // checks elsewhere mean "not signed in".
            if (this.Person?.Email == null && this.Person?.Name == null) this.Person = null;

            this.Company = jo["company"].ToObject<Company>();
            if (this.Company?.Name == null && this.Company?.Uuid == null) this.Company = null;

            MutableSortedApplications.Clear();

            // Keyed by display name, because sorted_applications lists names; two applications
            // with one name leave only the later one here.
            Dictionary<string, CMLApplication> tempApps = new Dictionary<string, CMLApplication>();

            if (jo["applications"] != null)
            {
                // A malformed entry is dropped by the empty catch without stopping the remaining
                // entries.
                foreach (JToken child in jo["applications"].Values())
                {
                    try
                    {
                        JObject ja = (JObject)child;
                        var uuid = (string)ja["uuid"];
                        var application = AppFromUUID(uuid, true);
                        application.UpdateFromJson(ja);
                        tempApps[application.Name] = application;

                        // Each listed application gets a lease manager tied to it, so license
                        // checks work for everything in the listing.
                        LeaseManager lm = LeaseManagerFromUUID(uuid, application.Name, true);
                        lm.Application = application;
                    }
                    catch
                    {
                    }
                }
            }

            // Managers whose application is missing from this listing, for instance after signing
            // out, get their application cleaned; managers already checked re-run the check
            // against the new data.
            foreach (var lm in UuidToLeaseManagerCache.Values)
            {
                if (!tempApps.Values.Select(a => a.Uuid).Contains(lm.Uuid)) lm.Application.Clean();
                if (lm.LicenseChecked) lm.CheckLicense();
            }

            // Builds display order from the name list. Example: ["B","A","X"] with only A and B
            // parsed gives B then A. If sorted_applications is missing, the cast yields null, the
            // call throws and the list stays empty.
            try
            {
                Predicate<object> filter = this.ApplicationFilterFunction;
                var t = ((JArray)jo["sorted_applications"]).ToObject<List<string>>();
                foreach (var s in t)
                {
                    if (tempApps.ContainsKey(s))
                    {
                        var app = tempApps[s];

                        MutableSortedApplications.Add(app);
                        app.MatchesFilter = filter(app);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Empty or unparsable cache text leaves the state cleared; DebugTLS is re-read here too,
        /// since this runs at startup without Update.
        /// </summary>
        private void UpdateFromRegistry()
        {
            var cachedAppList = LicensingProduct.GetProductSetting("AppListCache");
            if (string.IsNullOrWhiteSpace(cachedAppList))
            {
                Clean();
            }
            else
            {
                try
                {
                    UpdateFromJson(JObject.Parse(cachedAppList));
                }
                catch
                {
                    Clean();
                }
            }
            this.DebugTLS = !string.IsNullOrWhiteSpace(LicensingProduct.GetProductSetting("DebugTLS"));
            ReadFromRegistry = true;
        }

        /// <summary>
        /// Clean runs first, so bindings show an empty state while the download runs.
        /// </summary>
        public async Task Update()
        {
            IsBusy = true;

            this.DebugTLS = !string.IsNullOrWhiteSpace(LicensingProduct.GetProductSetting("DebugTLS"));
            ReadFromRegistry = false;

            Clean();
            try
            {
                string result;
                using (var wc = new WebClient())
                {
                    result = await wc.DownloadStringTaskAsync(ListingURL);
                }
                TlsProxyDetected = false;
                JObject jo = JObject.Parse(result);
                // The text is cached only after JObject.Parse succeeds, so invalid JSON never
                // replaces a good cache.
                LicensingProduct.SetProductSetting("AppListCache", result);
                UpdateFromJson(jo);
            }
            catch (Exception e)
            {
                // Any failure falls back to the cache; only a TLS authentication failure inside a
                // WebException marks a proxy.
                if (e is WebException && e.InnerException != null && e.InnerException is AuthenticationException) TlsProxyDetected = true;
                UpdateFromRegistry();
            }

            // Set on both the success and fallback paths.
            HasBeenInitialised = true;
            IsBusy = false;
        }

        /// <summary>
        /// UpdateLanguage must run first because ListingURL and LoginURL read APILangCode; the
        /// read-only wrapper exists before any update fills the list.
        /// </summary>
        protected UserStatus()
        {
            UpdateLanguage();
            SortedApplications = new ReadOnlyObservableCollection<CMLApplication>(MutableSortedApplications);
            SetupCommands();
        }

        /// <summary>
        /// Also sets the culture of View.Texts, so UI strings and API requests use the same
        /// language.
        /// </summary>
        public CultureInfo UpdateLanguage()
        {
            APILangCode = GetUserLangCode(LangToLoginUrl.Keys);

            APICultureInfo = CultureInfo.GetCultureInfo(APILangCode);
            View.Texts.Culture = APICultureInfo;

            return APICultureInfo;
        }

        /// <summary>
        /// With APILangCode "de" this gives BaseApiURL + "/list_products/?lang=de".
        /// </summary>
        public string ListingURL { get => FormURL("/list_products/?lang=" + APILangCode, true); }

        public string LoginURL { get => FormURL(UserStatus.LangToLoginUrl[APILangCode]); }

        public static string BaseURL { get => "https://" + WebClient.LicensingHost; }
        public static string BaseApiURL { get => "https://" + WebClient.LicensingHost + "/api/v0.2"; }

        internal string FormURL(string absolute, bool api = false)
        {
            if (!absolute.StartsWith("/")) return absolute;
            else if (api) return string.Format("{0}{1}", BaseApiURL, absolute);
            else return string.Format("{0}{1}", BaseURL, absolute);
        }

        /// <summary>
        /// Works only when the signed-in person has an email. A missing token key turns into ""
        /// through the string concatenation, and any exception gives null; FormSSOUrl treats both
        /// as no token.
        /// </summary>
        private async Task<string> GetUserToken()
        {
            if (Person?.Email == null) return null;

            try
            {
                var sso_login_url = LoginURL + "?sso=true&json=true";
                string result;
                using (var wc = new WebClient())
                {
                    result = await wc.DownloadStringTaskAsync(sso_login_url);
                }
                JObject jo = JObject.Parse(result);

                var token = jo["token"] + "";

                return token;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the browser through the login page with a next redirect so the target opens signed
        /// in. Example: "/x/" gives LoginURL + "?next=/x/&amp;email=…&amp;token=…"; without email
        /// or token it falls back to the plain site URL.
        /// </summary>
        private async Task<string> FormSSOUrl(string absolute)
        {
            if (!absolute.StartsWith("/")) return absolute;
            var email = Person?.Email;
            var token = await GetUserToken();

            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(token)) return FormURL(absolute);

            return LoginURL + "?next=" + absolute + "&email=" + WebUtility.UrlEncode(email) + "&token=" + WebUtility.UrlEncode(token);
        }

        /// <summary>
        /// Success means only that the request did not throw; the response body is not inspected.
        /// Any exception, including from the trial URL lookup, returns false.
        /// </summary>
        internal async Task<bool> UseTrialForApp(CMLApplication app)
        {
            IsBusy = true;
            try
            {
                var url = app.Urls["trial"];
                var email = Person?.Email;
                var full_url = FormURL(url) + "?json=true&email=" + WebUtility.UrlEncode(email);
                using (var wc = new WebClient())
                {
                    var result = await wc.DownloadStringTaskAsync(full_url);
                }
                IsBusy = false;
                return true;
            }
            catch
            {
                IsBusy = false;
                return false;
            }
        }

        /// <summary>
        /// obj must be a string, since the cast throws otherwise. Relative paths go through the SSO
        /// login, and the result is handed to the shell.
        /// </summary>
        public async Task OpenUrl(object obj)
        {
            if (obj == null) return;
            string url = (string)obj;
            if (url.StartsWith("/")) url = await FormSSOUrl(url);
            Process.Start(url);
        }

        private static UserStatus InstantiateFromRegistry()
        {
            var us = new UserStatus();
            us.UpdateFromRegistry();
            return us;
        }

        /// <summary>
        /// Named mutex shared between processes guarding the registry cookie; it waits up to two
        /// seconds and returns null on timeout, which a using block accepts.
        /// AbandonedMutexException still grants ownership, so the mutex is returned in that case
        /// too.
        /// </summary>
        public static Mutex GetGlobalCookieLock()
        {
            Mutex m = new Mutex(false, "CMLAuthAPI_10a1823164e8");
            try
            {
                if (!m.WaitOne(2000))
                {
                    m.Dispose();
                    return null;
                }
            }
            catch (AbandonedMutexException)
            {
            }
            return m;
        }

        public static string Cookie
        {
            get
            {
                return LicensingProduct.GetProductSetting("Cookie");
            }
            set
            {
                // Reads the registry value first and skips the write when it is unchanged.
                if (value == UserStatus.Cookie) return;
                LicensingProduct.SetProductSetting("Cookie", value);
            }
        }

        /// <summary>
        /// Walks up the visual tree from c; a MetroWindow without a direct DialogHost child does
        /// not stop the walk. Gives null when c is not a DependencyObject or no host is found.
        /// </summary>
        public DialogHost GetDialogHost(object c)
        {
            for (var o = c as DependencyObject; o != null; o = TreeHelper.GetParentObject(o))
            {
                if (o is MetroWindow w)
                {
                    var oDialogHost = TreeHelper.GetChildObjects(o, false).Where(d => d is DialogHost).FirstOrDefault();
                    if (oDialogHost is DialogHost dialogHost) return dialogHost;
                }
            }
            return null;
        }

        public ICommand AboutBrimetoCommand { get; private set; }
        public ICommand CompanyWebCommand { get; private set; }
        public ICommand EnsurePersonCommand { get; private set; }
        public ICommand SignInCommand { get; private set; }
        public ICommand SignOutCommand { get; private set; }
        public ICommand AppInstallUpdateCommand { get; private set; }
        public ICommand OpenSSOUrlCommand { get; private set; }
        public ICommand AppNeedHelpCommand { get; private set; }
        public ICommand AppNeedsUpdateCommand { get; private set; }
        public ICommand AppShowSpecificHelpCommand { get; private set; }
        public ICommand AppActivateTrialCommand { get; private set; }

        private void SetupCommands()
        {
#pragma warning disable 1998
            AboutBrimetoCommand = new View.SimpleRelayCommand(async o =>
            {
                await OpenUrl("/");
            });

            CompanyWebCommand = new View.SimpleRelayCommand(async o =>
            {
                if (this.Company?.web != null) await OpenUrl(this.Company.web);
            });

            // Opens the login dialog only when no dialog is already open on that host.
            SignInCommand = new View.SimpleRelayCommand(async o =>
            {
                DialogHost dh = GetDialogHost(o);
                if (dh != null && !dh.IsOpen)
                {
                    await DialogHostEx.ShowDialog(dh, new View.LoginFlowDialog());
                }
            });

            // Clears the cookie under the cross-process lock, then Update reloads the listing.
            SignOutCommand = new View.SimpleRelayCommand(async o =>
            {
                WebClient.WithCookieLock(() => UserStatus.Cookie = null);

                await Task.WhenAll(new[] { Update() });
            });

            OpenSSOUrlCommand = new View.SimpleRelayCommand(async url =>
            {
                await OpenUrl(url);
            });

            AppShowSpecificHelpCommand = new View.SimpleRelayCommand(o =>
            {
                if (o is AppHelpEntry ahe && ahe.Action != null)
                {
                    ahe.Action.Invoke();
                }
            });

            AppInstallUpdateCommand = new View.SimpleRelayCommand(async o =>
            {
                if (o is CMLApplication app) await DoInstallUpdateApp(app, false);
            });

            // Prompts for sign-in first and checks Person again after the dialog closes. The
            // application comes from the control's DataContext: directly, else through its first
            // LeaseManager property with an application, else its first non-null CMLApplication
            // property.
            AppActivateTrialCommand = new View.SimpleRelayCommand(async o =>
            {
                DialogHost dh = GetDialogHost(o);
                if (Person == null)
                {
                    if (dh != null && !dh.IsOpen)
                    {
                        await DialogHostEx.ShowDialog(dh, new View.LoginFlowDialog());
                    }
                }

                if (Person != null && o != null)
                {
                    var dc = (o as Control)?.DataContext;
                    if (dc != null && !(dc is CMLApplication))
                    {
                        // Search for the first LeaseManager in his fields and, then, the associated application
                        foreach (var pInfo in dc.GetType().GetProperties().Where(h => h.PropertyType == typeof(LeaseManager)))
                        {
                            var found = ((LeaseManager)pInfo.GetValue(dc))?.Application;
                            if (found != null)
                            {
                                dc = found;
                                break;
                            }
                        }

                        // Or search for the first CMLApplication in his fields
                        if (dc != null && !(dc is CMLApplication))
                        {
                            foreach (var pInfo in dc.GetType().GetProperties().Where(i => i.PropertyType == typeof(CMLApplication)))
                            {
                                var found = (CMLApplication)pInfo.GetValue(dc);
                                if (found != null)
                                {
                                    dc = found;
                                    break;
                                }
                            }
                        }
                    }

                    if (dc is CMLApplication app && app.IsTrialAvailable)
                    {
                        // The trial dialog reads the application from this shared model, so it
                        // must be set before the dialog is shown.
                        View.TrialFlowModel.Model.Application = app;

                        if (dh != null && !dh.IsOpen)
                        {
                            await DialogHostEx.ShowDialog(dh, new View.TrialFlowDialog());
                        }
                    }
                }
            });

            EnsurePersonCommand = new View.SimpleRelayCommand(async o =>
            {
                if (Person == null)
                {
                    DialogHost dh = GetDialogHost(o);
                    if (dh != null && !dh.IsOpen)
                    {
                        await DialogHostEx.ShowDialog(dh, new View.LoginFlowDialog());
                    }
                }
            });

            // Defaults to the BIM support page; an application whose category is "autocad", in any
            // letter case, switches to the CAD page. The parameter may be a LeaseManager or a
            // CMLApplication.
            AppNeedHelpCommand = new View.SimpleRelayCommand(o =>
            {
                var url = View.Texts.BIMSupportURL;
                CMLApplication application = null;
                LeaseManager lm = o as LeaseManager;
                if (lm != null) application = lm.Application;
                CMLApplication app = o as CMLApplication;
                if (app != null) application = app;

                if (application != null)
                {
                    if (!string.IsNullOrWhiteSpace(application?.MainCategory) && application?.MainCategory.ToLowerInvariant() == "autocad") url = View.Texts.CADSupportURL;
                }

                OpenUrl(url);
            });

            // Expects a control whose DataContext is a LeaseManager with an application.
            AppNeedsUpdateCommand = new View.SimpleRelayCommand(async o =>
            {
                var dc = (o as Control)?.DataContext;
                if (dc is LeaseManager lm && lm.Application != null)
                {
                    await AppNeedsUpdate(o, lm.Application);
                }
            });
#pragma warning restore 1998
        }

        public async Task AppNeedsUpdate(object o, CMLApplication app)
        {
            if (app != null)
            {
                DialogHost dh = GetDialogHost(o);
                try
                {
                    if (dh != null && !dh.IsOpen)
                    {
                        await DialogHostEx.ShowDialog(dh, new View.AppIsOutdatedDialog { DataContext = app });
                    }
                }
                catch
                {
                    // ShowDialog might throw an exception when multiple dialogs are opened at the same time.
                }
            }
        }

        /// <summary>
        /// Install information is reloaded so the UI shows the new state; a failed installation
        /// that still downloaded bytes lets the user save the installer.
        /// </summary>
        public async Task DoInstallUpdateApp(CMLApplication app, bool silent)
        {
            IsBusy = true;

            var result = await GenericUpdater.UpdateOne(app.Uuid, app.Name, silent);
            
            app.InstallInformation?.Reload();

            if (result.GotInstallerBytes && result.UpdateResult == GenericUpdater.UpdateResult.INSTALLATION_FAILED)
            {
                SaveInstaller(result);
            }

            IsBusy = false;
        }

        /// <summary>
        /// Failed installers are written to the desktop under their executable name, overwriting
        /// any same-named file; write errors are ignored.
        /// </summary>
        public async Task DoUpdateAllApps(bool silent)
        {
            IsBusy = true;

            var result = await GenericUpdater.Update(silent);
            
            foreach (var r in result.Where(i => i.GotInstallerBytes && i.UpdateResult == GenericUpdater.UpdateResult.INSTALLATION_FAILED))
            {
                try
                {
                    string installerPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), r.ExecName);
                    System.IO.File.WriteAllBytes(installerPath, r.InstallerBytes);
                }
                catch { }
            }

            IsBusy = false;
        }

        /// <summary>
        /// Nothing happens if the user cancels the dialog; after writing, Explorer opens with the
        /// saved file selected.
        /// </summary>
        public void SaveInstaller(GenericUpdater.UpdateProcess result)
        {
            var fileDialog = new SaveFileDialog();
            fileDialog.Filter = "exe files (*.exe)|*.exe";
            fileDialog.FileName = result.ExecName;
            fileDialog.OverwritePrompt = true;
            fileDialog.RestoreDirectory = true;
            if (fileDialog.ShowDialog() == true)
            {
                try
                {
                    using (var stream = fileDialog.OpenFile())
                    {
                        stream.Write(result.InstallerBytes, 0, result.InstallerBytes.Length);
                        stream.Flush();
                    }
                    Process.Start("explorer.exe", string.Format("/select,\"{0}\"", System.IO.Path.GetFullPath(fileDialog.FileName)));
                }
                catch { }
            }
        }

        /// <summary>
        /// Posts only the email and the JSON flag; the parsed response, or null, goes back to the
        /// caller.
        /// </summary>
        public Task<JObject> RequestToken(string email)
        {
            var data = new System.Collections.Specialized.NameValueCollection();
            data["email"] = email;
            data["json"] = "true";
            // Launches the process
            return AttemptLogin(data);
        }

        /// <summary>
        /// A non-null response triggers Update; its content is not inspected first.
        /// </summary>
        public async Task<JObject> AttemptLogin(string email, string token)
        {
            var data = new System.Collections.Specialized.NameValueCollection();
            data["email"] = email;
            data["token"] = token;
            data["json"] = "true";
            JObject jo = await AttemptLogin(data);
            if (jo != null)
                await Update();
            return jo;
        }

        /// <summary>
        /// The response is decoded as UTF-8 JSON. A TLS authentication failure shows the proxy
        /// warning, and every failure, including a non-JSON body, returns null.
        /// </summary>
        private async Task<JObject> AttemptLogin(System.Collections.Specialized.NameValueCollection data)
        {
            using (var wc = new WebClient())
            {
                try
                {
                    var res = await wc.UploadValuesTaskAsync(LoginURL, "POST", data);

                    return JObject.Parse(System.Text.Encoding.UTF8.GetString(res));
                }
                catch (WebException e)
                {
                    if (e.InnerException != null && e.InnerException is AuthenticationException)
                    {
                        NotifyTLSProxy(true);
                    }
                }
                catch
                { }
            }

            return null;
        }

        /// <summary>
        /// With false it does nothing; with true it shows the warning box and then opens the
        /// information page.
        /// </summary>
        public void NotifyTLSProxy(bool visible)
        {
            if (visible)
            {
                MessageBox.Show(View.Texts.TLSProxyText, View.Texts.TLSProxyTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                Process.Start(View.Texts.TLSProxyInfoURL);
            }
        }
    }
}
