/*
 * Fetches the installer of one application for GenericUpdater.
 * The installer is downloaded with the session cookie from the licensing host at
 * {BaseApiURL}/get_installer/{uuid}/ (the same per-uuid scheme as get_auth), and is saved and run
 * under ExecName, "{Name}Setup.exe".
 */
using System.Threading.Tasks;

namespace Brimeto.AuthAPI
{
    public class ApplicationInstaller
    {
        private readonly LeaseManager lm;

        public ApplicationInstaller(LeaseManager lm)
        {
            this.lm = lm;
            ExecName = $"{lm.Name}Setup.exe";
        }

        public string ExecName { get; private set; }

        public string InstallerURL => $"{UserStatus.BaseApiURL}/get_installer/{lm.Uuid}/";

        public async Task<byte[]> GetInstallerBytes()
        {
            using (var wc = new WebClient())
            {
                return await wc.DownloadDataTaskAsync(InstallerURL);
            }
        }
    }
}
