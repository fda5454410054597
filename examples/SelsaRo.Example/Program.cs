/*
 * A console demo of sharing settings between processes over .NET Remoting. In host mode it opens a
 * TCP channel, publishes one shared RalneRioSync instance under its well-known URI and records the
 * port in the connection file. In app mode it reads that port, gets a proxy to the shared instance
 * and registers a Receiver's three callbacks under the given name. It then turns lines from
 * standard input into broadcasts or test-value calls until input ends or "quit" arrives. The host
 * has to be running first: an app that finds no port exits with code 1.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;

namespace SelsaRo.Example
{
  /// <summary>
  /// host PORT: serves RalneRioSync on PORT and writes the connection file.
  /// app NAME: finds the host through the connection file, registers its updaters under NAME,
  /// prints the updates that other apps send, and sends its own from standard input.
  /// </summary>
  class Program
  {
    /// <summary>
    /// Only exactly two arguments with a known mode are accepted; anything else prints usage and
    /// returns 2, while a non-numeric PORT makes Convert.ToInt32 throw out of Main.
    /// </summary>
    static int Main(string[] args)
    {
      if (args.Length == 2 && args[0] == "host")
      {
        return host(Convert.ToInt32(args[1]));
      }
      if (args.Length == 2 && args[0] == "app")
      {
        return app(args[1]);
      }
      Console.WriteLine("usage: SelsaRo.Example.exe host PORT | app NAME");
      return 2;
    }

    /// <summary>
    /// Port 0 lets the system pick a free port; the app still needs a listening channel so that the
    /// host can call its Receiver back.
    /// </summary>
    static void registerChannel(int port)
    {
      BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
      serverProvider.TypeFilterLevel = TypeFilterLevel.Full;   // so that updaters can be handed over
      Hashtable properties = new Hashtable();
      properties["port"] = port;
      ChannelServices.RegisterChannel(new TcpChannel(properties, new BinaryClientFormatterSinkProvider(), serverProvider), false);
    }

    /// <summary>
    /// The channel and the service are registered before the connection file advertises the port,
    /// so an app that finds the file can already connect; deleting the file on Enter tells later
    /// apps there is no host.
    /// </summary>
    static int host(int port)
    {
      // the installer's part: the key whose OverridePath the library reads
      Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\RalneRio\\ColorProcessing").Close();
      registerChannel(port);
      // Singleton mode makes every app's proxy reach the same instance, so all apps share one set
      // of updaters.
      RemotingConfiguration.RegisterWellKnownServiceType(typeof(RalneRioSync), RalneRioSync.getRalneRioSyncURI(), WellKnownObjectMode.Singleton);
      if (RalneRioSync.writeTcpConnectionFile(port) == false)
      {
        Console.WriteLine("could not write the connection file");
        return 1;
      }
      Console.WriteLine("serving on port " + port + "; connection file: " + RalneRioSync.getRalneRioSyncPath(false));
      Console.WriteLine("press Enter to stop");
      Console.ReadLine();
      RalneRioSync.deleteConnectionFile();
      return 0;
    }

    static int app(string name)
    {
      // A file that is present but holds no port also reads as -1, so both cases end here.
      int port = RalneRioSync.connectionFileIsPresent() ? RalneRioSync.readTcpConnectionFile() : -1;
      if (port == -1)
      {
        Console.WriteLine("no host: the connection file is absent or holds no port");
        return 1;
      }
      registerChannel(0);
      RalneRioSync sync = (RalneRioSync)Activator.GetObject(typeof(RalneRioSync),
        "tcp://localhost:" + port + "/" + RalneRioSync.getRalneRioSyncURI());
      Receiver receiver = new Receiver(name);
      // Each set call returns false when the name is already taken, so a second app with the same
      // name is refused but keeps running and can still send.
      Console.WriteLine("setActiveMetadataUpdater: " + sync.setActiveMetadataUpdater(name, receiver.activeMetadata));
      Console.WriteLine("setThreeDDisplayTypeUpdater: " + sync.setThreeDDisplayTypeUpdater(name, receiver.threeDDisplayType));
      Console.WriteLine("setDemosaicTypeUpdater: " + sync.setDemosaicTypeUpdater(name, receiver.demosaicType));

      string line;
      // The loop ends on end of input, when ReadLine gives null, or on "quit" with any surrounding
      // spaces.
      while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
      {
        // Empty entries are dropped, so "metadata  1 3" still gives three words and a two-item
        // list; a blank line gives no words and is ignored.
        string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        try
        {
          if (words.Length == 2 && words[0] == "demosaic")
          {
            sync.demosaicTypeUpdated(name, Convert.ToInt32(words[1]));
          }
          else if (words.Length == 2 && words[0] == "3d")
          {
            sync.threeDDisplayTypeUpdated(name, Convert.ToInt32(words[1]));
          }
          else if (words.Length > 1 && words[0] == "metadata")
          {
            ArrayList metadata = new ArrayList();
            for (int i = 1; i < words.Length; i++)
            {
              // The cast does not check the number, so a value with no named member is still sent.
              metadata.Add((RalneRioSyncEnumerations.ActiveMetadata)Convert.ToInt32(words[i]));
            }
            sync.activeMetadataUpdated(name, metadata);
          }
          else if (words.Length == 1 && words[0] == "test")
          {
            Console.WriteLine("test value: " + sync.getTestValue());
          }
          else if (words.Length == 2 && words[0] == "test")
          {
            sync.setTestValue(Convert.ToInt32(words[1]));
          }
          else if (words.Length > 0)
          {
            Console.WriteLine("commands: demosaic N, 3d N, metadata N N ..., test, test N, quit");
          }
        }
        catch (FormatException)
        {
          // Only FormatException is caught; a number too large for Int32 throws OverflowException,
          // which ends the program before the updaters are cleared.
          Console.WriteLine("N must be a number");
        }
      }
      // Clearing frees the name, so a later app can register under it again.
      sync.clearActiveMetadataUpdater(name);
      sync.clearThreeDDisplayTypeUpdater(name);
      sync.clearDemosaicTypeUpdater(name);
      return 0;
    }
  }

  /// <summary>
  /// The app's updaters; a MarshalByRefObject, so that the host calls them back in this process.
  /// </summary>
  class Receiver : MarshalByRefObject
  {
    private string name;

    public Receiver(string name)
    {
      this.name = name;
    }

    /// <summary>
    /// With no lease, the host's reference to this object does not expire while the app sits idle.
    /// </summary>
    public override object InitializeLifetimeService()
    {
      return null;   // lives as long as the app
    }

    public void activeMetadata(ArrayList activeMetadata)
    {
      // string.Join calls ToString on each element, so enum values print as their names.
      Console.WriteLine(name + " got active metadata: " + string.Join(", ", activeMetadata.ToArray()));
    }

    public void threeDDisplayType(int newSelection)
    {
      // An int with no named member prints as the plain number.
      Console.WriteLine(name + " got 3D display type: " + (RalneRioSyncEnumerations.ThreeDDisplayType)newSelection);
    }

    public void demosaicType(int newSelection)
    {
      Console.WriteLine(name + " got demosaic type: " + (RalneRioSyncEnumerations.DemosaicType)newSelection);
    }
  }
}
