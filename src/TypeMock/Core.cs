/*
 * Validates license codes and tracks evaluation and temporary licenses. A code and company name
 * are stored in the registry, or in process environment variables when TMOCK_NO_REGISTRY holds a
 * positive number, and are reached through the License and CompanyName properties. Check drops an
 * optional prefix, verifies the five-group layout, reverses fixed character swaps, compares a
 * SHA1-derived signature against the company name, then decodes an expiry date and a type
 * character into a CoreEnum. Evaluation and temporary licenses also depend on small marker files
 * in the system directory that hold their creation ticks, which FileDate reads back and
 * cross-checks against the file system's creation time. Other helpers read registry settings and
 * compare the installed and executing versions.
 */
using System;
using System.IO;
using System.Security;
using System.Reflection;
using System.Globalization;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace TypeMock
{
    #region Enums
    /// <summary>
    /// Result of Check; Professional takes the place of Fine for a valid professional-type code.
    /// </summary>
    enum CoreEnum
    {
        Fine,
        OutOfDate,
        Failed,
        Demo,
        BetaOutOfDate,
        Professional
    }

    /// <summary>
    /// Each value is a character code: Check and GetLicenseType cast one character of the code to
    /// this enum, so a character with no matching member is not equal to any of them and reaches
    /// the default branch in Check, which yields Failed.
    /// </summary>
    enum LicenseType
    {
        Enterprise = 'A',
        EnterpriseTimed = 'B',
        EnterpriseTemp = '2',
        EvaluationTimed = '7',
        EvaluationExtended = 'O',
        [Obsolete("professional licenses are obsolete starting version 5.0")]
        Professional = 'E',
        [Obsolete("professional licenses are obsolete starting version 5.0")]
        ProfessionalTimed = 'F',
        [Obsolete("professional licenses are obsolete starting version 5.0")]
        ProfessionalTemp = '3',
        [Obsolete("community licenses are obsolete starting version 5.0")]
        CommunityExtended = 'L',
        None = 'Z',
    }
    internal enum PackageType { None = 0, SharePoint = 1 }
    #endregion
	internal class Core
	{
		#region Constants
        /// <summary>
        /// Static readonly fields initialize in textual order, so PATH_FOR_FILES must stay above
        /// the two full-name fields that use it; the FILE_FOR_ constants are compile-time values
        /// and are available regardless of where they are declared.
        /// </summary>
        private static readonly string PATH_FOR_FILES = GetPathForSystemFiles();
        private static readonly string FULL_FILENAME_FOR_TEMP = PATH_FOR_FILES + FILE_FOR_TEMP;
        internal static readonly string FULL_FILENAME_FOR_EVAL = PATH_FOR_FILES + FILE_FOR_EVAL;
        public readonly string DEMO_LICENSE = "Demo License";
        private const string FILE_FOR_TEMP = @"\tmCore.dll";
		internal const string FILE_FOR_EVAL = @"\tmService.dll";
		const int EVALUATION_DURATION = 21;
        const int TEMP_LICENSE_DURATION = 30; //must be at least 29 days, to cover a license that ends at month's end.
		// Offsets from the beginning of the file to various PE header fields (to find
		// the date/time stamp in the header)
		private const Int32 PeHeaderOffset = 60;
		/// <summary>
		/// PeHeaderOffset is where the PE header's position is stored; the linker TimeDateStamp
		/// sits 8 bytes past the "PE\0\0" signature, after the 2-byte machine and 2-byte
		/// section-count fields.
		/// </summary>
		private const Int32 LinkerTimestampOffset = 8;
		// Number of days for the grace period for licenses (7 = a week)
		private const Int32 GRACE_DAYS = -7;
		#endregion
        /// <summary>
        /// Static cache shared by every Core instance; once dateSet is true the first computed
        /// value is reused for the life of the process.
        /// </summary>
        private static DateTime versionDate;
        private static bool dateSet = false;
        #region C'tor
        /// <summary>
        /// IsAutoReg decides whether License, CompanyName and the pop-up flag use environment
        /// variables instead of the registry. A hex-style prefix is trimmed and the rest parsed as
        /// decimal, so "0x5" becomes "5" and turns auto-registration on; a value that does not
        /// parse as an integer throws from the constructor.
        /// </summary>
        public Core()
		{
            IsAutoReg = false;
            string value = Environment.GetEnvironmentVariable("TMOCK_NO_REGISTRY");
            if (String.IsNullOrEmpty(value))
                return;

            if (value.StartsWith("0x") || value.StartsWith("0X"))
            {
                value = value.TrimStart('0', 'x', 'X');
            }

            if (Int32.Parse(value) > 0)
                IsAutoReg = true;
        }
        #endregion

        /// <summary>
        /// The link date of the calling assembly, moved back by the grace period.
        /// </summary>
        private DateTime VersionDate
        {
            // Reads the first 2048 bytes of the invoking assembly's file and takes its PE link
            // timestamp; permanent Enterprise and Professional codes are compared against this
            // date rather than today.
            get
            {
                if (!dateSet)
                {
                    string assemblyPath = Assembly.GetCallingAssembly().GetName().CodeBase;
                    assemblyPath = assemblyPath.Remove(0, "file:///".Length);
                    assemblyPath = assemblyPath.Replace("/", "\\");
                    byte[] headerBytes = new byte[2048];
                    using (Stream fileStream = new FileStream(assemblyPath, FileMode.Open, FileAccess.Read))
                    {
                        fileStream.Read(headerBytes, 0, 2048);
                    }
                    // The PE header position read from offset 60 must fall within the 2048-byte
                    // buffer, otherwise ToInt32 throws; the timestamp is seconds since 1970 in
                    // UTC.
                    int peHeaderPosition = BitConverter.ToInt32(headerBytes, PeHeaderOffset);
                    int secondsSince1970 = BitConverter.ToInt32(headerBytes, peHeaderPosition + LinkerTimestampOffset);
                    DateTime linkDate = new DateTime(1970, 1, 1, 0, 0, 0);
                    // GRACE_DAYS is negative, so the date moves back a week: for an assembly
                    // linked on day 10, a code expiring on day 5 still passes because 5 is not
                    // before 3.
                    linkDate = linkDate.AddSeconds(secondsSince1970).AddDays(GRACE_DAYS);
                    // Only the whole-hour part of the local UTC offset is added, so an offset of
                    // +5:30 shifts the date by 5 hours.
                    versionDate = linkDate.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(linkDate).Hours);
                    dateSet = true;
                }
                return versionDate;
            }
        }

        #region Public Methods

        /// <summary>
        /// Returns a string represents this License.
        /// </summary>
        public string GetLicenseString(string license)
		{
			// Produces a readable form of a code's decoded date, type and seat number, using the
			// same unscrambling and decoding as Check.
			license = license.Replace("-", "");
			if (license.Length < 13)
			{
				return String.Empty;
			}
			Char[] dateChar = license.ToCharArray();
			// The four swaps touch disjoint position pairs, so each one undoes itself; afterwards
			// positions 0 to 2 hold day, month and year letters, 3 the type character, and 4 the
			// number marker.
			Swap(dateChar, 5, 0);
			Swap(dateChar, 13, 1);
			Swap(dateChar, 7, 2);
			Swap(dateChar, 9, 3);

			// Letters are offsets from 'A', 'B' and 'C': day 'C' gives 2, month 'D' gives 2, year
			// 'E' gives 2007.
			int day = dateChar[0] - 65;
			int month = dateChar[1] - 66;
			int year = dateChar[2] - 67 + 2005;
			int licenseNumber;
			// A marker of '7', '8' or '9' means positions 6 and 7 hold a hex count, multiplied by
			// 50 unless the marker is '9': "0A" gives 500 with '8' and 10 with '9'. Otherwise a
			// letter counts from 1 ('A' is 1), and a digit, whose letter offset is negative,
			// counts from 27 ('0' is 27, '5' is 32).
			if (isLargeNumber(dateChar[4]))
			{
				string licenseNumberStr = new string(dateChar, 6, 2);
				licenseNumber = int.Parse(licenseNumberStr, NumberStyles.HexNumber);
				if (dateChar[4] != '9')
				{
					licenseNumber *= 50;
				}
			}
			else
			{
				licenseNumber = (dateChar[4] - 65) + 1;
				if (licenseNumber < 0)
				{
					licenseNumber = (dateChar[4] - '0') + 26 + 1;
				}
			}


			// Year 2007, month 2, day 2, type 'A' and number 3 give "2007x2x2xA3".
			return String.Format("{0}x{1}x{2}x{3}{4}",
				year, month, day, dateChar[3], licenseNumber);
		}
		/// <summary>
		/// Gets a string representing the current license.
		/// </summary>
		public string GetLicenseString()
		{
			return GetLicenseString(License);
		}



	    /// <summary>
	    /// Checks whether the code is the demo code - "DEMO-UF34-F3XD-IURR-98YY"
	    /// </summary>
	    public bool DemoEnabled(string code, string companyName)
		{
			// Exact, case-sensitive comparison with the literal demo code.
			return code == "DEMO-UF34-F3XD-IURR-98YY";
		}

		/// <summary>
		/// Checks if the code is one of the legal evaluation codes
		/// </summary>
        /// <param name="code">the customer code</param>
        /// <returns>true if code is one of the legal evaluation codes</returns>
		public static bool IsEvaluation(string code)
		{
			return GetLicenseType(code) == LicenseType.EvaluationTimed || GetLicenseType(code) == LicenseType.EvaluationExtended;
		}
		public bool IsEvaluationTimed(string code)
		{
			return GetLicenseType(code) == LicenseType.EvaluationTimed;
		}
		public bool IsEvaluationExtended(string code)
		{
			return GetLicenseType(code) == LicenseType.EvaluationExtended;
		}
		public bool IsExtended()
		{
			// Reads the stored License, so the result follows the registry or environment store
			// chosen in the constructor.
			LicenseType currentLicense = GetLicenseType(License);

			return currentLicense == LicenseType.EvaluationExtended
			|| currentLicense == LicenseType.CommunityExtended;
		}
        public bool IsCommunity()
		{
			LicenseType currentLicense = GetLicenseType(License);

            // None also counts as community, so an empty or too-short stored code makes this true.
            return currentLicense == LicenseType.None
            || currentLicense == LicenseType.CommunityExtended;
		}
		/// <summary>
		/// The type character is index 11 of the dashed code, the second character of the third
		/// group; with the dashes removed that is index 9, which Check swaps into position 3, so
		/// both paths read the same character.
		/// </summary>
		static LicenseType GetLicenseType( string code )
		{
            string licenseTemp = StripLicenseIfPrefixExists(code);
            if (licenseTemp.Length < 12)
			{
                return LicenseType.None;
			}
            return (LicenseType)licenseTemp[11];
		}

        static string StripLicenseIfPrefixExists(string code)
        {
            // More than five dash groups means a leading four-character group, so removing five
            // characters drops it and its dash; Check detects the same prefix by a length above 24
            // instead.
            if (code.Split('-').Length > 5)
            {
                return code.Remove(0, 5);
            }
            return code;
        }

		public static bool IsTemporary(string code)
		{
			LicenseType t=GetLicenseType(code);
			// Temporary codes are the ones whose validity depends on the temp marker file through
			// CheckTemp.
			return t== LicenseType.EnterpriseTemp  || t == LicenseType.ProfessionalTemp;
		}
		public static bool IsEnterprise(string license)
		{
			LicenseType currentLicense = GetLicenseType(license);

			return currentLicense == LicenseType.Enterprise
				|| currentLicense == LicenseType.EnterpriseTimed
				|| currentLicense == LicenseType.EnterpriseTemp
				;
		}
		[Obsolete("Professional licenses are obsolete starting version 5.0")]
		public bool IsProfessional(CoreEnum result)
		{
			LicenseType currentLicense = GetLicenseType(License);

			return currentLicense== LicenseType.Professional
				|| currentLicense== LicenseType.ProfessionalTemp
				|| currentLicense== LicenseType.ProfessionalTimed
				;
		}

		[Obsolete("Professional licenses are obsolete starting version 5.0")]
		public static bool IsProfessional(string license)
		{
			LicenseType currentLicense = GetLicenseType(license);

			return currentLicense == LicenseType.Professional
				|| currentLicense == LicenseType.ProfessionalTemp
				|| currentLicense == LicenseType.ProfessionalTimed
				;
		}
	    [Obsolete("Community licenses are obsolete starting version 5.0")]
	    public static bool IsCommunity(string license)
		{
			LicenseType currentLicense = GetLicenseType(license);

			return currentLicense == LicenseType.CommunityExtended;
		}
        /// <summary>
        /// The Check overloads chain down to the seven-argument form, discarding the out values
        /// they do not expose; checkTempFile defaults to true.
        /// </summary>
        public CoreEnum Check(string code, string companyName)
		{
			int daysTillEnd;
			return Check(code, companyName, out daysTillEnd);
		}
        /// <summary>
        /// Main CoreCheck function.
        /// Configure should not use this function, but the second overload after detecting the license type.
        /// Also, Configure needs to pass the license constant when dealing with evaluation codes,
        /// to get a corrent AutoRun state.
        /// </summary>
        /// <param name="code">The Customer Code</param>
        /// <param name="companyName">Company Name</param>
        /// <param name="daysTillEnd">If code is valid, contains the day till it's out-of-date.</param>
        public CoreEnum Check(string code, string companyName, out int daysTillEnd)
		{
			int number;
			return Check(code, companyName, out daysTillEnd, out number);
		}
        public CoreEnum Check(string code, string companyName, out int daysTillEnd, out int number)
		{
			return Check(code, companyName, out daysTillEnd, out number, true);
		}
		public CoreEnum Check(string code, string companyName, out int daysTillEnd, out int number, bool checkTempFile)
		{
			bool isTemp;
			return Check(code, companyName, out daysTillEnd, out number, checkTempFile, out isTemp);
		}
		public CoreEnum Check(string code, string companyName, out int daysTillEnd, out int number, bool checkTempFile, out bool isTemp)
		{
			bool isSite;
			return Check(code, companyName, out daysTillEnd, out number, checkTempFile, out isTemp, out isSite);
		}
        public CoreEnum Check(string code, string companyName, out int daysTillEnd, out int number, bool checkTempFile, out bool isTemp, out bool isSite)
        {
            // Every out value is set first, so each early return leaves defined results.
            daysTillEnd = 0;
            number = 0;
            isTemp = false;
            isSite = false;
            string codeForCheck = code;

            // Twenty-four characters is five groups of four plus four dashes; anything longer is
            // assumed to start with a four-character group and a dash, removed by Substring(5).
            if( codeForCheck.Length>24 ) //handle any prefix
            { //valid customer code with prefix, the other case is evaluation customer code that doesn't have the prefix and goes on bellow.
                codeForCheck = codeForCheck.Substring(5);
            }

			#region Verify license string
			try
			{
				// On a layout failure, DaysForEvaluation decides between OutOfDate and the failure
				// itself. It throws when the evaluation marker is missing or fails its checks, and
				// the catch turns that into Failed. A marker created 210 days ago gives 21 - 210 +
				// 1 = -188, below -180, so OutOfDate.
				CoreEnum licenseStructState = VerifyLicenseStructure(codeForCheck);
				if (licenseStructState != CoreEnum.Fine)
				{
					//allow license to pass for beta
					if (DaysForEvaluation()<-180)
					{
						return CoreEnum.OutOfDate;
					}
					return licenseStructState;
				}
			}
			catch
			{
				return CoreEnum.Failed;
			}
			#endregion

			// The layout check guarantees 20 characters once dashes are removed, so the swaps at
			// index 13 and below stay in range.
			string codeDemo = codeForCheck.Replace("-", "");
			char[] dateChar = codeDemo.ToCharArray();
			Swap(dateChar, 5, 0);
			Swap(dateChar, 13, 1);
			Swap(dateChar, 7, 2);
			Swap(dateChar, 9, 3);
			LicenseType license = (LicenseType)dateChar[3];
            // Temporary codes are signed without a company name, so an empty name is hashed for
            // them.
            if (license == LicenseType.EnterpriseTemp ||
                license == LicenseType.ProfessionalTemp)
			{
				companyName = string.Empty;
			}

			#region Verify date structure
			try
			{
				// The catch below also absorbs exceptions thrown by DaysForEvaluation when the
				// signature fails.
				CoreEnum verificationState = VerifyLicenseDateStructure(dateChar, companyName);
				if (verificationState != CoreEnum.Fine)
				{
					//allow license to pass for beta
					if (DaysForEvaluation()<-180)
					{
						return CoreEnum.OutOfDate;
					}
					return verificationState;
				}
			}
			catch
			{
				return CoreEnum.Failed;
			}
			#endregion

			// Decoded values are not range-checked here; a month or day of 0 makes the DateTime
			// constructor throw inside the try below, which yields Failed.
			int day = dateChar[0] - 65;
			int month = dateChar[1] - 66;
			int year = dateChar[2] - 67 + 2005;
			//if large number
			if (dateChar[4] == '8')
			{
				// Marker '8' marks a site license, which is also one of the hex-count layouts.
				isSite = true;
			}
            // The same number decoding as GetLicenseString.
            number = GetLicenseNumber(dateChar);

			DateTime checkDate;
			DateTime now;
			try
			{
				checkDate = new DateTime(year, month, day);
				// now is today at midnight, while timeTillEnd uses the current time, so Days
				// truncates: at 15:00 with the expiry at tomorrow's midnight, 9 hours remain and
				// daysTillEnd is 0.
				now = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

				// Check number of days till the license ends
				TimeSpan timeTillEnd = checkDate.Subtract(DateTime.Now);
				daysTillEnd = timeTillEnd.Days;
				// Timed types compare the encoded date with today, permanent types with the graced
				// link date, temporary types defer to the temp marker, and EvaluationTimed ignores
				// the encoded date and uses the evaluation marker.
				switch (license)
				{
					case LicenseType.EnterpriseTimed:
						// isTemp is set before the expiry test, so an expired EnterpriseTimed code
						// still reports isTemp as true; ProfessionalTimed sets it only after
						// passing.
						isTemp = true;
						if (checkDate.CompareTo(now) < 0)
						{
							return CoreEnum.OutOfDate;
						}
						return CoreEnum.Fine;

					case LicenseType.Enterprise:
						{
							if (checkDate.CompareTo(VersionDate) < 0)
							{
								return CoreEnum.OutOfDate;
							}
							return CoreEnum.Fine;
						}
					case LicenseType.EnterpriseTemp:
						isTemp = true;
						// CheckTemp overwrites the daysTillEnd computed from the encoded date.
						return CheckTemp(out daysTillEnd, checkTempFile, CoreEnum.Fine);
					case LicenseType.ProfessionalTimed:
                        {
                            // Compares with the current time rather than midnight, so on the
                            // expiry day itself, after midnight, this type is OutOfDate, while
                            // EnterpriseTimed stays Fine through that day.
                            if (checkDate.CompareTo(DateTime.Now) < 0)
                            {
                                return CoreEnum.OutOfDate;
                            }

                            isTemp = true;
                            return CoreEnum.Professional;
                        }
                    case LicenseType.Professional:
						if (checkDate.CompareTo(VersionDate) < 0)
						{
							return CoreEnum.OutOfDate;
						}
						return CoreEnum.Professional;

					case LicenseType.ProfessionalTemp:
						isTemp = true;
						return CheckTemp(out daysTillEnd, checkTempFile, CoreEnum.Professional);
					case LicenseType.EvaluationTimed:
						return CheckEvaluation(out daysTillEnd);
					case LicenseType.EvaluationExtended:
						if (checkDate.CompareTo(now) < 0)
						{
							return CoreEnum.OutOfDate;
						}
                        return CoreEnum.Fine;
                    case LicenseType.CommunityExtended:
                        // CommunityExtended codes are OutOfDate no matter what date they carry.
                        return CoreEnum.OutOfDate;
                    case LicenseType.None:
                        // The same evaluation-age rule as the early failures: a missing or invalid
                        // evaluation marker throws, and the catch below returns Failed.
                        if (DaysForEvaluation() < -180)
                        {
                            return CoreEnum.OutOfDate;
                        }
                        return CoreEnum.Failed;
					default:
						return CoreEnum.Failed;
				}
			}
			catch (Exception)
			{
				// Reached when the decoded date is invalid or a marker file cannot be read.
				return CoreEnum.Failed;

			}
		}

		/// <summary>
        /// Private Static function to verify the liecense date structure
		/// </summary>
		static CoreEnum VerifyLicenseDateStructure(char[] dateChar, string companyName)
		{
			// Decode date and compare to license
			int signatureStart = 6;
			// Normal layout: 6 data characters, then 7 hex pairs filling positions 6 to 19.
			// Large-number layout: 8 data characters, including the two count digits, then 6 pairs
			// filling 8 to 19. The data part and the uppercase company name are hashed with SHA1
			// as UTF-16 bytes; BitConverter.ToString gives uppercase pairs such as "AB-CD-…", and
			// every even-indexed byte must match the code's next pair, so i = 1 compares hash byte
			// 2 with characters 8 and 9. Lowercase hex in a code never matches.
			int signatureLength = 7;
			if (isLargeNumber(dateChar[4]))
			{
				signatureStart = 8;
				signatureLength = 6;
			}
			string fullStr = new string(dateChar, 0, signatureStart) + companyName.ToUpper();
			SHA1CryptoServiceProvider sp = new SHA1CryptoServiceProvider();
			UnicodeEncoding encoding = new UnicodeEncoding();
			byte[] hashedData = sp.ComputeHash(encoding.GetBytes(fullStr));
			string dateHash = BitConverter.ToString(hashedData);

			string[] splitStr = dateHash.Split('-');
			for (int i = 0; i < signatureLength; i++)
			{
				if (splitStr[i * 2] != new string(dateChar, signatureStart + i * 2, 2))
				{
					return CoreEnum.Failed;
				}
			}
			return CoreEnum.Fine;
		}
        /// <summary>
        /// Same decoding as GetLicenseString; Check stores the result in its number output.
        /// </summary>
        private static int GetLicenseNumber(char[] dateChar)
		{
			
			int number;
			if (isLargeNumber(dateChar[4]))
			{
				string number2Decode = new string(dateChar, 6, 2);
				number = int.Parse(number2Decode, NumberStyles.HexNumber);
				if (dateChar[4] != '9')
				{
					number *= 50;
				}
			}
			else
			{
				number = (dateChar[4] - 'A') + 1;
				if (number < 0)
				{
					number = (dateChar[4] - '0') + 26 + 1;
				}
			}
			return number;
		}

		/// <summary>
		/// Requires exactly five dash-separated groups of four characters and does not look at the
		/// characters themselves; an empty string splits into one group and fails.
		/// </summary>
		private CoreEnum VerifyLicenseStructure(string codeForCheck)
		{
			string[] splitCode = codeForCheck.Split('-');
			if (splitCode.Length != 5)
			{
				return CoreEnum.Failed;
			}
			for (int i = 0; i < splitCode.Length; i++)
			{
				if (splitCode[i].Length != 4)
				{
					return CoreEnum.Failed;
				}
			}
			return CoreEnum.Fine;
		}

		/// <summary>
		/// These three markers select the hex-count layout for the number and the shorter
		/// signature.
		/// </summary>
		static bool isLargeNumber(char dateChar)
		{
			return dateChar == '9' || dateChar == '8' || dateChar == '7';
		}

		//If this is a x64 machine, writes to SysWOW64 will be redirected (to SysWOW64, so the x86 files
		//will remain unchanged, so this is the only way to write to SysWOW64. If "sysnative" directory exists -
		//this is the absolute path to System32, from here
		internal static string GetPathForSystemFiles()
		{
			// Replaces the last path segment of the system directory with SysWOW64 and uses it if
			// it exists: "C:\Windows\system32" becomes "C:\Windows\SysWOW64". With a trailing
			// backslash the last segment is empty, so "…\system32\SysWOW64" is tested instead and
			// usually the original path is kept.
			string machinePath = Environment.SystemDirectory;
			if (machinePath != string.Empty)
			{
				// there seems to be a norton problem that returned a trailing backslash 
				// could be resolve by .Trim but lets do it only for safety
				int lastPos = machinePath.LastIndexOf(@"\");
				int stringLength = machinePath.Length;
				int lastStringLength = stringLength - lastPos;

				string sysWOW64 = machinePath.Remove(lastPos, lastStringLength) + @"\SysWOW64";
				if (Directory.Exists(sysWOW64))
					machinePath = sysWOW64;
			}
			return machinePath;
		}
        public bool NeedsTempFile( string code )
        {
            // Only temporary codes need a marker, and an existing marker is left in place so its
            // original creation date keeps counting.
            return IsTemporary(code) && !File.Exists(FULL_FILENAME_FOR_TEMP);
		}

        public void CreateTempFile()
        {
            // The marker holds 8 bytes of the current ticks; FileDate later requires the file's
            // creation time to be less than 2 seconds after this value. FileMode.Create replaces
            // any existing file.
            using (Stream tempFileStream = new FileStream(FULL_FILENAME_FOR_TEMP, FileMode.Create, FileAccess.Write))
            {
                byte[] arrayToCreate = BitConverter.GetBytes(DateTime.Now.Ticks);
                tempFileStream.Write(arrayToCreate, 0, arrayToCreate.Length);
            }
		}

		/// <summary>
		/// Every case where NeedsTempFile is false takes the delete branch: a non-temporary code,
		/// and also a temporary code whose marker already exists. Only UnauthorizedAccessException
		/// is rewrapped with a message; other I/O errors propagate.
		/// </summary>
		public void HandleCreatingTempFile(string code)
		{
			try
			{
				if (NeedsTempFile(code))
				{
					CreateTempFile();
				}
				else //delete unnecessary file
				{
					File.Delete(FULL_FILENAME_FOR_TEMP);
				}

			}
			catch (UnauthorizedAccessException)
			{
				throw new UnauthorizedAccessException("Could not set license, access to \"C:\\Windows\\system32\" is denied");
			}
		}
		private static void DeleteEvaluationFile()
		{
			if (File.Exists(FULL_FILENAME_FOR_EVAL))
			{
				File.Delete(FULL_FILENAME_FOR_EVAL);
			}
		}
		public void HandleEvaluationCode()
		{
			HandleEvaluationCode(string.Empty);
		}


        /// <summary>
        /// Does nothing while the stored code checks Fine. Otherwise it consumes the registry
        /// "major" flag, keeps an OutOfDate license unless this is a major installation, and in
        /// every other case creates a fresh evaluation marker, which restarts the 21 days, then
        /// stores the built-in evaluation code with the optional prefix.
        /// </summary>
        public void HandleEvaluationCode( string licensePrefix )
		{

			#region Check eval and delete EVAL file if timed due to Major installation
			CoreEnum state = Check(License, CompanyName);
			if (state == CoreEnum.Fine)
                return;

            bool isMajor = GetAndRemoveIsMajor();
		
			if (state==CoreEnum.OutOfDate && !isMajor)
			{
				return;
			}
			#endregion

			#region Create Service file and evaluation license
			try
			{
				CreateTmService();
			}
			catch (UnauthorizedAccessException)
			{
				throw new UnauthorizedAccessException("Could not set license, access to  \"C:\\Windows\\system32\" is denied");
			}
            CompanyName = EVALUATION_DURATION + " Day Evaluation";
            License = licensePrefix + "91B4-AG6F-47B8-1D0C-1B55";
            #endregion
		}

        static bool GetAndRemoveIsMajor()
        {
            // A missing "major" value reads as "1", so it counts as major; DeleteValue with false
            // does not throw when the value is absent.
            RegistryKey tmKey = GetTypemockKey(true);
            string major = tmKey.GetValue("major", "1") as string;
            bool isMajor = (major == "1");
            tmKey.DeleteValue("major", false);
            tmKey.Close();
            return isMajor;
        }

        static void CreateTmService()
        {
            // Same 8-byte ticks format as the temp marker, checked by FileDate; recreating the
            // file resets the evaluation start.
            using (Stream tempFileStream = new FileStream(FULL_FILENAME_FOR_EVAL, FileMode.Create, FileAccess.Write))
            {
                byte[] arrayToCreate = BitConverter.GetBytes(DateTime.Now.Ticks);
                tempFileStream.Write(arrayToCreate, 0, arrayToCreate.Length);
            }
        }

        static string GetVersionFromRegistry()
        {
            // A missing value makes GetValue return null, so "new Version" survives only if
            // GetValue throws; either result makes the Version constructor in the callers throw.
            RegistryKey TMKey = GetTypemockKey(false);
            string value = "new Version";
            try
            {
                value = TMKey.GetValue("CurrentVersion") as string;
            }
            catch (Exception)
            {
            }
            finally { TMKey.Close(); }
            return value;
        }

		/// <summary>
		/// Unlike HandleEvaluationCode, this leaves the marker untouched, so the remaining
		/// evaluation days are kept, and it adds no prefix.
		/// </summary>
		public void ReInvokeEvaluationLicense()
		{
			// make sure the evaluation file is in the directory.  If it is, go ahead and create the evaluation license
			if (File.Exists(FULL_FILENAME_FOR_EVAL))
			{
                CompanyName = EVALUATION_DURATION + " Day Evaluation";
                License = "91B4-AG6F-47B8-1D0C-1B55";
            }
		}

		/// <summary>
		/// The new instance re-reads TMOCK_NO_REGISTRY, so the empty values go to the same store
		/// this instance would use as long as that variable has not changed.
		/// </summary>
		public void UnRegisterEnterprise()
		{
			Core core = new Core();
			core.CompanyName = "";
			core.License = "";
		}

        /// <summary>
        /// If there's no evaluation file will throw FileNotFoundException
        /// otherwise will return the days left or zero, if the time is out
        /// </summary>
        /// <returns>the number of days for this evaluation</returns>
        public int DaysForEvaluation()
        {
            // FileDate throws FileNotFoundException when the marker is missing and
            // InvalidDataException when it fails its checks. With a marker made on day 0 at noon,
            // on day 10 at 18:00 the span to day 21 at noon is 10 days 18 hours, Days gives 10,
            // and the result is 11; past the end it goes negative.
            DateTime jetStart = FileDate(FILE_FOR_EVAL);
            jetStart = jetStart.AddDays(EVALUATION_DURATION);
            return jetStart.Subtract(DateTime.Now).Days + 1;
        }

        private CoreEnum CheckEvaluation(out int daysTillEnd)
        {
            try
            {
                daysTillEnd = DaysForEvaluation();

            }
            catch (FileNotFoundException)
            {
                daysTillEnd = -1;
                return CoreEnum.Failed;
            }
            // The final day still returns 1 and stays Fine; 0 or less is OutOfDate.
            if (daysTillEnd <= 0)
            {
                return CoreEnum.OutOfDate;
            }
            return CoreEnum.Fine;
        }

		/// <summary>
		/// Checks the Expiry of the temp file
		/// </summary>
		CoreEnum CheckTemp(out int daysTillEnd, bool checkTempFile, CoreEnum ok)
		{
			// if we need not check the file, we can happilly write true
			if (!checkTempFile && !File.Exists(FULL_FILENAME_FOR_TEMP))
			{
				// When the caller skips the file check and no marker exists, the full 30 days are
				// assumed. When the check is requested and the marker is missing, FileDate throws
				// and the result is Failed.
				daysTillEnd = TEMP_LICENSE_DURATION;
				return ok;
			}

			DateTime creationTime;
			try
			{
				creationTime = FileDate(FILE_FOR_TEMP);
			}
			catch
			{
				daysTillEnd = 0;
				return CoreEnum.Failed;
			}
			// TimeSpan.Days truncates toward zero, so a marker 30.5 days old gives -0.5 days, Days
			// 0, and still passes; Failed comes only once a full day beyond the 30 has passed.
			daysTillEnd = creationTime.AddDays(TEMP_LICENSE_DURATION).Subtract(DateTime.Now).Days;

			//check with days till end instead of time
			if (daysTillEnd < 0)
			{
				return CoreEnum.Failed;
			}
			return ok;
		}

		/// <summary>
		/// Given a TypeMock's file, get's its creation time - bu reading the 
		/// file's creationTime parameter given when created
		/// </summary>
		DateTime FileDate(string filename)
		{
			// Reads the first 10 bytes but uses only the first 8 as Int64 ticks.
			DateTime fileCreationTime = new DateTime(0);
			string fullPath = PATH_FOR_FILES + filename;
			byte[] arrayToRead = new byte[10];

			// A missing file is the only case reported as FileNotFoundException; CheckEvaluation
			// relies on this to tell a missing marker apart from a bad one.
			if (!File.Exists(fullPath))
			{
				throw new FileNotFoundException();
			}

			try
			{
				using (Stream fileStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
				{
					fileStream.Read(arrayToRead, 0, 10);
				}
				long fileCreationTicks = BitConverter.ToInt64(arrayToRead, 0);
				fileCreationTime = new DateTime(fileCreationTicks);

				// A creation time in the future rejects the file.
				if (File.GetCreationTime(fullPath).Ticks > DateTime.Now.Ticks)
				{
					throw new InvalidDataException();
				}
				// The creation time may be up to 2 seconds after the stored ticks: stored
				// 10:00:00.0 and created 10:00:00.3 passes, while a file copied later gets a newer
				// creation time and fails. A negative interval passes.
				TimeSpan interval = File.GetCreationTime(fullPath).Subtract(fileCreationTime);
				if (interval.TotalSeconds >= 2) // Not 0 because of processing time
				{
					throw new InvalidDataException();
				}
			}
			catch
			{
				// Every failure, including out-of-range ticks and the two checks above, becomes
				// InvalidDataException.
				throw new InvalidDataException();
			}
			return fileCreationTime;
		}

		#endregion

		#region Public Properties
		/// <summary>
		/// In auto-registration mode the value lives in a process environment variable, which
		/// disappears with the process and reads as null when unset. Otherwise a missing key or
		/// value reads as an empty string and a missing key makes the setter do nothing.
		/// </summary>
		public string CompanyName
		{
			get
			{
                if (IsAutoReg)
                {
                    return Environment.GetEnvironmentVariable("TM_COMPANY_NAME");
                }

                string result = string.Empty;
				RegistryKey key = Key(false);
				if (key != null)
				{
					result = key.GetValue("Company") as string;
					if (result == null)
					{
						result = string.Empty;
					}
					key.Close();
				}
				return result;
			}
			set
			{
                if (IsAutoReg)
                {
                    Environment.SetEnvironmentVariable("TM_COMPANY_NAME", value);
                    return;
                }

                RegistryKey key = Key(true);
				if (key != null)
				{
					key.SetValue("Company", value);
					key.Close();
				}
			}
		}
		/// <summary>
		/// The same storage rules as CompanyName, under the "License" value and TM_LICENSE.
		/// </summary>
		public string License
		{
			get
			{
                if (IsAutoReg)
                {
                    return Environment.GetEnvironmentVariable("TM_LICENSE");
                }

                string result = string.Empty;
				RegistryKey key = Key(false);
				if (key != null)
				{
					result= key.GetValue("License") as string;
					if (result == null)
					{
						result = string.Empty;
					}
					key.Close();
				}
				return result;
			}
			set
			{
                if (IsAutoReg)
                {
                    Environment.SetEnvironmentVariable("TM_LICENSE", value);
                    return;
                }

                RegistryKey key = Key(true);
				if (key != null)
				{
					key.SetValue("License", value);
					key.Close();
				}
			}
		}

		/// <summary>
		/// Returns null when the key does not exist, which callers test before use; only
		/// SecurityException is rewrapped with a readable message.
		/// </summary>
		private static RegistryKey Key(bool writable)
		{
			RegistryKey key = null;
			try
			{
				key = GetTypemockKey(writable);
			}
			catch (SecurityException)
			{
				string desc = writable ? "write to" : "read from";
				throw new SecurityException("You don't have permission to " + desc + Environment.NewLine + "HKEY_LOCAL_MACHINE\\Software\\TypeMock\\TypeMock.NET" + Environment.NewLine + " Registry key. Please change the permission settings for this key");
			}
			return key;
		}

		internal static RegistryKey GetTypemockKey(bool writable)
		{
			// The Wow6432Node path is where 32-bit registrations land on 64-bit Windows, so it is
			// tried first and the native path is the fallback.
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\TypeMock\TypeMock.NET", writable);
			
			if (key ==null)
			{ 
				key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TypeMock\TypeMock.NET", writable);
			}
            
            return key;
		}
		#endregion

        /// <summary>
        /// Set only in the constructor.
        /// </summary>
        private bool isAutoReg;
        private bool IsAutoReg
        {
            get { return isAutoReg; }
            set { isAutoReg = value; }
        }

        #region Swap
        private void Swap(char[] input, int from, int to)
		{
			char temp = input[from];
			input[from] = input[to];
			input[to] = temp;
		}
		#endregion

		#region IDE Settings
		/// <summary>
		/// Always uses the registry, regardless of IsAutoReg. Any stored value other than "0"
		/// counts as enabled and a missing value as disabled; the setter writes "3" or "0".
		/// </summary>
		public bool VisualStudioWithLog
		{
			get
			{

				RegistryKey key = Key(false);
				if (key != null)
				{
					try
					{
						string vslog = key.GetValue("VSLogLevel") as string;
						if (vslog != null)
						{
							return vslog != "0";
						}
					}
					finally { key.Close(); }
				}
				return false;
			}

			set
			{
				RegistryKey key = Key(true);
				key.SetValue("VSLogLevel", value ? "3" : "0");
				key.Close();
			}
		}

		/// <summary>
		/// Falls back to the directory of the executing assembly when no VSLogDir value is stored.
		/// </summary>
		public string VisualStudioLog
		{
			get
			{
				RegistryKey key = Key(false);
				if (key != null)
				{
					try
					{
						string vslog = key.GetValue("VSLogDir") as string;
						if (vslog != null)
						{
							return vslog;
						}
					}
					finally { key.Close(); }
				}
				return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}

			set
			{
				RegistryKey key = Key(true);
				key.SetValue("VSLogDir", value);
				key.Close();
			}
		}
		#endregion

		#region License Pop Up
		/// <summary>
		/// Auto-registration mode always reads false. Otherwise only the exact value "Enable" is
		/// true, any other stored value is false, and a missing value is true.
		/// </summary>
		public bool ShowLicensePopUp
		{
			get
			{
                if (IsAutoReg)
                    return false;

                RegistryKey key = Key(false);
				if (key != null)
				{
					try
					{
						string vslog = key.GetValue("EnableLicensePopUp") as string;
						if (vslog != null)
						{
							return vslog == "Enable";
						}
					}
					finally { key.Close(); }
				}
				return true;
			}

			set
			{
                // In auto-registration mode the setter writes the environment variable and still
                // goes on to write the registry.
                if (IsAutoReg)
                {
                    Environment.SetEnvironmentVariable("EnableLicensePopUp", (value ? "Enable" : "Disable"));
                }
				RegistryKey key = Key(true);
				key.SetValue("EnableLicensePopUp", value ? "Enable" : "Disable");
				key.Close();
			}
		}
		#endregion

        /// <summary>
        /// Five-group codes count as unprefixed; any other code counts only when its first group,
        /// uppercased, is "SPNT", so "spnt-…" with six groups qualifies.
        /// </summary>
        internal static bool IsSpecialLicense(string license)
        {
            string[] licenseParts = license.Split(new char[] { '-' });
            //Beta codes are without signature
            if (licenseParts.Length == 5)
                return false;

            return licenseParts[0].ToUpper() == "SPNT";

        }
        /// <summary>
        /// True only for evaluation-type codes when the registry evaluation flag is nonzero.
        /// </summary>
        internal static bool IsSpecialPackageEvaluationLicense(string license)
        {
            if (GetLicenseType(license) == LicenseType.EvaluationExtended ||
                GetLicenseType(license) == LicenseType.EvaluationTimed)
                if (SharePointExtendedEvaluationFromRegistry)
                    return true;
            return false;
        }
        internal static string GetProductForSpecialLicense(string license)
        {
            // Unlike IsSpecialLicense, this comparison is case-sensitive.
            if (license.Substring(0, 4) == "SPNT")
                return "Isolator for SharePoint";
            return "Typemock Isolator";
        }

        /// <summary>
        /// "Foo" with product "Bar" becomes "Foo.BAR"; a name that already contains a dot is
        /// returned unchanged.
        /// </summary>
        internal static string GetCompanyNameForSpecialLicense(string company, string product)
        {
            if (company.Contains("."))
                return company;

            return company + '.' + product.ToUpper();
        }
        internal static bool SharePointExtendedEvaluationFromRegistry
        {
            get
            {
                int PackgeEvaluation = 0;
                RegistryKey tmKey = GetTypemockKey(false);
                if (tmKey != null)
                {
                    // The stored value must be a DWORD for the int cast to unbox; a missing value
                    // or key gives 0 and false.
                    PackgeEvaluation = (int)tmKey.GetValue("PackgeEvaluation", 0);
                    tmKey.Close();
                }
                return !(PackgeEvaluation == 0);
            }
        }

        /// <summary>
        /// Any failure reading either version counts as a new installation. Executing 5.2 against
        /// installed 5.1 returns true; 5.1.3 against 5.1.2 returns false because build differences
        /// do not count.
        /// </summary>
        internal static bool IsInstallingMajorVersion()
        {
            Version version;
            Version installedVersion;
            try
            {
                version = Assembly.GetExecutingAssembly().GetName().Version;
                installedVersion = new Version(GetVersionFromRegistry());
            }
            catch
            {
                // no file means new installation
                return true;
            }

            // major release check
           if (version.Major > installedVersion.Major)
               return true; //major installation
            // minor release check.
            if (version.Major == installedVersion.Major && version.Minor > installedVersion.Minor)
                 return true; //major installation

            return false;//no major installation
        }
        public static bool IsReinstallingSameVersion()
        {
            Version installedVersion = new Version(GetVersionFromRegistry());
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            
            Version ignoreBuildNumberVersion = new Version(installedVersion.Major, installedVersion.Minor, installedVersion.Build);
            Version ignoreBuildNumberExecuting = new Version(version.Major, version.Minor, version.Build);

            if (ignoreBuildNumberVersion.CompareTo(ignoreBuildNumberExecuting) == 0)
                return true;
            return false;
        }
    }

}
