/*
 * xUnit tests for the tray application and its About box. Before a SystemTrayApplication is
 * constructed, each test writes the installed version file beside the test binary, serves an
 * available version file from a local HttpListener and sets the per-user AutoUpdate value. The
 * order matters because the constructor reads both versions at most once, and only when AutoUpdate
 * is on. AboutBox controls are then checked by name. Modal dialogs are answered by a WinForms
 * timer that fires inside the dialog's own modal loop.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RalneRio.Tests
{
  // App.config names the installed version file that these tests write and the port they serve on
  public class RalneRioTests : IDisposable
  {
    readonly string installedFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestInstalledVersion.xml");

    /// <summary>
    /// xUnit builds a new instance for every test, so this runs after each one; File.Delete does
    /// not throw when the file was never written.
    /// </summary>
    public void Dispose()
    {
      File.Delete(installedFile);
    }

    /// <summary>
    /// Produces the XML shape that XmlSerializer reads back into RalneRioVersionInformation; the
    /// version goes in as-is.
    /// </summary>
    static string versionFile(string version)
    {
      return "<RalneRioVersionInformation><productVersion>" + version + "</productVersion></RalneRioVersionInformation>";
    }

    void install(string version)
    {
      File.WriteAllText(installedFile, versionFile(version));
    }

    /// <summary>
    /// Answers every request with the same body until the listener is disposed; closing it makes
    /// GetContext throw, which ends the background thread.
    /// </summary>
    static HttpListener serve(string version)
    {
      HttpListener listener = new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:8766/");
      listener.Start();
      new Thread(() =>
      {
        try
        {
          while (true)
          {
            HttpListenerContext context = listener.GetContext();
            byte[] body = Encoding.UTF8.GetBytes(versionFile(version));
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
          }
        }
        catch (Exception)
        {
          // the listener was closed
        }
      }) { IsBackground = true }.Start();
      return listener;
    }

    /// <summary>
    /// AutoUpdate is written first because the constructor reads it to decide whether to fetch;
    /// with true, construction pulls both versions, with a 1000 ms timeout on the server request.
    /// </summary>
    static SystemTrayApplication start(bool autoUpdate)
    {
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\RalneRio"))
      {
        key.SetValue("AutoUpdate", autoUpdate ? 1 : 0);
      }
      return new SystemTrayApplication();
    }

    /// <summary>
    /// Picks the warning the same way the tray menu does: index 0, Update, gives null, and index 1
    /// gives the upgrade warning.
    /// </summary>
    static AboutBox about(SystemTrayApplication app, RalneRioSystemTrayApplicationEnums.NewVersionType nvt)
    {
      return new AboutBox(app, nvt, app.warningText[(int)nvt]);
    }

    // acts on the dialog that the next modal loop on this thread shows
    static void whenDialogShows(Action<Form> act)
    {
      // A Timer ticks only while a message loop runs, and ShowDialog's modal loop runs one, so the
      // callback fires on the UI thread with the dialog open; disposing the timer before act makes
      // act run once.
      System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
      timer.Tick += (sender, e) =>
      {
        Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
        if (dialog != null)
        {
          timer.Dispose();
          act(dialog);
        }
      };
      timer.Start();
    }

    static object field(object target, string name)
    {
      // Throws NullReferenceException if no instance field has that name.
      return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(target);
    }

    [Fact]
    public void TrayMenuOpensTheAboutBoxAndItsCloseButtonClosesIt()
    {
      using (SystemTrayApplication app = start(false))
      {
        // SetVisibleCore forces the form hidden even after Show.
        app.Show();
        Assert.False(app.Visible);
        NotifyIcon icon = (NotifyIcon)field(app, "notifyIcon");
        Assert.True(icon.Visible);
        Assert.NotNull(icon.Icon);
        Assert.Equal(new[] { "About...", "Exit" }, icon.ContextMenu.MenuItems.Cast<MenuItem>().Select(m => m.Text));

        Form shown = null;
        whenDialogShows(dialog =>
        {
          shown = dialog;
          ((Button)dialog.Controls["buttonClose"]).PerformClick();
        });
        // PerformClick blocks inside ShowDialog until the timer clicks Close; the dialog is
        // already disposed by the time the click returns.
        icon.ContextMenu.MenuItems[0].PerformClick();
        Assert.IsType<AboutBox>(shown);
        Assert.Equal(DialogResult.Cancel, shown.DialogResult);
        Assert.True(shown.IsDisposed);
      }
    }

    [Theory]
    [InlineData("1.2.4.0", true)]
    [InlineData("1.2.3.4", false)]
    [InlineData("1.2.3.3", false)]
    public void AboutBoxShowsBothVersionsAndEnablesUpdateOnlyForANewerOne(string available, bool enabled)
    {
      install("1.2.3.4");
      // The server starts before the app so that the constructor's fetch finds it.
      using (serve(available))
      using (SystemTrayApplication app = start(true))
      using (AboutBox box = about(app, RalneRioSystemTrayApplicationEnums.NewVersionType.Update))
      {
        Assert.Equal("1.2.3.4", box.Controls["textBoxProductInstalled"].Text);
        Assert.Equal(available, box.Controls["textBoxProductAvailable"].Text);
        Assert.Equal(enabled, box.Controls["buttonUpdate"].Enabled);
      }
    }

    [Fact]
    public void WithoutTheVersionFileOrTheServerBothVersionsAreUnavailable()
    {
      // With no installed file and no server, both reads fail in the constructor and are
      // swallowed, so both versions stay null.
      using (SystemTrayApplication app = start(true))
      using (AboutBox box = about(app, RalneRioSystemTrayApplicationEnums.NewVersionType.Update))
      {
        Assert.Equal("info unavailable", box.Controls["textBoxProductInstalled"].Text);
        Assert.Equal("info unavailable", box.Controls["textBoxProductAvailable"].Text);
        Assert.False(box.Controls["buttonUpdate"].Enabled);
      }
    }

    [Fact]
    public void AutomaticChecksAreOnByDefaultAndTheCheckboxKeepsThemPerUser()
    {
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\RalneRio"))
      {
        // Removing the value, without throwing if it is absent, tests the default of 1.
        key.DeleteValue("AutoUpdate", false);
      }
      using (SystemTrayApplication app = new SystemTrayApplication())
      using (AboutBox box = about(app, RalneRioSystemTrayApplicationEnums.NewVersionType.Update))
      {
        CheckBox checkBox = (CheckBox)box.Controls["checkBoxAutoUpdate"];
        Assert.True(checkBox.Checked);
        // The second app reads the registry afresh, so this change must be written through at
        // once.
        checkBox.Checked = false;
      }
      using (SystemTrayApplication app = new SystemTrayApplication())
      using (AboutBox box = about(app, RalneRioSystemTrayApplicationEnums.NewVersionType.Update))
      {
        Assert.False(app.AutoUpdate);
        Assert.False(((CheckBox)box.Controls["checkBoxAutoUpdate"]).Checked);
      }
    }

    [Theory]
    [InlineData("2.0.0.0", RalneRioSystemTrayApplicationEnums.NewVersionType.Upgrade, RalneRioSystemTrayApplicationEnums.NewVersionType.Update)]
    [InlineData("1.6.0.0", RalneRioSystemTrayApplicationEnums.NewVersionType.Update, RalneRioSystemTrayApplicationEnums.NewVersionType.Upgrade)]
    public void CheckNowPullsTheVersionsAndPicksUpdateOrUpgrade(string available,
      RalneRioSystemTrayApplicationEnums.NewVersionType expected, RalneRioSystemTrayApplicationEnums.NewVersionType before)
    {
      install("1.5.0.0");
      using (SystemTrayApplication app = start(false))
      using (AboutBox box = about(app, before))
      using (serve(available))
      {
        // With AutoUpdate off, nothing was fetched at construction.
        Assert.Equal("", box.Controls["textBoxProductAvailable"].Text);
        box.Show();   // a hidden button takes no click
        ((Button)box.Controls["buttonCheckNow"]).PerformClick();
        Assert.Equal(available, box.Controls["textBoxProductAvailable"].Text);
        Assert.Equal(expected + "...", box.Controls["buttonUpdate"].Text);
        // The box must hold the application's own warning instance for the chosen type.
        Assert.Same(app.warningText[(int)expected], field(box, "warningText"));
        Assert.True(box.Controls["buttonUpdate"].Enabled);
      }
    }

    [Fact]
    public void UpgradeWarningCancelStopsAndOkOpensTheDownloadPage()
    {
      install("1.5.0.0");
      using (serve("2.0.0.0"))
      using (SystemTrayApplication app = start(true))
      using (AboutBox box = about(app, RalneRioSystemTrayApplicationEnums.NewVersionType.Upgrade))
      {
        box.Show();
        Button update = (Button)box.Controls["buttonUpdate"];
        string warning = null;
        whenDialogShows(dialog =>
        {
          warning = dialog.Text;
          dialog.DialogResult = DialogResult.Cancel;
        });
        // The upgrade warning, titled from warningText[1], comes before any download; Cancel stops
        // there.
        update.PerformClick();
        Assert.Equal(app.warningText[1].title, warning);

        whenDialogShows(dialog => dialog.DialogResult = DialogResult.OK);
        // Mono cannot shell-open a URL: the attempt to open the page shows as this exception
        Assert.Throws<Win32Exception>(() => update.PerformClick());
      }
    }

    [Fact]
    public void IsUpgradeOnlyForAHigherFirstNumberOfTwoKnownVersions()
    {
      RalneRioVersionInformation one = new RalneRioVersionInformation { productVersion = "1.9.9.9" };
      RalneRioVersionInformation two = new RalneRioVersionInformation { productVersion = "2.0.0.0" };
      // Only the first numbers count: 2 beats 1 whatever follows; equal versions or a null side
      // give false.
      Assert.True(SystemTrayApplication.isUpgrade(one, two));
      Assert.False(SystemTrayApplication.isUpgrade(two, one));
      Assert.False(SystemTrayApplication.isUpgrade(one, one));
      Assert.False(SystemTrayApplication.isUpgrade(null, two));
      Assert.False(SystemTrayApplication.isUpgrade(one, null));
    }
  }
}
