using System;
using System.Collections;

namespace SelsaRo
{
  /// <summary>
  /// This class provides the member methods that both the sending side, and the receiving
  /// sides of a remote .NET method call can use.
  /// This class provides the member methods that will be accessible from remote .NET
  /// method calls.  Sender side will look like this:
  /// TcpChannel chan = new TcpChannel(portNumber);
  /// ChannelServices.RegisterChannel(chan);
  /// RemotingConfiguration.RegisterWellKnownClientType(typeof(SelsaRo.RalneRioSync),
  ///                                                   "tcp://localhost:9999/RalneRioSyncURI");
  /// SelsaRo.RalneRioSync syncObject =
  ///         (SelsaRo.RalneRioSync)Activator.GetObject(typeof(SelsaRo.RalneRioSync),
  ///                                                  "tcp://localhost:9999/RalneRioSyncURI");
  /// syncObject.getTestValue();
  /// </summary>
	public sealed class RalneRioSync : MarshalByRefObject
	{
    private int testValue = 42;    // used to make sure everything seems to be working...

    /// <summary>
    /// Each table maps a caller-chosen string key to that caller's callback. Remoting calls can
    /// arrive on different threads, hence the Synchronized wrappers built in initialize.
    /// </summary>
    private Hashtable activeMetadataUpdatersHashtable;
    private Hashtable threeDDisplayTypeUpdatersHashtable;
    private Hashtable demosaicTypeUpdatersHashtable;

    public int getTestValue()
    {
      return testValue;
    }

    public void setTestValue(int newValue)
    {
      testValue = newValue;
    }
    /// <summary>
    /// Default constructor.
    /// </summary>
		public  RalneRioSync()
		{
      initialize();
		}

		private void initialize()
		{
      activeMetadataUpdatersHashtable = Hashtable.Synchronized(new Hashtable());
      threeDDisplayTypeUpdatersHashtable = Hashtable.Synchronized(new Hashtable());
      demosaicTypeUpdatersHashtable = Hashtable.Synchronized(new Hashtable());
		}

    // no lease: the object, and the updaters registered on it, live as long as the host
    public override object InitializeLifetimeService()
    {
      return null;
    }

    // *************************************************
    // Active Metadata UPDATE:
    // *************************************************

    // allow other RalneRio apps to have their Active Metadata updated
    // when changes are made in other apps
    public bool setActiveMetadataUpdater(string sendingObjectKey, UpdateActiveMetadata uam)
    {
      // if there's already a registry entry with this name, return failure
      if (activeMetadataUpdatersHashtable.ContainsKey(sendingObjectKey) == true)
      {
        // A key can hold only one updater, so the caller must clear it before registering again. A
        // null key makes ContainsKey throw. A null updater is stored but skipped on every
        // broadcast.
        return false;
      }
      // otherwise, add it to the table and return success
      activeMetadataUpdatersHashtable.Add(sendingObjectKey, uam);
      return true;
    }

    public void clearActiveMetadataUpdater(string sendingObjectKey)
    {
      // Unknown keys are ignored, so clearing twice does nothing more.
      if (activeMetadataUpdatersHashtable.ContainsKey(sendingObjectKey) == true)
      {
        activeMetadataUpdatersHashtable.Remove(sendingObjectKey);
      }
    }

    public void activeMetadataUpdated(string sendingObjectKey, ArrayList a)
    {
      if (activeMetadataUpdatersHashtable == null)
      {
        return;
      }

      // otherwise, run through a copy of the hash table (other apps may change it meanwhile)
      foreach(DictionaryEntry de in (Hashtable)activeMetadataUpdatersHashtable.Clone())
      {
        // Keys are always strings, since they are only added through the set methods. String !=
        // compares contents, so the sender is skipped even when its key arrives as a different
        // string instance.
        if (((string)de.Key) != sendingObjectKey)     // don't redo the loop back to the updater
        {
          if (de.Value != null)   // don't call something that's null
          {
            // Callbacks run one after another on the calling thread, so a slow app delays the rest
            // and the caller. A throwing callback is removed from the live table, not from the
            // snapshot, and gets no further updates until it registers again.
            try
            {
              ((UpdateActiveMetadata)de.Value)(a);
            }
            catch
            {
              activeMetadataUpdatersHashtable.Remove(de.Key);   // the app has gone, or its updater fails: drop it
            }
          }
        }
      }
    }
    
    // *************************************************
    // 3D DISPLAY UPDATE:
    // *************************************************

    // allow other RalneRio apps to have their 3D display mode updated
    // when changes are made in other apps
    public bool setThreeDDisplayTypeUpdater(string sendingObjectKey, Update3DDisplayType utddt)
    {
      // if there's already a registry entry with this name, return failure
      if (threeDDisplayTypeUpdatersHashtable.ContainsKey(sendingObjectKey) == true)
      {
        // Same rules as setActiveMetadataUpdater: one updater per key, and null updaters are
        // stored but never called.
        return false;
      }
      // otherwise, add it to the table and return success
      threeDDisplayTypeUpdatersHashtable.Add(sendingObjectKey, utddt);
      return true;
    }

