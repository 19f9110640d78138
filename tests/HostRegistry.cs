/*
 * Gives each xUnit test a fresh registry state and install folder, and removes them afterwards.
 * The static constructor points Mono's registry and the XDG data folder at a temp folder for this
 * run. Each instance then clears five environment variables and resets the exception flag. It also
 * copies typemockconfig.xml into a new install folder and writes the product key and three COM
 * registrations. Dispose deletes those keys, every CLSID subkey and the folders.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The registry and the environment are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Configuration.Tests
{
	/// <summary>
	/// Writes what Windows and the installer would hold into Mono's registry, in a registry folder
	/// and a per-user data folder of this run's own, and removes it after each test.
	/// </summary>
	public abstract class HostRegistry : IDisposable
	{
		protected const string LinkerClsid = "{B146457E-9AED-4624-B1E5-968D274416EC}";
		protected const string AcmeClsid = "{22222222-2222-2222-2222-222222222222}";
		protected const string ContosoClsid = "{33333333-3333-3333-3333-333333333333}";
		protected const string EnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
		protected const string ProductKey = @"SOFTWARE\TypeMock\TypeMock.NET";
		protected const string LinkerDll = "/opt/linker/linker.dll";
		protected const string AcmeDll = "/opt/acme/acme.dll";
		/// <summary>
		/// The "N" format gives 32 hex digits without hyphens, so each run gets its own folder name
		/// and cannot collide with another run's.
		/// </summary>
		static readonly string RunFolder = Path.Combine(Path.GetTempPath(), "configuration-tests-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// xUnit creates a new instance for every test, so each test gets its own install folder
		/// under RunFolder.
		/// </summary>
		protected readonly string InstallDir = Path.Combine(RunFolder, Guid.NewGuid().ToString("N"));

		/// <summary>
		/// The static constructor runs before any instance, so the registry and per-user data
		/// written by every test land under RunFolder.
		/// </summary>
		static HostRegistry()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(RunFolder, "registry"));
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(RunFolder, "data"));
		}

		protected HostRegistry()
		{
			// Setting a variable to null removes it from the process environment, so values left
			// by an earlier test do not leak into this one.
			foreach (string name in new string[] { "TMOCK_NO_REGISTRY", "TM_INSTALLDIR", "TM_LICENSE", "TM_COMPANY_NAME", "COR_PROFILER" })
			{
				Environment.SetEnvironmentVariable(name, null);
			}
			RegistrySecurityException.ExceptionWasThrown = false;
			Directory.CreateDirectory(InstallDir);
			// File.Copy throws if the target already exists, which cannot happen here because
			// InstallDir is new for every instance.
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "typemockconfig.xml"), Path.Combine(InstallDir, "typemockconfig.xml"));
			SetValue(Registry.LocalMachine, ProductKey, "InstallDir", InstallDir);
			Register(LinkerClsid, null, LinkerDll);
			Register(AcmeClsid, "Acme.Profiler.1", AcmeDll);
			Register(ContosoClsid, "Contoso.Profiler", "/opt/contoso/contoso.dll");
			Registry.LocalMachine.CreateSubKey(EnvironmentKey).Close();
		}

		public void Dispose()
		{
			// The false argument stops DeleteSubKeyTree from throwing when the key is already
			// gone, as it is after a test deletes ProductKey itself.
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\TypeMock", false);
			Registry.LocalMachine.DeleteSubKeyTree(EnvironmentKey, false);
			// Every class under CLSID is removed, not just the three registered above, so anything
			// a test registers is cleaned up too.
			foreach (string clsid in Registry.ClassesRoot.OpenSubKey("CLSID").GetSubKeyNames())
			{
				Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + clsid, false);
			}
			Directory.Delete(InstallDir, true);
			// The data folder exists only if something wrote to it, and Directory.Delete throws on
			// a missing folder.
			if (Directory.Exists(Path.Combine(RunFolder, "data")))
			{
				Directory.Delete(Path.Combine(RunFolder, "data"), true);
			}
		}

		/// <summary>
		/// The profiler list of the install folder, as the installer or an earlier save left it.
		/// </summary>
		protected void WriteProfilerList(string profilers)
		{
			// This replaces the copied file with a minimal document around the fragment the caller
			// passes.
			File.WriteAllText(Path.Combine(InstallDir, "typemockconfig.xml"), "<Profilers><ProfilerList>" + profilers + "</ProfilerList></Profilers>");
		}

		/// <summary>
		/// SetValue creates the missing keys along the path, so the CLSID key is made implicitly.
		/// </summary>
		protected static void Register(string clsid, string progId, string dll)
		{
			if (progId != null)
			{
				SetValue(Registry.ClassesRoot, @"CLSID\" + clsid + @"\ProgID", "", progId);
			}
			SetValue(Registry.ClassesRoot, @"CLSID\" + clsid + @"\InprocServer32", "", dll);
		}

		protected static void SetValue(RegistryKey root, string path, string name, string value)
		{
			RegistryKey key = root.CreateSubKey(path);
			key.SetValue(name, value);
			key.Close();
		}

		protected static object GetValue(RegistryKey root, string path, string name)
		{
			RegistryKey key = root.OpenSubKey(path);
			return key == null ? null : key.GetValue(name);
		}
	}
}
