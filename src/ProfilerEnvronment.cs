using System.Xml.Serialization;

namespace Configuration
{
	/// <summary>
	/// this class contains the representation of all environmental variables
	/// They are stored in an afformentioned class
	/// </summary>
	public class ProfilerEnvronment
	{
		/// <summary>
		/// A parameterless constructor and settable attributes are what XmlSerializer needs to
		/// rebuild entries.
		/// </summary>
		public ProfilerEnvronment()
		{
		}
		[XmlAttribute]
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		[XmlAttribute]
		public string TheValue
		{
			get { return theValue; }
			set { theValue = value; }
		}
		
		string name;
		string theValue;
	}
}
