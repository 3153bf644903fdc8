/*
 * After an install, registers the application's ZWCAD plugins
 * (the listing's zwcad_plugins: plugin assembly paths relative to the bundle folder) so ZWCAD
 * loads them at start. Like AutoCAD's demand loading, each plugin gets a key under
 * HKCU\Software\ZWSOFT\ZWCAD\<release>\<locale>\Applications\<plugin name> with the assembly path
 * (LOADER), load at start-up (LOADCTRLS = 2) and MANAGED = 1, for every ZWCAD release and locale
 * present for the user. Without ZWCAD nothing is written.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Brimeto.AuthAPI
{
    public static class ZwCADUpdater
    {
        private const string ZwCADKey = @"Software\ZWSOFT\ZWCAD";

        public static void RegisterZwCADCommands(JObject jsonApp, string bundleDirectory)
        {
            var plugins = jsonApp["zwcad_plugins"]?.ToObject<List<string>>();
            if (plugins == null) return;

            using (RegistryKey zwcad = Registry.CurrentUser.OpenSubKey(ZwCADKey, false))
            {
                if (zwcad == null) return;
                foreach (var release in zwcad.GetSubKeyNames())
                {
                    using (RegistryKey releaseKey = zwcad.OpenSubKey(release, false))
                    {
                        foreach (var locale in releaseKey.GetSubKeyNames())
                        {
                            foreach (var plugin in plugins)
                            {
                                string loader = Path.Combine(bundleDirectory, plugin);
                                string name = Path.GetFileNameWithoutExtension(plugin);
                                using (RegistryKey app = Registry.CurrentUser.CreateSubKey(
                                    $@"{ZwCADKey}\{release}\{locale}\Applications\{name}"))
                                {
                                    app.SetValue("DESCRIPTION", name, RegistryValueKind.String);
                                    app.SetValue("LOADER", loader, RegistryValueKind.String);
                                    app.SetValue("LOADCTRLS", 2, RegistryValueKind.DWord);
                                    app.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
