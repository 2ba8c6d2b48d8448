/*
 * Describes a tiled image as a protocol buffers message and serves its tiles from a zip archive.
 * Row holds tile id strings and Mip holds Rows; TiledImage holds sizes, a hash and a list of Mips,
 * each level nested in the one above as a length-delimited submessage. Open reads the "tilesDesc"
 * entry of an archive into a TiledImage and keeps the archive open as Storage. It shares instances
 * per path through a static table of weak references, with a count that Close decrements. GetTile
 * reads one tile entry under a lock. RequestSheetTile merges requests for the same tile, loads it
 * on the thread pool and passes the bytes to every waiting callback through MainThreadActions.Add.
 */
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;
using System.IO;
using System.Xml.Serialization;

namespace vim
{    
  public class TiledImage
  {
    /// <summary>
    /// Maps an archive path to its open instance so repeated Open calls share one archive. The weak
    /// references let an unused instance be collected, and its finalizer then removes the entry.
    /// Every access locks the dictionary itself.
    /// </summary>
    static readonly Dictionary<string, System.WeakReference<TiledImage>> openedEntities = new Dictionary<string, System.WeakReference<TiledImage>>();
    /// <summary>
    /// Field 1 is a repeated string, each element written as its own key byte 10 followed by the
    /// string.
    /// </summary>
    public class Row
    {
      
      public List<string> tileId { get; set; }
      
      public static Row Deserialize(Stream stream)
      {
        var instance = new Row();
        Deserialize(stream, instance);
        return instance;
      }
      
