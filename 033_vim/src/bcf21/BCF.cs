using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using amazon.lib;
using bcf;
using ralveto;

namespace bcf21
{
    public class Folder
    {
        public string Name;

        public Markup markup = null;
        public VisualizationInfo viewpoint = null;
        public bcf.SnapShot snapshot = null;

        public Dictionary<string, VisualizationInfo> viewpoints = null;
        public Dictionary<string, bcf.SnapShot> snapshots = null;

        public void Load(ZipArchive zipArchive, byte[] tmpBuf)
        {
            ZipArchiveEntry zae_markup = zipArchive.GetEntry(Name + "/markup.bcf");
            if (zae_markup != null)
            {
                XmlSerializer xblob_markup = new XmlSerializer(typeof(Markup));
                using (var file = zae_markup.Open())
                {
                    markup = (Markup)xblob_markup.Deserialize(file);
                }
            }

            if (markup == null) return;

            if (markup.Viewpoints != null && markup.Viewpoints.Length > 0)
            {
                viewpoints = new Dictionary<string, VisualizationInfo>(markup.Viewpoints.Length);
                snapshots = new Dictionary<string, bcf.SnapShot>(markup.Viewpoints.Length);
                for (int i=0;i<markup.Viewpoints.Length;i++)
                {
                    ViewPoint vp = markup.Viewpoints[i];

                    if (!String.IsNullOrEmpty(vp.Viewpoint) && !viewpoints.ContainsKey(vp.Viewpoint))
                    {
                        ZipArchiveEntry zae_VP = zipArchive.GetEntry(Name + "/" + vp.Viewpoint);
                        if (zae_VP is not null)
                        {
                            XmlSerializer xblob_VisualizationInfo = new XmlSerializer(typeof(VisualizationInfo));
                            VisualizationInfo viewpoint = null;
                            using (var file = zae_VP.Open())
                            {
                                viewpoint = (VisualizationInfo)xblob_VisualizationInfo.Deserialize(file);
                            }

                            viewpoints.Add(vp.Viewpoint, viewpoint);
                        }
                    }

                    if (!String.IsNullOrEmpty(vp.Snapshot) && !snapshots.ContainsKey(vp.Snapshot))
                    {
                        ZipArchiveEntry zae_SN = zipArchive.GetEntry(Name + "/" + vp.Snapshot);
                        if (zae_SN is not null)
                        {
                            var snapshot = new bcf.SnapShot();
                            snapshot.Load(zae_SN, tmpBuf);
                            snapshots.Add(vp.Snapshot, snapshot);
                        }
                    }
                }
            }
            else
            {
                ZipArchiveEntry zae_VP = zipArchive.GetEntry(Name + "/viewpoint.bcfv");
                if (zae_VP is not null)
                {
                    XmlSerializer xblob_VisualizationInfo = new XmlSerializer(typeof(VisualizationInfo));
                    using (var file = zae_VP.Open())
                    {
                        viewpoint = (VisualizationInfo)xblob_VisualizationInfo.Deserialize(file);
                    }
                }

                ZipArchiveEntry zae_SN = zipArchive.GetEntry(Name + "/snapshot.png");
                if (zae_SN is not null)
                {
                    snapshot = new bcf.SnapShot();
                    snapshot.Load(zae_SN, tmpBuf);
                }
            }
        }

