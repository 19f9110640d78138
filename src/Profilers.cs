/*
 * Keeps the list of profiler entries, serialized with XmlSerializer through ProfilerList. Count,
 * the indexer, Names and IndexOf show a filtered view when UserSettings.ShowOnlyAvailableProfilers
 * is set: only entries whose CLSID passes Profiler.ClsidIsValid, with entries that throw
 * RegistrySecurityException skipped. Add, Remove, Contains, Valid and ProfilerList always work on
 * the full list. SetUserSettings must run before the filtered members, because they read
 * userSettings. Edits follow Copy, then changes on the returned copy, then CommitCopy on the
 * original.
 */
using System;
using System.Collections;
using System.Xml.Serialization;

namespace Configuration
{
	/// <summary>
	/// the profilers of the tool
	/// </summary>
	public class Profilers 
	{
		public Profilers()
		{
			profilers = new ArrayList();
		}

		/// <summary>
		/// clear the profilers
		/// </summary>
		public void Clear()
		{
			profilers.Clear();
		}

		/// <summary>
		/// Stores the new instance in copied as well as returning it, so CommitCopy later applies
		/// whatever edits the caller made to it. Each Profiler is duplicated through its copy
		/// constructor, but userSettings is the same shared reference. Calling Copy again replaces
		/// the pending copy.
		/// </summary>
		public Profilers Copy()
		{
			copied = new Profilers();
			copied.Clear();
			copied.userSettings = this.userSettings;
			foreach(Profiler profiler in profilers)
			{
				copied.profilers.Add(new Profiler(profiler));
			}

			return copied;
		}

		/// <summary>
		/// Rebuilds this list from fresh copies of the pending copy's entries. copied is not reset,
		/// so committing again reapplies the same snapshot.
		/// </summary>
		public void CommitCopy()
		{
			if(copied != null)
			{
				Clear();
				foreach(Profiler profiler in copied.profilers)
				{
					profilers.Add(new Profiler(profiler));
				}
			}
			else
			{
				throw new Exception("Bad usage, modified without copy first");
			}
		}

