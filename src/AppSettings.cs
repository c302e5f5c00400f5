/*
 * Stores key/value settings as add elements under configuration/appSettings in an XML file,
 * reached through one shared instance. The first Instance call fixes the file: either a path the
 * caller gives, or a file named after the application inside a folder of that name under the
 * per-user or all-users application data folder. On construction a skeleton file with an empty
 * appSettings section and two add entries is written if no file exists. GetSetting and SaveSetting
 * each reload the file from disk, so a read sees the latest save, and SaveSetting writes the whole
 * document back.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace Seldanix.GISquirrel
{
	internal class AppSettings
	{
		/// <summary>
		/// Chooses where the file lives: per-user application data, application data shared by all
		/// users, or a path supplied by the caller.
		/// </summary>
		internal enum Config
		{
			SharedFile,
			PrivateFile,
			UserDefined
		}

		private String _configFileName;
		private Config _configFileType;

		/// <summary>
		/// Created by the first Instance call and never replaced afterwards.
		/// </summary>
		private static AppSettings _appSettingsInstance;

		// constructor is private to enable a single instance
		private AppSettings(Config ConfigFileType)
		{
			_configFileType = ConfigFileType;
			this.InitializeConfigFile();
			this.CheckConfigFileExists();
		}

		// constructor is private to enable a single instance
		private AppSettings(String ConfigFile)
		{
			_configFileType = Config.UserDefined;
			_configFileName = ConfigFile;

			this.CheckConfigFileExists();
		}

		/// <summary>
		/// The argument is used only when no instance exists yet; later calls return the existing
		/// instance even if it was built for a different file.
		/// </summary>
		internal static AppSettings Instance(Config ConfigFileType)
		{
			if (_appSettingsInstance == null)
			{
				_appSettingsInstance = new AppSettings(ConfigFileType);
			}

			return _appSettingsInstance;
		}

		internal static AppSettings Instance(String ConfigFile)
		{
			if (_appSettingsInstance == null)
			{
				_appSettingsInstance = new AppSettings(ConfigFile);
			}

			return _appSettingsInstance;
		}

		/// <summary>
		/// Example: with PrivateFile and application name N the result is &lt;user
		/// AppData&gt;\N\N.config. The folder is created here if missing, but the file itself is
		/// created by CheckConfigFileExists.
		/// </summary>
		private void InitializeConfigFile()
		{
			StringBuilder sb = new StringBuilder();

			switch (_configFileType)
			{
				case Config.PrivateFile:
					sb.Append(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
					break;
				case Config.SharedFile:
					sb.Append(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
					break;
			}

			sb.Append(@"\");
			sb.Append(Properties.Resources.ApplicationName);
			// Checked before the file name is appended, so this tests the application folder.
			if (!Directory.Exists(sb.ToString()))
			{
				Directory.CreateDirectory(sb.ToString());
			}

			sb.Append(@"\");
			sb.Append(Properties.Resources.ApplicationName);
			sb.Append(".config");

			_configFileName = sb.ToString();
		}

		/// <summary>
		/// An existing file is left untouched, even if it lacks the appSettings section.
		/// </summary>
		private void CheckConfigFileExists()
		{
			if (!File.Exists(_configFileName))
			{
				StreamWriter sw = new StreamWriter(File.Open(_configFileName, FileMode.Create));
				sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
				sw.WriteLine("<configuration>");
				sw.WriteLine("  <appSettings>");
				sw.WriteLine("  <add key=\"LicenceKey\" value=\"\" />");
				sw.WriteLine("  <add key=\"LicenseeName\" value=\"\" />");
				sw.WriteLine("  </appSettings>");
				sw.WriteLine("</configuration>");
				sw.Close();
			}
		}

		/// <summary>
		/// Returns the value attribute of the first add element whose key attribute matches, or
		/// null when there is none; the key is placed inside a double-quoted XPath literal.
		/// </summary>
		internal String GetSetting(String key)
		{
			XmlDocument xmlDocument = new XmlDocument();
			// With no resolver, loading does not fetch external resources such as DTDs.
			xmlDocument.XmlResolver = null;
			XmlNode configNode = null;

			xmlDocument.Load(_configFileName);

			configNode = xmlDocument.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key=\"" + key + "\"]");

			if (configNode != null)
			{
				return configNode.Attributes.GetNamedItem("value").Value;
			}

			return null;
		}

		/// <summary>
		/// Writes only when the new value differs from originalValue by string equality, so
		/// unchanged fields do not rewrite the file.
		/// </summary>
		internal void SaveSetting(String key, String value, String originalValue)
		{
			if (value != originalValue)
			{
				SaveSetting(key, value);
			}
		}

		/// <summary>
		/// Updates the value of an existing entry, or appends a new add element, first creating
		/// appSettings under configuration if it is missing.
		/// </summary>
		internal void SaveSetting(String key, String value)
		{
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.XmlResolver = null;
			XmlElement configNode = null;

			xmlDocument.Load(_configFileName);

			configNode = (XmlElement)xmlDocument.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key=\"" + key + "\"]");

			if (configNode != null)
			{
				configNode.Attributes.GetNamedItem("value").Value = value;
			}
			else
			{
				configNode = xmlDocument.CreateElement("add");
				configNode.SetAttribute("key", key);
				configNode.SetAttribute("value", value);
				XmlNode parent = xmlDocument.DocumentElement.SelectSingleNode("/configuration/appSettings");
				if (parent != null)
				{
					parent.AppendChild(configNode);
				}
				else
				{
					try
					{ // We are unlikely to get here because we should have created the appSection on instantiation
						parent = xmlDocument.DocumentElement.SelectSingleNode("/configuration");
						parent.AppendChild(xmlDocument.CreateElement("appSettings"));
						parent = xmlDocument.DocumentElement.SelectSingleNode("/configuration/appSettings");
						parent.AppendChild(configNode);
					}
					catch (Exception ex)
					{
						throw new Exception("Could not set value", ex);
					}
				}
			}

			// Overwrites the whole file with the in-memory document.
			xmlDocument.Save(_configFileName);
		}

	}
}