        void saveORupdate(ZipArchive zipArchive, byte[] tmpBuf, bool update)
        {
            if (markup != null)
            {
                if (markup.Header == null) markup.Header = new HeaderFile[0];
                zipArchive.AddEntry(Name + "/markup.bcf", markup, tmpBuf, update);
            }
            if (viewpoint != null)
            {
                zipArchive.AddEntry(Name + "/viewpoint.bcfv", viewpoint, tmpBuf, update);
            }
            if (snapshot != null)
            {
                zipArchive.AddEntry(Name + "/snapshot.png", snapshot.stream, tmpBuf, update);
            }
            if (viewpoints != null)
            {
                foreach (var kvp in viewpoints)
                {
                    string filename = kvp.Key;
                    VisualizationInfo value = kvp.Value;

                    zipArchive.AddEntry(Name + "/" + filename, value, tmpBuf, update);
                }
            }
            if (snapshots != null)
            {
                foreach (var kvp in snapshots)
                {
                    string kdy = kvp.Key;
                    bcf.SnapShot snapshot = kvp.Value;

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

    public class BCFFile
    {
        public Project project = null;

        public List<Folder> folders = null;

        //version information
        const string Version = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Version xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" VersionId=\"2.1\" xsi:noNamespaceSchemaLocation=\"version.xsd\">\n    <DetailedVersion>2.1</DetailedVersion>\n</Version>";

        const int tmpBufSize = 81920;

        public bool Load(string path_bcfzip, out int rejected)
        {
            rejected = 0;

            var tmpBuf = System.Buffers.ArrayPool<byte>.Shared.Rent(tmpBufSize);


            try
            {


                if (!File.Exists(path_bcfzip)) return false;


                using (ZipArchive zipArchive = ZipFile.OpenRead(path_bcfzip))
                {
                    folders = new List<Folder>();

                    List<Folder> folderList = new List<Folder>();
                    Dictionary<string, Folder> folderNameMap = new Dictionary<string, Folder>();
                    foreach (var e in zipArchive.Entries)
                    {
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
                            folder.Load(zipArchive, tmpBuf);
                            folders.Add(folder);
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
                System.Buffers.ArrayPool<byte>.Shared.Return(tmpBuf);
            }

        }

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

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class Direction
    {
        private double xField;

        private double yField;

        private double zField;

        public Direction Normalise ()
        {
            double l = Math.Sqrt((X * X) + (Y * Y) + (Z * Z));
            X /= l;
            Y /= l;
            Z /= l;

            return this;
        }

        public double X
        {
            get
            {
                return this.xField;
            }
            set
            {
                this.xField = value;
            }
        }

        public double Y
        {
            get
            {
                return this.yField;
            }
            set
            {
                this.yField = value;
            }
        }

        public double Z
        {
            get
            {
                return this.zField;
            }
            set
            {
                this.zField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="", IsNullable=false)]
    public class Markup {
        private HeaderFile[] headerField;

        private Topic topicField;

        private Comment[] commentField;

        private ViewPoint[] viewpointsField;

        [System.Xml.Serialization.XmlArrayAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        [System.Xml.Serialization.XmlArrayItemAttribute("File", Form=System.Xml.Schema.XmlSchemaForm.Unqualified, IsNullable=false)]
        public HeaderFile[] Header {
            get {
                return this.headerField;
            }
            set {
                this.headerField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public Topic Topic {
            get {
                return this.topicField;
            }
            set {
                this.topicField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Comment", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public Comment[] Comment {
            get {
                return this.commentField;
            }
            set {
                this.commentField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Viewpoints", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ViewPoint[] Viewpoints {
            get {
                return this.viewpointsField;
            }
            set {
                this.viewpointsField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class ViewPoint {
        private string viewpointField;

        private string snapshotField;

        private int indexField;

        private bool indexFieldSpecified;

        private string guidField;

        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Viewpoint {
            get {
                return this.viewpointField;
            }
            set {
                this.viewpointField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Snapshot {
            get {
                return this.snapshotField;
            }
            set {
                this.snapshotField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public int Index {
            get {
                return this.indexField;
            }
            set {
                this.indexField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool IndexSpecified {
            get {
                return this.indexFieldSpecified;
            }
            set {
                this.indexFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Guid {
            get {
                return this.guidField;
            }
            set {
                this.guidField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class Comment {

        private System.DateTime dateField;

        private string authorField;

        private string comment1Field;

        private CommentViewpoint viewpointField;

        private System.DateTime modifiedDateField;

        private bool modifiedDateFieldSpecified;

        private string modifiedAuthorField;

        private string guidField;

        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public System.DateTime Date {
            get {
                return this.dateField;
            }
            set {
                this.dateField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Author {
            get {
                return this.authorField;
            }
            set {
                this.authorField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("Comment", Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string Comment1 {
            get {
                return this.comment1Field;
            }
            set {
                this.comment1Field = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public CommentViewpoint Viewpoint {
            get {
                return this.viewpointField;
            }
            set {
                this.viewpointField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public System.DateTime ModifiedDate {
            get {
                return this.modifiedDateField;
            }
            set {
                this.modifiedDateField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ModifiedDateSpecified {
            get {
                return this.modifiedDateFieldSpecified;
            }
            set {
                this.modifiedDateFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string ModifiedAuthor {
            get {
                return this.modifiedAuthorField;
            }
            set {
                this.modifiedAuthorField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Guid {
            get {
                return this.guidField;
            }
            set {
                this.guidField = value;
            }
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class CommentViewpoint {

        private string guidField;

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Guid {
            get {
                return this.guidField;
            }
            set {
                this.guidField = value;
            }
        }
    }

}