      public static Row DeserializeLengthDelimited(Stream stream)
      {
        var instance = new Row();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
            
      public static Row DeserializeLength(Stream stream, int length)
      {
        var instance = new Row();
        DeserializeLength(stream, length, instance);
        return instance;
      }
      
      public static Row Deserialize(byte[] buffer)
      {
        var instance = new Row();
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      
      public static Row Deserialize(byte[] buffer, Row instance)
      {
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      
      /// <summary>
      /// The list is created if missing but never cleared, so filling an existing instance appends.
      /// For example, an instance with 3 ids that reads a message with 2 ends with 5.
      /// </summary>
      public static Row Deserialize(Stream stream, Row instance)
      {
        if(instance.tileId == null)
          instance.tileId = new List<string>();
        while(true)
        {
          int keyByte = stream.ReadByte();
          if(keyByte == -1)
          {
            break;
          }
          
          switch(keyByte)
          {
            
            case 10:
              instance.tileId.Add(ProtocolParser.ReadString(stream));
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch(key.Field)
              {
                case 0:
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
      
        return instance;
      }
      
      public static Row DeserializeLengthDelimited(Stream stream, Row instance)
      {
        if(instance.tileId == null)
          instance.tileId = new List<string>();
        // The prefix plus the position after it gives the absolute end of this Row within the
        // enclosing message, so reading stops there rather than at the end of the stream.
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while(stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if(keyByte == -1)
            throw new System.IO.EndOfStreamException();
          
          switch(keyByte)
          {
            
            case 10:
              instance.tileId.Add(ProtocolParser.ReadString(stream));
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch(key.Field)
              {
                case 0:
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
      
        if(stream.Position != limit)
          throw new System.InvalidOperationException("Read past max limit");
        return instance;
      }
      
      public static Row DeserializeLength(Stream stream, int length, Row instance)
      {
        if(instance.tileId == null)
          instance.tileId = new List<string>();
        long limit = stream.Position + length;
        while(stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if(keyByte == -1)
            throw new System.IO.EndOfStreamException();
          
          switch(keyByte)
          {
            
            case 10:
              instance.tileId.Add(ProtocolParser.ReadString(stream));
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch(key.Field)
              {
                case 0:
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
      
        if(stream.Position != limit)
          throw new System.InvalidOperationException("Read past max limit");
        return instance;
      }
    
      
      /// <summary>
      /// A null list and an empty list both write nothing, and both read back as an empty list.
      /// </summary>
      public static void Serialize(Stream stream, Row instance)
      {
        if(instance.tileId != null)
        {
          foreach(var element1 in instance.tileId)
          {
            
            stream.WriteByte(10);
            ProtocolParser.WriteString(stream, element1);
          }
        }
        
      }
      
      public static byte[] SerializeToBytes(Row instance)
      {
        using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
      
    }
      
    /// <summary>
    /// Field 1 is a repeated Row, each stored as a length-delimited submessage under key byte 10.
    /// </summary>
    public class Mip
    {
      
      public List<vim.TiledImage.Row> row { get; set; }
      
      public static Mip Deserialize(Stream stream)
      {
        var instance = new Mip();
        Deserialize(stream, instance);
        return instance;
      }
      
      public static Mip DeserializeLengthDelimited(Stream stream)
      {
        var instance = new Mip();
        DeserializeLengthDelimited(stream, instance);
        return instance;
      }
            
      public static Mip DeserializeLength(Stream stream, int length)
      {
        var instance = new Mip();
        DeserializeLength(stream, length, instance);
        return instance;
      }
      
      public static Mip Deserialize(byte[] buffer)
      {
        var instance = new Mip();
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      
      public static Mip Deserialize(byte[] buffer, Mip instance)
      {
        using (var ms = new MemoryStream(buffer))
          Deserialize(ms, instance);
        return instance;
      }
      
      public static Mip Deserialize(Stream stream, Mip instance)
      {
        if(instance.row == null)
          instance.row = new List<TiledImage.Row>();
        while(true)
        {
          int keyByte = stream.ReadByte();
          if(keyByte == -1)
          {
            break;
          }
          
          switch(keyByte)
          {
            
            case 10:
              // Each row carries its own length prefix, so Row reading stops at the row's end. A
              // truncated stream makes it throw EndOfStreamException.
              instance.row.Add(TiledImage.Row.DeserializeLengthDelimited(stream));
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch(key.Field)
              {
                case 0:
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
      
        return instance;
      }
      
      public static Mip DeserializeLengthDelimited(Stream stream, Mip instance)
      {
        if(instance.row == null)
          instance.row = new List<TiledImage.Row>();
        long limit = ProtocolParser.ReadUInt32(stream);
        limit += stream.Position;
        while(stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if(keyByte == -1)
            throw new System.IO.EndOfStreamException();
          
          switch(keyByte)
          {
            
            case 10:
              instance.row.Add(TiledImage.Row.DeserializeLengthDelimited(stream));
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch(key.Field)
              {
                case 0:
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
      
        if(stream.Position != limit)
          throw new System.InvalidOperationException("Read past max limit");
        return instance;
      }
      
      public static Mip DeserializeLength(Stream stream, int length, Mip instance)
      {
        if(instance.row == null)
          instance.row = new List<TiledImage.Row>();
        long limit = stream.Position + length;
        while(stream.Position < limit)
        {
          int keyByte = stream.ReadByte();
          if(keyByte == -1)
            throw new System.IO.EndOfStreamException();
          
          switch(keyByte)
          {
            
            case 10:
              instance.row.Add(TiledImage.Row.DeserializeLengthDelimited(stream));
              continue;
            default:
              Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
              switch(key.Field)
              {
                case 0:
                  throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
              }
              ProtocolParser.SkipKey(stream, key);
              continue;
          }
        }
      
        if(stream.Position != limit)
          throw new System.InvalidOperationException("Read past max limit");
        return instance;
      }
    
      
      public static void Serialize(Stream stream, Mip instance)
      {
        if(instance.row != null)
        {
          foreach(var element1 in instance.row)
          {
            
            stream.WriteByte(10);
            // The row is written to a scratch stream first because its byte length must precede
            // its contents as a varint. For example, a row with one 3-character ASCII id encodes
            // to 5 bytes (key 10, length 3, three characters), so the bytes 10 and 5 are written
            // before them.
            using(var ms1 = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
            {
              vim.TiledImage.Row.Serialize(ms1, element1);
              var len1 = (uint)ms1.Length;
              SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, len1);
              ms1.WriteTo(stream);
            }
          }
        }
        
      }
      
      public static byte[] SerializeToBytes(Mip instance)
      {
        using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
        {
          Serialize(ms, instance);
          return ms.ToArray();
        }
      }
      
    }
      
    /// <summary>
    /// Written as field 1, a varint under key byte 8; height, tileSize and borderSize follow as
    /// fields 2 to 4 under keys 16, 24 and 32.
    /// </summary>
    public int width { get; set; }
    
    public int height { get; set; }
    
    public int tileSize { get; set; }
    
    public int borderSize { get; set; }
    
    /// <summary>
    /// Field 5, one length-delimited Mip per element under key byte 42, because (5 &lt;&lt; 3) | 2
    /// = 42.
    /// </summary>
    public List<vim.TiledImage.Mip> mip { get; set; }
    
    /// <summary>
    /// Field 6, a varint under key byte 48, read and written as the full 64-bit value with no cast.
    /// </summary>
    public ulong hash { get; set; }
    
    public static TiledImage Deserialize(Stream stream)
    {
      var instance = new TiledImage();
      Deserialize(stream, instance);
      return instance;
    }
    
    public static TiledImage DeserializeLengthDelimited(Stream stream)
    {
      var instance = new TiledImage();
      DeserializeLengthDelimited(stream, instance);
      return instance;
    }
          
    public static TiledImage DeserializeLength(Stream stream, int length)
    {
      var instance = new TiledImage();
      DeserializeLength(stream, length, instance);
      return instance;
    }
    
    public static TiledImage Deserialize(byte[] buffer)
    {
      var instance = new TiledImage();
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    public static TiledImage Deserialize(byte[] buffer, TiledImage instance)
    {
      using (var ms = new MemoryStream(buffer))
        Deserialize(ms, instance);
      return instance;
    }
    
    public static TiledImage Deserialize(Stream stream, TiledImage instance)
    {
      // As with Row, mip levels read into an existing instance are added after the ones already
      // there, while the four sizes and the hash are overwritten.
      if(instance.mip == null)
        instance.mip = new List<TiledImage.Mip>();
      while(true)
      {
            int keyByte = stream.ReadByte();
        if(keyByte == -1)
        {
          break;
        }
        
        switch(keyByte)
        {
          
          case 8:
            // Under the default unchecked arithmetic, a negative size written as a sign-extended
            // 64-bit varint is restored by this int cast. For example, -1 travels as ten bytes and
            // reads back as -1.
            instance.width = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.height = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.tileSize = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 32:
            instance.borderSize = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 42:
            instance.mip.Add(TiledImage.Mip.DeserializeLengthDelimited(stream));
            continue;
          case 48:
            instance.hash = ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch(key.Field)
            {
              case 0:
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
    
      return instance;
    }
    
    public static TiledImage DeserializeLengthDelimited(Stream stream, TiledImage instance)
    {
      if(instance.mip == null)
        instance.mip = new List<TiledImage.Mip>();
      long limit = ProtocolParser.ReadUInt32(stream);
      limit += stream.Position;
      while(stream.Position < limit)
      {
            int keyByte = stream.ReadByte();
        if(keyByte == -1)
          throw new System.IO.EndOfStreamException();
        
        switch(keyByte)
        {
          
          case 8:
            instance.width = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.height = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.tileSize = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 32:
            instance.borderSize = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 42:
            instance.mip.Add(TiledImage.Mip.DeserializeLengthDelimited(stream));
            continue;
          case 48:
            instance.hash = ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch(key.Field)
            {
              case 0:
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
    
      if(stream.Position != limit)
        throw new System.InvalidOperationException("Read past max limit");
      return instance;
    }
    
    public static TiledImage DeserializeLength(Stream stream, int length, TiledImage instance)
    {
      if(instance.mip == null)
        instance.mip = new List<TiledImage.Mip>();
      long limit = stream.Position + length;
      while(stream.Position < limit)
      {
            int keyByte = stream.ReadByte();
        if(keyByte == -1)
          throw new System.IO.EndOfStreamException();
        
        switch(keyByte)
        {
          
          case 8:
            instance.width = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 16:
            instance.height = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 24:
            instance.tileSize = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 32:
            instance.borderSize = (int)ProtocolParser.ReadUInt64(stream);
            continue;
          case 42:
            instance.mip.Add(TiledImage.Mip.DeserializeLengthDelimited(stream));
            continue;
          case 48:
            instance.hash = ProtocolParser.ReadUInt64(stream);
            continue;
          default:
            Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
            switch(key.Field)
            {
              case 0:
                throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
            }
            ProtocolParser.SkipKey(stream, key);
            continue;
        }
      }
    
      if(stream.Position != limit)
        throw new System.InvalidOperationException("Read past max limit");
      return instance;
    }
  
    
    /// <summary>
    /// The four sizes and the hash are written on every call, even when zero. Mips are written in
    /// list order, so reading keeps the level order.
    /// </summary>
    public static void Serialize(Stream stream, TiledImage instance)
    {
      stream.WriteByte((byte)8);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.width);
      
      stream.WriteByte((byte)16);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.height);
      
      stream.WriteByte((byte)24);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.tileSize);
      
      stream.WriteByte((byte)32);
      ProtocolParser.WriteUInt64(stream, (ulong)instance.borderSize);
      
      if(instance.mip != null)
      {
        foreach(var element1 in instance.mip)
        {
          
          stream.WriteByte(42);
          // Uses the same length-first scheme as the rows: the whole Mip, with its nested row
          // prefixes, is built in a scratch stream to learn its length.
          using(var ms1 = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
          {
            vim.TiledImage.Mip.Serialize(ms1, element1);
            var len1 = (uint)ms1.Length;
            SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, len1);
            ms1.WriteTo(stream);
          }
          
        }
      }
      
      stream.WriteByte((byte)48);
      ProtocolParser.WriteUInt64(stream, instance.hash);
    }
    
    public static byte[] SerializeToBytes(TiledImage instance)
    {
      using (var ms = SilentOrbit.ProtocolBuffers.ProtocolParser.RecyclableMemoryStreamManager.GetStream())
      {
        Serialize(ms, instance);
        return ms.ToArray();
      }
    }
    /// <summary>
    /// Guards Storage. GetTile reads and Close disposes under this lock, so a tile read never runs
    /// while the archive is disposed, and no two reads use the ZipArchive at once.
    /// </summary>
    private readonly object readTileLocker = new object();
    /// <summary>
    /// Holds pending tile loads by tile id, each with the callbacks waiting for it. No lock guards
    /// it, so RequestSheetTile and the queued completion actions have to run on one thread.
    /// </summary>
    private readonly Dictionary<string, List<System.Action<byte[]>>> requestsTile = new Dictionary<string, List<System.Action<byte[]>>>();
    /// <summary>
    /// Finalization closes regardless of the count and drops the path from openedEntities.
    /// </summary>
    ~TiledImage() => Close(true);

    /// <summary>
    /// Each Open adds one to RefValue and each Close removes one. The archive is disposed only when
    /// the count reaches 0, or from the finalizer. For example, two Opens of one path give 2; the
    /// first Close leaves 1 and returns, and the second disposes.
    /// </summary>
    public void Close(bool finalize = false)
    {
      if(!finalize && --RefValue > 0)
        return;
      
      // Disposal takes readTileLocker, so it waits for any GetTile in progress.
      if(Storage != null)
      {
        lock (readTileLocker)
        {
          try
          {
            Storage.Dispose();
          }
          finally
          {
            // needed in case of multi-thread double call
            Storage = null;
          }
        }
      }

      // Removing the path makes the next Open reopen the archive instead of returning this closed
      // instance. Instances not created by Open have no Name and are skipped.
      if (!string.IsNullOrEmpty(Name))
        lock (openedEntities)
          openedEntities.Remove(Name);
    }

    public void RequestSheetTile(string tileId, System.Action<byte[]> answer)
    {
      // A request for a tile that is already loading joins the list and starts no new read.
      if (requestsTile.TryGetValue(tileId, out var requests))
      {
        requests.Add(answer);
      }
      else
      {
        requests = new List<System.Action<byte[]>> {answer};
        requestsTile.Add(tileId, requests);

        // Only the first request starts the background read. Its completion is passed to
        // MainThreadActions.Add instead of running on the pool thread.
        AsyncRequestTile(tileId, data =>
          MainThreadActions.Add(() =>
          {
            // Reads the list again to pick up callbacks added while the read ran. It then removes
            // the entry so a later request triggers a fresh read.
            requests = requestsTile[tileId];
            requestsTile.Remove(tileId);
            foreach (var request in requests)
            {
              try
              {
                // data is null when GetTile failed, for example on a missing tile or a closed
                // archive. An exception in one callback is logged and the remaining callbacks
                // still run.
                request.Invoke(data);
              }
              catch (System.Exception e)
              {
                amazon.lib.Log.Write("RequestTile : answer {0}", e);
              }
            }
          }));
      }
    }

    /// <summary>
    /// Returns the shared instance while one for this path is alive, otherwise opens the archive.
    /// Any failure is logged and gives null.
    /// </summary>
    public static TiledImage Open(string name)
    {
      TiledImage handler = null;
      lock (openedEntities)
      {
        // The weak reference may point to a collected instance, in which case TryGetTarget fails
        // and the archive is opened again.
        if (openedEntities.TryGetValue(name, out var weakReference) && weakReference.TryGetTarget(out handler))
        {
          ++handler.RefValue;
          return handler;
        }
      }

      System.IO.Compression.ZipArchive container = null;
      try
      {
        container = System.IO.Compression.ZipFile.OpenRead(name);
        // GetEntry gives null when "tilesDesc" is absent, and the resulting exception from Open
        // lands in the catch below.
        var entry = container.GetEntry("tilesDesc");
        using (var stream = entry.Open())
          handler = Deserialize(stream);
        // The count starts at 1 for this caller. Storage stays open for later GetTile calls and is
        // disposed only by Close.
        ++handler.RefValue;
        handler.Storage = container;
        handler.Name = name;
        lock (openedEntities)
          openedEntities.Add(name, new System.WeakReference<TiledImage>(handler));
        return handler;
      }
      catch (System.Exception exception)
      {
        // On failure the archive is disposed here, since no registered instance kept it.
        container?.Dispose();
        amazon.lib.Log.Write("Exception at GetTiledImage : {0}", exception.Message);
      }

      return null;
    }
    public string Name { get; private set; }
    public object UserData { get; private set; }
    
    /// <summary>
    /// Stays null until Open sets it and again after Close disposes it; GetTile treats null as
    /// closed.
    /// </summary>
    System.IO.Compression.ZipArchive Storage { get; set; }
    int RefValue { get; set; } //When we reach 0, dispose Storage

    /// <summary>
    /// Copies one tile entry's decompressed bytes into memory while holding the lock, and builds
    /// the array after releasing it. It returns null when the archive is closed, the entry is
    /// missing or the read fails.
    /// </summary>
    public byte[] GetTile(string tileId)
    {
      MemoryStream outStream;
      lock (readTileLocker)
      {
        try
        {
          if (Storage == null)
          {
            amazon.lib.Log.Write("GetTile returns null, zip source is disposed");
            return null;
          }

          // The entry name is the tile id followed by the extension constant. A missing entry
          // makes GetEntry return null and Open throw, which the catch turns into a null result.
          var tileEntry = Storage.GetEntry(tileId + vim.SSheet.IMAGE_EXT);
          outStream = new MemoryStream();
          using (var stream = tileEntry.Open())
            stream.CopyTo(outStream);
        }
        catch (System.Exception e)
        {
          amazon.lib.Log.Write($"GetTile '{tileId}' : [{e}]");
          return null;
        }
      }

      outStream.Position = 0;
      return outStream.ToArray();
    }

    /// <summary>
    /// Runs GetTile on a thread-pool thread and invokes answer there. Exceptions from answer are
    /// logged instead of escaping the work item.
    /// </summary>
    private void AsyncRequestTile(string tileId, System.Action<byte[]> answer)
    {
      System.Threading.ThreadPool.QueueUserWorkItem((state) =>
      {
        try
        {
          answer?.Invoke(GetTile(tileId));
        }
        catch (System.Exception e)
        {
          amazon.lib.Log.Write("AsyncRequestTile : {0}", e);
        }
      });
    }

    /// <summary>
    /// Stays true from the first request for a tile until its completion action runs, since entries
    /// are removed only there.
    /// </summary>
    public bool HasRequests() => requestsTile.Count > 0;
  }
}
