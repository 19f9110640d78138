/*
 * Holds one profiler entry as XML attributes (name, clsid, direct-launch flag) plus a list of
 * ProfilerEnvronment items. It checks clsids against the registry through one ConfigRegistry that
 * every instance shares. The clsid-only constructor asks that registry for a display name, and
 * ClsidIsValid strips a six-character prefix before looking the key up.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections;

using System.Xml.Serialization;

namespace Configuration
{
	/// <summary>
	/// This class encapsulates an entry of the xml table
	/// Every Profiler has clsid, name, directLaunch and environment variables
	/// </summary>
	public class Profiler
	{
        public Profiler(string clsid, string name, bool directLaunch)
        {
            this.name = name;
            this.clsid = clsid;
            this.directLaunch = directLaunch;
        }

		public Profiler(Profiler profiler)
		{
			name = profiler.name;
			clsid = profiler.clsid;
			directLaunch = profiler.directLaunch;
			// The copy gets the same list object, so an edit to one entry's environment list also
			// shows in the other.
			environmentList = profiler.environmentList;
		}

		public Profiler(string clsid)
		{
            // ConfigRegistry.Name falls back to the clsid itself when it finds no
            // VersionIndependentProgID, ProgID or InprocServer32 default value.
            name = registry.Name(clsid);
            this.clsid = clsid;
			directLaunch = false;
		}

		public Profiler()
		{
		}

		public static bool ClsidIsValid(string clsid)
		{
			if (string.IsNullOrEmpty(clsid))
				return false;

			string registryClsid = clsid;
			if (registryClsid.StartsWith("TM")) {
				// Any string starting with "TM" loses its first six characters, not just two,
				// before the lookup.
				registryClsid = registryClsid.Remove(0, 6);
			}

			return registry.Exists(registryClsid);
		}

		[XmlAttribute]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		[XmlAttribute]
		public string Clsid
		{
			get { return clsid; }
			set { clsid = value; }
		}

		[XmlAttribute]
		public bool DirectLaunch
		{
			get { return directLaunch; }
			set { directLaunch = value; }
		}

		[XmlArrayItem(typeof(ProfilerEnvronment))]
		public IList EnvironmentList
		{
			get { return environmentList; }
			set { environmentList = value; }
		}
		
		static IRegistry registry = new ConfigRegistry();
		string name;
		string clsid;
		bool directLaunch;
		IList environmentList = new ArrayList();
    }
}
