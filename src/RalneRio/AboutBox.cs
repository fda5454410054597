/*
 * Shows a fixed about dialog that compares the installed product version with the available one,
 * and lets the user open the download when the available one is newer. Each version is taken first
 * from the value the owning tray application already holds, and only otherwise from its static
 * fetch methods; a failed read shows "info unavailable". The constructor reads the installed
 * version at once, but reads the available version and sets the update button only when automatic
 * checking is on. Check Now repeats both reads with a longer timeout, then picks update or upgrade
 * wording and the matching warning. The update button starts disabled and is enabled only by a
 * successful four-part version comparison.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace RalneRio
{
	/// <summary>
	/// AboutBox.
	/// </summary>
	public class AboutBox : System.Windows.Forms.Form
	{
		//INSTANCE VARIABLES:
		private SystemTrayApplication mainForm;
		
		/// <summary>
		/// Selects the update button caption and, after Check Now, which of the tray application's
		/// warning texts is used; its int value indexes both tables.
		/// </summary>
		private RalneRioSystemTrayApplicationEnums.NewVersionType newVersionType;
		/// <summary>
		/// Confirmation shown before the download opens; when null, the download opens without
		/// asking.
		/// </summary>
		private RalneRioSystemTrayMessageBoxText warningText;
		
		private string ProductInstalled;
		private string ProductAvailable;
		
		private System.ComponentModel.IContainer ABcomponents;
		private System.Windows.Forms.Button buttonClose;
		private System.Windows.Forms.Button buttonUpdate;
		private System.Windows.Forms.TextBox textBoxInstalled;
		private System.Windows.Forms.TextBox textBoxAvailable;
		private System.Windows.Forms.TextBox textBoxProductInstalled;
		private System.Windows.Forms.TextBox textBoxProductAvailable;
		private System.Windows.Forms.CheckBox checkBoxAutoUpdate;
		private System.Windows.Forms.Button buttonCheckNow;
		private System.Windows.Forms.PictureBox pictureBox1;
		
		/// <summary>
		/// Constructor.
		/// </summary>
		public AboutBox(SystemTrayApplication mf, RalneRioSystemTrayApplicationEnums.NewVersionType nvt, RalneRioSystemTrayMessageBoxText wt)
		{
			InitializeComponent();
			
			mainForm = mf;
			newVersionType = nvt;
			warningText = wt;

			// The enum value indexes the caption table, so the enum order and
			// NewVersionTypeStrings must stay aligned.
			this.buttonUpdate.Text = RalneRioSystemTrayApplicationEnums.NewVersionTypeStrings[(int)newVersionType] + "...";
			
			// Clears the designer placeholder so that, with automatic checking off, the available
			// column stays blank rather than reporting a failed read.
			this.textBoxProductAvailable.Text = "";
			this.pullAndDisplayInstalledVersionInfo();
			
			// Setting Checked can raise CheckedChanged, which only writes the same value back to
			// mainForm.AutoUpdate.
			this.checkBoxAutoUpdate.Checked = mainForm.AutoUpdate;
			if (this.checkBoxAutoUpdate.Checked == true)
			{
				// Only here is the available version read at startup, so with automatic checking
				// off nothing is read until Check Now.
				this.pullAndDisplayAvailableVersionInfo();
				// Must follow the read above, since the comparison parses ProductAvailable.
				this.refreshStateOfUpdateButton();
			}
		}
		
		private RalneRioVersionInformation pullAndDisplayInstalledVersionInfo()
		{
			// A value the tray application already holds wins, so opening the dialog again does
			// not re-read the installed version.
			RalneRioVersionInformation cfvi = mainForm.getExistingInstalledInformation();
			if (cfvi == null)
			{
				try
				{
					cfvi = SystemTrayApplication.getInstalledVersionInformation();
				}
				catch
				{
					// file may exist, but be inaccessible, or path incorrect
				}
			}
			
			string noInfoString = "info unavailable";
			if (cfvi == null)
			{
				this.textBoxProductInstalled.Text = noInfoString;
			}
			else
			{
				this.ProductInstalled = cfvi.productVersion;
				this.textBoxProductInstalled.Text = cfvi.productVersion;
			}
			
			return cfvi;
		}
		
		private RalneRioVersionInformation pullAndDisplayAvailableVersionInfo()
		{
			int defaultTimeoutInMilliseconds = 1000;   // changing this value here in one place will change it everywhere else in this class
			return this.pullAndDisplayAvailableVersionInfo(defaultTimeoutInMilliseconds);
		}
		
		/// <summary>
		/// The timeout is used only when the tray application holds no value; a held value is shown
		/// without any new read.
		/// </summary>
		private RalneRioVersionInformation pullAndDisplayAvailableVersionInfo(int timeout)
		{
			RalneRioVersionInformation cfvi = mainForm.getExistingAvailableInformation();
			if (cfvi == null)
			{
				try
				{
					cfvi = SystemTrayApplication.getAvailableVersionInformation(timeout);
				}
				catch
				{
					// no internet connection or server busy.
				}
			}
			
			string noInfoString = "info unavailable";
			if (cfvi == null)
			{
				this.textBoxProductAvailable.Text = noInfoString;
			}
			else
			{
				this.ProductAvailable = cfvi.productVersion;
				this.textBoxProductAvailable.Text = cfvi.productVersion;
			}
			
			return cfvi;
		}
		
		/// <summary>
		/// Enables the update button only when the available version is strictly newer, comparing
		/// the four dot-separated numbers from left to right.
		/// </summary>
		private void refreshStateOfUpdateButton()
		{
			int instbuild1;
			int instbuild2;
			int instbuild3;
			int instrevisionNumber;
			
			int curbuild1;
			int curbuild2;
			int curbuild3;
			int currevisionNumber;
			
			try
			{
				int fromIndex = 0;
				// Each IndexOf starts one past fromIndex, so a part runs up to the next dot; a
				// missing dot gives -1, Substring throws, and the catch takes over.
				int dotIndex = this.ProductInstalled.IndexOf('.', fromIndex + 1);
				instbuild1 = (System.Convert.ToInt32(this.ProductInstalled.Substring(fromIndex, dotIndex - fromIndex)));
				fromIndex = dotIndex + 1;
				
				dotIndex = this.ProductInstalled.IndexOf('.', fromIndex + 1);
				instbuild2 = (System.Convert.ToInt32(this.ProductInstalled.Substring(fromIndex, dotIndex - fromIndex)));
				fromIndex = dotIndex + 1;
				
				dotIndex = this.ProductInstalled.IndexOf('.', fromIndex + 1);
				instbuild3 = (System.Convert.ToInt32(this.ProductInstalled.Substring(fromIndex, dotIndex - fromIndex)));
				fromIndex = dotIndex + 1;
				
				dotIndex = this.ProductInstalled.Length;
				instrevisionNumber = (System.Convert.ToInt32(this.ProductInstalled.Substring(fromIndex, dotIndex - fromIndex)));
				
				fromIndex = 0;
				dotIndex = this.ProductAvailable.IndexOf('.', fromIndex + 1);
				curbuild1 = (System.Convert.ToInt32(this.ProductAvailable.Substring(fromIndex, dotIndex - fromIndex)));
				fromIndex = dotIndex + 1;
				
				dotIndex = this.ProductAvailable.IndexOf('.', fromIndex + 1);
				curbuild2 = (System.Convert.ToInt32(this.ProductAvailable.Substring(fromIndex, dotIndex - fromIndex)));
				fromIndex = dotIndex + 1;
				
				dotIndex = this.ProductAvailable.IndexOf('.', fromIndex + 1);
				curbuild3 = (System.Convert.ToInt32(this.ProductAvailable.Substring(fromIndex, dotIndex - fromIndex)));
				fromIndex = dotIndex + 1;
				
				dotIndex = this.ProductAvailable.Length;
				currevisionNumber = (System.Convert.ToInt32(this.ProductAvailable.Substring(fromIndex, dotIndex - fromIndex)));
			}
			catch
			{
				// Any parse failure, including a null string or fewer than four parts, zeroes both
				// versions; equal versions are not newer, so the button is disabled.
				instbuild1 = 0;
				instbuild2 = 0;
				instbuild3 = 0;
				instrevisionNumber = 0;
				curbuild1 = 0;
				curbuild2 = 0;
				curbuild3 = 0;
				currevisionNumber = 0;
			}
			
			if (!((instbuild1 < curbuild1) ||
				((instbuild1 == curbuild1) && (instbuild2 < curbuild2)) ||
				((instbuild1 == curbuild1) && (instbuild2 == curbuild2) && (instbuild3 < curbuild3)) ||
				((instbuild1 == curbuild1) && (instbuild2 == curbuild2) && (instbuild3 == curbuild3) &&
				(instrevisionNumber < currevisionNumber))))
			{
				this.buttonUpdate.Enabled = false;
			}
			else
			{
				this.buttonUpdate.Enabled = true;
			}
		}

		private void checkBoxAutoUpdate_CheckedChanged(object sender, System.EventArgs e)
		{
			if (this.checkBoxAutoUpdate.Checked == true)
			{
				mainForm.AutoUpdate = true;
			}
			else
			{
				mainForm.AutoUpdate = false;
			}
		}
		
		private void buttonCheckNow_Click(object sender, System.EventArgs e)
		{
			// both of these will now skip the attempt to re-pull all values if there's already a value in memory.
			// and make the same attempt if there's no value stored in memory
			RalneRioVersionInformation cfvi = this.pullAndDisplayInstalledVersionInfo();
			// Allows 20 seconds here, against 1000 ms at startup; it applies only if no available
			// version is already held.
			int userDefinedTimeoutInMilliseconds = 20000;
			RalneRioVersionInformation cfviAvailable = this.pullAndDisplayAvailableVersionInfo(userDefinedTimeoutInMilliseconds);
			// isUpgrade chooses upgrade or update wording, and the warning text is then taken from
			// the tray application's table by the same enum index.
			if (SystemTrayApplication.isUpgrade(cfvi, cfviAvailable))
			{
				this.newVersionType = RalneRioSystemTrayApplicationEnums.NewVersionType.Upgrade;
			}
			else
			{
				this.newVersionType = RalneRioSystemTrayApplicationEnums.NewVersionType.Update;
			}
			this.buttonUpdate.Text = RalneRioSystemTrayApplicationEnums.NewVersionTypeStrings[(int)newVersionType] + "...";
			this.warningText = mainForm.warningText[(int)newVersionType];
			
			// Runs after both reads so the comparison sees the latest version strings.
			this.refreshStateOfUpdateButton();
		}

		#region fundamental transactions: buttonUpdate, etc.

		private void buttonUpdate_Click(object sender, System.EventArgs e)
		{
			// Cancel in the warning dialog stops here; OK or a null warning goes on to the
			// download. The button is enabled only after both versions have parsed, so
			// ProductAvailable is set when this runs.
			if (this.warningText != null)
			{
				DialogResult result1;
				
				result1 = MessageBox.Show(this.warningText.message,
					this.warningText.title,
					MessageBoxButtons.OKCancel,
					MessageBoxIcon.Warning);
				if (result1 == DialogResult.Cancel)
				{
					return;   //==========================>>>
				}
			}

			// open the download webpage...
			System.Diagnostics.Process.Start("https://downloads.example/PC/JalteTorStudioPC-" + Uri.EscapeDataString(this.ProductAvailable) + ".exe");
		}
		
		private void textBoxProductVersion_TextChanged(object sender, System.EventArgs e)
		{
		}
		
		private void textBoxProductAvailable_TextChanged(object sender, System.EventArgs e)
		{
		}
		
		private void textBoxProductInstalled_TextChanged(object sender, System.EventArgs e)
		{
		}
		
		private void textBoxInstalled_TextChanged(object sender, System.EventArgs e)
		{
		}
		
		private void textBoxAvailable_TextChanged(object sender, System.EventArgs e)
		{
		}
		
		/// <summary>
		/// Closing comes from the designer, which gives this button DialogResult.Cancel and makes
		/// it the form's AcceptButton and CancelButton, so Enter and Escape act like it.
		/// </summary>
		private void buttonClose_Click(object sender, System.EventArgs e)
		{
		}

		#endregion

		#region Dispose and InitializeComponent

		/// <summary>
		/// Overridden methods.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The designer container is disposed only on explicit disposal, not during
			// finalization; base.Dispose releases the controls.
			if (disposing && ABcomponents != null)
			{
				ABcomponents.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer supported methods.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutBox));
			this.buttonClose = new System.Windows.Forms.Button();
			this.buttonUpdate = new System.Windows.Forms.Button();
			this.textBoxInstalled = new System.Windows.Forms.TextBox();
			this.textBoxAvailable = new System.Windows.Forms.TextBox();
			this.textBoxProductInstalled = new System.Windows.Forms.TextBox();
			this.textBoxProductAvailable = new System.Windows.Forms.TextBox();
			this.checkBoxAutoUpdate = new System.Windows.Forms.CheckBox();
			this.buttonCheckNow = new System.Windows.Forms.Button();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// buttonClose
			// 
			this.buttonClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonClose.Location = new System.Drawing.Point(192, 199);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.Size = new System.Drawing.Size(75, 23);
			this.buttonClose.TabIndex = 0;
			this.buttonClose.Text = "Close";
			this.buttonClose.UseVisualStyleBackColor = true;
			this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
			// 
			// buttonUpdate
			// 
			this.buttonUpdate.Enabled = false;
			this.buttonUpdate.Location = new System.Drawing.Point(29, 199);
			this.buttonUpdate.Name = "buttonUpdate";
			this.buttonUpdate.Size = new System.Drawing.Size(75, 23);
			this.buttonUpdate.TabIndex = 1;
			this.buttonUpdate.Text = "Update...";
			this.buttonUpdate.UseVisualStyleBackColor = true;
			this.buttonUpdate.Click += new System.EventHandler(this.buttonUpdate_Click);
			// 
			// textBoxInstalled
			// 
			this.textBoxInstalled.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBoxInstalled.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.textBoxInstalled.Location = new System.Drawing.Point(29, 112);
			this.textBoxInstalled.Name = "textBoxInstalled";
			this.textBoxInstalled.Size = new System.Drawing.Size(115, 15);
			this.textBoxInstalled.TabIndex = 6;
			this.textBoxInstalled.Text = "Installed Version";
			this.textBoxInstalled.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.textBoxInstalled.TextChanged += new System.EventHandler(this.textBoxInstalled_TextChanged);
			// 
			// textBoxAvailable
			// 
			this.textBoxAvailable.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBoxAvailable.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.textBoxAvailable.Location = new System.Drawing.Point(152, 112);
			this.textBoxAvailable.Name = "textBoxAvailable";
			this.textBoxAvailable.Size = new System.Drawing.Size(115, 15);
			this.textBoxAvailable.TabIndex = 6;
			this.textBoxAvailable.Text = "Available Version";
			this.textBoxAvailable.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.textBoxAvailable.TextChanged += new System.EventHandler(this.textBoxAvailable_TextChanged);
			// 
			// textBoxProductInstalled
			// 
			this.textBoxProductInstalled.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBoxProductInstalled.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.textBoxProductInstalled.Location = new System.Drawing.Point(25, 139);
			this.textBoxProductInstalled.Name = "textBoxProductInstalled";
			this.textBoxProductInstalled.Size = new System.Drawing.Size(121, 15);
			this.textBoxProductInstalled.TabIndex = 6;
			this.textBoxProductInstalled.Text = "info unavailable";
			this.textBoxProductInstalled.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.textBoxProductInstalled.TextChanged += new System.EventHandler(this.textBoxProductInstalled_TextChanged);
			// 
			// textBoxProductAvailable
			// 
			this.textBoxProductAvailable.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBoxProductAvailable.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.textBoxProductAvailable.Location = new System.Drawing.Point(152, 139);
			this.textBoxProductAvailable.Name = "textBoxProductAvailable";
			this.textBoxProductAvailable.Size = new System.Drawing.Size(121, 15);
			this.textBoxProductAvailable.TabIndex = 6;
			this.textBoxProductAvailable.Text = "info unavailable";
			this.textBoxProductAvailable.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.textBoxProductAvailable.TextChanged += new System.EventHandler(this.textBoxProductAvailable_TextChanged);
			// 
			// checkBoxAutoUpdate
			// 
			this.checkBoxAutoUpdate.AutoSize = true;
			this.checkBoxAutoUpdate.Checked = true;
			this.checkBoxAutoUpdate.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxAutoUpdate.Location = new System.Drawing.Point(56, 169);
			this.checkBoxAutoUpdate.Name = "checkBoxAutoUpdate";
			this.checkBoxAutoUpdate.Size = new System.Drawing.Size(176, 17);
			this.checkBoxAutoUpdate.TabIndex = 7;
			this.checkBoxAutoUpdate.Text = "automatically check for updates";
			this.checkBoxAutoUpdate.UseVisualStyleBackColor = true;
			this.checkBoxAutoUpdate.CheckedChanged += new System.EventHandler(this.checkBoxAutoUpdate_CheckedChanged);
			// 
			// buttonCheckNow
			// 
			this.buttonCheckNow.Location = new System.Drawing.Point(111, 199);
			this.buttonCheckNow.Name = "buttonCheckNow";
			this.buttonCheckNow.Size = new System.Drawing.Size(75, 23);
			this.buttonCheckNow.TabIndex = 8;
			this.buttonCheckNow.Text = "Check Now";
			this.buttonCheckNow.UseVisualStyleBackColor = true;
			this.buttonCheckNow.Click += new System.EventHandler(this.buttonCheckNow_Click);
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("FreeLogo")));
			this.pictureBox1.InitialImage = null;
			this.pictureBox1.Location = new System.Drawing.Point(24, 8);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(252, 122);
			this.pictureBox1.TabIndex = 2;
			this.pictureBox1.TabStop = false;
			this.pictureBox1.Click += new System.EventHandler(this.pictureBox1_Click_1);
			// 
			// AboutBox
			// 
			this.AcceptButton = this.buttonClose;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			this.CancelButton = this.buttonClose;
			this.ClientSize = new System.Drawing.Size(295, 231);
			this.Controls.Add(this.buttonCheckNow);
			this.Controls.Add(this.checkBoxAutoUpdate);
			this.Controls.Add(this.textBoxProductAvailable);
			this.Controls.Add(this.textBoxProductInstalled);
			this.Controls.Add(this.textBoxAvailable);
			this.Controls.Add(this.textBoxInstalled);
			this.Controls.Add(this.buttonUpdate);
			this.Controls.Add(this.buttonClose);
			this.Controls.Add(this.pictureBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AboutBox";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "About JalteTor Studio";
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion
		
		private void pictureBox1_Click(object sender, EventArgs e)
		{

		}
		
		/// <summary>
		/// Bound to the logo's Click event in InitializeComponent; clicking the logo does nothing.
		/// </summary>
		private void pictureBox1_Click_1(object sender, EventArgs e)
		{
			
		}

	}
}
