/*
 * WPF validation rules of the sign-in and report flows, with
 * messages from Texts. GenericEmailAddressValidationRule checks the address format and, once
 * CheckMX has looked a domain up, whether that domain can take mail (DomainCache). The login rule
 * also requires a value. .NET Framework has no mail-exchanger (MX) lookup, so CheckMX checks the
 * plainest thing it can: that the domain name resolves in DNS.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    public class GenericEmailAddressValidationRule : ValidationRule
    {
        /// <summary>
        /// Result of CheckMX per domain, filled by the flows after each lookup.
        /// </summary>
        public static Dictionary<string, bool> DomainCache { get; } = new Dictionary<string, bool>();

        private static readonly Regex EmailFormat = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

        public static async Task<bool> CheckMX(string domain)
        {
            try
            {
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(domain);
                return addresses.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string email = (value as string)?.Trim();
            if (string.IsNullOrEmpty(email)) return ValidationResult.ValidResult;
            if (!EmailFormat.IsMatch(email)) return new ValidationResult(false, Texts.EmailInvalid);

            string domain = email.Split('@')[1].Trim();
            if (DomainCache.TryGetValue(domain, out bool domainValid) && !domainValid)
                return new ValidationResult(false, Texts.EmailDomainInvalid);

            return ValidationResult.ValidResult;
        }
    }

    public class LoginEmailAddressValidationRule : GenericEmailAddressValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (string.IsNullOrWhiteSpace(value as string)) return new ValidationResult(false, Texts.ValidationFieldIsRequired);
            return base.Validate(value, cultureInfo);
        }
    }

    /// <summary>
    /// The token is required and is one word as mailed; the server decides whether it is right.
    /// </summary>
    public class TokenValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string token = (value as string)?.Trim();
            if (string.IsNullOrEmpty(token)) return new ValidationResult(false, Texts.ValidationFieldIsRequired);
            if (token.Any(char.IsWhiteSpace)) return new ValidationResult(false, Texts.InvalidToken);
            return ValidationResult.ValidResult;
        }
    }
}
