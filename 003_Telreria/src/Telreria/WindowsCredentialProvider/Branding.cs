using System;
using System.Text.Json.Serialization;

namespace Telreria.WindowsCredentialProvider
{

	/// <summary>
	/// retrieve branding data and resolve local file paths for it
	/// </summary>
	public class Branding : IEquatable<Branding>
	{
		public readonly String CompanyName;
		public readonly String Icon;
		public readonly String ElevateIcon;

		/// <summary>
		/// A parameterless Branding has all three fields null; GetBranding returns this when there
		/// is no data file or it cannot be read.
		/// </summary>
		public Branding() { }

		[JsonConstructor]
		public Branding(String CompanyName, String Icon, String ElevateIcon)
		{
			this.CompanyName = CompanyName;
			this.Icon = Icon;
			this.ElevateIcon = ElevateIcon;
		}

		/// <summary>retrieve icon name (or null) of the specified type</summary>
		public String Get(String iconType)
		{
            switch (iconType)
            {
				case Consts.Branding.Icon:
					return Icon;
				case Consts.Branding.ElevateIcon:
					return ElevateIcon;
                default:
					return null;
            }
		}

		/// <summary>retrieve local full path of the specified icon type</summary>
		public String PathFor(String iconType) => LocalPathForIcon(Get(iconType));

		/// <summary>is there an icon of the specified type?</summary>
		public bool Has(String iconType) => !String.IsNullOrWhiteSpace(Get(iconType));

		/// <summary>
		/// Throws NullReferenceException when other is null.
		/// </summary>
		public bool Equals(Branding other) => this.CompanyName == other.CompanyName && this.Icon == other.Icon && this.ElevateIcon == other.ElevateIcon;

		// static helper methods for non-object instance api

		/// <summary>static read curent data file return to caller</summary>
		public static Branding GetBranding()
		{
			var dataPath = Consts.FileSystem.Branding.DataFilePath;
			// A missing or unreadable file gives an empty Branding, never an exception.
			if (!System.IO.File.Exists(dataPath)) return new Branding();
			try
			{
				var json = System.IO.File.ReadAllText(dataPath);
                // If the JSON is the literal null, this returns null, and the static getters would
                // then throw.
                return JSON.Deserialize<Branding>(json);
			}
			catch (Exception)
			{
				return new Branding();
			}
		}

		/// <summary>get company name</summary>
		public static String GetCompanyName() => GetBranding().CompanyName;

		/// <summary>get full path of "icon" file</summary>
		public static String GetIconFilePath() => GetBranding().PathFor(Consts.Branding.Icon);

        /// <summary>get full path of "elevate icon" file</summary>
        public static String GetElevateIconFilePath() => GetBranding().PathFor(Consts.Branding.ElevateIcon);


        /// <summary>
        /// Given base name of the icon file, get local path (or empty string of no local image)
        /// </summary>
        private static String LocalPathForIcon(String fileName)
        {
            // A missing icon name gives "" rather than null, so callers can test with
            // String.IsNullOrEmpty.
            if (String.IsNullOrWhiteSpace(fileName)) return "";
            return System.IO.Path.Combine(Consts.FileSystem.Branding.ResourcesRoot, fileName);
        }
	}
}
