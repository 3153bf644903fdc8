/*
 * Runs a two-step sign-in. In the first step the e-mail address is checked for format and mail
 * domain, and a token is requested. In the second step the token is sent to log in, and the
 * enclosing dialog host is closed. LoginFlowDialog creates LoginFlowModel as its DataContext,
 * loads its markup, and then moves Status to Email. The model's commands call private async
 * handlers. Each handler sets IsEnabled to false first and back to true as its last step. The
 * other controls only load their markup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using MaterialDesignThemes.Wpf;
using Newtonsoft.Json.Linq;


namespace Brimeto.AuthAPI.View {

	public class LoginFlowModel : INotifyPropertyChanged {
		public event PropertyChangedEventHandler PropertyChanged;

		private SimpleRelayCommand _goBackCommand;
		private SimpleRelayCommand _getTokenCommand;
		private SimpleRelayCommand _verifyTokenCommand;
		private string _email;
		private string _token;
		private string _companyLogoUrl;

		/// <summary>
		/// Starts as Processing. LoginFlowDialog switches it to Email after InitializeComponent,
		/// and because the value differs, PropertyChanged is raised.
		/// </summary>
		private LoginFlowState _status = LoginFlowState.Processing;
		private bool _isEnabled = true;

		public LoginFlowModel() {
			GetTokenCommand = new SimpleRelayCommand(o => DoGetToken());
			VerifyTokenCommand = new SimpleRelayCommand(o => DoVerifyToken(o));
			// Returns to the e-mail step without clearing Token.
			GoBackCommand = new SimpleRelayCommand(o => Status = LoginFlowState.Email);
		}
		public SimpleRelayCommand GoBackCommand { get => _goBackCommand; private set => this.SetAndRaise(ref _goBackCommand, value); }
		public SimpleRelayCommand GetTokenCommand { get => _getTokenCommand; private set => this.SetAndRaise(ref _getTokenCommand, value); }
		public SimpleRelayCommand VerifyTokenCommand { get => _verifyTokenCommand; private set => this.SetAndRaise(ref _verifyTokenCommand, value); }

		public string Email { get => _email; set => this.SetAndRaise(ref _email, value); }
		public string Token { get => _token; set => this.SetAndRaise(ref _token, value); }
		public string CompanyLogoUrl { get => _companyLogoUrl; set => this.SetAndRaise(ref _companyLogoUrl, value); }

		public LoginFlowState Status { get => _status; set => this.SetAndRaise(ref _status, value); }
		public bool IsEnabled { get => _isEnabled; private set => this.SetAndRaise(ref _isEnabled, value); }

		/// <summary>
		/// The Token step is entered only when the server reply has generated_token set to true;
		/// otherwise the Email step is shown again.
		/// </summary>
		private async void DoGetToken() {
			IsEnabled = false;

			LoginEmailAddressValidationRule email_validator = new LoginEmailAddressValidationRule();
			var valid_email = !string.IsNullOrWhiteSpace(Email) &&
				email_validator.Validate(Email, Texts.Culture).IsValid;
			if (valid_email) {
				try {
					string domain = Email.Split('@')[1].Trim();
					valid_email = await GenericEmailAddressValidationRule.CheckMX(domain);
					// The MX result is stored per domain in the shared DomainCache.
					GenericEmailAddressValidationRule.DomainCache[domain] = valid_email;
					// Raises the Email notification even though the value is unchanged, because
					// SetAndRaise would skip an equal value.
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Email)));  // simulate setter
				} catch { }
			}
			if (valid_email) {
				Status = LoginFlowState.Processing;
				var res = await UserStatus.Status.RequestToken(Email);
				// Waits a fixed 1.5 seconds after the reply before changing state.
				await Task.Delay(1500);
				if (res?["company_logo"] != null) {
					CompanyLogoUrl = (string)res["company_logo"];
				}

				if (res?["generated_token"] != null && (bool)res["generated_token"])
					Status = LoginFlowState.Token;
				else
					Status = LoginFlowState.Email;
			}

			IsEnabled = true;
		}
		/// <summary>
		/// o is the command parameter. GetDialogHost uses it to find the host to close. A non-null
		/// reply with no invalid_token key counts as success and clears Token. Otherwise the Token
		/// step is shown again with the entered token kept.
		/// </summary>
		private async void DoVerifyToken(object o) {
			IsEnabled = false;

			TokenValidationRule token_validator = new TokenValidationRule();
			var valid_token = 
				!string.IsNullOrWhiteSpace(Token) && 
				token_validator.Validate(Token, Texts.Culture).IsValid;
			if (valid_token) {
				Status = LoginFlowState.Processing;

				var res = await UserStatus.Status.AttemptLogin(Email, Token);
				if (res != null && res["invalid_token"] == null) {
					Token = "";
					Status = LoginFlowState.Finished;
					var dh = UserStatus.Status.GetDialogHost(o);
					if (dh != null) dh.IsOpen = false;
				} else {
					Status = LoginFlowState.Token;
				}                
			}

			IsEnabled = true;
		}

		/// <summary>
		/// Only a non-blank company_logo replaces the current URL. A missing or blank value leaves
		/// it as it is.
		/// </summary>
		public void UpdateFromJson(JObject jo) {
			if (jo["company_logo"] != null && !string.IsNullOrWhiteSpace((string)jo["company_logo"]))
				CompanyLogoUrl = (string)jo["company_logo"];
		}

		/// <summary>
		/// CallerMemberName supplies the calling property's name. Equal values return early, so no
		/// notification is raised.
		/// </summary>
		private void SetAndRaise<T>(ref T storage, T value, [CallerMemberName] string propertyName = null) {
			if (EqualityComparer<T>.Default.Equals(storage, value)) return;
			storage = value;
			OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
		}

		protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs) {
			PropertyChanged?.Invoke(this, eventArgs);
		}
	}

	/// <summary>
	/// Interaction logic for LoginFlowDialog.xaml
	/// </summary>
	public partial class LoginFlowDialog : UserControl {
		public LoginFlowDialog() {
			// The model is set before InitializeComponent, so the markup loads with it already in
			// place.
			DataContext = new LoginFlowModel();
			InitializeComponent();
			Model.Status = LoginFlowState.Email;
		}

		/// <summary>
		/// This is null if DataContext is replaced by an object of another type.
		/// </summary>
		LoginFlowModel Model => DataContext as LoginFlowModel;
	}

	public partial class FlowProcessing : UserControl {
		public FlowProcessing() {
			InitializeComponent();
		}
	}

	public partial class ReporterFlowStep3ThankYou : UserControl {
		public ReporterFlowStep3ThankYou() {
			InitializeComponent();
		}
	}

	public partial class ReporterFlowStep2Message : UserControl {
		public ReporterFlowStep2Message() {
			InitializeComponent();
		}
	}

	public partial class ReporterFlowStep1Email : UserControl {
		public ReporterFlowStep1Email() {
			InitializeComponent();
		}
	}


	public partial class LoginFlowStep1Email : UserControl {
		public LoginFlowStep1Email() {
			InitializeComponent();

			// GotFocus is a routed event, so focus landing on this control or any child moves
			// focus to the e-mail text box within the same focus scope.
			GotFocus += LoginFlowStep1Email_GotFocus;
		}

		private void LoginFlowStep1Email_GotFocus(object sender, RoutedEventArgs e) {
			FocusManager.SetFocusedElement(
				FocusManager.GetFocusScope(this), LoginFlowStep1EmailTextBox);
		}
	}


	public partial class LoginFlowStep2Token : UserControl {
		public LoginFlowStep2Token() {
			InitializeComponent();
		}
	}


	/// <summary>
	/// CanExecute always returns true, and the CanExecuteChanged accessors discard handlers, so
	/// whether commands are usable depends on IsEnabled.
	/// </summary>
	public class SimpleRelayCommand : ICommand {
		private readonly Action<object> _action;

		#region Constructors

		public SimpleRelayCommand(Action<object> action) {
			_action = action;
		}
		#endregion Constructors

		public bool CanExecute(object parameter) {
			return true;
		}

		public event EventHandler CanExecuteChanged {
			add { }
			remove { }
		}

		public void Execute(object parameter) {
			_action(parameter);

		}
	}
}
