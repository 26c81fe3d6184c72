/*
 * Gathers account names for the current user from two registry roots: the names of IdentityCRL
 * subkeys and the EmailAddress values of Office 16.0 identity subkeys, keeping only entries
 * containing @. A missing root key yields an empty sequence rather than an error.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutlookAgentLib
{
	public static class RegistryAccountsLocator
	{
		private const string IdentityCRLRegistryRootPath = @"Software\Microsoft\IdentityCRL\UserExtendedProperties";
		private const string IdentitiesOffice2016RegistryRootPath = @"Software\Microsoft\Office\16.0\Common\Identity\Identities";

		public static IEnumerable<string> FindIdentityCRLAccounts()
		{
			var accounts = new List<string>();

			using (var root = Registry.CurrentUser.OpenSubKey(IdentityCRLRegistryRootPath))
			{
				var accountNames = root?.GetSubKeyNames();
				if (accountNames != null)
				{
					foreach (var accountName in accountNames)
					{
						// Subkeys whose names have no @ are skipped; duplicates are removed below.
						if (accountName.Contains("@")) // Identity name must be an account
							accounts.Add(accountName);
					}
				}
			}

			return accounts.Distinct();
		}

		public static IEnumerable<string> FindOfficeAccounts()
		{
			var accounts = new List<string>();

			// User accounts used for Office versions 2013+
			using (var root = Registry.CurrentUser.OpenSubKey(IdentitiesOffice2016RegistryRootPath))
			{
				var idNames = root?.GetSubKeyNames();
				if (idNames != null)
				{
					foreach (var idName in idNames)
					{
						using (var id = root.OpenSubKey(idName))
						{
							// The pattern match skips identities whose EmailAddress reads as null,
							// and id? covers a subkey that cannot be opened.
							if (id?.GetValueAsString("EmailAddress") is string email && email.Contains("@"))
								accounts.Add(email);
						}
					}
				}
			}

			return accounts.Distinct();
		}
	}
}
