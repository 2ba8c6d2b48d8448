/*
 * Persists the display order of data grid columns as XML. A PnPDataGridColumnPersist root holds
 * views keyed by type, each view holds nodes keyed by name, and each node holds a list of
 * DataGridPersistColumn entries made of a name and a display index. SaveColumnOrder on the root
 * finds or adds the view, the view finds or adds the node, and the node stores the given list
 * sorted by display index, so callers need not pre-sort it. All name lookups ignore case. The
 * whole tree round-trips through XmlSerializer, which is why each type has a public parameterless
 * constructor and settable properties.
 */
using System;
using System.Collections;
using System.Xml.Serialization;
using System.IO;


namespace Autodesk.ProcessPower.ProjectManager
{
	#region Classes

//--------------------------------------------------------------------------------------//
public class DataGridPersistColumn
//--------------------------------------------------------------------------------------//
{
	private string			m_ColumnName;
	private int				m_DisplayIndex;

	/// <summary>
	/// XmlSerializer needs this parameterless constructor to build instances when reading the file
	/// back.
	/// </summary>
	public					DataGridPersistColumn()				
			{ m_ColumnName = string.Empty; m_DisplayIndex = 0; }
	public					DataGridPersistColumn( string name, int index )	
			{ m_ColumnName = name; m_DisplayIndex = index; }

	/// <summary>
	/// Serialized as an XML attribute called Name rather than ColumnName.
	/// </summary>
	[XmlAttribute("Name")]
	public string			ColumnName
			{	get { return m_ColumnName;	} 
				set { m_ColumnName = value; }	}

	[XmlAttribute]
	public int				DisplayIndex										
			{	get { return m_DisplayIndex; } 
				set { m_DisplayIndex = value; }	}

	/// <summary>
	/// Two columns are equal when they have the same runtime type and their names match ignoring
	/// case. The display index is not compared, so "Tag" at index 0 equals "TAG" at index 5.
	/// </summary>
	public override bool 	Equals( object obj ) 
			{	if( obj == null ) return false;
				if( GetType() != obj.GetType() ) return false;
				DataGridPersistColumn member = (DataGridPersistColumn)obj;
				if( 0 != string.Compare( m_ColumnName, member.ColumnName, true ) ) return false;
				return true;							}
	public override int 	GetHashCode() 
			{	return base.GetHashCode();	}

} // DataGridPersistColumn

/// <summary>
/// Orders DataGridPersistColumn items by ascending DisplayIndex for ArrayList.Sort.
/// </summary>
public class PnPDataGridColumnComparer : System.Collections.IComparer
{
	//	IComparer interface
	public int Compare(object x, object y)
	{
		// If either argument is null or is not a DataGridPersistColumn, the cast throws. The
		// exception is swallowed and the pair is reported as equal.
		try
		{
			int ix = ((DataGridPersistColumn)x).DisplayIndex;
			int iy = ((DataGridPersistColumn)y).DisplayIndex;
			// Returns a negative result when x comes first: indexes 2 and 5 give -3, so x sorts
			// before y.
			return ix - iy;
		}
		catch(System.Exception) { }
		return 0;
	}
} // PnPDataGridColumnComparer


//--------------------------------------------------------------------------------------//
public class DataGridPersistNode
//--------------------------------------------------------------------------------------//
{
	private		string			m_NodeName;
	/// <summary>
	/// This is an untyped list. The XmlArrayItem attribute below tells the serializer that its
	/// entries are DataGridPersistColumn objects.
	/// </summary>
	private		ArrayList		m_arrColumns;

	public						DataGridPersistNode()
						{ m_arrColumns = new ArrayList(); m_NodeName = string.Empty; }
	public						DataGridPersistNode( string nodeName )
						{ m_arrColumns = new ArrayList(); m_NodeName = nodeName; }

	[XmlAttribute("Name")]
	public string				NodeName
					{	get { return m_NodeName;	} 
						set { m_NodeName = value; }	}

	[XmlArray("DataGridColumns")]
	[XmlArrayItem("DataGridColumn", typeof(DataGridPersistColumn))]
	public ArrayList			ColumnsArray
					{	get { return m_arrColumns;	} 
						set { m_arrColumns = value; }	}

	/// <summary>
	/// Keeps the caller's list reference and sorts that list in place, so the caller sees its own
	/// list reordered. A null list is stored as null, and lists of zero or one item are left as
	/// they are because there is nothing to order.
	/// </summary>
	public void					SaveColumnOrder(ArrayList colorder)
			{	m_arrColumns = colorder;
				if(m_arrColumns != null && m_arrColumns.Count > 1) 
				{
					PnPDataGridColumnComparer comparer = new PnPDataGridColumnComparer();
					m_arrColumns.Sort(comparer);
				}																}

	/// <summary>
	/// Nodes are equal when their names match ignoring case; the column lists are not compared.
	/// </summary>
	public override bool 	Equals( object obj ) 
				{	if( obj == null ) return false;
					if( GetType() != obj.GetType() ) return false;
					DataGridPersistNode member = (DataGridPersistNode)obj;
					if( 0 != string.Compare( m_NodeName, member.NodeName, true ) ) return false;
					return true;							}
	public override int 	GetHashCode() 
				{ return base.GetHashCode();	}
} // DataGridPersistNode


//--------------------------------------------------------------------------------------//
public class DataGridPersistView
//--------------------------------------------------------------------------------------//
{
	private		string			m_ViewType;
	private		ArrayList		m_arrNodes;

	public						DataGridPersistView()
						{ m_ViewType = string.Empty; m_arrNodes = new ArrayList(); }
	public						DataGridPersistView( string type )
						{ m_ViewType = type; m_arrNodes = new ArrayList(); }

	[XmlAttribute("Type")]
	public string				ViewType
					{ get { return m_ViewType; } set { m_ViewType = value; } }

	[XmlArray("DataGridNodes")]
	[XmlArrayItem("DataGridNode", typeof(DataGridPersistNode))]
	public ArrayList			NodesArray
					{ get { return m_arrNodes; } set { m_arrNodes = value; } }

	/// <summary>
	/// XmlIgnore keeps this lookup out of the XML. It returns the first node whose name matches
	/// ignoring case, or null if none does.
	/// </summary>
	[XmlIgnore]
	public DataGridPersistNode	this[ string name ]	
	{ get {	foreach( DataGridPersistNode member in NodesArray )  {
				if( 0 == string.Compare(member.NodeName, name, true) )  {
					return ( member );									}	}
			return ( null );											}	}

	/// <summary>
	/// Works as find-or-create. A node is added to this view the first time a class name is saved.
	/// Later saves for the same name, in any casing, replace that node's column list.
	/// </summary>
	public void					SaveColumnOrder(ArrayList colorder, string classname)
	{	DataGridPersistNode node = this[classname];
		if(node == null) 
		{
			node = new DataGridPersistNode(classname);
			m_arrNodes.Add(node);
		}

		node.SaveColumnOrder(colorder);

	} // SaveColumnOrder

} // DataGridPersistView


//--------------------------------------------------------------------------------------//
[XmlRootAttribute("PnPDataGridColumnOrder", IsNullable=false)]
public class PnPDataGridColumnPersist
//--------------------------------------------------------------------------------------//
{
	private		ArrayList		m_arrViews;

	public						PnPDataGridColumnPersist()	
						{ m_arrViews = new ArrayList(); }

	[XmlArray("DataGridViews")]
	[XmlArrayItem("DataGridView", typeof(DataGridPersistView))]
	public ArrayList			ViewsArrays
					{ get { return m_arrViews; } set { m_arrViews = value; } }

	/// <summary>
	/// Searches the views in order, ignoring case, and returns null when no view has that type.
	/// </summary>
	[XmlIgnore]
	public DataGridPersistView	this[ string viewType ]	
	{ get {	foreach( DataGridPersistView member in ViewsArrays )  {
				if( 0 == string.Compare(member.ViewType, viewType, true) )  {
					return ( member );									}	}
			return ( null );											}	}

	/// <summary>
	/// This is a read-only lookup: it returns null if either the view or the node is absent, and it
	/// creates nothing.
	/// </summary>
	public DataGridPersistNode	GetColumnOrderNode( string viewType, string nodeName)
			{	DataGridPersistView view = this[viewType];
				if(view == null) return null;
				return view[nodeName];															}

	/// <summary>
	/// Returns the existing view of that type, matched in any casing, or appends a new one. Each
	/// type is therefore added at most once through this method.
	/// </summary>
	public DataGridPersistView	AddView( string controlType)
			{	DataGridPersistView member = this[controlType]	;
				if(member == null)
				{
					member = new DataGridPersistView( controlType );
					m_arrViews.Add( member );
				}																						
				return member;															}

	/// <summary>
	/// Null or empty lists return early, so saving nothing never creates an empty view or node.
	/// </summary>
	public void					SaveColumnOrder(ArrayList colorder, 
				string viewType, string name)
								{	if(colorder == null || colorder.Count == 0)
									{ return ;	}
									DataGridPersistView member = AddView(viewType);
									if(member == null) { return; }
									member.SaveColumnOrder(colorder, name);
								}

	public void ToXmlFile( string filename )
	{	StreamWriter writer = new StreamWriter(filename); 
		ToXmlTextWriter(writer); 
		writer.Close();												}
	public void ToXmlStream(Stream stream ) 
	{	StreamWriter writer = new StreamWriter(stream); 
		ToXmlTextWriter(writer);									}

	public void ToXmlTextWriter(TextWriter writer ) 
	{	XmlSerializer serializer = new XmlSerializer(
				typeof(PnPDataGridColumnPersist)); 
		serializer.Serialize (writer, this); 						}

	/// <summary>
	/// The reader is closed in the finally block, so the file handle is released even when
	/// deserialization throws. The exception itself still propagates to the caller.
	/// </summary>
	public static PnPDataGridColumnPersist FromXmlFile(string filename)
	{	PnPDataGridColumnPersist INST=null; StreamReader reader = null; 
		try { reader = new StreamReader(filename); 
		INST = FromXmlTextReader(reader);} finally  { if(reader != null) { reader.Close();}}
		return(INST);											}
	/// <summary>
	/// Closing the StreamReader here also closes the caller's stream.
	/// </summary>
	public static PnPDataGridColumnPersist FromXmlStream(Stream stream)
	{	StreamReader reader = new StreamReader(stream); 
		PnPDataGridColumnPersist INST=null;  
		try { INST = FromXmlTextReader(reader);} finally   {reader.Close();}
		return(INST);											}
	public static PnPDataGridColumnPersist FromXmlTextReader(TextReader reader)
	{	XmlSerializer serializer = new XmlSerializer(
						typeof(PnPDataGridColumnPersist));
		return((PnPDataGridColumnPersist)serializer.Deserialize(reader));				}

} // PnPDataGridColumnPersist

	#endregion Classes

} // namespace
