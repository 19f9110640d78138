/*
 * Wraps RegistryKey calls so that a SecurityException becomes a RegistrySecurityException naming
 * the key involved. Other exceptions pass through unchanged.
 */
using Microsoft.Win32;
using System.Security;

namespace Configuration
{
	/// <summary>
	/// Encapsulates access to the registry, and throws a specific exception when there is no read/write access to a given registry.
	/// </summary>
	public class RegistryAccess
	{
		public static RegistryKey OpenSubKey(RegistryKey reg, string key, bool readWrite)
		{
			// A null parent returns null instead of throwing, so callers can pass a view that
			// failed to open, such as a missing Wow6432Node, and just get null back.
			if (reg == null)
				return null;
			try {
				return reg.OpenSubKey(key, readWrite);
			} catch (SecurityException) {
				throw new RegistrySecurityException(reg, key, readWrite);
			}
		}

		public static RegistryKey CreateSubKey(RegistryKey reg, string subkey)
		{
			try {
				// Unlike OpenSubKey, this wrapper has no null guard on the parent.
				return reg.CreateSubKey(subkey);
			} catch (SecurityException) {
				throw new RegistrySecurityException(reg, subkey, true);
			}
		}

		public static void SetNamedValue(RegistryKey reg, string name, object data)
		{
			try {
				reg.SetValue(name, data);
			} catch (SecurityException) {
				// Wrappers without a subkey name build the message from reg.Name alone and always
				// report it as a write.
				throw new RegistrySecurityException(reg, true);
			}
		}

		public static void DeleteSubKey(RegistryKey reg, string subkey)
		{
			try {
				reg.DeleteSubKey(subkey);
			} catch (SecurityException) {
				throw new RegistrySecurityException(reg, true);
			}
		}

		public static void DeleteSubKey(RegistryKey reg, string subkey, bool throwOnMissingKey)
		{
			try {
				reg.DeleteSubKey(subkey, throwOnMissingKey);
			} catch (SecurityException) {
				throw new RegistrySecurityException(reg, true);
			}
		}

		public static object GetValue(RegistryKey reg, string key)
		{
			try {
				return reg.GetValue(key);
			} catch (SecurityException) {
				throw new RegistrySecurityException(reg, true);
			}
		}

		public static object GetValue(RegistryKey reg, string key, object defaultValue)
		{
			try {
				return reg.GetValue(key, defaultValue);
			} catch (SecurityException) {
				throw new RegistrySecurityException(reg, true);
			}
		}
	}
}
