/*
 * Per-product settings kept as string values under
 * HKEY_CURRENT_USER\Software\Brimeto\<product>. The vendor key is the root namespace of these
 * classes (Brimeto). A missing key or value reads as null, and writing null deletes the value.
 * UserStatus keeps its licensing data under the product "Licensing" (AppListCache, Cookie,
 * DebugTLS, /<uuid>/Lease) and WebClient reads the host override "LicensingHost" from it.
 */
using Microsoft.Win32;

namespace Brimeto.Utils
{
    public class RegistryHelper
    {
        private const string VendorKey = @"Software\Brimeto";

        public string ProductName { get; private set; }

        private string ProductKey => VendorKey + @"\" + ProductName;

        public RegistryHelper(string productName)
        {
            ProductName = productName;
        }

        public string GetProductSetting(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ProductKey, false))
            {
                return key?.GetValue(name) as string;
            }
        }

        public void SetProductSetting(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProductKey))
            {
                if (value == null) key.DeleteValue(name, false);
                else key.SetValue(name, value, RegistryValueKind.String);
            }
        }
    }
}
