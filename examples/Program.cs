/*
 * Sets up the registry state a host would hold, then runs the library through eight numbered steps
 * and prints each result. The host state is a product key whose InstallDir is this program's
 * folder, three COM class registrations and an empty environment key. The steps share one
 * ProfilersModel, so later steps see what earlier ones added, linked or saved. Fresh
 * ProfilersModel instances are created at points to show what was persisted rather than what the
 * live model holds. The closing block takes the two added profilers back out of the saved list.
 */
using System;
using Configuration;
using Microsoft.Win32;

namespace Example
{
	/// <summary>
	/// Writes what Windows and the installer would hold into the registry, then runs each job of
	/// the library and prints what it returns.
	/// </summary>
	class Program
	{
		const string LinkerClsid = "{B146457E-9AED-4624-B1E5-968D274416EC}";
		const string AcmeClsid = "{22222222-2222-2222-2222-222222222222}";
		const string ContosoClsid = "{33333333-3333-3333-3333-333333333333}";
		const string EnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

		static void Main()
		{
			// The host's part: the product key, the linker, two profilers and the environment key.
			RegistryKey product = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TypeMock\TypeMock.NET");
			// Both separators are trimmed, so a base directory such as "/app/bin/" is stored as
			// "/app/bin" on either platform.
			product.SetValue("InstallDir", AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
			product.Close();
			// No ProgID is passed, so Register writes only the InprocServer32 path for the linker
			// class.
			Register(LinkerClsid, null, "/opt/linker/linker.dll");
			Register(AcmeClsid, "Acme.Profiler.1", "/opt/acme/acme.dll");
			Register(ContosoClsid, "Contoso.Profiler", "/opt/contoso/contoso.dll");
			// Creating and closing the key makes sure the environment key exists without writing
			// any value into it.
			Registry.LocalMachine.CreateSubKey(EnvironmentKey).Close();

			ProfilersModel model = new ProfilersModel();
			// Status messages raised by the calls below are printed indented, between the numbered
			// lines.
			model.StatusEvent += delegate(string message) { Console.WriteLine("  status: " + message); };
			Console.WriteLine("1. loaded: [" + string.Join(", ", model.ProfilerNames) + "], exception: " + model.GetException);

			Console.WriteLine("2. add " + AcmeClsid + ": " + model.AddProfiler(AcmeClsid));
			Console.WriteLine("   add Contoso (direct launch): " + model.AddProfiler(ContosoClsid, "Contoso", true));
			// No CLSID key exists for this value, so this shows what AddProfiler returns for a
			// class that is not registered.
			Console.WriteLine("   add an unregistered CLSID: " + model.AddProfiler("{99999999-9999-9999-9999-999999999999}"));
			// Saving first is what lets the new model on the next line read back the added
			// profilers.
			model.SaveModel();
			Console.WriteLine("   a new model lists: [" + string.Join(", ", new ProfilersModel().ProfilerNames) + "]");

			// Removing the class registration gives the available-only filter something to drop;
			// the class is registered again just below so the linking steps can still find it.
			Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + ContosoClsid);
			model.ShowOnlyAvailableProfilers = true;
			Console.WriteLine("3. Contoso unregistered, only available: [" + string.Join(", ", model.ProfilerNames) + "]");
			model.ShowOnlyAvailableProfilers = false;
			Register(ContosoClsid, "Contoso.Profiler", "/opt/contoso/contoso.dll");

			Console.WriteLine("4. link " + model.ProfilerNames[0] + " (not direct):");
			model.LinkProfilerIndex = 1;
			model.Enabled = true;
			// An empty value name reads the key's default value, which Register uses to hold the
			// DLL path.
			Console.WriteLine("   its InprocServer32: " + Read(Registry.ClassesRoot, @"CLSID\" + AcmeClsid + @"\InprocServer32", ""));
			Console.WriteLine("   reset data kept: " + Read(Registry.ClassesRoot, @"CLSID\" + LinkerClsid + @"\InprocServer32", "Reset"));
			Console.WriteLine("   link Contoso (direct):");
			model.LinkProfilerIndex = 2;
			// Read returns null for a missing key, and concatenating null prints nothing, so an
			// unset value shows as an empty field.
			Console.WriteLine("   Cor_Profiler: " + Read(Registry.LocalMachine, EnvironmentKey, "Cor_Profiler") + ", COR_PROFILER1: " + Read(Registry.LocalMachine, EnvironmentKey, "COR_PROFILER1"));
			Console.WriteLine("   a new model is linked with: " + new ProfilersModel().GetSelectedProfilerName());
			Console.WriteLine("   unlink:");
			model.Enabled = false;
			Console.WriteLine("   Cor_Profiler: " + Read(Registry.LocalMachine, EnvironmentKey, "Cor_Profiler") + ", " + AcmeClsid + " InprocServer32: " + Read(Registry.ClassesRoot, @"CLSID\" + AcmeClsid + @"\InprocServer32", ""));

			Console.WriteLine("5. enable with no other profiler linked:");
			model.LinkProfilerIndex = 0;
			model.Enabled = true;
			// Enabled is read back after being set, so the printout shows whether enabling took
			// effect with index 0.
			Console.WriteLine("   enabled: " + model.Enabled + ", Cor_Profiler: " + Read(Registry.LocalMachine, EnvironmentKey, "Cor_Profiler"));
			model.Enabled = false;

			// SetMachineEnvironment writes into the environment registry key, not into this
			// process's environment.
			SetMachineEnvironment("COR_PROFILER", "{44444444-4444-4444-4444-444444444444}");
			Console.WriteLine("6. new profiler {4444...}: " + model.CheckForNewProfiler());
			SetMachineEnvironment("COR_PROFILER", AcmeClsid);
			// The ?? prints "none" when CheckForNewProfiler returns null for a profiler that is
			// already listed.
			Console.WriteLine("   new profiler when it is listed: " + (model.CheckForNewProfiler() ?? "none"));

			PackManager.SetLicense("SharePoint", "PACK-LICENCE-KEY", "Acme Ltd");
			string licence, company;
			PackManager.GetDetailsForPack("SharePoint", out licence, out company);
			Console.WriteLine("7. packs: [" + string.Join(", ", PackManager.GetPackList()) + "], SharePoint: " + licence + " / " + company);
			PackManager.RemoveLicense("SharePoint");
			PackManager.GetDetailsForPack("SharePoint", out licence, out company);
			Console.WriteLine("   after removal: '" + licence + "'");

			// The tests expect status 2 and false for this same made-up key.
			Console.WriteLine("8. made-up key ABCD-EFGH-IJKL-MNOP-QRST: status " + Tml.CheckLicense("ABCD-EFGH-IJKL-MNOP-QRST", "Acme Ltd") + ", enterprise " + Tml.Hel());

			// Leave the shipped profiler list as it was.
			Profilers copy = model.CopyProfilers();
			copy.Remove(AcmeClsid);
			copy.Remove(ContosoClsid);
			model.CommitCopy();
		}

		/// <summary>
		/// CreateSubKey opens a key that already exists, so calling this again for a class rewrites
		/// its ProgID and DLL path.
		/// </summary>
		static void Register(string clsid, string progId, string dll)
		{
			RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid);
			if (progId != null)
			{
				key.CreateSubKey("ProgID").SetValue("", progId);
			}
			key.CreateSubKey("InprocServer32").SetValue("", dll);
			key.Close();
		}

		static void SetMachineEnvironment(string name, string value)
		{
			RegistryKey key = Registry.LocalMachine.CreateSubKey(EnvironmentKey);
			key.SetValue(name, value);
			key.Close();
		}

		/// <summary>
		/// Returns null instead of throwing when the key is absent, which lets the steps print
		/// unset values.
		/// </summary>
		static object Read(RegistryKey root, string path, string name)
		{
			RegistryKey key = root.OpenSubKey(path);
			return key == null ? null : key.GetValue(name);
		}
	}
}
