// Written for the build: the elements of the Navisworks exchange XML (exchange.xsd) that VIM5.cs
// refers to but that are missing from it, in the same xsd.exe style: search sets (selectionsets,
// viewfolder, selectionset, findspec, condition) with the members the importer reads, and the
// clash/viewpoint elements as plain holders of their attributes.
using System;
using System.Xml.Serialization;

namespace NwExchange;

/// <remarks/>
[Serializable]
public class selectionsets {
  /// <remarks/>
  [XmlElement("selectionset", typeof(selectionset))]
  [XmlElement("viewfolder", typeof(viewfolder))]
  public object[] Items { get; set; }
}

/// <remarks/>
[Serializable]
public class viewfolder {
  /// <remarks/>
  [XmlElement("selectionset", typeof(selectionset))]
  [XmlElement("viewfolder", typeof(viewfolder))]
  public object[] Items { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string name { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string guid { get; set; }
}

/// <remarks/>
[Serializable]
public class selectionset {
  /// <remarks/>
  public findspec findspec { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string name { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string guid { get; set; }
}

/// <remarks/>
[Serializable]
public class findspec {
  /// <remarks/>
  [XmlArrayItem("condition", IsNullable = false)]
  public condition[] conditions { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string mode { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string disjoint { get; set; }
}

/// <remarks/>
[Serializable]
public class condition {
  /// <remarks/>
  public nameType category { get; set; }
  /// <remarks/>
  public nameType property { get; set; }
  /// <remarks/>
  public dataType value { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public findspectestType test { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string flags { get; set; }
}

/// <remarks/>
[Serializable]
public class viewpoints {
  /// <remarks/>
  [XmlAnyElement]
  public System.Xml.XmlElement[] Any { get; set; }
}

/// <remarks/>
[Serializable]
public class dbreadlink {
  /// <remarks/>
  [XmlAttribute]
  public string link { get; set; }
}

/// <remarks/>
[Serializable]
public class tolerances {
  /// <remarks/>
  [XmlAnyAttribute]
  public System.Xml.XmlAttribute[] AnyAttr { get; set; }
}

/// <remarks/>
[Serializable]
public class rule {
  /// <remarks/>
  [XmlAttribute]
  public string name { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string enabled { get; set; }
}

/// <remarks/>
[Serializable]
public class summary {
  /// <remarks/>
  [XmlAttribute]
  public string total { get; set; }
  /// <remarks/>
  [XmlAttribute("new")]
  public string @new { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string active { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string reviewed { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string approved { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string resolved { get; set; }
}

/// <remarks/>
[Serializable]
public class clashresult {
  /// <remarks/>
  [XmlAttribute]
  public string name { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string guid { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string status { get; set; }
}

/// <remarks/>
[Serializable]
public class clashgroup {
  /// <remarks/>
  [XmlArrayItem("clashresult", IsNullable = false)]
  public clashresult[] clashresults { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string name { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public string guid { get; set; }
}

/// <remarks/>
[Serializable]
public class vec3f {
  /// <remarks/>
  [XmlAttribute]
  public double x { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public double y { get; set; }
  /// <remarks/>
  [XmlAttribute]
  public double z { get; set; }
}
