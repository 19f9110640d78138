/*
 * Carries a permission message for a registry key. It sets a static flag that the status text
 * reads to report "unlinked".
 */
using System;
using System.Runtime.Serialization;
using Microsoft.Win32;

namespace Configuration {
	/// <summary>
	/// This exception is thrown when there is a security restriction to reading/writing a vlaue from the regsitry
	/// </summary>
	[Serializable()]
	public class RegistrySecurityException : Exception, ISerializable
	{
		/// <summary>
		/// This flag is shared across the whole process; the shown code only ever sets it to true.
		/// </summary>
		static bool exceptionWasThrown = false;

		public static bool ExceptionWasThrown
		{
			get { return RegistrySecurityException.exceptionWasThrown; }
			set { RegistrySecurityException.exceptionWasThrown = value; }
		}
		public RegistrySecurityException(RegistryKey reg, bool writable)
			: base("Typemock Isolator Configuration exception" + "\n" +
			"You don't have permission to " + (writable ? "write to:\n" : "read from:\n")
			+ reg.Name + "\nRegistry key. Please change the permission settings for this key")
		{
			exceptionWasThrown = true;
		}

		/// <summary>
		/// For example, reg.Name "HKEY_CLASSES_ROOT" with key "CLSID" and writable true yields
		/// "...permission to write to:\nHKEY_CLASSES_ROOT\CLSID\nRegistry key...".
		/// </summary>
		public RegistrySecurityException(RegistryKey reg, string keyName, bool writable)
			: base("Typemock Isolator Configuration exception" + "\n" +
			"You don't have permission to " + (writable ? "write to:\n" : "read from:\n")
			+ reg.Name + "\\" + keyName + "\nRegistry key. Please change the permission settings for this key")
		{
			exceptionWasThrown = true;
		}

		public RegistrySecurityException(string message)
			: base("\nTypeMock Configuration exception " + message)
		{
			exceptionWasThrown = true;
		}

		/// <summary>
		/// This constructor and the deserialization constructor leave the flag untouched.
		/// </summary>
		public RegistrySecurityException(string message, Exception innerException)
			: base(message, innerException) { }

		/// <summary>
		/// Used when we need to deserialize the exception
		/// </summary>
		protected RegistrySecurityException(SerializationInfo info, StreamingContext context)
			: base(info, context) { }
	}
}
