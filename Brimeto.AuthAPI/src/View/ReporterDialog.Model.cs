/*
 * Drives a report dialog from e-mail entry to a thank-you state and delivers the report to a web
 * service. The constructor prefills the e-mail and picks the first state. SetEmailCommand checks
 * the address and its domain before moving on to message entry. SendReportCommand sends the report
 * and then raises FlowEnding so the window can close. Sending fetches a challenge by GET, answers
 * it with an MD5 hash, and posts the text built by ToString. If the window closes on an error
 * report that was not sent yet, DialogClosing sends it anyway.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Brimeto.CommonTools;
using Newtonsoft.Json;
using PropertyChanged;

namespace Brimeto.AuthAPI.View
{
    [AddINotifyPropertyChangedInterface, PropChangedInvokeNoWarn, PropChangedInvokeEventNoWarn]
    public class ReporterModel : INotifyPropertyChanged
    {
        public SimpleRelayCommand SetEmailCommand
        {
            get => _setEmailCommand;
            private set
            {
                if (Equals(_setEmailCommand, value)) return;
                _setEmailCommand = value;
                OnPropertyChanged(new(nameof(SetEmailCommand)));
            }
        }
        [DoNotNotify]
        private SimpleRelayCommand _setEmailCommand = null;

        public SimpleRelayCommand SendReportCommand
        {
            get => _sendReportCommand;
            private set
            {
                if (Equals(_sendReportCommand, value)) return;
                _sendReportCommand = value;
                OnPropertyChanged(new(nameof(SendReportCommand)));
            }
        }
        [DoNotNotify]
        private SimpleRelayCommand _sendReportCommand = null;

        public ReportFlowState Status
        {
            get => _status;
            private set
            {
                if (_status == value) return;
                _status = value;
                OnPropertyChanged(new(nameof(Status)));
            }
        }
        [DoNotNotify]
        private ReportFlowState _status = ReportFlowState.Step1Login;

        public bool IsException => Exception != null;

        public bool IsFeedback => !IsException;

        public Exception Exception
        {
            get => _exception;
            set
            {
                if (Equals(_exception, value)) return;
                _exception = value;
                // IsException and IsFeedback are computed from Exception, so their change notices
                // must be raised here or bindings to them would stay stale.
                OnPropertyChanged(new(nameof(IsException)));
                OnPropertyChanged(new(nameof(IsFeedback)));
                OnPropertyChanged(new(nameof(Exception)));
            }
        }
        [DoNotNotify]
        private Exception _exception = null;

        public string WindowTitle
        {
            get => _windowTitle;
            set
            {
                if (string.Equals(_windowTitle, value, StringComparison.Ordinal)) return;
                _windowTitle = value;
                OnPropertyChanged(new(nameof(WindowTitle)));
            }
        }
        [DoNotNotify]
        private string _windowTitle = null;

        public string Email
        {
            get => _email;
            set
            {
                if (string.Equals(_email, value, StringComparison.Ordinal)) return;
                _email = value;
                OnPropertyChanged(new(nameof(Email)));
            }
        }
        [DoNotNotify]
        private string _email = null;

        public string UserMessage
        {
            get => _userMessage;
            set
            {
                if (string.Equals(_userMessage, value, StringComparison.Ordinal)) return;
                _userMessage = value;
                OnPropertyChanged(new(nameof(UserMessage)));
            }
        }
        [DoNotNotify]
        private string _userMessage = null;

        public bool IsEnabled
        {
            get => _isEnabled;
            private set
            {
                if (_isEnabled == value) return;
                _isEnabled = value;
                OnPropertyChanged(new(nameof(IsEnabled)));
            }
        }
        [DoNotNotify]
        private bool _isEnabled = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler FlowEnding;

        public ReporterModel()
        {
            // Prefills the address from the signed-in user when there is one. A blank or missing
            // address starts at the login step; any other address skips straight to the message
            // step.
            Email = UserStatus.Status.Person?.Email;
            Status = string.IsNullOrWhiteSpace(Email) ?
                ReportFlowState.Step1Login :
                ReportFlowState.Step2Message;

            SetEmailCommand = new(o => 
            {
                DoSetEmail();
            });
            SendReportCommand = new(o => 
            {
                DoSendReport();
            });
        }

        /// <summary>
        /// Hooked to the window's Closed event. An error report is sent on close unless the flow
        /// is already sending it or reached the thank-you state, so closing during or after a
        /// normal send does not send twice.
        /// Feedback reports are never sent this way.
        /// </summary>
        internal void DialogClosing(object sender, EventArgs e)
        {
            if (Status != ReportFlowState.Step3ThankYou && Status != ReportFlowState.Processing && IsException)
            {
                PerformSend(true);
            }
        }

        private static string POSTAddress => UserStatus.BaseURL + "/api/v0.1/feedback";
        private async Task DoSetEmail()
        {
            // Cleared during the check and restored at the end, so bound controls can block a
            // second start while the lookup runs.
            IsEnabled = false;

            var email_validator = new LoginEmailAddressValidationRule();
            // The format check comes first, using LoginEmailAddressValidationRule under
            // Texts.Culture; a blank address fails without calling the rule.
            var valid_email = !string.IsNullOrWhiteSpace(Email) && email_validator.Validate(Email, Texts.Culture).IsValid;
            if (valid_email)
            {
                // check if this email can receive emails
                try
                {
                    // The domain is the segment after the first '@', trimmed, so "user@ domain"
                    // gives "domain". If the split or the MX lookup throws, the empty catch leaves
                    // the format result standing.
                    var domain = Email.Split('@')[1].Trim();
                    valid_email = await GenericEmailAddressValidationRule.CheckMX(domain);
                    // Stores the MX result under the domain in the shared cache, then re-raises
                    // Email so bindings on it refresh after the cache entry changes.
                    GenericEmailAddressValidationRule.DomainCache[domain] = valid_email;
                    PropertyChanged?.Invoke(this, new(nameof(Email)));
                }
                catch { }
            }

            // Only a valid address advances to the message step; otherwise the state stays and the
            // user can correct the address.
            if (valid_email)
            {
                Status = ReportFlowState.Step2Message;
            }

            IsEnabled = true;
        }

        private async Task DoSendReport()
        {
            Status = ReportFlowState.Processing;
            await PerformSend();
            // The pause keeps the thank-you state on screen before FlowEnding closes the window.
            // That close reaches DialogClosing in the thank-you state, so no second send happens.
            await Task.Delay(2000);
            FlowEnding?.Invoke(this, new());
        }

        private async Task PerformSend(bool overridden = false)
        {
            // ActualSend returns normally on every failure, so the thank-you state is set whether
            // or not the report arrived.
            await ActualSend(overridden);
            Status = ReportFlowState.Step3ThankYou;
        }

        private async Task ActualSend(bool overridden)
        {
            try
            {
                string challengeId;
                string challengeResponse;
                using (HttpClient client = new HttpClient())
                {
                    try
                    {
                        var response = await client.GetAsync(POSTAddress);
                        response.EnsureSuccessStatusCode();
                        var responseString = response.Content.ReadAsStringAsync();

                        // The challenge body is comma-separated. The first field is the id that is
                        // sent back, and the second only enters the hash. With fewer than two
                        // fields the index throws, the catch returns, and nothing is posted.
                        var res = responseString.Result.Split(',');
                        challengeId = res[0];
                        var challengeSalt = res[1];

                        // The answer is the MD5 of the ASCII bytes of both fields joined, written
                        // as 32 lowercase hex digits. "X2" gives two uppercase digits for each of
                        // the 16 bytes, and ToLower then lowers them. For example, the fields "a"
                        // and "b" hash the two bytes of "ab".
                        MD5 md5 = MD5.Create();
                        byte[] challengeBytes = Encoding.ASCII.GetBytes(challengeId + challengeSalt);
                        byte[] hash = md5.ComputeHash(challengeBytes);
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < hash.Length; i++)
                        {
                            sb.Append(hash[i].ToString("X2"));
                        }
                        challengeResponse = sb.ToString().ToLower();
                    }
                    catch (Exception ex)
                    {
                        return;
                    }
                }

                // The POST goes to the same address as the challenge, as the multipart form fields
                // id, response, subject and message.
                var message = new HttpRequestMessage(HttpMethod.Post, POSTAddress);
                var content = new MultipartFormDataContent
                {
                    { new StringContent(challengeId), "id" },
                    { new StringContent(challengeResponse), "response" },
                    { new StringContent(WindowTitle), "subject" },
                    { new StringContent(ToString()), "message" }
                };

                // Sends the body at once instead of waiting for a 100-Continue reply.
                message.Headers.ExpectContinue = false;
                message.Content = content;

                using (HttpClient client = new HttpClient())
                {
                    try
                    {
                        await client.SendAsync(message);
                    }
                    catch
                    {
                        return;
                    }
                }
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Builds the plain-text report body. It starts with the user's words under their address,
        /// or under "AnonymousUser" when the address is blank. Then come a UTC timestamp and the
        /// window title, and, for error reports only, the exception chain. The final Trim drops the
        /// trailing separator lines.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            var em = string.IsNullOrWhiteSpace(Email) ? "AnonymousUser" : Email;
            var um = string.IsNullOrWhiteSpace(UserMessage) ? string.Empty : UserMessage;
            sb.AppendLine("[User Explanation]")
                .AppendLine()
                .AppendLine(em + " said")
                .AppendLine(um)
                .AppendLine()
                .AppendLine("------------------------------")
                .AppendLine();

            // The universal sortable pattern writes the time as year-month-day and
            // hours:minutes:seconds with a trailing Z, whatever the locale's usual ordering.
            sb.AppendLine("[General Info]")
                .AppendLine()
                .AppendLine($"Datetime: {DateTime.UtcNow.ToString(DateTimeFormatInfo.CurrentInfo.UniversalSortableDateTimePattern)}")
                .AppendLine($"Application: {WindowTitle}");
            if (IsException)
            {
                sb.AppendLine("[Exceptions]");
                sb.AppendLine()
                    .AppendLine("--------------------")
                    .AppendLine()
                    .AppendLine("[Exception Info 1]")
                    .AppendLine()
                    .AppendLine(ExceptionHierarchyToString(Exception));
                sb.AppendLine()
                    .AppendLine("------------------------------")
                    .AppendLine();
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Walks the InnerException chain from the outermost exception. Because i is incremented at
        /// each test, the first entry is labelled Top-level and later ones Inner Exception 1, 2 and
        /// so on: on the second pass i becomes 2 and 1 is printed.
        /// </summary>
        private static string ExceptionHierarchyToString(Exception exception)
        {
            var currentException = exception;
            var text_builder = new StringBuilder();

            // append each exception as Top-level or Inner exception
            var i = 0;
            while (currentException != null)
            {
                if (i++ == 0)
                    text_builder.AppendLine("Top-level Exception");
                else
                    text_builder.AppendLine("Inner Exception " + (i - 1));
                text_builder
                    .AppendLine("Type:        " + currentException.GetType())
                    .AppendLine("Message:     " + currentException.Message)
                    .AppendLine("Source:      " + currentException.Source);
                // StackTrace is null for an exception that was never thrown, and then the line is
                // left out.
                if (currentException.StackTrace != null)
                    text_builder.AppendLine("Stack Trace: " + currentException.StackTrace.Trim());
                text_builder.AppendLine();
                text_builder.AppendLine();

                currentException = currentException.InnerException;
            }

            // remove the final newlines
            var fullText = text_builder.ToString();
            // Each entry ends with two blank lines; TrimEnd removes the ones after the last entry.
            return fullText.TrimEnd();
        }

        protected void OnPropertyChanged(PropertyChangedEventArgs eventArgs)
        {
            PropertyChanged?.Invoke(this, eventArgs);
        }
    }
}