    public void clearThreeDDisplayTypeUpdater(string sendingObjectKey)
    {
      if (threeDDisplayTypeUpdatersHashtable.ContainsKey(sendingObjectKey) == true)
      {
        threeDDisplayTypeUpdatersHashtable.Remove(sendingObjectKey);
      }
    }

    public void threeDDisplayTypeUpdated(string sendingObjectKey, int newSelection)
    {
      if (threeDDisplayTypeUpdatersHashtable == null)
      {
        return;
      }
      
      // otherwise, run through a copy of the hash table (other apps may change it meanwhile)
      foreach(DictionaryEntry de in (Hashtable)threeDDisplayTypeUpdatersHashtable.Clone())
      {
        if (((string)de.Key) != sendingObjectKey)     // don't redo the loop back to the updater
        {
          if (de.Value != null)   // don't call something that's null
          {
            try
            {
              ((Update3DDisplayType)de.Value)(newSelection);
            }
            catch
            {
              threeDDisplayTypeUpdatersHashtable.Remove(de.Key);   // the app has gone, or its updater fails: drop it
            }
          }
        }
      }
    }
    
    // *************************************************
    // DEMOSAIC UPDATE:
    // *************************************************

    // allow other RalneRio apps to have their demosaic type updated
    // when changes are made in other apps

    public bool setDemosaicTypeUpdater(string sendingObjectKey, UpdateDemosaicType udt)
    {
      // if there's already a registry entry with this name, return failure
      if (demosaicTypeUpdatersHashtable.ContainsKey(sendingObjectKey) == true)
      {
        // Same rules as setActiveMetadataUpdater: one updater per key, and null updaters are
        // stored but never called.
        return false;
      }
      // otherwise, add it to the table and return success
      demosaicTypeUpdatersHashtable.Add(sendingObjectKey, udt);
      return true;
    }

    public void clearDemosaicTypeUpdater(string sendingObjectKey)
    {
      if (demosaicTypeUpdatersHashtable.ContainsKey(sendingObjectKey) == true)
      {
        demosaicTypeUpdatersHashtable.Remove(sendingObjectKey);
      }
    }

    public void demosaicTypeUpdated(string sendingObjectKey, int newSelection)
    {
      if (demosaicTypeUpdatersHashtable == null)
      {
        return;
      }
      
      // otherwise, run through a copy of the hash table (other apps may change it meanwhile)
      foreach(DictionaryEntry de in (Hashtable)demosaicTypeUpdatersHashtable.Clone())
      {
        if (((string)de.Key) != sendingObjectKey)     // don't redo the loop back to the updater
        {
          if (de.Value != null)   // don't call something that's null
          {
            try
            {
              ((UpdateDemosaicType)de.Value)(newSelection);
            }
            catch
            {
              demosaicTypeUpdatersHashtable.Remove(de.Key);   // the app has gone, or its updater fails: drop it
            }
          }
        }
      }
    }
    