		/// <summary>
		/// The CLSID check is an exact string match, so a CLSID written with different letter case
		/// does not match.
		/// </summary>
		public bool Contains(string clsid)
		{
			// typemock profilers should always be there
			if(clsid == TYPEMOCK_CLSID || clsid == LINKER_CLSID)
				return true;

			foreach(Profiler profiler in profilers)
			{
				if(profiler.Clsid == clsid)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Checks the whole list whatever the filter setting. For example, names "A", "B", "A" fail
		/// when i=0 and j=2.
		/// </summary>
		public bool Valid()
		{
			for(int i = 0; i < profilers.Count; i++)
			{
				Profiler p = (Profiler) profilers[i];

				// profilers must not be empty
				if(p.Name.Length == 0)
					return false;

				// unique names
				for(int j = i+1 ; j < profilers.Count ; j++)
				{
					if(((Profiler) profilers[j]).Name == p.Name)
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Adds only entries whose CLSID passes ClsidIsValid. Duplicates are not checked here.
		/// </summary>
		public bool Add(string clsid)
		{
			if(Profiler.ClsidIsValid(clsid))
			{
				Profiler newProfiler = new Profiler(clsid);
				profilers.Add(newProfiler);
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool Add(string clsid, string name, bool directLaunch)
		{
			if(Profiler.ClsidIsValid(clsid))
			{
				Profiler newProfiler = new Profiler(clsid, name, directLaunch);
				profilers.Add(newProfiler);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Removes only the first entry with a matching CLSID.
		/// </summary>
		public void Remove(string clsid)
		{
			for(int i = 0; i < profilers.Count; i++)
			{
				Profiler p = profilers[i] as Profiler;
				if(p.Clsid == clsid)
				{
					profilers.RemoveAt(i);
					return;
				}
			}
		}

		[XmlArrayItem(typeof(Profiler))]
		public IList ProfilerList
		{
			get
			{
				return profilers;
			}
			set
			{
				profilers = value;
			}
		}

		public Profiler this[int index]
		{
			get
			{
				return GetProfiler(index);
			}
		}

		/// <summary>
		/// In filtered mode, walks the raw list and counts usable entries until the count reaches
		/// index, then steps back one to the entry that matched. Example: raw [X invalid, Y valid,
		/// Z valid] with index 1: X leaves the count at -1, Y makes it 0, Z makes it 1 with pIndex
		/// at 3, and pIndex-- selects Z.
		/// </summary>
		private Profiler GetProfiler(int index)
		{
			if(userSettings.ShowOnlyAvailableProfilers)
			{
				int availableIndex = -1;
				int pIndex = 0;
				while(availableIndex< index)
				{
					try
					{
						if(Profiler.ClsidIsValid(((Profiler) profilers[pIndex]).Clsid))
						{
							availableIndex++;
						}
					}
					catch (RegistrySecurityException)
					{
						// skip it, as CountProfilers does
					}
					pIndex ++;
				}

				pIndex--;
				return profilers[pIndex] as Profiler;
			}
			else
			{
				return profilers[index] as Profiler;
			}
}
		public int Count
		{
			get
			{
				return CountProfilers();
			}
		}

		private int CountProfilers()
		{
			if(userSettings.ShowOnlyAvailableProfilers)
			{
				int availableCount = 0;
				foreach(Profiler profiler in profilers)
				{
					try
					{
						if(Profiler.ClsidIsValid(profiler.Clsid))
						{
							availableCount++;
						}
					}
					catch (RegistrySecurityException)
					{
						// skip it		
					}
				}
				return availableCount;
			}
			else
			{
				return profilers.Count;
			}
		}

		/// <summary>
		/// Keeps raw-list order, so positions line up with the indexer in both modes.
		/// </summary>
		public string[] Names
		{
			get
			{
				ArrayList availableList = new ArrayList();
				bool available;
				foreach(Profiler p in profilers)
				{
					available = true;
					if(userSettings.ShowOnlyAvailableProfilers)
					{
						try
						{
							available = Profiler.ClsidIsValid(p.Clsid);
						}
						catch(RegistrySecurityException)
						{
							// skip it
							continue;
						}
					}
					if(available)
					{
						availableList.Add(p.Name);
					}
				}

				return (string []) availableList.ToArray(typeof(string));
			}
		}

		/// <summary>
		/// The result of ClsidIsValid is ignored here; only entries that throw
		/// RegistrySecurityException add a message. The method returns an empty string when none
		/// throw.
		/// </summary>
		internal string GetListOfRestrictedProfilers()
		{
			string error = String.Empty;
			foreach(Profiler profiler in profilers)
			{
				try
				{
					Profiler.ClsidIsValid(profiler.Clsid);
				}
				catch(RegistrySecurityException re)
				{
					error = error + "\n"+ "In profiler " + profiler.Name + " Registry entry\n" + re.Message + "\n";
				}
			}
			return error;
		}

		/// <summary>
		/// Searches the filtered view, and the first entry with the name decides the result. Its
		/// view index is returned only if its CLSID passes ClsidIsValid; otherwise, or if no entry
		/// has the name, the result is -1.
		/// </summary>
		public int IndexOf(string name)
		{
			int available = -1;
			for(int i = 0; i < CountProfilers(); i++)
			{
				Profiler p = GetProfiler(i);
				if(p.Name == name)
				{
					if(Profiler.ClsidIsValid(p.Clsid))
					{
						// if profiler is not available, return -1
						available = i;	
					}
					break;
				}
			}
			return available;
		}

		/// <summary>
		/// Stores the caller's instance, not a copy, so later changes to its flag change what
		/// Count, the indexer and Names return.
		/// </summary>
		internal void SetUserSettings(UserSettings userSettings)
		{
			this.userSettings = userSettings;
		}

		#region fields
		internal const string LINKER_CLSID = 		"{B146457E-9AED-4624-B1E5-968D274416EC}";
		internal const string TYPEMOCK_CLSID =		"{E1A6A8C8-C7FA-4f97-843F-83F638EA4248}";	
		IList profilers;
		/// <summary>
		/// Holds the copy produced by Copy until CommitCopy reads it.
		/// </summary>
		private Profilers copied;
		private UserSettings userSettings;
		#endregion
	}
}
