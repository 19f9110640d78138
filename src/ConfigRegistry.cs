using System;
using Microsoft.Win32;

namespace Configuration
{
	/// <summary>
	/// This class contains the main access to the regsitry.
	/// It a provides two-way interaction with Typemock in the registry.
	/// </summary>
	public class ConfigRegistry : IRegistry
	{
		const string LinkerCLSI = "{B146457E-9AED-4624-B1E5-968D274416EC}";

		RegistryKey CLSIkey64;	// CLSID registry key
		RegistryKey CLSIkey32;	// CLSID registry key of the 32bit world, if any

		/// <summary>
		/// Both keys are opened read-only; the 32-bit key is null on systems without a Wow6432Node,
		/// and every caller must tolerate that.
		/// </summary>
		public ConfigRegistry()
		{
			// open (readonly) classes root key
			CLSIkey64 = RegistryAccess.OpenSubKey(Registry.ClassesRoot, @"CLSID", false);
			CLSIkey32 = RegistryAccess.OpenSubKey(Registry.ClassesRoot, @"Wow6432Node\CLSID", false);
		}

		/// <summary>
		/// This method checks if the selected profiler exists
		/// </summary>
		/// <param name="CLSID">The clsid you want to find in CLSID</param>
		public bool Exists(string CLSID)
		{
			if (CLSID == null)
				return false;
			bool exists;
			RegistryKey key;

			// The 64-bit view is checked first and the 32-bit view only when the first misses.
			key = RegistryAccess.OpenSubKey(CLSIkey64, CLSID, false);
			exists = (key != null);
			if (!exists && CLSIkey32 != null) {
				key = RegistryAccess.OpenSubKey(CLSIkey32, CLSID, false);
				exists = (key != null);
			}
			if (key != null)
				key.Close();
			return exists;
		}

		/// <summary>
		/// This method retrives the name of the selected profiler
		/// </summary>
		/// <param name="CLSID">The CLSID you want to find</param>
		public string Name(string CLSID)
		{
			// The name falls back in order: VersionIndependentProgID, then ProgID, then the
			// InprocServer32 path, and finally the clsid passed in.
			string name = null;
			RegistryKey clsidKey = RegistryAccess.OpenSubKey(CLSIkey64, CLSID, false);
			if (clsidKey == null)
				clsidKey = RegistryAccess.OpenSubKey(CLSIkey32, CLSID, false);
			if (clsidKey != null) {
				RegistryKey subKey = RegistryAccess.OpenSubKey(clsidKey, "VersionIndependentProgID", false);
				if (subKey != null) {
					name = subKey.GetValue("") as string;
					subKey.Close();
				}

				if (name == null) {
					subKey = RegistryAccess.OpenSubKey(clsidKey, "ProgID", false);
					if (subKey != null) {
						name = subKey.GetValue("") as string;
						subKey.Close();
					}
				}

				if (name == null) {
					subKey = RegistryAccess.OpenSubKey(clsidKey, "InprocServer32", false);
					if (subKey != null) {
						name = subKey.GetValue("") as string;
						subKey.Close();
					}
				}
				clsidKey.Close();
			}
			return name == null ? CLSID : name;
		}

		public void SetProgramLocation64(string CLSID, string location)
		{
			SetProgramLocation(CLSIkey64, CLSID, location);
		}

		public void SetProgramLocation32(string CLSID, string location)
		{
			SetProgramLocation(CLSIkey32, CLSID, location);
		}

		/// <summary>
		/// Does nothing when the clsid or its InprocServer32 key is absent; it never creates keys.
		/// </summary>
		void SetProgramLocation(RegistryKey CLSIkey, string CLSID, string location)
		{
			RegistryKey regKey = RegistryAccess.OpenSubKey(CLSIkey, CLSID, false);
			if (regKey != null) {
				RegistryKey inprocServer = RegistryAccess.OpenSubKey(regKey, @"InprocServer32", true);
				if (inprocServer != null) {
					inprocServer.SetValue("", location);
					inprocServer.Close();
				}
				regKey.Close();
			}
		}

		/// <summary>
		/// Returns an empty string rather than null when the key or value is missing, so callers
		/// can store the result directly.
		/// </summary>
		string GetProgramLocation(RegistryKey CLSIkey, string CLSID)
		{
			RegistryKey regKey = RegistryAccess.OpenSubKey(CLSIkey, CLSID, false);
			if (regKey != null) {
				RegistryKey inprocServer = RegistryAccess.OpenSubKey(regKey, @"InprocServer32", false);
				string location = null;
				if (inprocServer != null) {
					location = inprocServer.GetValue("") as string;
					inprocServer.Close();
				}
				regKey.Close();
				if (location == null)
					location = string.Empty;
				return location;
			}
			return string.Empty;
		}

