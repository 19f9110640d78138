using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Xunit;

namespace Configuration.Tests
{
	public class ProfilersModelTests : HostRegistry
	{
		/// <summary>
		/// Its one environment entry is what linking copies into the linker's EnvName0 and
		/// EnvValue0.
		/// </summary>
		const string AcmeEntry = "<Profiler Name=\"Acme\" Clsid=\"" + AcmeClsid + "\" DirectLaunch=\"false\"><EnvironmentList><ProfilerEnvronment Name=\"ACME_MODE\" TheValue=\"trace\" /></EnvironmentList></Profiler>";
		const string ContosoEntry = "<Profiler Name=\"Contoso\" Clsid=\"" + ContosoClsid + "\" DirectLaunch=\"true\" />";

		readonly List<string> statuses = new List<string>();

		ProfilersModel NewModel()
		{
			ProfilersModel model = new ProfilersModel();
			// Every status message is kept; the tests check the last one.
			model.StatusEvent += statuses.Add;
			return model;
		}

		[Fact]
		public void LoadModel_ListsTheProfilersOfTheInstallFolder()
		{
			WriteProfilerList(AcmeEntry + ContosoEntry);

			ProfilersModel model = NewModel();

			Assert.Equal(new string[] { "Acme", "Contoso" }, model.ProfilerNames);
			Assert.Null(model.GetException);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void LoadModel_WithoutProductKeyOrFile_SaysWhyAndListsNothing(bool keyPresent)
		{
			WriteProfilerList(AcmeEntry);
			if (keyPresent)
			{
				File.Delete(Path.Combine(InstallDir, "typemockconfig.xml"));
			}
			else
			{
				Registry.LocalMachine.DeleteSubKeyTree(ProductKey);
			}

			ProfilersModel model = NewModel();

			Assert.IsType(keyPresent ? typeof(FileNotFoundException) : typeof(RegistrySecurityException), model.GetException);
			Assert.Empty(model.ProfilerNames);
		}

		[Fact]
		public void AddProfiler_NamesARegisteredClsidFromItsRegistrationAndRefusesAnUnregisteredOne()
		{
			const string bare = "{55555555-5555-5555-5555-555555555555}";
			// A CLSID key with neither ProgID nor InprocServer32 is listed under the CLSID itself.
			Registry.ClassesRoot.CreateSubKey(@"CLSID\" + bare).Close();
			// VersionIndependentProgID wins over ProgID, so this one is listed as the name without
			// a version.
			SetValue(Registry.ClassesRoot, @"CLSID\" + ContosoClsid + @"\VersionIndependentProgID", "", "Contoso");
			ProfilersModel model = NewModel();

			Assert.True(model.AddProfiler(AcmeClsid));
			Assert.True(model.AddProfiler(ContosoClsid));
			Assert.True(model.AddProfiler(LinkerClsid));
			Assert.True(model.AddProfiler(bare));
			// The same CLSID may be added again under a name, and both entries are kept.
			Assert.True(model.AddProfiler(bare, "Named", true));
			Assert.False(model.AddProfiler("{99999999-9999-9999-9999-999999999999}"));
			Assert.False(model.AddProfiler("{99999999-9999-9999-9999-999999999999}", "Named", true));

			Assert.Equal(new string[] { "Acme.Profiler.1", "Contoso", LinkerDll, bare, "Named" }, model.ProfilerNames);
		}

		[Fact]
		public void CommitCopy_FiresTheEventAndKeepsTheEditsForANewModel()
		{
			WriteProfilerList(AcmeEntry + ContosoEntry);
			ProfilersModel model = NewModel();
			int changes = 0;
			model.ProfilersChangedEvent += delegate { changes++; };

			Profilers copy = model.CopyProfilers();
			copy.Remove(ContosoClsid);
			Assert.True(copy.Add(LinkerClsid, "Linker", true));
			// Edits to the copy do not show in the model until CommitCopy.
			Assert.Equal(new string[] { "Acme", "Contoso" }, model.ProfilerNames);
			model.CommitCopy();

			// One commit raises the event once, whatever the number of edits.
			Assert.Equal(1, changes);
			ProfilersModel reloaded = NewModel();
			Assert.Equal(new string[] { "Acme", "Linker" }, reloaded.ProfilerNames);
			// The environment entries survive the save and reload.
			Assert.Single(reloaded.CopyProfilers()[0].EnvironmentList);
			Assert.Null(reloaded.GetException);
		}

		[Fact]
		public void Valid_RefusesAnEmptyOrRepeatedName()
		{
			Profilers profilers = NewModel().CopyProfilers();
			profilers.Add(AcmeClsid, "Acme", false);
			Assert.True(profilers.Valid());

			profilers.Add(ContosoClsid, "Acme", true);
			Assert.False(profilers.Valid());
			// Remove goes by CLSID, not by name.
			profilers.Remove(ContosoClsid);
			profilers.Add(ContosoClsid, "", true);
			Assert.False(profilers.Valid());
		}

		[Fact]
		public void ShowOnlyAvailableProfilers_DropsUnregisteredProfilersAndIsSaved()
		{
			WriteProfilerList(ContosoEntry + AcmeEntry);
			Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + ContosoClsid);
			ProfilersModel model = NewModel();

			model.ShowOnlyAvailableProfilers = true;
			model.SaveModel();

			Assert.Equal(new string[] { "Acme" }, model.ProfilerNames);
			Assert.False(model.SelectByName("Contoso"));
			Assert.True(model.SelectByName("Acme"));
			// The index counts the filtered list: the profiler is second in the file but first
			// here, so its index is 1.
			Assert.Equal(1, model.LinkProfilerIndex);
			Assert.Equal("Acme", model.GetSelectedProfilerName());
			// Unregistered profilers are dropped, not reported as restricted.
			Assert.Equal(string.Empty, model.GetListOfRestrictedProfilers());
			Assert.True(NewModel().ShowOnlyAvailableProfilers);
		}

		[DllImport("libc")]
		static extern int setfsuid(int fsuid);

		[DllImport("libc")]
		static extern int chmod(string path, int mode);

		[Fact]
		public void ShowOnlyAvailableProfilers_SkipsAProfilerWhoseKeyCannotBeRead()
		{
			WriteProfilerList(ContosoEntry + AcmeEntry);
			// A default value gives the CLSID key itself a values file to lock.
			SetValue(Registry.ClassesRoot, @"CLSID\" + ContosoClsid, "", "Contoso");
			ProfilersModel model = NewModel();
			// Turned on while the key can still be read.
			model.ShowOnlyAvailableProfilers = true;
			// Mono raises a security exception when the key's values file cannot be read; as root
			// that takes another file system user.
			chmod(Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"), "ClassesRoot", "clsid", ContosoClsid.ToLower(), "values.xml"), 0);
			setfsuid(65534);
			try
			{
				Assert.Equal(new string[] { "Acme" }, model.ProfilerNames);
				Assert.True(model.SelectByName("Acme"));
				// The restricted list names the profiler that was skipped.
				Assert.Contains("In profiler Contoso", model.GetListOfRestrictedProfilers());
			}
			finally
			{
				// Restored in finally, so Dispose and later tests run as root again.
				setfsuid(0);
			}
		}

		[Fact]
		public void Link_NotDirect_RepointsTheProfilerAtTheLinkerUntilUnlinked()
		{
			WriteProfilerList(AcmeEntry);
			ProfilersModel model = NewModel();

			model.LinkProfilerIndex = 1;
			model.Enabled = true;

			string linker = @"CLSID\" + LinkerClsid + @"\InprocServer32";
			Assert.Equal(LinkerDll, GetValue(Registry.ClassesRoot, @"CLSID\" + AcmeClsid + @"\InprocServer32", ""));
			// The linker keeps the original path in Reset and the CLSID in ResetCLSID, so
			// unlinking can restore them.
			Assert.Equal(AcmeDll, GetValue(Registry.ClassesRoot, linker, "Reset"));
			Assert.Equal(AcmeClsid, GetValue(Registry.ClassesRoot, linker, "ResetCLSID"));
			Assert.Equal("ACME_MODE", GetValue(Registry.ClassesRoot, linker, "EnvName0"));
			Assert.Equal("trace", GetValue(Registry.ClassesRoot, linker, "EnvValue0"));
			// Linking a profiler that is not direct-launch leaves the machine Cor_Profiler unset.
			Assert.Null(GetValue(Registry.LocalMachine, EnvironmentKey, "Cor_Profiler"));
			Assert.True(model.ClsidIsValid);
			Assert.Equal("Typemock Isolator linked with Acme, you can run your tests", statuses[statuses.Count - 1]);
			ProfilersModel reloaded = NewModel();
			Assert.True(reloaded.Enabled);
			Assert.Equal("Acme", reloaded.GetSelectedProfilerName());

			reloaded.Enabled = false;

			Assert.Equal(AcmeDll, GetValue(Registry.ClassesRoot, @"CLSID\" + AcmeClsid + @"\InprocServer32", ""));
			// Reset is emptied, not deleted, while the environment names are removed.
			Assert.Equal(string.Empty, GetValue(Registry.ClassesRoot, linker, "Reset"));
			Assert.Null(GetValue(Registry.ClassesRoot, linker, "EnvName0"));
			Assert.Equal("Typemock Isolator is unlinked", statuses[statuses.Count - 1]);
			Assert.False(NewModel().Enabled);
		}

		[Fact]
		public void Link_Direct_WritesTheMachineProfilerValuesUntilUnlinked()
		{
			WriteProfilerList(AcmeEntry + ContosoEntry);
			ProfilersModel model = NewModel();
			model.LinkProfilerIndex = 1;
			model.Enabled = true;

			// Moving to a direct-launch profiler while enabled first undoes the earlier link.
			model.LinkProfilerIndex = 2;

			Assert.Equal(AcmeDll, GetValue(Registry.ClassesRoot, @"CLSID\" + AcmeClsid + @"\InprocServer32", ""));
			Assert.Null(GetValue(Registry.ClassesRoot, @"CLSID\" + LinkerClsid + @"\InprocServer32", "EnvName0"));
			Assert.Equal("1", GetValue(Registry.LocalMachine, EnvironmentKey, "Cor_Enable_Profiling"));
			Assert.Equal(LinkerClsid, GetValue(Registry.LocalMachine, EnvironmentKey, "Cor_Profiler"));
			Assert.Equal(ContosoClsid, GetValue(Registry.LocalMachine, EnvironmentKey, "COR_PROFILER1"));
			Assert.Equal("{E1A6A8C8-C7FA-4f97-843F-83F638EA4248}", GetValue(Registry.LocalMachine, EnvironmentKey, "COR_PROFILER2"));
			Assert.Equal("Typemock Isolator linked with Contoso, you can run your tests", statuses[statuses.Count - 1]);
			// The linked profiler cannot be removed.
			Assert.False(model.CanRemove(new Profiler(ContosoClsid, "Contoso", true)));

			model.Enabled = false;

			Assert.Null(GetValue(Registry.LocalMachine, EnvironmentKey, "Cor_Enable_Profiling"));
			Assert.Null(GetValue(Registry.LocalMachine, EnvironmentKey, "Cor_Profiler"));
			Assert.Null(GetValue(Registry.LocalMachine, EnvironmentKey, "COR_PROFILER1"));
			Assert.Null(GetValue(Registry.LocalMachine, EnvironmentKey, "COR_PROFILER2"));
		}

		[Fact]
		public void Link_ToAProfilerWhoseClsidIsNotRegistered_IsUndone()
		{
			WriteProfilerList(AcmeEntry);
			Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + AcmeClsid);
			ProfilersModel model = NewModel();
			model.LinkProfilerIndex = 1;

			// With no CLSID key to repoint, the link is undone and Enabled reads false again.
			model.Enabled = true;

			Assert.False(model.Enabled);
			Assert.Equal(string.Empty, GetValue(Registry.ClassesRoot, @"CLSID\" + LinkerClsid + @"\InprocServer32", "ResetCLSID"));
			Assert.Equal("Typemock Isolator is unlinked", statuses[statuses.Count - 1]);
		}

		[Fact]
		public void Enabled_WithNoOtherProfilerLinked_StaysEnabledUntilDisabled()
		{
			ProfilersModel model = NewModel();

			model.LinkProfilerIndex = 0;
			model.Enabled = true;

			Assert.True(model.Enabled);
			Assert.True(model.IsTypeMockOnly);
			Assert.Equal("1", GetValue(Registry.LocalMachine, EnvironmentKey, "Cor_Enable_Profiling"));
			Assert.Equal(LinkerClsid, GetValue(Registry.LocalMachine, EnvironmentKey, "Cor_Profiler"));
			Assert.Equal("{E1A6A8C8-C7FA-4f97-843F-83F638EA4248}", GetValue(Registry.LocalMachine, EnvironmentKey, "COR_PROFILER1"));
			// Enabling with no other profiler sends exactly one status message.
			Assert.Equal(new string[] { "Typemock Isolator enabled, you can now run your tests" }, statuses);
			Assert.True(NewModel().Enabled);

			model.Enabled = false;

			Assert.Null(GetValue(Registry.LocalMachine, EnvironmentKey, "Cor_Enable_Profiling"));
			Assert.Null(GetValue(Registry.LocalMachine, EnvironmentKey, "Cor_Profiler"));
			Assert.Null(GetValue(Registry.LocalMachine, EnvironmentKey, "COR_PROFILER1"));
			Assert.False(NewModel().Enabled);
		}

		[Fact]
		public void CheckForNewProfiler_ReportsAnUnlistedProfilerOfTheProcessOrMachine()
		{
			WriteProfilerList(AcmeEntry);
			ProfilersModel model = NewModel();
			const string unlisted = "{44444444-4444-4444-4444-444444444444}";

			Assert.Null(model.CheckForNewProfiler());
			SetValue(Registry.LocalMachine, EnvironmentKey, "COR_PROFILER", unlisted);
			Assert.Equal(unlisted, model.CheckForNewProfiler());
			// The process variable is checked ahead of the machine value: it names a listed CLSID,
			// so nothing is reported although the machine value is still unlisted.
			System.Environment.SetEnvironmentVariable("COR_PROFILER", AcmeClsid);
			Assert.Null(model.CheckForNewProfiler());
		}
	}
}
