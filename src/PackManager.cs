/*
 * Reads and writes license details for a main product and its optional packs, all kept in the
 * Windows registry. The main product is identified by IsolatorProductName: its license and company
 * go through TypeMock.Core or through values on the root key from GetTypemockKey. Each other pack
 * is a subkey under "Packs" with its own "License" and "Company" values. Every public method opens
 * the keys it needs and closes whichever were opened in a finally block, so an exception still
 * releases them.
 */
using System;
using System.Xml.Serialization;

namespace Configuration
{
	public class PackManager
	{
		/// <summary>
		/// Builds the pack list with the main product name first, then every subkey of "Packs" that
		/// opens. For example, subkeys A and B give {IsolatorProductName, "A", "B"}. Without a
		/// "Packs" key the array holds only the main product name.
		/// </summary>
		public static string[] GetPackList()
		{
			string[] retVal;
			Microsoft.Win32.RegistryKey typemockKey = null;
			Microsoft.Win32.RegistryKey packsKey = null;
			try
			{
				typemockKey  = TypeMock.Core.GetTypemockKey(true);
				packsKey = RegistryAccess.OpenSubKey(typemockKey, "Packs", false);
				if (packsKey == null)
				{
					retVal = new string[] {IsolatorProductName};
				}
				else
				{
					System.Collections.ArrayList tempList = new System.Collections.ArrayList();
					tempList.Add(IsolatorProductName);
					FillAllPacks(packsKey, tempList);

					// Copies the untyped ArrayList into a string array in the same order.
					retVal = new string[tempList.Count];
					for (int i = 0; i < tempList.Count; i++)
					{
						retVal[i] = tempList[i] as string;
					}
				}
			}
			finally
			{
				if (typemockKey != null)
				{
					typemockKey.Close();
				}

				if (packsKey != null)
				{
					packsKey.Close();
				}
			}

			return retVal;
		}