		/// <summary>
		/// These methods get & set the original (or disabled) location of the profiler DLL in the registry
		/// When "Stand alone" is checked - this means that we are enabeld
		/// Therefor - this CLSID might contain a "disabled" location, stored in reset
		/// We want to retrive this disabled location, so we can enable it
		/// </summary>
		public string GetProgramLocation64(string CLSID)
		{
			return GetProgramLocation(CLSIkey64, CLSID);
		}

		public string GetProgramLocation32(string CLSID)
		{
			return GetProgramLocation(CLSIkey32, CLSID);
		}


		/// <summary>
		/// All linker data lives as named values under InprocServer32 of the linker CLSID; null
		/// means the key or value is absent.
		/// </summary>
		string GetLinkerData(RegistryKey CLSIkey, string keyname)
		{
			RegistryKey regKey = RegistryAccess.OpenSubKey(CLSIkey, LinkerCLSI, false);

			RegistryKey inprocServer;
			string theData = null;

			if (regKey != null) {
				inprocServer = RegistryAccess.OpenSubKey(regKey, @"InprocServer32", false);
				if (inprocServer != null) {
					theData = inprocServer.GetValue(keyname) as string;
					inprocServer.Close();
				}
				regKey.Close();
			}
			return theData;
		}

		string GetLinkerData64(string keyname)
		{
			return GetLinkerData(CLSIkey64, keyname);
		}
		string GetLinkerData32(string keyname)
		{
			return GetLinkerData(CLSIkey32, keyname);
		}


		/// <summary>
		/// Values are written only when the linker CLSID key already exists, so nothing is saved
		/// before the linker is registered.
		/// </summary>
		void SetLinkerData(RegistryKey CLSIkey, string keyname, string value)
		{
			RegistryKey regKey = RegistryAccess.OpenSubKey(CLSIkey, LinkerCLSI, false);
			if (regKey != null) {
				RegistryKey inprocServer = RegistryAccess.OpenSubKey(regKey, @"InprocServer32", true);

				if (inprocServer != null) {
					inprocServer.SetValue(keyname, value);
					inprocServer.Close();
				}
				regKey.Close();
			}
		}

		void SetLinkerData64(string keyname, string value)
		{
			SetLinkerData(CLSIkey64, keyname, value);
		}
		void SetLinkerData32(string keyname, string value)
		{
			SetLinkerData(CLSIkey32, keyname, value);
		}


		/// <summary>
		/// returns the ResetCLSID value of the selectied profier
		/// This value tells us if the selected profiler is enabeld or not
		/// If there registers a value then the selected profier is linked with (or enabled)
		/// If the value is empty - this CLSID is not enabled
		/// </summary>
		public string LinkerProfilerResetCLSID64
		{
			get { return GetLinkerData64("ResetCLSID"); }
			set { SetLinkerData64("ResetCLSID", value); }
		}
		public string LinkerProfilerResetCLSID32
		{
			get { return GetLinkerData32("ResetCLSID"); }
			set { SetLinkerData32("ResetCLSID", value); }
		}

		/// <summary>
		/// These methods retrive the environment variables from our CLSID (LinkerCLSI)
		/// </summary>
		public string GetEnvironmentName64(int index)
		{
			// Variables are stored as indexed pairs, e.g. index 2 gives "EnvName2" and
			// "EnvValue2".
			return GetLinkerData64("EnvName" + index);
		}
		public string GetEnvironmentName32(int index)
		{
			return GetLinkerData32("EnvName" + index);
		}
		public string GetEnvironmentValue64(int index)
		{
			return GetLinkerData64("EnvValue" + index);
		}
		public string GetEnvironmentValue32(int index)
		{
			return GetLinkerData32("EnvValue" + index);
		}

		/// <summary>
		/// This method sets a single environment variable in the registry
		/// </summary>
		public void SetEnvironment64(int index, string name, string theValue)
		{
			SetLinkerData64("EnvName" + index, name);
			SetLinkerData64("EnvValue" + index, theValue);
		}
		public void SetEnvironment32(int index, string name, string theValue)
		{
			SetLinkerData32("EnvName" + index, name);
			SetLinkerData32("EnvValue" + index, theValue);
		}

		/// <summary>
		/// This method removes all the variables up to maximum number (offset) provided
		/// </summary>
		public void RemoveEnvironment64(int maxIndex)
		{
			RemoveEnvironment(CLSIkey64, maxIndex);
		}
		public void RemoveEnvironment32(int maxIndex)
		{
			RemoveEnvironment(CLSIkey32, maxIndex);
		}
		/// <summary>
		/// Deletes pairs 0 to maxIndex-1; a missing pair throws and is swallowed, so the loop moves
		/// on to the next index.
		/// </summary>
		void RemoveEnvironment(RegistryKey CLSIkey, int maxIndex)
		{
			RegistryKey regKey = RegistryAccess.OpenSubKey(CLSIkey, LinkerCLSI, false);
			if (regKey == null)
				return;
			RegistryKey inprocServer = RegistryAccess.OpenSubKey(regKey, @"InprocServer32", true);
			if (inprocServer != null) {
				for (int i = 0; i < maxIndex; i++) {
					try {
						inprocServer.DeleteValue("EnvName" + i);
						inprocServer.DeleteValue("EnvValue" + i);
					} catch { }
				}
				inprocServer.Close();
			}
			regKey.Close();
		}


