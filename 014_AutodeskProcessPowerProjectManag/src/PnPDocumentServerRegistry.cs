/*
 * Defines the XML registry that lists document servers. Each PnPDocumentServerType entry names a
 * server part and holds the assembly file and factory type used to build its factory.
 * PnPDocumentServerRegistry is the named collection of those entries. One shared XmlSerializer
 * writes the whole collection to a file or stream and reads it back, and the CanDeserialize
 * overloads test whether input holds such a document.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Autodesk.ProcessPower.Common;

namespace Autodesk.ProcessPower.ProjectManager;

[Serializable]
[XmlType("DocumentServerType", IncludeInSchema = false)]
public class PnPDocumentServerType : PnPCollectionItem
{
    private string m_assembly;
    private string m_facttype;

    /// <summary>
    /// The assembly starts empty while the factory type stays null until set.
    /// </summary>
    public PnPDocumentServerType()
    {
        m_assembly = String.Empty;
    }

    public PnPDocumentServerType(string partName, string assembly, string ftype)
        : base(partName)
    {
        m_assembly = assembly;
        m_facttype = ftype;
    }

    public string AssemblyFile
    {
        get
        {
            return m_assembly;
        }

        set
        {
            m_assembly = value;
        }
    }

    public string FactoryType
    {
        get
        {
            return m_facttype;
        }

        set
        {
            m_facttype = value;
        }
    }
}

[Serializable]
[XmlType("DocumentServerRegistry", IncludeInSchema = false)]
public class PnPDocumentServerRegistry : PnPGenericNamedCollection<PnPDocumentServerType>
{
    /// <summary>
    /// Built once and shared by every serialize, deserialize and CanDeserialize call in this class.
    /// </summary>
    internal static XmlSerializer s_serializer = new XmlSerializer(typeof(PnPDocumentServerRegistry));

    public PnPDocumentServerRegistry() { }

    /// <summary>
    /// For an existing name, only its assembly is updated. A new entry uses the type string both as
    /// its name and as its factory type.
    /// </summary>
    private void Add(string type, string assembly)
    {
        if (Contains(type))
        {
            this[type].AssemblyFile = assembly;
            return;
        }

        base.Add(new PnPDocumentServerType(type, assembly, type));
    }

    public string GetAssemblyFile(string type)
    {
        return this[type].AssemblyFile;
    }

    public void SetAssembly(string type, string assembly)
    {
        this[type].AssemblyFile = assembly;
    }

    public void ToXmlFile(string filename)
    {
        StreamWriter sw = new StreamWriter(filename);
        ToXmlStreamWriter(sw);
        sw.Close();
    }

    private void ToXmlStream(Stream stream)
    {
        // Closing the writer also closes the stream it wraps, so the caller's stream is unusable
        // after this returns.
        StreamWriter sw = new StreamWriter(stream);
        ToXmlStreamWriter(sw);
        sw.Close();
    }

    private void ToXmlStreamWriter(StreamWriter writer)
    {
        s_serializer.Serialize(writer, this);
    }

    public static bool CanDeserialize(string filename)
    {
        StreamReader sr = null;
        try
        {
            // Any failure opening or checking the file yields false, and the finally block closes
            // the reader on every path.
            sr = new StreamReader(filename);
            return CanDeserialize(sr);
        }
        catch { }
        finally
        {
            if (sr != null)
            {
                sr.Close();
            }
        }

        return false;
    }

    private static bool CanDeserialize(Stream stream)
    {
        StreamReader sr = new StreamReader(stream);
        try
        {
            // On failure, the reader and with it the caller's stream are closed; on success,
            // neither is closed.
            return CanDeserialize(sr);
        }
        catch { sr.Close(); }

        return false;
    }

    public static bool CanDeserialize(StreamReader reader)
    {
        System.Xml.XmlTextReader xreader = new System.Xml.XmlTextReader(reader);
        // A null resolver stops the reader from fetching external DTDs or entities during the
        // check.
        xreader.XmlResolver = null;
        return s_serializer.CanDeserialize(xreader);
    }

    public static PnPDocumentServerRegistry FromXmlFile(string filename)
    {
        // The reader is closed on both paths; a deserialization error is rethrown after the close.
        StreamReader sr = new StreamReader(filename);
        PnPDocumentServerRegistry pc = null;
        try
        {
            pc = FromXmlStreamReader(sr);
        }
        catch (Exception)
        {
            sr.Close();
            throw;
        }

        sr.Close();
        return pc;
    }

    public static PnPDocumentServerRegistry FromXmlStream(Stream stream)
    {
        // Works like FromXmlFile, except that closing the reader also closes the caller's stream.
        StreamReader sr = new StreamReader(stream);
        PnPDocumentServerRegistry pc = null;
        try
        {
            pc = FromXmlStreamReader(sr);
        }
        catch (Exception)
        {
            sr.Close();
            throw;
        }

        sr.Close();
        return pc;
    }

    private static PnPDocumentServerRegistry FromXmlStreamReader(StreamReader reader)
    {
        return (PnPDocumentServerRegistry)s_serializer.Deserialize(reader);
    }
}
