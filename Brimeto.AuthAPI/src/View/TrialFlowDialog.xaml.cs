/*
 * The trial dialog that UserStatus.AppActivateTrialCommand
 * shows after setting TrialFlowModel.Model.Application. TrialFlowModel holds that application and
 * starts its trial through UserStatus.UseTrialForApp (the markup binds to it through
 * {x:Static view:TrialFlowModel.Model}); after a started trial the listing is
 * updated, which re-checks the licences already checked, and the dialog host is closed.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using PropertyChanged;

namespace Brimeto.AuthAPI.View
{
    [AddINotifyPropertyChangedInterface]
    public class TrialFlowModel
    {
        /// <summary>
        /// Shared by the trial dialog, so the application set before showing it is the one shown.
        /// </summary>
        public static TrialFlowModel Model { get; } = new TrialFlowModel();

        public CMLApplication Application { get; set; }
        public bool IsEnabled { get; private set; } = true;

        /// <summary>
        /// The parameter is the clicked control, used to find the dialog host to close.
        /// </summary>
        public SimpleRelayCommand StartTrialCommand { get; private set; }

        public TrialFlowModel()
        {
            StartTrialCommand = new SimpleRelayCommand(async o => await DoStartTrial(o));
        }

        private async Task DoStartTrial(object o)
        {
            IsEnabled = false;
            if (Application != null && await UserStatus.Status.UseTrialForApp(Application))
            {
                await UserStatus.Status.Update();
                var dh = UserStatus.Status.GetDialogHost(o);
                if (dh != null) dh.IsOpen = false;
            }
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Interaction logic for TrialFlowDialog.xaml
    /// </summary>
    public partial class TrialFlowDialog : UserControl
    {
        public TrialFlowDialog()
        {
            InitializeComponent();
        }
    }
}
