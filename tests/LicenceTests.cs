/*
 * Tests PackManager's licence storage and Tml's rejection of keys that do not validate. They also
 * test how SetLicense behaves when TMOCK_NO_REGISTRY and TM_INSTALLDIR are set. Each test starts
 * from the state HostRegistry builds.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace Configuration.Tests
{
	public class LicenceTests : HostRegistry
	{
		const string Product = "Typemock Isolator";
		const string MadeUpKey = "ABCD-EFGH-IJKL-MNOP-QRST";

		[Fact]
		public void PackManager_KeepsTheLicencesOfTheProductAndItsPacks()
		{
			// A fresh registry lists only the product itself.
			Assert.Equal(new string[] { Product }, PackManager.GetPackList());

			PackManager.SetLicense(Product, MadeUpKey, "Acme Ltd");
			PackManager.SetLicense("SharePoint", "PACK-KEY", "Pack Ltd");

			// Mono's registry gives key names back in lower case.
			Assert.Equal(new string[] { Product, "SharePoint" }, PackManager.GetPackList(), StringComparer.OrdinalIgnoreCase);
			string licence, company;
			PackManager.GetDetailsForPack(Product, out licence, out company);
			Assert.Equal(MadeUpKey + "/Acme Ltd", licence + "/" + company);
			PackManager.GetDetailsForPack("SharePoint", out licence, out company);
			Assert.Equal("PACK-KEY/Pack Ltd", licence + "/" + company);

			PackManager.RemoveLicense(Product);
			PackManager.RemoveLicense("SharePoint");

			PackManager.GetDetailsForPack(Product, out licence, out company);
			Assert.Equal(string.Empty, licence);
			PackManager.GetDetailsForPack("SharePoint", out licence, out company);
			// After RemoveLicense, the licence is expected to be empty while the company is
			// expected to stay.
			Assert.Equal("/Pack Ltd", licence + "/" + company);
		}

		[Theory]
		[InlineData("not a key")]
		[InlineData("PREF-" + MadeUpKey)]
		[InlineData(MadeUpKey)]
		public void CheckLicense_FailsForAMalformedOrMadeUpKey(string key)
		{
			PackManager.SetLicense(Product, key, "Acme Ltd");

			// All three keys must give status 2, even after being stored with SetLicense: free
			// text, a prefixed key and the bare made-up key.
			Assert.Equal(2, Tml.CheckLicense(key, "Acme Ltd"));
			Assert.False(Tml.Hel());
			Assert.False(Tml.Hpl());
		}

		[Theory]
		[InlineData("12")]
		[InlineData("0X1")]
		public void AutoRegistration_TakesInstallFolderLicenceAndCompanyFromTheEnvironment(string noRegistry)
		{
			// A registry licence is stored first, so the checks below can show that the second
			// SetLicense call left it untouched.
			PackManager.SetLicense(Product, "REGISTRY-KEY", "Registry Ltd");
			Environment.SetEnvironmentVariable("TMOCK_NO_REGISTRY", noRegistry);
			Environment.SetEnvironmentVariable("TM_INSTALLDIR", InstallDir);

			PackManager.SetLicense(Product, MadeUpKey, "Acme Ltd");

			Assert.Equal(MadeUpKey + "/Acme Ltd", Environment.GetEnvironmentVariable("TM_LICENSE") + "/" + Environment.GetEnvironmentVariable("TM_COMPANY_NAME"));
			string licence, company;
			PackManager.GetDetailsForPack(Product, out licence, out company);
			Assert.Equal("REGISTRY-KEY/Registry Ltd", licence + "/" + company);
			// With the product key gone, the model must still load without an exception, since
			// TM_INSTALLDIR remains set to the install folder.
			Registry.LocalMachine.DeleteSubKeyTree(ProductKey);
			Assert.Null(new ProfilersModel().GetException);
		}
	}
}