		/// <summary>
		/// returns the ResetLocation value of the selectied profier
		/// This value tells us where the DLL is registered
		/// We will use this information to disable the selected profier, in the case that the user browses the GUI while being linked
		/// </summary>
		public string LinkerProfilerResetLocation64
		{
			get { return GetLinkerData64("Reset"); }
			set { SetLinkerData64("Reset", value); }
		}
		public string LinkerProfilerResetLocation32
		{
			get { return GetLinkerData32("Reset"); }
			set { SetLinkerData32("Reset", value); }
		}


		/// <summary>
		/// An empty value name reads the default value of InprocServer32, which is the DLL path
		/// registered for the linker CLSID.
		/// </summary>
		public string LinkerProfilerLocation64
		{
			get { return GetLinkerData64(""); }
		}
		/// <summary>
		/// Accessor to get the the DLL registered location of our current CLSID ("{B146457E-9AED-4624-B1E5-968D274416EC}")
		/// the return value should be equal the install fold of Typemock.dll
		/// </summary>
		public string LinkerProfilerLocation32
		{
			get { return GetLinkerData32(""); }
		}


		/// <summary>
		/// Disables the linkage between this application ("Stand alone") and the current linked profiler
		/// </summary>
		public void DisableProfiling()
		{
			// Removes the machine-wide profiler variables, then every COR_PROFILERn from 1 upward.
			string keyName = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
			DeleteValue(keyName, "Cor_Enable_Profiling");
			DeleteValue(keyName, "Cor_Profiler");
			DeleteAdditionalProfiling(1);
		}

		/// <summary>
		/// Establish a linkage between Typemock and the selected profiler
		/// We do this by registering in the system a well known CLSID (LinkerCLSI),
		/// this CLSID contains the location the DLL currently lies in, and the CLSID containing the selected location
		/// </summary>
		public void SetProfiling(string clsid)
		{
			string keyEntryPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
			RegistryKey keyEntry = RegistryAccess.CreateSubKey(Registry.LocalMachine, keyEntryPath);
			keyEntry.SetValue("Cor_Enable_Profiling", "1");
			keyEntry.SetValue("Cor_Profiler", clsid);
			keyEntry.Close();
		}

		/// <summary>
		/// Writes COR_PROFILER1..n in array order, then removes any higher-numbered leftovers, e.g.
		/// 2 entries clear COR_PROFILER3 onward.
		/// </summary>
		public void SetAdditionalProfiling(string[] clsid)
		{
			string keyEntryPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
			RegistryKey keyEntry = RegistryAccess.CreateSubKey(Registry.LocalMachine, keyEntryPath);
			for (int i = 0; i < clsid.Length; ++i) {
				string additionalProfilerName = @"COR_PROFILER" + (i + 1);
				keyEntry.SetValue(additionalProfilerName, clsid[i]);
			}
			keyEntry.Close();

			DeleteAdditionalProfiling(clsid.Length + 1);
		}

		void DeleteAdditionalProfiling(int index)
		{
			string keyEntryPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
			RegistryKey keyEntry = null;
			keyEntry = RegistryAccess.CreateSubKey(Registry.LocalMachine, keyEntryPath);
			// Deletion stops at the first index without a string value, so entries after a gap are
			// left in place.
			while (keyEntry.GetValue(@"COR_PROFILER" + index) is string) {
				try {
					keyEntry.DeleteValue(@"COR_PROFILER" + index);
				} catch { }
				++index;
			}
			keyEntry.Close();
		}


		/// <summary>
		/// This method checks if there is a direct launch option set in the registry
		/// This means that we are not linked through the linker CLSID, but by directly selecting a profiler
		/// </summary>
		public bool DirectProfilingSet(string clsid)
		{
			string keyEntryPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
			RegistryKey keyEntry = RegistryAccess.OpenSubKey(Registry.LocalMachine, keyEntryPath, false);
			
			if (keyEntry == null)
				return false;

			string value = keyEntry.GetValue("Cor_Profiler") as string;
			keyEntry.Close();
			// True only when the machine Cor_Profiler equals the given clsid exactly, compared
			// case-sensitively.
			return (value != null && value == clsid);
		}

		/// <summary>
		/// This 'internal' method removes a key for us from the registry
		/// </summary>
		void DeleteValue(string key, string value)
		{
			RegistryKey keyEntry = RegistryAccess.CreateSubKey(Registry.LocalMachine, key);
			try {
				keyEntry.DeleteValue(value);
			} catch {
			} finally {
				keyEntry.Close();
			}
		}
	}
}
