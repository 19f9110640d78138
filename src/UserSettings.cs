using System;
using System.IO;
using System.Xml.Serialization;

namespace Configuration
{
	public class UserSettings
	{
		[XmlElement]
		public bool ShowOnlyAvailableProfilers
		{
			get
			{
				return showOnlyAvailableProfilers;
			}
			set
			{
				showOnlyAvailableProfilers = value;
			}
		}
		
		/// <summary>
		/// With no file present, returns a default instance whose flag is false. Errors from
		/// deserializing the file are not caught here.
		/// </summary>
		internal static UserSettings Load()
		{
			if(!File.Exists(GetFileName()))
			{
				return new UserSettings();
			}

			XmlSerializer serializer = new XmlSerializer(typeof(UserSettings));
			using (FileStream stream = new FileStream(GetFileName(), FileMode.Open, FileAccess.Read))
			{
				return (UserSettings) serializer.Deserialize(stream);
			}
		}

		private static string GetFileName()
		{
			string folderName = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			folderName = Path.Combine(folderName, @"TypeMock\user.config");
			return folderName;
		}

		/// <summary>
		/// Creates the containing folder, then overwrites the whole file with the current values.
		/// </summary>
		internal void Save()
		{
			if(!Directory.Exists(GetFileName()))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(GetFileName()));

			}
			XmlSerializer serializer = new XmlSerializer(typeof(UserSettings));
			using(TextWriter writer = new StreamWriter(GetFileName()))
			{
				serializer.Serialize(writer, this);
			}
		}
		
		#region fields

		bool showOnlyAvailableProfilers;
		#endregion
	
	}
}
