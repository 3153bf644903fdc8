/*
 * Where GenericUpdater writes installers and how it runs them.
 * The directories are tried in order (a temporary folder first, then the user's local application
 * data), so a folder where writing or running fails is skipped. RunProcessAsync starts the file
 * and completes with its exit code; elevated asks Windows to run it as administrator.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Brimeto.AuthAPI
{
    public static class GlobalInstaller
    {
        public static IEnumerable<string> CandidateExecDirectories => new[]
        {
            Path.Combine(Path.GetTempPath(), "Brimeto", "Installers"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brimeto", "Installers"),
        };

        public static Task<int> RunProcessAsync(string fileName, string arguments, bool elevated)
        {
            var tcs = new TaskCompletionSource<int>();
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = elevated,
                    Verb = elevated ? "runas" : "",
                },
                EnableRaisingEvents = true,
            };
            process.Exited += (s, e) =>
            {
                tcs.TrySetResult(process.ExitCode);
                process.Dispose();
            };
            process.Start();
            return tcs.Task;
        }
    }
}
