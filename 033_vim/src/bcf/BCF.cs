/*
 * Reads, writes and rewrites BCF zip archives whose topics sit in top-level folders. BCFFile.Load
 * reads bcf.version and groups the archive's entries by their first path segment into Folder
 * objects. Each Folder then pulls in its markup.bcf and the viewpoint and snapshot files the
 * markup names. When the version does not start with "3.", the bcf21 classes are read and
 * converted into bcf30 ones, so the fields hold bcf30 objects either way. Save builds a fresh
 * archive with a fixed 3.0 version entry and lets each Folder write its parts; Update writes them
 * into an existing archive instead. One pooled byte buffer is rented per call and passed down to
 * every folder and snapshot as scratch space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using amazon.lib;
using ralveto;

namespace bcf
{
    /// <summary>
    /// One topic folder of the archive; viewpoints and snapshots stay null until a load gets past
    /// the topic check.
    /// </summary>
    public class Folder
    {
        /// <summary>
        /// Folder name without a trailing slash; entry paths are built as Name + "/" + file name,
        /// e.g. "T1/markup.bcf".
        /// </summary>
        public string Name;
            
        public bcf30.Markup markup = null;

        /// <summary>
        /// Keyed by the file name as written in the markup's viewpoint reference, relative to the
        /// folder; saving writes each value back under that same key, so file names survive a load
        /// and save.
        /// </summary>
        public Dictionary<string, bcf30.VisualizationInfo> viewpoints = null;
        /// <summary>
        /// Keyed the same way by the snapshot file name; each value carries the image as a stream.
        /// </summary>
        public Dictionary<string, SnapShot> snapshots = null;

        /// <summary>
        /// Returns false when markup.bcf is missing or has no Topic. Missing viewpoint or snapshot
        /// entries are skipped without error, while malformed XML throws out to the caller.
        /// </summary>
        public bool Load(ZipArchive zipArchive, byte[] tmpBuf)
        {
            ZipArchiveEntry zae_markup = zipArchive.GetEntry(Name + "/markup.bcf");
            if (zae_markup != null)
            {
                XmlSerializer xblob_markup = new XmlSerializer(typeof(bcf30.Markup));
                using (var file1 = zae_markup.Open())
                using (var reader1 = new System.IO.StreamReader(file1))
                {
                    // The whole markup is read as text so it can be edited as a tree before
                    // deserializing.
                    string sFile1 = reader1.ReadToEnd();

                    // The markup is parsed into an XDocument first so that elements holding no
                    // text can be dropped before deserializing. An element goes if it is
                    // self-closing or if no text exists anywhere beneath it, unless it or an
                    // element beneath it carries attributes.
                    XDocument xmlDoc = XDocument.Parse(sFile1);
                    //remove empty 
                    xmlDoc.Descendants().Where(e => (e.IsEmpty || String.IsNullOrWhiteSpace(e.Value)) && !e.DescendantsAndSelf().Any(d => d.HasAttributes)).Remove();

                    // The cleaned tree is turned back into text and read again; IgnoreWhitespace
                    // drops the indentation that XDocument.ToString adds.
                    using (var strreader = new StringReader(xmlDoc.ToString()))
                    {
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.IgnoreWhitespace = true;
                        using (var reader = XmlReader.Create(strreader, settings ))
                        {
                            // Positions the reader on the root element, where Deserialize expects
                            // to start.
                            reader.MoveToContent();
                            markup = (bcf30.Markup)xblob_markup.Deserialize(reader);
                        }
                    }
                }
            }

            // to avoid redundant namings, markup.Viewpoints renamed markup.Topic.Viewpoints
            if (markup?.Topic == null) return false;

            // Capacity is the number of viewpoint references, or 0 when the array is null; the
            // dictionaries are created even then, so Save sees empty collections instead of null.
            viewpoints = new Dictionary<string, bcf30.VisualizationInfo>(markup.Topic.Viewpoints?.Length ?? 0);
            snapshots = new Dictionary<string, SnapShot>(markup.Topic.Viewpoints?.Length ?? 0);

            if (markup.Topic.Viewpoints != null && markup.Topic.Viewpoints.Length > 0)
            {
                for (int i=0;i<markup.Topic.Viewpoints.Length;i++)
                {
                    bcf30.ViewPoint vp = markup.Topic.Viewpoints[i];

                    // A viewpoint file referenced twice is loaded once; later references to the
                    // same name are skipped.
                    if (!String.IsNullOrEmpty(vp.Viewpoint) && !viewpoints.ContainsKey(vp.Viewpoint))
                    {
                        // The reference is a path relative to the folder; when no such entry
                        // exists the reference is dropped and its key never appears in viewpoints.
                        ZipArchiveEntry zae_VP = zipArchive.GetEntry(Name + "/" + vp.Viewpoint);
                        if (zae_VP is not null)
                        {
                            XmlSerializer xblob_VisualizationInfo = new XmlSerializer(typeof(bcf30.VisualizationInfo));
                            bcf30.VisualizationInfo viewpoint = null;
                            using (var file = zae_VP.Open())
                            {
                                viewpoint = (bcf30.VisualizationInfo)xblob_VisualizationInfo.Deserialize(file);
                            }

                            viewpoints.Add(vp.Viewpoint, viewpoint);
                        }
                    }

                    // Snapshots are deduplicated by file name independently of viewpoints, so two
                    // viewpoints sharing one image produce a single entry.
                    if (!String.IsNullOrEmpty(vp.Snapshot) && !snapshots.ContainsKey(vp.Snapshot))
                    {
                        ZipArchiveEntry zae_SN = zipArchive.GetEntry(Name + "/" + vp.Snapshot);
                        if (zae_SN is not null)
                        {
                            var snapshot = new SnapShot();
                            // SnapShot.Load receives the same scratch buffer that the
                            // archive-level call rented.
                            snapshot.Load(zae_SN, tmpBuf);
                            snapshots.Add(vp.Snapshot, snapshot);
                        }
                    }
                }
            }

            // True even when no viewpoint or snapshot was found; only a missing markup or topic
            // counts as failure.
            return true;
        }

        /// <summary>
        /// Same steps as Load, but the markup and each viewpoint are read with the bcf21 classes.
        /// The bcf30 constructors then convert them, so the fields end up holding bcf30 objects.
        /// </summary>
        public bool Load21(ZipArchive zipArchive, byte[] tmpBuf)
        {
            ZipArchiveEntry zae_markup = zipArchive.GetEntry(Name + "/markup.bcf");
            if (zae_markup != null)
            {
                XmlSerializer xblob_markup = new XmlSerializer(typeof(bcf21.Markup));
                using (var file1 = zae_markup.Open())
                using (var reader1 = new System.IO.StreamReader(file1))
                {
                    string sFile1 = reader1.ReadToEnd();

                    XDocument xmlDoc = XDocument.Parse(sFile1);
                    //remove empty 
                    xmlDoc.Descendants().Where(e => (e.IsEmpty || String.IsNullOrWhiteSpace(e.Value)) && !e.DescendantsAndSelf().Any(d => d.HasAttributes)).Remove();

                    using (var strreader = new StringReader(xmlDoc.ToString()))
                    {
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.IgnoreWhitespace = true;
                        using (var reader = XmlReader.Create(strreader, settings ))
                        {
                            reader.MoveToContent();
                            bcf21.Markup m21 = (bcf21.Markup)xblob_markup.Deserialize(reader);

                            // Conversion runs only for a markup with a Topic; otherwise markup
                            // keeps its previous value and the topic check below decides the
                            // result.
                            if (m21.Topic != null)
                            markup = new bcf30.Markup(m21);
                        }
                    }
                }
            }

            // to avoid redundant namings, markup.Viewpoints renamed markup.Topic.Viewpoints
            if (markup?.Topic == null) return false;

            viewpoints = new Dictionary<string, bcf30.VisualizationInfo>(markup.Topic.Viewpoints?.Length ?? 0);
            snapshots = new Dictionary<string, SnapShot>(markup.Topic.Viewpoints?.Length ?? 0);

            if (markup.Topic.Viewpoints != null && markup.Topic.Viewpoints.Length > 0)
            {
                for (int i=0;i<markup.Topic.Viewpoints.Length;i++)
                {
                    bcf30.ViewPoint vp = markup.Topic.Viewpoints[i];

                    if (!String.IsNullOrEmpty(vp.Viewpoint) && !viewpoints.ContainsKey(vp.Viewpoint))
                    {
                        ZipArchiveEntry zae_VP = zipArchive.GetEntry(Name + "/" + vp.Viewpoint);
                        if (zae_VP is not null)
                        {
                            XmlSerializer xblob_VisualizationInfo = new XmlSerializer(typeof(bcf21.VisualizationInfo));
                            bcf21.VisualizationInfo viewpoint = null;
                            using (var file = zae_VP.Open())
                            {
                                viewpoint = (bcf21.VisualizationInfo)xblob_VisualizationInfo.Deserialize(file);
                            }

                            // The converted bcf30 object is stored, so a later Save writes this
                            // viewpoint in the 3.0 layout under its old file name.
                            viewpoints.Add(vp.Viewpoint, new bcf30.VisualizationInfo(viewpoint));
                        }
                    }

                    if (!String.IsNullOrEmpty(vp.Snapshot) && !snapshots.ContainsKey(vp.Snapshot))
                    {
                        ZipArchiveEntry zae_SN = zipArchive.GetEntry(Name + "/" + vp.Snapshot);
                        if (zae_SN is not null)
                        {
                            var snapshot = new SnapShot();
                            snapshot.Load(zae_SN, tmpBuf);
                            snapshots.Add(vp.Snapshot, snapshot);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes every non-null part through AddEntry under Name plus its key: markup first, then
        /// viewpoints, then snapshots in dictionary order. The update flag is passed through
        /// unchanged and is the only difference between Save and Update.
        /// </summary>
        void saveORupdate(ZipArchive zipArchive, byte[] tmpBuf, bool update)
        {
            if (markup != null)
            {
                zipArchive.AddEntry(Name + "/markup.bcf", markup, tmpBuf, update);
            }
            if (viewpoints != null)
            {
                foreach (var kvp in viewpoints)
                {
                    string filename = kvp.Key;
                    bcf30.VisualizationInfo value = kvp.Value;

                    zipArchive.AddEntry(Name + "/" + filename, value, tmpBuf, update);
                }
            }
            if (snapshots != null)
            {
                foreach (var kvp in snapshots)
                {
                    string kdy = kvp.Key;
                    SnapShot snapshot = kvp.Value;

                    // Snapshots are written from their stream member rather than serialized as
                    // objects.
                    zipArchive.AddEntry(Name + "/" + kdy, snapshot.stream, tmpBuf, update);
                }
            }
        }

        public void Save(ZipArchive zipArchive, byte[] tmpBuf)
        {
            saveORupdate(zipArchive, tmpBuf, false);
        }

        public void Update(ZipArchive zipArchive, byte[] tmpBuf)
        {
            saveORupdate(zipArchive, tmpBuf, true);

        }


    }


    /// <summary>
    /// Archive-level entry point; folders keeps only the topic folders that loaded, in the order
    /// their first entry appears in the archive.
    /// </summary>
    public class BCFFile
    {
        /// <summary>
        /// Taken from bcf.version during Load; stays null when that entry is absent, and then every
        /// folder goes down the Load21 path.
        /// </summary>
        public string VersionId;

        public List<Folder> folders = null;

        //version information
        const string Version = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n<Version xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" VersionId=\"3.0\" xsi:schemaLocation=\"version.xsd\"/>\r\n";

        /// <summary>
        /// Size requested from the shared ArrayPool for scratch space; Rent may hand back a larger
        /// array.
        /// </summary>
        const int tmpBufSize = 81920;

        /// <summary>
        /// True for any version string beginning "3.": "3.0" gives true, while "2.1" and null give
        /// false.
        /// </summary>
        public bool VersionIs3
        {
            get => VersionId != null && VersionId.StartsWith("3.");
        }

        /// <summary>
        /// Returns false when the file is missing or the archive or its version entry cannot be
        /// read, and true otherwise. rejected counts the folders that returned false or threw, so a
        /// true result can still mean every folder was rejected.
        /// </summary>
        public bool Load(string path_bcfzip, out int rejected)
        {
            rejected = 0;

            var tmpBuf = System.Buffers.ArrayPool<byte>.Shared.Rent(tmpBufSize);


            try
            {


                // Returning here still runs the finally block, so the rented buffer goes back to
                // the pool.
                if (!File.Exists(path_bcfzip)) return false;


                using (ZipArchive zipArchive = ZipFile.OpenRead(path_bcfzip))
                {
                    ZipArchiveEntry zae_version = zipArchive.GetEntry("bcf.version");
                    if (zae_version != null)
                    {
                        var serializer = new XmlSerializer(typeof(bcf30.Version));
                        using (var file = zae_version.Open())
                        using (var reader = new System.IO.StreamReader(file))
                        {
                            string sFile = reader.ReadToEnd();

                            // Trimming removes whitespace before the XML declaration, which the
                            // reader would otherwise reject.
                            using (var strreader = new StringReader(sFile.Trim()))
                            {
                                XmlReaderSettings settings = new XmlReaderSettings();
                                settings.IgnoreWhitespace = true;
                                using (var r = XmlReader.Create(strreader, settings ))
                                {
                                    r.MoveToContent();
                                    var v = (bcf30.Version)serializer.Deserialize(r);

                                    VersionId = v.VersionId;
                                }
                            }
                        }
                    }

                    // folders is replaced only after the version entry has been read.
                    folders = new List<Folder>();

                    List<Folder> folderList = new List<Folder>();
                    // The map only guards against duplicate names; folderList keeps the first-seen
                    // order.
                    Dictionary<string, Folder> folderNameMap = new Dictionary<string, Folder>();
                    foreach (var e in zipArchive.Entries)
                    {
                        // Folder names come from the first path segment: "T1/markup.bcf" and
                        // "T1/a/b.png" both map to T1. Root entries such as bcf.version have no
                        // slash, and names starting with a slash give index 0; both are ignored.
                        string name = e.FullName;
                        // for now we use basic folders only
                        int slash = name.IndexOf('/');
                        if (slash > 0)
                        {
                            string subname = name.Substring(0, slash);
                            if (!folderNameMap.ContainsKey(subname))
                            {
                                Folder newf = new Folder();
                                newf.Name = subname;
                                folderList.Add(newf);
                                folderNameMap.Add(subname, newf);
                            }
                        }
                    }

                    foreach (var folder in folderList)
                    {
                        try
                        {
                            // we detected version first
                            bool bFolderLoaded = false;

                            // The archive version, read once above, picks the loader for all
                            // folders.
                            if (VersionIs3)
                                bFolderLoaded = folder.Load(zipArchive, tmpBuf);
                            else
                                bFolderLoaded = folder.Load21(zipArchive, tmpBuf);

                            // A folder that returns false and one that throws are both counted and
                            // logged, and neither is added to folders.
                            if (bFolderLoaded)
                            {
                                folders.Add(folder);
                            }
                            else
                            {
                                rejected++;
                                Log.Write("BCFFile.Load skip folder: {0}", folder.Name);
                            }
                        }
                        catch (System.Exception efu)
                        {
                            rejected++;
                            Log.Write("{0}", efu.ToString());
                            Log.Write("BCFFile.Load skip folder: {0}", folder.Name);
                        }
                    }
                }



                return true;
            }
            catch (System.Exception e)
            {
                Log.Write("BCFFile.Load error: {0}", e.ToString());
                return false;
            }
            finally
            {
                // Runs on every path, including the early false; the buffer must not be used after
                // it is returned.
                System.Buffers.ArrayPool<byte>.Shared.Return(tmpBuf);
            }

        }

        /// <summary>
        /// Replaces any existing file with a new archive. bcf.version always gets the fixed 3.0
        /// text whatever VersionId says, which matches the bcf30 objects both loaders leave in the
        /// folders. folders must be set by Load or by the caller, since a null list makes the loop
        /// throw and the method return false.
        /// </summary>
        public bool Save(string path_bcfzip)
        {
            var tmpBuf = System.Buffers.ArrayPool<byte>.Shared.Rent(tmpBufSize);

            try
            {
                if (File.Exists(path_bcfzip)) File.Delete(path_bcfzip);
                using (ZipArchive zipArchive = ZipFile.Open(path_bcfzip, ZipArchiveMode.Create))
                {
                    using (MemoryStream fs = new MemoryStream(Encoding.UTF8.GetBytes(Version)))
                    {
                        ZipArchiveEntry file = zipArchive.CreateEntry("bcf.version");
                        using (var writer = file.Open())
                        {
                            // Moves the version bytes into the new entry through the scratch
                            // buffer.
                            Utils.Copy(fs, writer, tmpBuf);
                        }
                    }

                    foreach (var folder in folders)
                    {
                        folder.Save(zipArchive, tmpBuf);
                    }
                }

                return true;
            }
            catch (System.Exception e)
            {
                Log.Write("BCFFile.Save error: {0}", e.ToString());
                return false;
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(tmpBuf);
            }
        }
        
        /*
         * Update BCF Archive
         */
        public bool Update(string path_bcfzip)
        {
            var tmpBuf = System.Buffers.ArrayPool<byte>.Shared.Rent(tmpBufSize);

            try
            {
                // Opens the existing archive in place; bcf.version is not rewritten, so the
                // archive keeps its stored version while each folder writes its parts with the
                // update flag set.
                using (ZipArchive zipArchive = ZipFile.Open(path_bcfzip, ZipArchiveMode.Update))
                {
                    foreach (var folder in folders)
                    {
                        folder.Update(zipArchive, tmpBuf);
                    }
                }

                return true;
            }
            catch (System.Exception e)
            {
                Log.Write("BCFFile.Update error: {0}", e.ToString());
                return false;
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(tmpBuf);
            }
        }

    }

}
