/*
 * Holds the application-wide repositories and the layered configuration, and seeds the database
 * with default grids, accounts and an inventory. LoadSettings must run first. It reads the
 * built-in ini beside the assembly and the command-line arguments, plus a user ini or registry
 * keys depending on the platform. The GetSetting overloads then check the command-line, user and
 * built-in sources in that order. SetSetting writes only to the user source, creating it if needed
 * and saving at once.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Gtk;
using log4net;
using OpenMetaverse;
using MyInventory.UI;
using MyInventory.Repositories;
using Nini.Config;
using MyInventory.Sources.Grid;
using Divan;
using MyInventory.Sources.Grid.Repositories;
using MyInventory.Model;

namespace MyInventory
{
	public class Context
	{
		public static MyInventory.Repositories.Asset Assets = new MyInventory.Repositories.Asset();
		public static MyInventory.Repositories.Inventory Inventories = new MyInventory.Repositories.Inventory();
		public static MyInventory.Repositories.ByteStream ByteStreams = new MyInventory.Repositories.ByteStream();
		
		/// <summary>
		/// The three layers GetSetting consults; mUserSettings may stay null when no user source
		/// exists.
		/// </summary>
		private static IConfigSource mSystemSettings;
		private static IConfigSource mUserSettings;
		private static IConfigSource mCmdLineSettings;
		
		/// <summary>
		/// Each default is saved only when no record with the same nick, name or id is found, so
		/// repeated calls add nothing. The grids are seeded before the accounts because each
		/// account looks its grid up by nick and reads its DocId.
		/// </summary>
		public void PopulateCacheWithDefaults(ICouchDatabase couchDb)
		{
			//The first grid is a standalone grid with a single server
			string navn = "robin";
			MyInventory.Sources.Grid.Grid grid;
			if (Grids.GetByNick(couchDb, navn) == null)
			{
				grid = new MyInventory.Sources.Grid.Grid{
					Name = "Robins hideout",
					Nick = navn,
					Standalone = true,
					LoginUrl = "http://robin.example:9000",
					Platform = "OpenSim",
					RegisterUrl = String.Empty,
					WelcomeUrl = String.Empty,
					EconomyUrl = String.Empty,
					HelpUrl = String.Empty,
					InventoryServiceUrl = "http://robin.example:9000/",
					AssetServiceUrl = "http://robin.example:9000/",				
				};
				Grids.Save(couchDb, grid);
			}			
		
			navn = "osgrid";
			if (Grids.GetByNick(couchDb, navn) == null)
			{
				grid = new MyInventory.Sources.Grid.Grid{
					Name = "OSGrid",
					Nick = navn,
					Standalone = false,
					LoginUrl = "http://login.osgrid.org/",
					Platform = "OpenSim",
					RegisterUrl = "http://www.osgrid.org/",
					WelcomeUrl = "http://www.osgrid.org/",
					EconomyUrl = "http://helper.osgrid.org/",
					HelpUrl = "http://www.osgrid.org/",
					InventoryServiceUrl = "http://inventory.osgrid.org",
					AssetServiceUrl = "http://assets.osgrid.org",
				};
				Grids.Save(couchDb, grid);
			}

			navn = "aditi";
			if (Grids.GetByNick(couchDb, navn) == null)
			{
				grid = new MyInventory.Sources.Grid.Grid{
					Name = "The Second Life(TM) beta grid",
					Nick = navn,
					Standalone = false,
					LoginUrl = "https://login.aditi.lindenlab.com/cgi-bin/login.cgi",
					Platform = "SL",
					RegisterUrl = string.Empty,
					WelcomeUrl = "http://secondlife.com/app/login/beta",
					EconomyUrl = string.Empty,
				};
				Grids.Save(couchDb, grid);
			}

			navn = "local";
			if (Grids.GetByNick(couchDb, navn) == null)
			{
				grid = new MyInventory.Sources.Grid.Grid{
					Name = "Localhost",
					Nick = navn,
					Standalone = false,
					LoginUrl = "http://localhost:9000",
					Platform = "OpenSim",
					RegisterUrl = string.Empty,
					WelcomeUrl = string.Empty,
					EconomyUrl = string.Empty,
				};
				Grids.Save(couchDb, grid);
			}

			
			//Create the first account
			if (Accounts.GetByName(couchDb, "robin", "Robin", "Hale") == null)
			{
				MyInventory.Sources.Grid.Account account;
				account = new MyInventory.Sources.Grid.Account
				{
					FirstName = "Robin",
					LastName = "Hale",
					Password = "<password>",
					IsActive = true,
					Grid = Grids.GetByNick(couchDb, "robin"),
					GridId = Grids.GetByNick(couchDb, "robin").DocId,
					DownloadPolicyId = RestrictedSecondlifePolicy.StaticId,
				};
				Accounts.Save(couchDb, account);
			}
			//Create the second account
			if (Accounts.GetByName(couchDb, "robin", "Casey", "Marsh") == null)
			{
				MyInventory.Sources.Grid.Account account;
				account = new MyInventory.Sources.Grid.Account
				{
					FirstName = "Casey",
					LastName = "Marsh",
					Password = "<password>",
					IsActive = true,
					Grid = Grids.GetByNick(couchDb, "robin"),
					GridId = Grids.GetByNick(couchDb, "robin").DocId,
					DownloadPolicyId = RestrictedSecondlifePolicy.StaticId,

				};
				Accounts.Save(couchDb, account);
			}

			// My Inventory
			if (Inventories.GetById(couchDb, MainWindow.DestinationId) == null)
			{
				MyInventory.Model.Inventory inventory = new MyInventory.Model.Inventory(MainWindow.DestinationId);
				inventory.Name = "My inventory";
				inventory.Initialize(couchDb);

				Folder folder = new Folder(Folder.FolderType.Plain);
				folder.Name = "My inventory";
				inventory.AddFolder(folder, null);
				inventory.Persist();
			}
		}

		/// <summary>
		/// Lets boolean lookups read yes and no as well as true and false; each source gets these
		/// after loading.
		/// </summary>
		private static void AddAliases(IConfigSource source)
		{
			source.Alias.AddAlias("yes", true);
			source.Alias.AddAlias("no", false);
			source.Alias.AddAlias("true", true);
			source.Alias.AddAlias("false", false);
		}

		static Context()
		{
		}

		/// <summary>
		/// As a side effect, creates the MyInventory directory under the user's application data
		/// folder if absent. It returns the ini path inside it, but does not create the file.
		/// </summary>
		private static string GetUserSettingsPath()
		{
			//this gets the path to the user settings directory
			DirectoryInfo dirInfo = Directory.CreateDirectory(
				Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"MyInventory")
				);

			//this gets the path to the user settings file
			return Path.Combine(dirInfo.FullName, "MyInventory.ini");
		}

		/// <summary>
		/// Must run before any GetSetting call, since those dereference the system and command-line
		/// sources. On Unix a user ini is used only if it already exists. On Windows the registry
		/// keys are ensured and then mapped. On other platforms no user source is loaded.
		/// </summary>
		public static void LoadSettings(string[] args)
		{
			string executingPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			//Always load the built-in settings
			mSystemSettings = new IniConfigSource(Path.Combine(executingPath, "MyInventory.ini"));
			AddAliases(mSystemSettings);

			//Always load command-line settings
			mCmdLineSettings = new ArgvConfigSource(args);
			AddAliases(mCmdLineSettings);
			((ArgvConfigSource)mCmdLineSettings).AddSwitch("Paths", "Icons", "I");
			((ArgvConfigSource)mCmdLineSettings).AddSwitch("Paths", "StaticAssets", "S");
			

			
			if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				string globalUserIni = GetUserSettingsPath();
				
				if (File.Exists(globalUserIni))
				{
					mUserSettings = new IniConfigSource(globalUserIni);
				}
			}
			else if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				// Ensures the product key and its Grid and Database subkeys exist under the
				// current user before they are mapped.
				SetupWindowsRegistry();
				RegistryConfigSource win32Config = new RegistryConfigSource();
				win32Config.AddMapping(Microsoft.Win32.Registry.CurrentUser, "Software\\MyInventory");
				win32Config.AddMapping(Microsoft.Win32.Registry.CurrentUser, "Software\\MyInventory\\Grid");
				win32Config.AddMapping(Microsoft.Win32.Registry.CurrentUser, "Software\\MyInventory\\Database");
				mUserSettings = win32Config;
			}

			if (mUserSettings != null)
			{
				AddAliases(mUserSettings);
			}
		}
		/// <summary>
		/// Opens the product key writable because subkeys may be created under it. The key is named
		/// after the assembly's product attribute, whose value is also printed to the console.
		/// Every opened key is closed before returning.
		/// </summary>
		private static void SetupWindowsRegistry()
		{
			// Ensures the registry entries are created
			System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
			AssemblyProductAttribute productAttribute = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
			Console.WriteLine(productAttribute.Product);
			
			Microsoft.Win32.RegistryKey HKCU = Microsoft.Win32.Registry.CurrentUser;
			Microsoft.Win32.RegistryKey productKey = HKCU.OpenSubKey("SOFTWARE\\" + productAttribute.Product, true);
			if (productKey == null)
			{
				productKey = HKCU.CreateSubKey("SOFTWARE\\" + productAttribute.Product);
			}
			
			Microsoft.Win32.RegistryKey gridKey = productKey.OpenSubKey("Grid");
			if (gridKey == null)
			{
				// Grid key does not exist => create
				gridKey = productKey.CreateSubKey("Grid");
			}
			gridKey.Close();
			
			Microsoft.Win32.RegistryKey databaseKey = productKey.OpenSubKey("Database");
			if (databaseKey == null)
			{
				// Database key does not exist => create
				databaseKey = productKey.CreateSubKey("Database");
			}
			databaseKey.Close();
			
			productKey.Close();			
		}

		public static int GetSetting(string group, string name, int defaultValue) 
		{
			int? returnValue = null;
			
			if (mCmdLineSettings.Configs[group] != null)
			{
				returnValue = mCmdLineSettings.Configs[group].GetInt(name, defaultValue);
			}
			
			if (returnValue == defaultValue || returnValue == null)
			{
				if (mUserSettings != null && mUserSettings.Configs[group] != null)
				{
					returnValue = mUserSettings.Configs[group].GetInt(name, defaultValue);
				}
			}
			
			if (mSystemSettings.Configs[group] != null)
			{
				if (returnValue == defaultValue || returnValue == null)
				{
					returnValue = mSystemSettings.Configs[group].GetInt(name, defaultValue);
				}
			}

			return (int)returnValue;
		}

		/// <summary>
		/// Same layering as the int overload, but when no layer has the group the result is null
		/// rather than defaultValue.
		/// </summary>
		public static string GetSetting(string group, string name, string defaultValue)
		{
			string returnValue = null;
			
			if (mCmdLineSettings.Configs[group] != null)
			{
				returnValue = mCmdLineSettings.Configs[group].GetString(name, defaultValue);
			}
			
			if (returnValue == defaultValue || returnValue == null)
			{
				if (mUserSettings != null && mUserSettings.Configs[group] != null)
				{
					returnValue = mUserSettings.Configs[group].GetString(name, defaultValue);
				}
			}
			
			if (mSystemSettings.Configs[group] != null)
			{
				if (returnValue == defaultValue || returnValue == null)
				{
					returnValue = mSystemSettings.Configs[group].GetString(name, defaultValue);
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Same layering; boolean parsing honours the yes/no aliases, and the final cast throws
		/// when no layer has the group.
		/// </summary>
		public static bool GetSetting(string group, string name, bool defaultValue)
		{
			bool? returnValue = null;
			
			if (mCmdLineSettings.Configs[group] != null)
			{
				returnValue = mCmdLineSettings.Configs[group].GetBoolean(name, defaultValue);
			}
			
			if (returnValue == defaultValue || returnValue == null)
			{
				if (mUserSettings != null && mUserSettings.Configs[group] != null)
				{
					returnValue = mUserSettings.Configs[group].GetBoolean(name, defaultValue);
				}
			}
			
			if (mSystemSettings.Configs[group] != null)
			{
				if (returnValue == defaultValue || returnValue == null)
				{
					returnValue = mSystemSettings.Configs[group].GetBoolean(name, defaultValue);
				}
			}

			return (bool)returnValue;
		}

		/// <summary>
		/// On Unix an empty ini is saved to the user settings path and kept as the user source.
		/// Elsewhere only an in-memory source is kept and a message is printed.
		/// </summary>
		private static void BuildNewUserConfig()
		{
			mUserSettings = new IniConfigSource();
			
			if (Environment.OSVersion.Platform == PlatformID.Unix)
			{
				IniConfigSource source = new IniConfigSource();
				source.Save(GetUserSettingsPath());
				mUserSettings = source;
			}
			else
			{
				Console.WriteLine("Missing implementation for creating a user settings file on: " + Environment.OSVersion.Platform);
			}
		}

		/// <summary>
		/// Changes only the user layer and saves on every call, adding the group first if missing.
		/// GetSetting still prefers a command-line value that differs from the default.
		/// </summary>
		public static void SetSetting<T>(string group, string name, T value)
		{
			if (mUserSettings == null)
			{
				BuildNewUserConfig();
			}
			
			IConfig grp = mUserSettings.Configs[group];
			
			if (grp == null)
			{
				grp = mUserSettings.AddConfig(group);
			}
			
			grp.Set(name, value);
			
			mUserSettings.Save();
		}
	}
}
