// Stand-in for the MAPI profile store that the Redemption and ProfMan COM libraries (Outlook MAPI)
// work on. Outlook is the host program and is not rebuilt, so profiles are kept where
// OutlookAgentLib.OutlookRegistry looks for them:
//
//   HKCU\Software\Microsoft\Office\16.0\Outlook\Profiles\<profile>\<section UID>
//
// Each profile section is a subkey named by its 16-byte UID in lowercase hex. A property is a value
// named by its tag with the type first ("001f6641" for tag 0x6641001F), stored as REG_BINARY:
// PT_UNICODE (001F) as UTF-16LE without a terminator (as OutlookAgentLib writes and reads it back),
// PT_STRING8 (001E) as ANSI bytes, PT_BINARY (0102) as the raw bytes. Through ProfSect a binary
// value is shown as lowercase hex. Accounts live in <profile>\9375CFF0413111d3B88A00104B2A6676\<nnnnnnnn>
// with the REG_SZ values "Service Name" and "Account Name".
// Errors are thrown as COMException with a MAPI HRESULT, the way a failing COM call surfaces in .NET.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Redemption
{
    internal static class ProfileStore
    {
        internal const string ProfilesPath = @"Software\Microsoft\Office\16.0\Outlook\Profiles";
        internal const string GlobalSection = "13dbb0c8aa05101a9bb000aa002fc45a";        // MAPI global profile section
        internal const string OutlookGlobalSection = "0a0d020000000000c000000000000046"; // read by OutlookRegistry.CheckProfileEmailAddress
        internal const string AccountsKey = "9375CFF0413111d3B88A00104B2A6676";          // read by OutlookRegistry.FindAccounts

        internal const int PR_DISPLAY_NAME = 0x3001001F, PR_PROVIDER_DISPLAY = 0x3006001F, PR_SERVICE_NAME = 0x3D09001F,
            PR_SERVICE_UID = 0x3D0C0102, PR_STORE_PROVIDERS = 0x3D000102, PR_EMSMDB_SECTION_UID = 0x3D150102,
            PR_PST_PATH = 0x6700001F, PR_EXCHANGE_MAILBOX_MARK = 0x6750001E; // 001e6750 marks the Exchange mailbox section

        internal const int MAPI_E_NOT_FOUND = unchecked((int)0x8004010F), MAPI_E_LOGON_FAILED = unchecked((int)0x80040111),
            MAPI_E_COLLISION = unchecked((int)0x80040604), MAPI_E_NOT_INITIALIZED = unchecked((int)0x80040605),
            E_INVALIDARG = unchecked((int)0x80070057), DISP_E_BADINDEX = unchecked((int)0x8002000B);

        internal static COMException Fail(int hr, string message) => new COMException(message, hr);

        internal static string[] ProfileNames()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ProfilesPath))
                return key?.GetSubKeyNames() ?? new string[0];
        }

        /// <summary>The stored name of a profile (names compare without case, as in MAPI), or null.</summary>
        internal static string FindProfile(string name)
        {
            foreach (var stored in ProfileNames())
                if (string.Equals(stored, name, StringComparison.OrdinalIgnoreCase))
                    return stored;
            return null;
        }

        internal static string ProfilePath(string profile) => ProfilesPath + "\\" + profile;

        /// <summary>Reads a property; a missing one fails with MAPI_E_NOT_FOUND.</summary>
        internal static string Get(string profile, string section, int tag)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ProfilePath(profile) + "\\" + section))
            {
                if (!(key?.GetValue(ValueName(tag)) is byte[] bytes))
                    throw Fail(MAPI_E_NOT_FOUND, $"Property 0x{tag:X8} not found in section {section} of profile '{profile}'");
                switch (tag & 0xFFFF)
                {
                    case 0x001F: return Encoding.Unicode.GetString(bytes).TrimEnd('\0');
                    case 0x001E: return Encoding.Default.GetString(bytes).TrimEnd('\0');
                    default: return Hex(bytes);
                }
            }
        }

        internal static void Set(string profile, string section, int tag, string value)
        {
            byte[] bytes;
            switch (tag & 0xFFFF)
            {
                case 0x001F: bytes = Encoding.Unicode.GetBytes(value ?? ""); break;
                case 0x001E: bytes = Encoding.Default.GetBytes(value ?? ""); break;
                case 0x0102: bytes = Unhex(value ?? ""); break;
                default: throw Fail(E_INVALIDARG, $"Property type of 0x{tag:X8} is not kept by this stand-in");
            }
            using (var key = Registry.CurrentUser.CreateSubKey(ProfilePath(profile) + "\\" + section))
                key.SetValue(ValueName(tag), bytes, RegistryValueKind.Binary);
        }

        /// <summary>Sections whose PR_SERVICE_UID names the given service: the service's providers.</summary>
        internal static List<string> SectionsOfService(string profile, string service)
        {
            var sections = new List<string>();
            using (var key = Registry.CurrentUser.OpenSubKey(ProfilePath(profile)))
                foreach (var name in key?.GetSubKeyNames() ?? new string[0])
                    using (var section = key.OpenSubKey(name))
                        if (section?.GetValue(ValueName(PR_SERVICE_UID)) is byte[] uid && Hex(uid) == service)
                            sections.Add(name);
            return sections;
        }

        /// <summary>
        /// Writes a message service section and one provider section per name; the first provider is
        /// the service's message store (PR_STORE_PROVIDERS). Returns the service UID and the store UID.
        /// </summary>
        internal static (string service, string store) AddService(string profile, string serviceName, string displayName, params string[] providers)
        {
            string service = NewUid(), store = null;
            Set(profile, service, PR_SERVICE_NAME, serviceName);
            Set(profile, service, PR_DISPLAY_NAME, displayName);
            foreach (var provider in providers)
            {
                string uid = NewUid();
                Set(profile, uid, PR_SERVICE_UID, service);
                Set(profile, uid, PR_PROVIDER_DISPLAY, provider);
                store = store ?? uid;
            }
            Set(profile, service, PR_STORE_PROVIDERS, store);
            return (service, store);
        }

        /// <summary>Adds an account entry numbered one past the highest existing one.</summary>
        internal static void AddAccount(string profile, string serviceName, string accountName)
        {
            using (var accounts = Registry.CurrentUser.CreateSubKey(ProfilePath(profile) + "\\" + AccountsKey))
            {
                int next = 1;
                foreach (var name in accounts.GetSubKeyNames())
                    if (int.TryParse(name, NumberStyles.HexNumber, null, out int n) && n >= next)
                        next = n + 1;
                using (var account = accounts.CreateSubKey(next.ToString("x8")))
                {
                    account.SetValue("Service Name", serviceName);
                    account.SetValue("Account Name", accountName);
                }
            }
        }

        internal static void CopyTree(RegistryKey from, RegistryKey to)
        {
            foreach (var name in from.GetValueNames())
            {
                var value = from.GetValue(name);
                if (value != null)
                    to.SetValue(name, value, from.GetValueKind(name));
            }
            foreach (var name in from.GetSubKeyNames())
                using (var source = from.OpenSubKey(name))
                using (var target = to.CreateSubKey(name))
                    CopyTree(source, target);
        }

        internal static string ValueName(int tag) => $"{tag & 0xFFFF:x4}{(tag >> 16) & 0xFFFF:x4}";

        internal static string NewUid() => Hex(Guid.NewGuid().ToByteArray());

        internal static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

        internal static byte[] Unhex(string hex)
        {
            if (hex.Length % 2 != 0)
                throw Fail(E_INVALIDARG, $"'{hex}' is not a hex string");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
            return bytes;
        }
    }
}
