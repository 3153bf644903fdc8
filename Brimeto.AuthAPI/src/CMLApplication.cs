/*
 * One application of the product listing, kept per uuid by
 * UserStatus and shared with its LeaseManager. UpdateFromJson copies the listing entry (keys
 * uuid, name, version, main_category, urls) and keeps the raw entry as JsonApp for the updater
 * (office_templates, zwcad_plugins). Clean brings it back to the state the uuid constructor gives.
 * NORRALINApplication is the older name of this same class (LeaseManager.Application uses it), so
 * it is an alias here and not a second type.
 */
global using NORRALINApplication = Brimeto.AuthAPI.CMLApplication;

using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PropertyChanged;

namespace Brimeto.AuthAPI
{
    [AddINotifyPropertyChangedInterface]
    public class CMLApplication
    {
        public string Uuid { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Latest version offered by the listing; LeaseManager.LatestVersion returns it.
        /// </summary>
        public string Version { get; private set; }
        /// <summary>
        /// For example "revit" or "autocad"; the BIM/CAD filter and the help page depend on it.
        /// </summary>
        public string MainCategory { get; private set; }
        /// <summary>
        /// Site paths of the application by purpose, for example "docs" and "trial".
        /// </summary>
        public Dictionary<string, string> Urls { get; private set; } = new Dictionary<string, string>();
        public JObject JsonApp { get; private set; }

        /// <summary>
        /// Set by UserStatus from its ApplicationFilterFunction.
        /// </summary>
        public bool MatchesFilter { get; set; } = true;

        /// <summary>
        /// A trial can be started only through the application's "trial" URL
        /// (UserStatus.UseTrialForApp reads Urls["trial"]), so its presence offers the trial.
        /// </summary>
        public bool IsTrialAvailable => Urls != null && Urls.ContainsKey("trial");

        public InstallInformation InstallInformation { get; private set; }

        public CMLApplication(string uuid)
        {
            Uuid = uuid;
            InstallInformation = new InstallInformation(this);
        }

        public void UpdateFromJson(JObject ja)
        {
            JsonApp = ja;
            Name = (string)ja["name"];
            Version = (string)ja["version"];
            MainCategory = (string)ja["main_category"];
            Urls = ja["urls"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>();
            InstallInformation.Reload();
        }

        public void Clean()
        {
            JsonApp = null;
            Name = null;
            Version = null;
            MainCategory = null;
            Urls = new Dictionary<string, string>();
            MatchesFilter = true;
            InstallInformation.Reload();
        }
    }
}