		private static void FillEnabledPacks(Microsoft.Win32.RegistryKey packsKey, System.Collections.ArrayList tempList)
		{
			foreach (string packNmae in packsKey.GetSubKeyNames())
			{
				Microsoft.Win32.RegistryKey packKey = packsKey.OpenSubKey(packNmae, false);
				if (packKey != null)
				{
					string enable = packKey.GetValue("Enabled") as string;
					if (enable == true.ToString())
					{
						tempList.Add(packNmae);
					}
					packKey.Close();
				}
			}
		}
		/// <summary>
		/// Opens each subkey only to confirm it can be opened, then closes it at once. Names whose
		/// subkey returns null are left out.
		/// </summary>
		private static void FillAllPacks(Microsoft.Win32.RegistryKey packsKey, System.Collections.ArrayList tempList)
		{
			foreach (string packNmae in packsKey.GetSubKeyNames())
			{
				Microsoft.Win32.RegistryKey packKey = packsKey.OpenSubKey(packNmae, false);
				if (packKey != null)
				{
					tempList.Add(packNmae);
					packKey.Close();
				}
			}
		}
		/// <summary>
		/// The out values start empty, but the "as string" casts turn any non-string registry value
		/// into null.
		/// </summary>
		public static void GetDetailsForPack(string packName, out string licenseKey, out string companyName)
		{		
			licenseKey = String.Empty;
			companyName = String.Empty;
			Microsoft.Win32.RegistryKey typemockKey = null;
			Microsoft.Win32.RegistryKey packNameKey  = null;
			try
			{
				typemockKey = TypeMock.Core.GetTypemockKey(true);
				if (packName == IsolatorProductName)
				{
					licenseKey = RegistryAccess.GetValue (typemockKey, "License") as string;
					companyName = RegistryAccess.GetValue (typemockKey, "Company") as string;
				}
				else
				{
					// A pack's values are read from the relative path "Packs\<packName>" under the
					// root key.
					packNameKey = RegistryAccess.OpenSubKey(typemockKey, "Packs\\" + packName, false);
					licenseKey = RegistryAccess.GetValue (packNameKey, "License") as string;
					companyName = RegistryAccess.GetValue (packNameKey, "Company") as string;
				}

			}
			finally
			{
				if (typemockKey != null)
				{
					typemockKey.Close();
				}
				if (packNameKey != null)
				{
					packNameKey.Close();
				}
			}
		}
		/// <summary>
		/// The main product is cleared through Core.License. For a pack, only its "License" value
		/// is set to empty, and "Company" is left as it was.
		/// </summary>
		public static void RemoveLicense(string packName)
		{
			Microsoft.Win32.RegistryKey typemockKey = null;
			Microsoft.Win32.RegistryKey packsKey = null;
			Microsoft.Win32.RegistryKey packNameKey  = null;
			try
			{
				// This is an exact, case-sensitive comparison, so any other spelling is handled as
				// a pack name.
				if (packName == IsolatorProductName)
				{
					TypeMock.Core core = new TypeMock.Core();
					core.License = String.Empty;
				}
				else
				{
					typemockKey = TypeMock.Core.GetTypemockKey(true);
					packsKey  = GetOrCreatePacksKey(typemockKey);
					packNameKey = GetOrCreatePackNameKey(packsKey, packName);
					RegistryAccess.SetNamedValue (packNameKey, "License", String.Empty);
				}
			}
			finally
			{
				CloseAllKeys(typemockKey, packsKey, packNameKey);
			}
		}
		/// <summary>
		/// Follows the same split as RemoveLicense, but writes both the license and the company.
		/// For packs, the "Packs" and pack keys come from RegistryAccess.CreateSubKey.
		/// </summary>
		public static void SetLicense(string packName, string licenseKey, string companyName)
		{
			Microsoft.Win32.RegistryKey typemockKey = null;
			Microsoft.Win32.RegistryKey packsKey = null;
			Microsoft.Win32.RegistryKey packNameKey  = null;
			try
			{
				if (packName == IsolatorProductName)
				{
					TypeMock.Core core = new TypeMock.Core();
					core.License = licenseKey;
					core.CompanyName = companyName;

				}
				else
				{
					typemockKey = TypeMock.Core.GetTypemockKey(true);
					packsKey  = GetOrCreatePacksKey(typemockKey);
					packNameKey = GetOrCreatePackNameKey(packsKey, packName);
					RegistryAccess.SetNamedValue (packNameKey, "License", licenseKey);
					RegistryAccess.SetNamedValue (packNameKey, "Company", companyName);
				}
			}
			finally
			{
				CloseAllKeys(typemockKey, packsKey, packNameKey);
			}
		}

		private static Microsoft.Win32.RegistryKey GetOrCreatePackNameKey (Microsoft.Win32.RegistryKey packsKey, string productName)
		{
			Microsoft.Win32.RegistryKey retVal = RegistryAccess.CreateSubKey(packsKey, productName);
			return retVal;
		}

		private static Microsoft.Win32.RegistryKey GetOrCreatePacksKey (Microsoft.Win32.RegistryKey typemockKey)
		{
			Microsoft.Win32.RegistryKey retVal = RegistryAccess.CreateSubKey(typemockKey, "Packs");
			return retVal;
		}

		/// <summary>
		/// The main-product branches open no keys and pass three nulls here, so nothing is closed
		/// for them.
		/// </summary>
		private static void CloseAllKeys(Microsoft.Win32.RegistryKey typemockKey, Microsoft.Win32.RegistryKey packsKey, Microsoft.Win32.RegistryKey packNameKey)
		{
			if (typemockKey != null) typemockKey.Close();
			if (packNameKey != null) packNameKey.Close();
			if (packsKey != null) packsKey.Close();
		}
		/// <summary>
		/// This name serves both as the first entry of GetPackList and as the value that sends
		/// calls to root-key values instead of a "Packs" subkey.
		/// </summary>
		private static readonly string IsolatorProductName = "Typemock Isolator";
	}
}
