/*
 * Converts between plain strings and SecureString, and defines small holders for a registry
 * value's name, text and kind. ConvertToSecureString copies characters up to the first NUL and
 * then seals the result read-only. ConvertToInsecureString goes through an unmanaged BSTR.
 * Signature adds a signature type to the holder.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace OutlookAgentLib
{
    public class Security
    {
        public static SecureString ConvertToSecureString(string insecure)
        {
            SecureString secureString = new SecureString();

            foreach (char c in insecure)
            {
                // Input is treated as NUL-terminated, so "ab\0cd" yields a two-character secure
                // string.
                if (c == 0)
                    break;
				
                secureString.AppendChar(c);
            }

            // Be sure to make the password string immutable
            secureString.MakeReadOnly();
            return secureString;
        }

        public static string ConvertToInsecureString(SecureString secure)
        {
            string insecure = string.Empty;
            IntPtr bstr = Marshal.SecureStringToBSTR(secure);
            try
            {
                insecure = Marshal.PtrToStringBSTR(bstr);

            }
            finally
            {
                // Sits in finally so the unmanaged plaintext copy is zeroed and freed even if
                // PtrToStringBSTR throws.
                Marshal.ZeroFreeBSTR(bstr);
            }

            return insecure;
        }
    }

    public class RegistryHoldValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public Microsoft.Win32.RegistryValueKind RegItemType { get; set; }

        public RegistryHoldValue()
        {
            this.Name = this.Value = string.Empty;
            this.RegItemType = Microsoft.Win32.RegistryValueKind.Unknown;
        }
    }

    public class Signature : RegistryHoldValue
    {
        public SignatureType SigType { get; set; }

        public Signature()
        {
            this.SigType = SignatureType.Unknown;
        }
    }
}
