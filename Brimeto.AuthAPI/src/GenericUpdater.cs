/*
 * Updates installed applications by downloading and running their installers. UpdateOne resolves
 * one app's lease manager, fetches the installer bytes and the latest version, and installs remote
 * templates. It then writes and runs the installer from the first candidate directory that works,
 * and registers extras after a zero exit code. Each stage maps its failure to an UpdateResult and
 * stops there. Update starts UpdateOne concurrently for apps whose installed and latest versions
 * differ, then reruns the transient failures once after a pause.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brimeto.AuthAPI;

public class GenericUpdater
{
    /// <summary>
    /// Zero means success and every failure is negative. UNKNOWN is the starting value, which
    /// UpdateOne reads as meaning that no stage has decided the outcome yet.
    /// </summary>
    public enum UpdateResult
    {
        OK                       =        0,
        NO_STATUS                =       -1,
        COULD_NOT_DOWNLOAD       =       -2,
        PREPROCESS_FAILED        =       -3,
        POSTPROCESS_FAILED       =       -4,
        INSTALLATION_FAILED      =       -5,
        INSTALLATION_EXCEPTION   =       -6,
        UNKNOWN                  =    -1000
    }

    public class UpdateProcess
    {
        public string UUID { get; internal set; }
        public bool Silent { get; internal set; }
        public UpdateResult UpdateResult { get; internal set; } = UpdateResult.UNKNOWN;
        public Exception UpdateException { get; internal set; }
        public string InstallerPath { get; internal set; }
        public byte[] InstallerBytes { get; internal set; }
        public string ExecName { get; internal set; }
        /// <summary>
        /// These results are treated as transient by Update and rerun. A new array is built on each
        /// access.
        /// </summary>
        public static UpdateResult[] StatusToRetry
            => new UpdateResult[]
            {
                UpdateResult.NO_STATUS,
                UpdateResult.COULD_NOT_DOWNLOAD,
            };
        /// <summary>
        /// Null and empty byte arrays both count as a failed download.
        /// </summary>
        public bool GotInstallerBytes => InstallerBytes?.Length > 0;
    }

    /// <summary>
    /// Each office_templates entry is appended to the base URL and installed in order. A null app
    /// or a missing key skips this step. A non-array value makes the cast throw, which UpdateOne
    /// reports as PREPROCESS_FAILED.
    /// </summary>
    private static async Task Preprocess(JObject jsonApp)
    {
        if (jsonApp is null) return;
        if (jsonApp.ContainsKey("office_templates"))
        {
            var templates = ((JArray)jsonApp["office_templates"]).ToObject<List<string>>();
            foreach (var templatePartial in templates)
            {
                var uri = $"{UserStatus.BaseURL}{templatePartial}";
                await OfficeUpdater.InstallRemoteOfficeTemplate(uri);
            }
        }
    }

    /// <summary>
    /// The installed version is written here only for three hard-coded identifiers. The
    /// registration steps need the app JSON, so when it is null the method stops after the version
    /// update.
    /// </summary>
    private static void Postprocess(string uuid, JObject jsonApp, LeaseManager lm, string latest)
    {
        switch (uuid)
        {
            case "bdf8b32e-82fa-41d2-abc5-5f343ed6e0d0":
            case "a3daeb1a-e2c7-4c94-9d63-c85699d35188":
            case "e0478301-e55d-4520-995d-9f0f62e041e7":
                lm.InstalledVersion = latest;
                break;
        }
        if (jsonApp is null) return;
        // register zwcad commands
        if (jsonApp.ContainsKey("zwcad_plugins"))
        {
            ZwCADUpdater.RegisterZwCADCommands(jsonApp, lm.BundleDirectory);
        }

        // The category match ignores case, so a value such as REVIT also selects the
        // RevitTemplates folder under the bundle's Contents directory.
        if (jsonApp.ContainsKey("main_category") && string.Equals("revit", (string)jsonApp["main_category"],
                StringComparison.InvariantCultureIgnoreCase))
        {
            var rtDir =
                System.IO.Path.Combine(
                    lm.BundleDirectory, 
                    "Contents", 
                    "RevitTemplates");

            RevitUpdater.RegisterRevitTemplatesFromDir(rtDir);
        }
    }

    public static async Task<UpdateProcess> UpdateOne(string uuid, string name, bool silent = true)
    {
        // The local TryCleanInstaller reads result.InstallerPath, so it deletes nothing until the
        // install loop has set a path.
        var result = new UpdateProcess { UUID = uuid, Silent = silent };
        string latest = null;
        LeaseManager lm = null;
        // An exception while resolving the lease manager or downloading is swallowed here. The
        // checks below turn the missing pieces into a status instead.
        try
        {
            lm = UserStatus.Status.LeaseManagerFromUUID(uuid, name, false);
            var appInstaller = new ApplicationInstaller(lm);
            result.ExecName = appInstaller.ExecName;
            result.InstallerBytes = await appInstaller.GetInstallerBytes();
            latest = await lm.LatestVersion();
        }
        catch
        {
        }

        if (lm?.Application is null)
        {
            result.UpdateResult = UpdateResult.NO_STATUS;
        }
        // This check runs after the status test, so a missing download overrides NO_STATUS. Both
        // values are in StatusToRetry.
        if (!result.GotInstallerBytes)
        {
            result.UpdateResult = UpdateResult.COULD_NOT_DOWNLOAD;
        }

        if (result.UpdateResult != UpdateResult.UNKNOWN)
        {
            TryCleanInstaller();
            return result;
        }

        var commonargs = $"/SP- /NORESTART /SUPPRESSMSGBOXES /LANG={UserStatus.Status.APILangCode}";
        // Silent runs add the very-silent switch, while interactive runs ask the installer to
        // close running applications instead.
        var runargs = silent ? $"{commonargs} /VERYSILENT" : $"{commonargs} /CLOSEAPPLICATIONS";
        try
        {
            await Preprocess(lm?.Application?.JsonApp);
        }
        catch (Exception ex)
        {
            result.UpdateResult = UpdateResult.PREPROCESS_FAILED;
            result.UpdateException = ex;
            TryCleanInstaller();
            return result;
        }

        try
        {
            // Each directory is tried in turn. If creating it, writing the file or launching the
            // process fails, runResult stays null, the file is deleted and the next directory is
            // tried.
            foreach (var execDir in GlobalInstaller.CandidateExecDirectories)
            {
                result.InstallerPath = System.IO.Path.Combine(
                    execDir,
                    result.ExecName
                );
                int? runResult = null;
                try
                {
                    if (!System.IO.Directory.Exists(execDir))
                        System.IO.Directory.CreateDirectory(execDir);
                    System.IO.File.WriteAllBytes(result.InstallerPath, result.InstallerBytes);
                    runResult =
                        await GlobalInstaller.RunProcessAsync(result.InstallerPath, runargs, false);
                }
                catch
                {
                }

                if (!runResult.HasValue)
                {
                    TryCleanInstaller();
                    result.InstallerPath = null;
                    continue;
                }

                // Once a process has run, the loop stops whatever its exit code. A non-zero code
                // leaves the status UNKNOWN, and the status becomes INSTALLATION_FAILED below, as
                // it also does when no directory worked.
                if (runResult == 0) result.UpdateResult = UpdateResult.OK;

                TryCleanInstaller();
                break;
            }

            if (result.UpdateResult != UpdateResult.OK)
                result.UpdateResult = UpdateResult.INSTALLATION_FAILED;
        }
        catch (System.Exception ex)
        {
            result.UpdateResult = UpdateResult.INSTALLATION_EXCEPTION;
            result.UpdateException = ex;
        }

        // postprocess
        if (result.UpdateResult == UpdateResult.OK)
        {
            try
            {
                // Postprocess gets the version fetched before installing. If it fails, its status
                // replaces OK, but nothing installed is rolled back.
                Postprocess(uuid, lm?.Application?.JsonApp, lm, latest);
            }
            catch (System.Exception ex)
            {
                result.UpdateResult = UpdateResult.POSTPROCESS_FAILED;
                result.UpdateException = ex;
            }
        }

        return result;

        void TryCleanInstaller()
        {
            if (!string.IsNullOrWhiteSpace(result.InstallerPath))
            {
                try
                {
                    System.IO.File.Delete(result.InstallerPath);
                }
                catch
                {
                }
            }
        }
    }

    public static async System.Threading.Tasks.Task<List<UpdateProcess>> Update(bool silent = true)
    {
        var result = new List<UpdateProcess>();
        // A status loaded from the registry is refreshed before any versions are compared.
        if (UserStatus.Status.ReadFromRegistry)
        {
            await UserStatus.Status.Update();
        }

        var toUpdate = new Dictionary<Tuple<string, string>, Task<UpdateProcess>>();
        foreach (var app in UserStatus.Status.SortedApplications)
        {
            var uuid = app.Uuid;
            var lm = UserStatus.Status.LeaseManagerFromUUID(app.Uuid, app.Name, false);
            var installed = lm.InstalledVersion;
            var latest = await lm.LatestVersion();
            // Apps with an unknown installed or latest version are skipped.
            if (installed is not null && latest is not null && installed != latest)
            {
                // UpdateOne starts running when called, so all selected updates run concurrently.
                // A duplicate uuid and name pair would make Add throw.
                toUpdate.Add(new Tuple<string, string>(uuid, app.Name), UpdateOne(uuid, app.Name, silent));
            }
        }

        var max_retries = 2;
        var retry_count = 0;
        // With max_retries at 2 there are at most two passes. The first keeps the final results,
        // waits 60 seconds (1 × 60 × 1000 ms) if any failure is retryable, then reruns only those.
        // The second adds every remaining result, so each selected app appears once in the list.
        while (toUpdate.Count > 0 && retry_count < max_retries)
        {
            await Task.WhenAll(toUpdate.Select(i => i.Value));
            result.AddRange(toUpdate.Select(i => i.Value.Result)
                .Where(i => !UpdateProcess.StatusToRetry.Contains(i.UpdateResult)));
            retry_count++;
            if (retry_count < max_retries)
            {
                // wait between retries
                if (toUpdate.Any(i => UpdateProcess.StatusToRetry.Contains(i.Value.Result.UpdateResult)))
                    await Task.Delay(retry_count * 60 * 1000);

                // retry the ones that need to be retried
                toUpdate = toUpdate.Where(i => UpdateProcess.StatusToRetry.Contains(i.Value.Result.UpdateResult))
                    .ToDictionary(kvp => kvp.Key,
                        kvp => UpdateOne(kvp.Key.Item1, kvp.Key.Item2, silent));
                continue;
            }

            // on the last retry cycle, include ones that need to be retried instead of waiting for them
            result.AddRange(toUpdate.Select(i => i.Value.Result)
                .Where(i => UpdateProcess.StatusToRetry.Contains(i.UpdateResult)));
            toUpdate.Clear();
        }

        return result;
    }
}
