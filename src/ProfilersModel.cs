/*
 * Keeps the profiler list, loaded from typemockconfig.xml in the install directory, together with
 * the user settings. It also tracks whether linking is enabled and which profiler is linked.
 * Changes to Enabled or LinkProfilerIndex go through Link, which rewrites the registry through
 * IRegistry: either it redirects the chosen profiler's InprocServer32 path, or it writes the
 * machine Cor_Profiler/COR_PROFILERn environment values. Link then reports the result through
 * StatusEvent. The constructor must run SetAutoReg before LoadModel, because the file path depends
 * on IsAutoReg.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using Microsoft.Win32;
using System.Security;

namespace Configuration {
	public class ProfilersModel {
		public ProfilersModel() {
			SetAutoReg();
			LoadModel();

			// The state counts as enabled when a reset clsid is stored in either the 64-bit or the
			// 32-bit view.
			enabled = !string.IsNullOrEmpty(registry.LinkerProfilerResetCLSID64) || !string.IsNullOrEmpty(registry.LinkerProfilerResetCLSID32);
			linkProfilerIndex = -1;
			if (enabled) {
				// Select always uses the 64-bit value; if no entry matches it, the index stays -1.
				// Setting Enabled to false here runs Link(-1, true), which clears the stored
				// values and disables profiling.
				if (Profiler.ClsidIsValid(registry.LinkerProfilerResetCLSID64) || Profiler.ClsidIsValid(registry.LinkerProfilerResetCLSID32)) {
					Select(registry.LinkerProfilerResetCLSID64);
				} else {
					Enabled = false;
				}
			}
			// A direct launch through the linker clsid marks the model enabled without calling
			// Link.
			if (registry.DirectProfilingSet("{B146457E-9AED-4624-B1E5-968D274416EC}")) {
				enabled = true;
			}
		}


		bool IsAutoReg { get; set; }

		public void SetAutoReg()
		{
			IsAutoReg = false;
			// A decimal or 0x-prefixed hex value above zero turns on auto-registration; a non-numeric
			// value makes int.Parse throw.
			string noReg = System.Environment.GetEnvironmentVariable("TMOCK_NO_REGISTRY");
			if (String.IsNullOrEmpty(noReg))
				return;
			System.Globalization.NumberStyles style = System.Globalization.NumberStyles.Integer;
			// For example, "0x1F" becomes "1F" and parses as 31, which turns auto-registration on.
			// "FFFFFFFF" parses as -1 and "-1" parses as -1 in decimal, so both leave it off.
			if (noReg.StartsWith("0x") || noReg.StartsWith("0X")) {
				noReg = noReg.Substring(2);
				style = System.Globalization.NumberStyles.HexNumber;
			}
			if (int.Parse(noReg, style) > 0) {
				IsAutoReg = true;
			}
			return;
		}

		const string FILENAME="typemockconfig.xml";
		static readonly string PROFILING_NAME = "COR_PROFILER";

		/// <summary>
		/// Holds the last exception caught by SaveModel or LoadModel; a later failure overwrites an
		/// earlier one, and GetException exposes it.
		/// </summary>
		Exception ex;

		IRegistry registry = new ConfigRegistry();

		Profilers profilers = new Profilers();
		UserSettings userSettings = new UserSettings();

		//true if we are enabled, false otherwise
		bool enabled;

		//the index of the profiler we are linked with
		int linkProfilerIndex = -1;

		public string Linker_CLSID
		{
			get { return "{B146457E-9AED-4624-B1E5-968D274416EC}"; }
		}

		string InstallDir
		{
			get {
				// If TM_INSTALLDIR is unset, this returns null, and Filename then becomes
				// "\typemockconfig.xml", because string concatenation treats null as empty.
				if (IsAutoReg) {
					string installDir = System.Environment.GetEnvironmentVariable("TM_INSTALLDIR");
					return installDir;
				}
				RegistryKey regKey = TypeMock.Core.GetTypemockKey(false);
				if (regKey == null) {
					// This constructor sets RegistrySecurityException.ExceptionWasThrown, which
					// makes FireStatusEvent report "unlinked". Both SaveModel and LoadModel read
					// Filename inside a try, so the throw ends up in ex.
					throw new RegistrySecurityException("The registry values of Typemock Isolator seemed to be corrupt, Please try re-install the Isolator");
				}
				return regKey.GetValue("InstallDir") as string; 
			}
		}
		string Filename
		{
			get { return InstallDir + "\\" + FILENAME; }
		}

		public void SaveModel()
		{
			// The extra types tell the serializer which element types can appear in the untyped
			// lists.
			XmlSerializer writer = new XmlSerializer(typeof(Profilers), new Type[]{ typeof(Profiler), typeof(ProfilerEnvronment)});
			try {
				// FileMode.Create truncates an existing file, so a failed serialization can leave
				// it partly written.
				using (FileStream file = new FileStream(Filename, FileMode.Create, FileAccess.Write)) {
					writer.Serialize(file, profilers);
				}
			} catch (Exception exc) {
				ex = exc;
			}
			// The settings are saved in their own try, so they are still written when the XML
			// write fails.
			try {
				userSettings.Save();
			} catch (Exception exc) {
				ex = exc;
			}
		}

		public void LoadModel()
		{
			Type type = typeof(Profilers);
			XmlSerializer reader = new XmlSerializer(type, new Type[]{ typeof(Profiler), typeof(ProfilerEnvronment)});
			// Both handlers do nothing, so unknown elements and attributes are skipped.
			reader.UnknownNode += new XmlNodeEventHandler(serializer_UnknownNode);
			reader.UnknownAttribute += new XmlAttributeEventHandler(serializer_UnknownAttribute);
			try {
				System.IO.FileStream file = new System.IO.FileStream(Filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				try {
					profilers = (Profilers)reader.Deserialize(file);
				}
				finally {
					file.Close();
				}
			} catch (Exception exc) {
				// On any failure, such as a missing file, profilers keeps its previous value, at
				// first the empty list from the field initializer.
				ex = exc;
			}
            try
            {
                userSettings = UserSettings.Load();
            }
            catch (Exception exc)
            {
                ex = exc;
            }

			// This runs even when both loads failed, using whichever objects the fields still
			// hold.
			this.profilers.SetUserSettings(userSettings);
		}

		void serializer_UnknownNode(object sender, XmlNodeEventArgs e)
		{
		}

		void serializer_UnknownAttribute(object sender, XmlAttributeEventArgs e)
		{
		}

		public Exception GetException
		{
			get {
				return ex;
			}
		}

		/// <summary>
		/// A linear search for an exact clsid match that takes the first hit, or -1 if none. It
		/// neither calls Link nor raises events.
		/// </summary>
		void Select(string clsid)
		{
			linkProfilerIndex = -1;
			for (int i = 0; i < profilers.Count; i++) {
				if (profilers[i].Clsid == clsid) {
					linkProfilerIndex = i;
					break;
				}
			}
		}	

		/*
		 * Checks if a new guid to be registered is in the "free" environment key, 
		 * to see if there is a guid already registered but not linked, or if
		 * someone else wants to register their own guid.
		 */
		public string CheckForNewProfiler()
		{
			// The process variable takes precedence over the machine value. A clsid is returned
			// only when the list does not already contain it.
			string newProfiler = System.Environment.GetEnvironmentVariable(PROFILING_NAME);

			if (newProfiler == null) {
				string keyEntryPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
				RegistryKey keyEntry = Registry.LocalMachine.OpenSubKey(keyEntryPath);
				newProfiler = keyEntry.GetValue(PROFILING_NAME) as string;
				keyEntry.Close();
			}
			
			if (newProfiler != null && !Contains(newProfiler))
				return newProfiler;

			return null;
		}

		public bool ShowOnlyAvailableProfilers {
			get { return userSettings.ShowOnlyAvailableProfilers; }
			set {
				// The linked clsid is captured before the setting changes and looked up again
				// afterwards. When nothing was linked, the index is left at -1.
				if (value != userSettings.ShowOnlyAvailableProfilers) {
					string selectedProfiler = string.Empty;
					if (linkProfilerIndex >= 0) {
						selectedProfiler = profilers[linkProfilerIndex].Clsid;
					}
					userSettings.ShowOnlyAvailableProfilers = value;
					if (selectedProfiler.Length > 0) {
						Select(selectedProfiler);
					}
				}
			}
		}
		
		public string GetSelectedProfilerName()
		{
			if (linkProfilerIndex < 0)
				return null;
			else
				return profilers[linkProfilerIndex].Name;
		}
		
		public string [] ProfilerNames
		{
			get {
				return profilers.Names;
			}
		}

		public string GetListOfRestrictedProfilers()
		{
			return profilers.GetListOfRestrictedProfilers();
		}


		public bool Contains(string clsid)
		{
			return profilers.Contains(clsid);
		}

		public Profilers CopyProfilers()
		{
			return profilers.Copy();
		}

		public bool AddProfiler(string clsid)
		{
			return profilers.Add(clsid);
		}

		public bool AddProfiler(string clsid, string name, bool directLaunch)
		{
			return profilers.Add(clsid, name, directLaunch);
		}

		public void CommitCopy()
		{
			// Same capture-and-reselect pattern. With nothing linked, Select("") normally leaves
			// the index at -1. Link is not called.
			string selectedProfiler = string.Empty;
			if (linkProfilerIndex >= 0) {
				selectedProfiler = profilers[linkProfilerIndex].Clsid;
			}
			profilers.CommitCopy();
			SaveModel();
			Select(selectedProfiler);

            if (ProfilersChangedEvent != null)
            {
                ProfilersChangedEvent();
            }
        }

        public bool Enabled
		{
            get { return enabled; }
            set
            {
                // Only a real change calls Link, with the previous state; otherwise just the
                // status is raised again.
                bool wasEnabled = enabled;
                enabled = value;
                if (enabled != wasEnabled)
                {
                    Link(linkProfilerIndex, wasEnabled);
                }
                else
                {
                    FireStatusEvent();
                }
            }
        }

        public int LinkProfilerIndex
		{
			// The public index is one-based, with 0 meaning no profiler: setting 3 selects
			// profilers[2], and internal -1 reads as 0.
			get { return linkProfilerIndex + 1; }
			set
			{
                int oldIndex = linkProfilerIndex;
                linkProfilerIndex = value - 1;
                if (oldIndex != linkProfilerIndex)
                {
                    Link(oldIndex, enabled);
                }
            }
		}

        public bool ClsidIsValid
        {
            get
            {
                // When nothing is linked, IsTypeMockOnly is true and short-circuits, so
                // profilers[-1] is never evaluated.
                return !IsTypeMockOnly &&
                        Profiler.ClsidIsValid(profilers[linkProfilerIndex].Clsid);
            }
        }

        public bool SelectByName(string name)
		{
            // Only the selection moves; Link is not called, so the registry is left as it is.
            int idx = profilers.IndexOf(name);
            if (idx >= 0)
            {
                Select(profilers[idx].Clsid);
            }
            return idx >= 0;
        }

		public bool IsTypeMockOnly
        {
			get { return linkProfilerIndex == -1; }
		}

		public bool CanRemove(Profiler profiler)
		{
			// Removal is refused only when linking is enabled and the profiler has the same clsid
			// as the linked one.
			return !enabled || linkProfilerIndex < 0 || profilers[linkProfilerIndex].Clsid != profiler.Clsid;
		}

		bool IsRegistered()
		{
			return !string.IsNullOrEmpty(registry.LinkerProfilerResetLocation64)
				|| !string.IsNullOrEmpty(registry.LinkerProfilerResetLocation32);
		}

		void Link(int oldIndex, bool wasEnabled)
		{
			// No profiler counts as direct launch. For example, if the model was enabled with no
			// profiler and now links a non-direct profiler, both directLaunchOld and !directLaunch
			// hold, so the machine profiling values are deleted.
			bool directLaunchOld = oldIndex < 0 || profilers[oldIndex].DirectLaunch;
			bool directLaunch = linkProfilerIndex < 0 || profilers[linkProfilerIndex].DirectLaunch; 
			bool disableProfiling = wasEnabled && directLaunchOld != false &&
				(!enabled || !directLaunch);

			// The old profiler's InprocServer32 path is restored from the stored reset values
			// before those values are cleared.
			if (IsRegistered()) {
				registry.SetProgramLocation64(registry.LinkerProfilerResetCLSID64, registry.LinkerProfilerResetLocation64);
				registry.SetProgramLocation32(registry.LinkerProfilerResetCLSID32, registry.LinkerProfilerResetLocation32);
				registry.LinkerProfilerResetLocation64 = string.Empty;
				registry.LinkerProfilerResetLocation32 = string.Empty;
			}
			// These are cleared on every call, so a disabled model reads as empty in the
			// constructor's enabled check.
			registry.LinkerProfilerResetCLSID64 = string.Empty;
			registry.LinkerProfilerResetCLSID32 = string.Empty;

			if (disableProfiling)
				registry.DisableProfiling();

			if (oldIndex >= 0) {
				// RemoveEnvironment deletes EnvName0..EnvValue(n-1) for the old profiler's count
				// n.
				registry.RemoveEnvironment64(profilers[oldIndex].EnvironmentList.Count);
				registry.RemoveEnvironment32(profilers[oldIndex].EnvironmentList.Count);
			}

			if (enabled) {
				string[] clsids;
				string selectedClsid = string.Empty;

				if (linkProfilerIndex >= 0) {
					selectedClsid = RemoveClsidPrefix(profilers[linkProfilerIndex].Clsid);
					// The selected clsid comes first and a fixed second clsid follows; they become
					// COR_PROFILER1 and COR_PROFILER2.
					clsids = new string[] { selectedClsid, "{E1A6A8C8-C7FA-4f97-843F-83F638EA4248}" };

					registry.LinkerProfilerResetCLSID64 = selectedClsid;
					registry.LinkerProfilerResetCLSID32 = selectedClsid;
					for (int i = 0; i < profilers[linkProfilerIndex].EnvironmentList.Count; i++) {
						ProfilerEnvronment env = profilers[linkProfilerIndex].EnvironmentList[i] as ProfilerEnvronment;
						// Variable i is stored as EnvName{i}/EnvValue{i} in both views.
						registry.SetEnvironment64(i, env.Name, env.TheValue);
						registry.SetEnvironment32(i, env.Name, env.TheValue);
					}
				} else {
					clsids = new string[] { "{E1A6A8C8-C7FA-4f97-843F-83F638EA4248}" };
				}

				// Reached only with a linked profiler, because no profiler counts as direct. The
				// profiler's current InprocServer32 path is saved as the reset location, then
				// replaced with the linker's own InprocServer32 path.
				if (!directLaunch) {
					registry.LinkerProfilerResetLocation64 = registry.GetProgramLocation64(selectedClsid);
					registry.LinkerProfilerResetLocation32 = registry.GetProgramLocation32(selectedClsid);
					registry.SetProgramLocation64(selectedClsid, registry.LinkerProfilerLocation64);
					registry.SetProgramLocation32(selectedClsid, registry.LinkerProfilerLocation32);
				} else {
					registry.SetProfiling(Linker_CLSID);
					// Cor_Profiler names the linker clsid. SetAdditionalProfiling writes
					// COR_PROFILER1..n and then deletes the leftover entries from n+1 on.
					registry.SetAdditionalProfiling(clsids);
				}

				// A linked profiler whose clsid is not registered is undone: setting Enabled to
				// false here re-enters Link to undo what was just written.
				if (!IsTypeMockOnly && !ClsidIsValid && Enabled) {
					Enabled = false;
				}
			} 
			// This runs on every call, so an undo re-entered through Enabled raises its own status
			// before this one does.
			FireStatusEvent();
		}

		string RemoveClsidPrefix(string clsid)
		{
			string registryClsid = clsid;
			// Remove the 'TM!!!!!!' prefix from pseudo clsid
			if (clsid.StartsWith("TM")) {
				// Strings not starting with "TM" come back unchanged; Profiler.ClsidIsValid uses
				// the same six-character rule.
				registryClsid = clsid.Remove(0, 6);
			}
			return registryClsid;
		}


		public event StatusEventHandler StatusEvent;

		public void FireStatusEvent()
		{
			if (StatusEvent != null)
            {
                string txt;
                // ExceptionWasThrown is a process-wide flag; once any RegistrySecurityException
                // constructor has set it, the text stays "unlinked" even while enabled.
                if (enabled && !RegistrySecurityException.ExceptionWasThrown)
                {
                    if (IsTypeMockOnly)
                    {
                        txt = "Typemock Isolator enabled, you can now run your tests";
                    }
                    else
                    {
                        txt = "Typemock Isolator linked with " + profilers[linkProfilerIndex].Name + ", you can run your tests";
                    }
                }
                else
                {
                    txt = "Typemock Isolator is unlinked";
                }
				StatusEvent(txt);
			}
		}


		/// <summary>
		/// Raised by CommitCopy after the committed list has been saved and the selection restored.
		/// </summary>
		public event ProfilersChangedEventHandler ProfilersChangedEvent;
	}
}
