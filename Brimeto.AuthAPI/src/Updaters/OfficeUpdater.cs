/*
 * Installs an Office template named by the listing
 * (office_templates) before an application is installed. The file is downloaded, with the session
 * cookie when it is on the licensing host, into the user's Office templates folder
 * (%APPDATA%\Microsoft\Templates) under the last segment of its URL, replacing an older copy.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Brimeto.AuthAPI
{
    public static class OfficeUpdater
    {
        public static string OfficeTemplatesDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Templates");

        public static async Task InstallRemoteOfficeTemplate(string uri)
        {
            string fileName = Path.GetFileName(Uri.UnescapeDataString(new Uri(uri).AbsolutePath));
            Directory.CreateDirectory(OfficeTemplatesDirectory);
            byte[] bytes;
            using (var wc = new WebClient())
            {
                bytes = await wc.DownloadDataTaskAsync(uri);
            }
            File.WriteAllBytes(Path.Combine(OfficeTemplatesDirectory, fileName), bytes);
        }
    }
}
