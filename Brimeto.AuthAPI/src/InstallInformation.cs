/*
 * What is installed of an application on this machine. The
 * installed version is the one its LeaseManager keeps in the registry; Reload tells bindings to
 * read it again, which UserStatus.DoInstallUpdateApp does after an install or update.
 */
using System.ComponentModel;

namespace Brimeto.AuthAPI
{
    public class InstallInformation : INotifyPropertyChanged
    {
        private readonly CMLApplication application;

        internal InstallInformation(CMLApplication application)
        {
            this.application = application;
        }

        /// <summary>
        /// Null while UserStatus.Status is still being built or no lease manager exists for the
        /// application.
        /// </summary>
        public string InstalledVersion =>
            UserStatus.Status?.LeaseManagerFromUUID(application.Uuid, application.Name, false)?.InstalledVersion;

        public void Reload()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InstalledVersion)));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
