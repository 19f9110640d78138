/*
 * Each static method builds a fresh TypeMock.Core and runs its Check. Hel and Hpl use the core's
 * own License and CompanyName; CheckLicense returns the check result for the given key and company
 * as an int.
 */
namespace Configuration
{
	/// <summary>
	/// communicates with isolator
	/// </summary>
	public class Tml
	{
		public static bool Hel() 
		{
			TypeMock.Core core = new TypeMock.Core();
			core.Check(core.License, core.CompanyName);
			return TypeMock.Core.IsEnterprise(core.License);
		}

		public static bool Hpl()
		{
			TypeMock.Core core = new TypeMock.Core();
			TypeMock.CoreEnum ret  = core.Check(core.License,core.CompanyName);
		    return core.IsProfessional(ret);
		}


		public static int CheckLicense(string key, string company) 
		{
			TypeMock.Core core = new TypeMock.Core();
			int daysLeft;
			int errCode;
			return (int) core.Check(key,company,out errCode, out daysLeft, false);
		}
	}
}
