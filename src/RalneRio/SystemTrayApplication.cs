using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace RalneRio
{
	/// <summary>
	/// SystemTrayApplication: the program's main form. It stays hidden; its icon in the system tray
	/// opens the About box and ends the program.
	/// </summary>
	public class SystemTrayApplication : System.Windows.Forms.Form
	{
		//INSTANCE VARIABLES:
		// the warning shown before the download, indexed by NewVersionType; an Update has none
		public RalneRioSystemTrayMessageBoxText[] warningText = new RalneRioSystemTrayMessageBoxText[]
		{
			null,
			new RalneRioSystemTrayMessageBoxText("Upgrade",
				"The available version is a new major version of JalteTor Studio.\nDo you want to go to its download page?")
		};
		
		private RalneRioVersionInformation installedInformation;
		private RalneRioVersionInformation availableInformation;
		
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.NotifyIcon notifyIcon;
		
		private const string settingsKey = "SOFTWARE\\RalneRio";
		
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.Run(new SystemTrayApplication());
		}
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public SystemTrayApplication()
		{
			this.components = new System.ComponentModel.Container();
			this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
			this.notifyIcon.Icon = (System.Drawing.Icon)new System.ComponentModel.ComponentResourceManager(typeof(AboutBox)).GetObject("$this.Icon");
			this.notifyIcon.Text = "JalteTor Studio";
			this.notifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new MenuItem[] {
				new MenuItem("About...", new System.EventHandler(this.menuItemAbout_Click)),
				new MenuItem("Exit", new System.EventHandler(this.menuItemExit_Click)) });
			this.notifyIcon.Visible = true;
			
			if (this.AutoUpdate == true)
			{
				// kept in memory for the About box, which shows "info unavailable" for what can't be had
				try
				{
					this.installedInformation = getInstalledVersionInformation();
				}
				catch
				{
				}
				try
				{
					this.availableInformation = getAvailableVersionInformation(1000);
				}
				catch
				{
				}
			}
		}
		
		/// <summary>
		/// Automatic checks for updates, kept per user in the registry; on by default.
		/// </summary>
		public bool AutoUpdate
		{
			get
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(settingsKey))
				{
					return Convert.ToInt32(key.GetValue("AutoUpdate", 1)) != 0;
				}
			}
			set
			{
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(settingsKey))
				{
					key.SetValue("AutoUpdate", value ? 1 : 0);
				}
			}
		}
		
		public RalneRioVersionInformation getExistingInstalledInformation()
		{
			return this.installedInformation;
		}
		
		public RalneRioVersionInformation getExistingAvailableInformation()
		{
			return this.availableInformation;
		}
		
		/// <summary>
		/// Reads the version file that is installed beside the program.
		/// </summary>
		public static RalneRioVersionInformation getInstalledVersionInformation()
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["InstalledVersionFile"]);
			using (FileStream stream = File.OpenRead(path))
			{
				return RalneRioVersionInformation.read(stream);
			}
		}
		
		/// <summary>
		/// Pulls the version file of the available version from the update server.
		/// </summary>
		public static RalneRioVersionInformation getAvailableVersionInformation(int timeoutInMilliseconds)
		{
			WebRequest request = WebRequest.Create(ConfigurationManager.AppSettings["AvailableVersionURL"]);
			request.Timeout = timeoutInMilliseconds;
			using (WebResponse response = request.GetResponse())
			{
				return RalneRioVersionInformation.read(response.GetResponseStream());
			}
		}
		
		/// <summary>
		/// An upgrade is a new major version: the available version's first number is higher.
		/// </summary>
		public static bool isUpgrade(RalneRioVersionInformation installed, RalneRioVersionInformation available)
		{
			int installedMajor;
			int availableMajor;
			return installed != null && available != null &&
				int.TryParse(installed.productVersion.Split('.')[0], out installedMajor) &&
				int.TryParse(available.productVersion.Split('.')[0], out availableMajor) &&
				availableMajor > installedMajor;
		}
		
		private void menuItemAbout_Click(object sender, System.EventArgs e)
		{
			RalneRioSystemTrayApplicationEnums.NewVersionType nvt = RalneRioSystemTrayApplicationEnums.NewVersionType.Update;
			if (isUpgrade(this.installedInformation, this.availableInformation))
			{
				nvt = RalneRioSystemTrayApplicationEnums.NewVersionType.Upgrade;
			}
			using (AboutBox aboutBox = new AboutBox(this, nvt, this.warningText[(int)nvt]))
			{
				aboutBox.ShowDialog();
			}
		}
		
		private void menuItemExit_Click(object sender, System.EventArgs e)
		{
			this.notifyIcon.Visible = false;
			Application.Exit();
		}
		
		protected override void SetVisibleCore(bool value)
		{
			if (!this.IsHandleCreated)
			{
				this.CreateHandle();   // a handle, for the message loop to end on Exit
			}
			base.SetVisibleCore(false);   // no main window
		}
		
		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
	
	public class RalneRioSystemTrayApplicationEnums
	{
		public enum NewVersionType
		{
			Update,
			Upgrade
		}
		
		public static readonly string[] NewVersionTypeStrings = { "Update", "Upgrade" };
	}
	
	public class RalneRioSystemTrayMessageBoxText
	{
		public string title;
		public string message;
		
		public RalneRioSystemTrayMessageBoxText(string title, string message)
		{
			this.title = title;
			this.message = message;
		}
	}
	
	/// <summary>
	/// A version file, installed or on the update server:
	/// &lt;RalneRioVersionInformation&gt;&lt;productVersion&gt;a.b.c.d&lt;/productVersion&gt;&lt;/RalneRioVersionInformation&gt;
	/// </summary>
	public class RalneRioVersionInformation
	{
		public string productVersion;
		
		internal static RalneRioVersionInformation read(Stream stream)
		{
			return (RalneRioVersionInformation)new XmlSerializer(typeof(RalneRioVersionInformation)).Deserialize(stream);
		}
	}
}