    /// <summary>
    /// The file holds the port as one 4-byte little-endian Int32 at its start, and
    /// readTcpConnectionFile reads exactly those 4 bytes. -1 means the file exists but no port is
    /// known. Returns false when the path cannot be built or the write fails.
    /// </summary>
    public static bool writeTcpConnectionFile(int portID)
    {
      // no tcp file, write a new one that just has a -1 for TCP port number.
      // this allows the easy check with "file.Exists()", to determine whether
      // we have a TCP connection, with the follow-on code checking file.value for "-1"
      // or some positive number.
      string ralneRioSyncPath = getRalneRioSyncPath(true);
      if (ralneRioSyncPath == null)
      {
        return false;
      }
      
			System.IO.FileStream fs = null;
			System.IO.BinaryWriter bw = null;

      try
      {
        // OpenOrCreate does not truncate, so the 4 bytes overwrite the start of any existing file
        // and anything after them is left in place.
        fs = new System.IO.FileStream(ralneRioSyncPath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
        bw = new System.IO.BinaryWriter(fs);
        bw.Write(portID);
      }
      catch
      {
        return false;
      }
      finally
      {
        // Closing the writer also closes fs, so the following Close on the stream has no further
        // effect.
        if (bw != null) bw.Close();
        if (fs != null) fs.Close();
      }

      return true;
    }

    /// <summary>
    /// Returns -1 when the Sync directory or the file is missing or the read fails, e.g. a file
    /// shorter than 4 bytes. Passing false means reading never creates the directory.
    /// </summary>
    public static int readTcpConnectionFile()
    {
      string ralneRioSyncPath = getRalneRioSyncPath(false);
      if (ralneRioSyncPath == null)
      {
        return -1;
      }

			if (System.IO.File.Exists(ralneRioSyncPath) == false)
			{
        return -1;
			}

			int tcpPortNumber = -1;

			System.IO.FileStream fs = null;
			System.IO.BinaryReader br = null;

      try
      {
        fs = new System.IO.FileStream(ralneRioSyncPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        br = new System.IO.BinaryReader(fs);
        tcpPortNumber = br.ReadInt32();
      }
      catch
      {
      }
      finally
      {
        if (br != null) br.Close();
        if (fs != null) fs.Close();
      }

      return tcpPortNumber;
    }

    public static void deleteConnectionFile()
    {
      string ralneRioSyncPath = getRalneRioSyncPath(false);
      if (ralneRioSyncPath == null)
      {
        return;
      }
			if (System.IO.File.Exists(ralneRioSyncPath) == false)
			{
        return;
			}
			// otherwise we've got an existing file, delete it.
			try
			{
				// Errors such as a locked file are swallowed, so the file may still exist
				// afterwards.
				System.IO.File.Delete(ralneRioSyncPath);
			}
			catch
			{
			}
    }

    public static void createGenericConnectionFile()
    {
      writeTcpConnectionFile(-1);
    }
    
    /// <summary>
    /// Checks presence only, so a file holding -1 counts as present; callers read the value to tell
    /// the two cases apart.
    /// </summary>
    public static bool connectionFileIsPresent()
    {
      string ralneRioSyncPath = getRalneRioSyncPath(false);
      if (ralneRioSyncPath == null)
      {
        return false;
      }
      
			return (System.IO.File.Exists(ralneRioSyncPath));
    }

    /// <summary>
    /// The base folder is the HKCU OverridePath value when the key exists, otherwise the public
    /// default. \Sync and the file name are always appended, so an OverridePath of P gives
    /// P\Sync\RalneRioSync.dat. Any exception yields null.
    /// </summary>
    internal static string getRalneRioSyncPath(bool createDirectoryIfNecessary)
    {
      // can't in Vista just write to:
      // c:\program\files\ralnerio
      //  (prevents non-sudo writes).
      // would like to write to:
      // HKEY_LOCAL_MACHINE\SOFTWARE\RalneRio\ColorProcessing
      //  (doesn't resolve to a local calling directory, but absolute on all machines)
      //  (this doesn't work on Vista if the user is not a sudo level user, either.
      // but, what do we do about the ColorProcessing subfolder, that doesn't exist?
      // do we need to create it here?  Should be created during install, so...
      // for now, this one is used:
      // HKEY_CURRENT_USER\SOFTWARE\RalneRio\ColorProcessing
      // for now, defaulting to:
      // C:/Users/Public/RalneRio/Sync
      // as was originally intended
      try
      {
        Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.CurrentUser;
        rk = rk.OpenSubKey("SOFTWARE\\RalneRio\\ColorProcessing");
        string ralneRioSyncPath = "C:\\Users\\Public\\RalneRio";
        if (rk != null)   // without the key, the default
        {
          // A non-string value makes the cast throw, which lands in the catch and returns null.
          ralneRioSyncPath = (string)rk.GetValue("OverridePath", ralneRioSyncPath);
          rk.Close();
        }
        ralneRioSyncPath = ralneRioSyncPath + "\\Sync";
        if (System.IO.Directory.Exists(ralneRioSyncPath) == false)
        {
          if (createDirectoryIfNecessary == true)
          {
            System.IO.Directory.CreateDirectory(ralneRioSyncPath);
          }
          else
          {
            return null;    // if the directory doesn't exist and we don't want to create one, bail
          }
        }
        // then add the explict file name before we hand the location back:
        ralneRioSyncPath = ralneRioSyncPath + "\\RalneRioSync.dat";
        return ralneRioSyncPath;
      }
      catch
      {
        return null;
      }
    }
    
    /// <summary>
    /// Must match the object URI that clients put after the port in their TCP address.
    /// </summary>
    public static string getRalneRioSyncURI()
    {
      return "RalneRioSyncURI";
    }
  }

  /// <summary>
  /// Enum members count from 0 in declaration order. Inserting or reordering shifts every later
  /// value, so apps exchanging them as ints must use the same order.
  /// </summary>
  public class RalneRioSyncEnumerations
  {
    public enum DemosaicType
    {
      Auto,
      Bilinear,
      Matrix5x5,
      Smooth,
      Detail1,
      Detail2,
      Detail3,
      SimpleSmooth,
      SimpleDetail1,
      SimpleDetail2
    }
    
    public enum ThreeDDisplayType
    {
      LeftEye,
      RightEye,
      AnaglyphRedCyan,
      AnaglyphRedCyanBW,
      AnaglyphOptimized,
      AnaglyphAmberBlue,
      AnaglyphAmberBlueBW,
      AnaglyphGreenMagenta,
      AnaglyphGreenMagentaBW,
      LineInterleaved,
      OnionSkin,
      Difference,
      OverUnder,
      SideBySide,
      FreeView
    }

    public enum ActiveMetadata
    {
      Orientation, WhiteBalance, Primaries, Looks, Framing, Flips, Tools, Overlay
    }
  }
}
