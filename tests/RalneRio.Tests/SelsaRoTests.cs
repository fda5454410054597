/*
 * xUnit tests for RalneRioSync. They drive one instance in process to check that updater keys are
 * refused when taken and freed when cleared or when their updater fails, and that a broadcast
 * reaches every registered updater except the sender's. They check where the connection file
 * lives, under the registry's OverridePath or under the default folder, and what it reads as. A
 * loopback TCP channel checks the same behaviour through a remoting proxy.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using Microsoft.Win32;
using SelsaRo;
using Xunit;

// the tests share the per-user registry
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalneRio.Tests
{
  public class SelsaRoTests
  {
    /// <summary>
    /// Deleting this key sends the library back to its default folder.
    /// </summary>
    const string ColorProcessingKey = "SOFTWARE\\RalneRio\\ColorProcessing";

    [Fact]
    public void UpdatersRefuseATakenKeyAndBroadcastToAllButTheSender()
    {
      // A direct instance, with no remoting, so plain lambdas can serve as updaters.
      RalneRioSync sync = new RalneRioSync();
      ArrayList heard = new ArrayList();
      foreach (string key in new[] { "a", "b", "c" })
      {
        Assert.True(sync.setActiveMetadataUpdater(key, m => heard.Add(key + " metadata " + m[0])));
        Assert.True(sync.setThreeDDisplayTypeUpdater(key, n => heard.Add(key + " 3d " + n)));
        Assert.True(sync.setDemosaicTypeUpdater(key, n => heard.Add(key + " demosaic " + n)));
      }
      // A taken key is refused for each kind, and the first registration stays.
      Assert.False(sync.setActiveMetadataUpdater("a", m => { }));
      Assert.False(sync.setThreeDDisplayTypeUpdater("a", n => { }));
      Assert.False(sync.setDemosaicTypeUpdater("a", n => { }));
      sync.clearActiveMetadataUpdater("c");
      sync.clearThreeDDisplayTypeUpdater("c");
      sync.clearDemosaicTypeUpdater("c");

      sync.activeMetadataUpdated("a", new ArrayList { RalneRioSyncEnumerations.ActiveMetadata.Looks });
      sync.threeDDisplayTypeUpdated("b", 4);
      sync.demosaicTypeUpdated("a", 2);

      // Trace: metadata from a reaches only b, since c is cleared and a is the sender; the 3d
      // broadcast from b reaches a; demosaic from a reaches b.
      Assert.Equal(new[] { "b metadata Looks", "a 3d 4", "b demosaic 2" }, heard.ToArray());
      Assert.True(sync.setDemosaicTypeUpdater("c", n => { }));
    }

    [Fact]
    public void ABroadcastDropsAFailingUpdaterAndStillReachesTheOthers()
    {
      RalneRioSync sync = new RalneRioSync();
      ArrayList heard = new ArrayList();
      // "gone" stands for an app that has exited: calling it back fails
      sync.setActiveMetadataUpdater("gone", m => { throw new RemotingException("Connection refused"); });
      sync.setThreeDDisplayTypeUpdater("gone", n => { throw new RemotingException("Connection refused"); });
      sync.setDemosaicTypeUpdater("gone", n => { throw new RemotingException("Connection refused"); });
      sync.setActiveMetadataUpdater("b", m => heard.Add("metadata"));
      sync.setThreeDDisplayTypeUpdater("b", n => heard.Add("3d"));
      sync.setDemosaicTypeUpdater("b", n => heard.Add("demosaic"));

      // The sender a has no updaters of its own, so every registered updater is a target.
      sync.activeMetadataUpdated("a", new ArrayList());
      sync.threeDDisplayTypeUpdated("a", 1);
      sync.demosaicTypeUpdated("a", 1);

      // The exceptions from gone reach neither b nor the caller.
      Assert.Equal(new[] { "metadata", "3d", "demosaic" }, heard.ToArray());
      // A failing updater is dropped, so its key is free again.
      Assert.True(sync.setActiveMetadataUpdater("gone", m => { }));
      Assert.True(sync.setThreeDDisplayTypeUpdater("gone", n => { }));
      Assert.True(sync.setDemosaicTypeUpdater("gone", n => { }));
    }

    [Fact]
    public void ConnectionFileLivesUnderTheOverridePath()
    {
      // A unique folder; the file goes in its Sync subfolder, which the finally block removes.
      string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
      using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ColorProcessingKey))
      {
        key.SetValue("OverridePath", folder);
      }
      try
      {
        Assert.False(RalneRioSync.connectionFileIsPresent());
        Assert.Equal(-1, RalneRioSync.readTcpConnectionFile());
        Assert.True(RalneRioSync.writeTcpConnectionFile(51234));
        Assert.True(RalneRioSync.connectionFileIsPresent());
        Assert.Equal(51234, RalneRioSync.readTcpConnectionFile());
        RalneRioSync.createGenericConnectionFile();
        // A generic file is present but holds no port, so it reads as -1.
        Assert.Equal(-1, RalneRioSync.readTcpConnectionFile());
        RalneRioSync.deleteConnectionFile();
        Assert.False(RalneRioSync.connectionFileIsPresent());
      }
      finally
      {
        Registry.CurrentUser.DeleteSubKeyTree(ColorProcessingKey, false);
        Directory.Delete(folder + "\\Sync", true);
      }
    }

    [Fact]
    public void WithoutTheRegistryKeyTheConnectionFileLivesUnderTheDefaultFolder()
    {
      Registry.CurrentUser.DeleteSubKeyTree(ColorProcessingKey, false);
      Assert.True(RalneRioSync.writeTcpConnectionFile(51234));
      Assert.Equal(51234, RalneRioSync.readTcpConnectionFile());
      RalneRioSync.deleteConnectionFile();
      Assert.False(RalneRioSync.connectionFileIsPresent());
      // A non-recursive delete throws if the folder is not empty, so this also checks that
      // deleteConnectionFile left nothing behind.
      Directory.Delete("C:\\Users\\Public\\RalneRio\\Sync");   // under Mono, a folder of that name in the current one
    }

    [Fact]
    public void RemoteProxyCarriesTheTestValueAndTheUpdates()
    {
      BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
      serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
      // Port 0 picks a free port, and the channel binds only to loopback.
      TcpChannel channel = new TcpChannel(new Hashtable { { "port", 0 }, { "bindTo", "127.0.0.1" } },
        new BinaryClientFormatterSinkProvider(), serverProvider);
      ChannelServices.RegisterChannel(channel, false);
      try
      {
        RemotingConfiguration.RegisterWellKnownServiceType(typeof(RalneRioSync), RalneRioSync.getRalneRioSyncURI(), WellKnownObjectMode.Singleton);
        // The URL carries the port that was actually assigned.
        string url = channel.GetUrlsForUri(RalneRioSync.getRalneRioSyncURI())[0];
        RalneRioSync sync = (RalneRioSync)Activator.GetObject(typeof(RalneRioSync), url);
        Assert.True(RemotingServices.IsTransparentProxy(sync));
        Assert.Null(RemotingServices.GetLifetimeService(sync));   // no lease ends it while the host runs

        Assert.Equal(42, sync.getTestValue());
        sync.setTestValue(7);
        // A second proxy sees 7, so both reach the one singleton that starts at 42.
        Assert.Equal(7, ((RalneRioSync)Activator.GetObject(typeof(RalneRioSync), url)).getTestValue());

        Listener listener = new Listener();
        // Listener derives from MarshalByRefObject, so the callback runs on this object, here in
        // the test process.
        Assert.True(sync.setDemosaicTypeUpdater("listener", listener.demosaicType));
        sync.demosaicTypeUpdated("sender", 3);
        // The broadcast call returns only after the updaters have run, so the value can be checked
        // at once.
        Assert.Equal(3, listener.lastSelection);
      }
      finally
      {
        ChannelServices.UnregisterChannel(channel);
      }
    }

    public class Listener : MarshalByRefObject
    {
      /// <summary>
      /// Stays -1 until the host calls back.
      /// </summary>
      public int lastSelection = -1;

      public void demosaicType(int newSelection)
      {
        lastSelection = newSelection;
      }
    }
  }
}
