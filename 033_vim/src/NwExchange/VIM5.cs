using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;

namespace NwExchange;

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class exchange {
  private object[] itemsField;

  private modelunitsType unitsField;

  private bool unitsFieldSpecified;

  private string filenameField;

  private string filepathField;

  /// <remarks/>
  [XmlElement("batchtest", typeof(batchtest))]
  [XmlElement("dbreadlink", typeof(dbreadlink))]
  [XmlElement("findspec", typeof(findspec))]
  [XmlElement("selectionsets", typeof(selectionsets))]
  [XmlElement("viewpoints", typeof(viewpoints))]
  public object[] Items {
    get {
      return itemsField;
    }
    set {
      itemsField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public modelunitsType units {
    get {
      return unitsField;
    }
    set {
      unitsField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool unitsSpecified {
    get {
      return unitsFieldSpecified;
    }
    set {
      unitsFieldSpecified = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public string filename {
    get {
      return filenameField;
    }
    set {
      filenameField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public string filepath {
    get {
      return filepathField;
    }
    set {
      filepathField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class batchtest {
  private clashtest[] clashtestsField;

  private selectionsets selectionsetsField;

  private string nameField;

  private string internal_nameField;

  private modelunitsType unitsField;

  private bool unitsFieldSpecified;

  /// <remarks/>
  [XmlArrayItem("clashtest", IsNullable = false)]
  public clashtest[] clashtests {
    get {
      return clashtestsField;
    }
    set {
      clashtestsField = value;
    }
  }

  /// <remarks/>
  public selectionsets selectionsets {
    get {
      return selectionsetsField;
    }
    set {
      selectionsetsField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public string name {
    get {
      return nameField;
    }
    set {
      nameField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public string internal_name {
    get {
      return internal_nameField;
    }
    set {
      internal_nameField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public modelunitsType units {
    get {
      return unitsField;
    }
    set {
      unitsField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool unitsSpecified {
    get {
      return unitsFieldSpecified;
    }
    set {
      unitsFieldSpecified = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class clashtest {
  private linkage linkageField;

  private string customtypeField;

  private tolerances tolerancesField;

  private clashselectionType leftField;

  private clashselectionType rightField;

  private rule[] rulesField;

  private summary summaryField;

  private object[] clashresultsField;

  private string nameField;

  private string guidField;

  private clashtesttypeType test_typeField;

  private bool test_typeFieldSpecified;

  private clashstatusType statusField;

  private bool statusFieldSpecified;

  private float toleranceField;

  private bool toleranceFieldSpecified;

  private string merge_compositesField;

  /// <remarks/>
  public linkage linkage {
    get {
      return linkageField;
    }
    set {
      linkageField = value;
    }
  }

  /// <remarks/>
  [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
  public string customtype {
    get {
      return customtypeField;
    }
    set {
      customtypeField = value;
    }
  }

  /// <remarks/>
  public tolerances tolerances {
    get {
      return tolerancesField;
    }
    set {
      tolerancesField = value;
    }
  }

  /// <remarks/>
  [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
  public clashselectionType left {
    get {
      return leftField;
    }
    set {
      leftField = value;
    }
  }

  /// <remarks/>
  [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
  public clashselectionType right {
    get {
      return rightField;
    }
    set {
      rightField = value;
    }
  }

  /// <remarks/>
  [XmlArrayItem("rule", IsNullable = false)]
  public rule[] rules {
    get {
      return rulesField;
    }
    set {
      rulesField = value;
    }
  }

  /// <remarks/>
  public summary summary {
    get {
      return summaryField;
    }
    set {
      summaryField = value;
    }
  }

  /// <remarks/>
  [XmlArrayItem("clashgroup", typeof(clashgroup), IsNullable = false)]
  [XmlArrayItem("clashresult", typeof(clashresult), IsNullable = false)]
  public object[] clashresults {
    get {
      return clashresultsField;
    }
    set {
      clashresultsField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public string name {
    get {
      return nameField;
    }
    set {
      nameField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public string guid {
    get {
      return guidField;
    }
    set {
      guidField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public clashtesttypeType test_type {
    get {
      return test_typeField;
    }
    set {
      test_typeField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool test_typeSpecified {
    get {
      return test_typeFieldSpecified;
    }
    set {
      test_typeFieldSpecified = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public clashstatusType status {
    get {
      return statusField;
    }
    set {
      statusField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool statusSpecified {
    get {
      return statusFieldSpecified;
    }
    set {
      statusFieldSpecified = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public float tolerance {
    get {
      return toleranceField;
    }
    set {
      toleranceField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool toleranceSpecified {
    get {
      return toleranceFieldSpecified;
    }
    set {
      toleranceFieldSpecified = value;
    }
  }

  /// <remarks/>
  [XmlAttribute(DataType = "integer")]
  public string merge_composites {
    get {
      return merge_compositesField;
    }
    set {
      merge_compositesField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class linkage {
  private elementitempathType linkedanimationField;

  private string modeField;

  private float stepsizeField;

  private bool stepsizeFieldSpecified;

  /// <remarks/>
  [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
  public elementitempathType linkedanimation {
    get {
      return linkedanimationField;
    }
    set {
      linkedanimationField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public string mode {
    get {
      return modeField;
    }
    set {
      modeField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public float stepsize {
    get {
      return stepsizeField;
    }
    set {
      stepsizeField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool stepsizeSpecified {
    get {
      return stepsizeFieldSpecified;
    }
    set {
      stepsizeFieldSpecified = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
public class elementitempathType {
  private elementitempath elementitempathField;

  /// <remarks/>
  public elementitempath elementitempath {
    get {
      return elementitempathField;
    }
    set {
      elementitempathField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class elementitempath {
  private string[] pathpartField;

  private string elementField;

  /// <remarks/>
  [XmlElement("pathpart", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
  public string[] pathpart {
    get {
      return pathpartField;
    }
    set {
      pathpartField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public string element {
    get {
      return elementField;
    }
    set {
      elementField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
public class dateOrTimeType {
  private object itemField;

  /// <remarks/>
  [XmlElement("date", typeof(date))]
  [XmlElement("time", typeof(time))]
  public object Item {
    get {
      return itemField;
    }
    set {
      itemField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class date {
  private string yearField;

  private string monthField;

  private string dayField;

  private string hourField;

  private string minuteField;

  private string secondField;

  /// <remarks/>
  [XmlAttribute(DataType = "positiveInteger")]
  public string year {
    get {
      return yearField;
    }
    set {
      yearField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute(DataType = "positiveInteger")]
  public string month {
    get {
      return monthField;
    }
    set {
      monthField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute(DataType = "positiveInteger")]
  public string day {
    get {
      return dayField;
    }
    set {
      dayField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute(DataType = "nonNegativeInteger")]
  public string hour {
    get {
      return hourField;
    }
    set {
      hourField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute(DataType = "nonNegativeInteger")]
  public string minute {
    get {
      return minuteField;
    }
    set {
      minuteField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute(DataType = "nonNegativeInteger")]
  public string second {
    get {
      return secondField;
    }
    set {
      secondField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class time {
  private string hourField;

  private string minuteField;

  private string secondField;

  /// <remarks/>
  [XmlAttribute(DataType = "nonNegativeInteger")]
  public string hour {
    get {
      return hourField;
    }
    set {
      hourField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute(DataType = "nonNegativeInteger")]
  public string minute {
    get {
      return minuteField;
    }
    set {
      minuteField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute(DataType = "nonNegativeInteger")]
  public string second {
    get {
      return secondField;
    }
    set {
      secondField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
public class clashselectionType {
  private clashselectionTypeClashselection clashselectionField;

  /// <remarks/>
  [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
  public clashselectionTypeClashselection clashselection {
    get {
      return clashselectionField;
    }
    set {
      clashselectionField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
public class clashselectionTypeClashselection {
  private string locatorField;

  private string selfintersectField;

  private string primtypesField;

  /// <remarks/>
  public string locator {
    get {
      return locatorField;
    }
    set {
      locatorField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute(DataType = "integer")]
  public string selfintersect {
    get {
      return selfintersectField;
    }
    set {
      selfintersectField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute(DataType = "integer")]
  public string primtypes {
    get {
      return primtypesField;
    }
    set {
      primtypesField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
public class dataType {
  private data dataField;

  /// <remarks/>
  public data data {
    get {
      return dataField;
    }
    set {
      dataField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class data {
  private name nameField;

  private string[] textField;

  private datatypeType typeField;

  private bool typeFieldSpecified;

  /// <remarks/>
  public name name {
    get {
      return nameField;
    }
    set {
      nameField = value;
    }
  }

  /// <remarks/>
  [XmlText()]
  public string[] Text {
    get {
      return textField;
    }
    set {
      textField = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public datatypeType type {
    get {
      return typeField;
    }
    set {
      typeField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool typeSpecified {
    get {
      return typeFieldSpecified;
    }
    set {
      typeFieldSpecified = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class name {
  private string internalField;

  private string valueField;

  /// <remarks/>
  [XmlAttribute()]
  public string @internal {
    get {
      return internalField;
    }
    set {
      internalField = value;
    }
  }

  /// <remarks/>
  [XmlText()]
  public string Value {
    get {
      return valueField;
    }
    set {
      valueField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
public class nameType {
  private name nameField;

  /// <remarks/>
  public name name {
    get {
      return nameField;
    }
    set {
      nameField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
public class position2fType {
  private pos2f pos2fField;

  /// <remarks/>
  public pos2f pos2f {
    get {
      return pos2fField;
    }
    set {
      pos2fField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class pos2f {
  private float xField;

  private bool xFieldSpecified;

  private float yField;

  private bool yFieldSpecified;

  /// <remarks/>
  [XmlAttribute()]
  public float x {
    get {
      return xField;
    }
    set {
      xField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool xSpecified {
    get {
      return xFieldSpecified;
    }
    set {
      xFieldSpecified = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public float y {
    get {
      return yField;
    }
    set {
      yField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool ySpecified {
    get {
      return yFieldSpecified;
    }
    set {
      yFieldSpecified = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
public class colourType {
  private float redField;

  private bool redFieldSpecified;

  private float greenField;

  private bool greenFieldSpecified;

  private float blueField;

  private bool blueFieldSpecified;

  /// <remarks/>
  [XmlAttribute()]
  public float red {
    get {
      return redField;
    }
    set {
      redField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool redSpecified {
    get {
      return redFieldSpecified;
    }
    set {
      redFieldSpecified = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public float green {
    get {
      return greenField;
    }
    set {
      greenField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool greenSpecified {
    get {
      return greenFieldSpecified;
    }
    set {
      greenFieldSpecified = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public float blue {
    get {
      return blueField;
    }
    set {
      blueField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool blueSpecified {
    get {
      return blueFieldSpecified;
    }
    set {
      blueFieldSpecified = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
public class rotation3fType {
  private rotation rotationField;

  /// <remarks/>
  public rotation rotation {
    get {
      return rotationField;
    }
    set {
      rotationField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class rotation {
  private rotationQuaternion quaternionField;

  /// <remarks/>
  [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
  public rotationQuaternion quaternion {
    get {
      return quaternionField;
    }
    set {
      quaternionField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
public class rotationQuaternion {
  private float aField;

  private bool aFieldSpecified;

  private float bField;

  private bool bFieldSpecified;

  private float cField;

  private bool cFieldSpecified;

  private float dField;

  private bool dFieldSpecified;

  /// <remarks/>
  [XmlAttribute()]
  public float a {
    get {
      return aField;
    }
    set {
      aField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool aSpecified {
    get {
      return aFieldSpecified;
    }
    set {
      aFieldSpecified = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public float b {
    get {
      return bField;
    }
    set {
      bField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool bSpecified {
    get {
      return bFieldSpecified;
    }
    set {
      bFieldSpecified = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public float c {
    get {
      return cField;
    }
    set {
      cField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool cSpecified {
    get {
      return cFieldSpecified;
    }
    set {
      cFieldSpecified = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public float d {
    get {
      return dField;
    }
    set {
      dField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool dSpecified {
    get {
      return dFieldSpecified;
    }
    set {
      dFieldSpecified = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
public class box3fType {
  private box3f box3fField;

  /// <remarks/>
  public box3f box3f {
    get {
      return box3fField;
    }
    set {
      box3fField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class box3f {
  private position3fType minField;

  private position3fType maxField;

  /// <remarks/>
  [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
  public position3fType min {
    get {
      return minField;
    }
    set {
      minField = value;
    }
  }

  /// <remarks/>
  [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
  public position3fType max {
    get {
      return maxField;
    }
    set {
      maxField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
public class position3fType {
  private pos3f pos3fField;

  /// <remarks/>
  public pos3f pos3f {
    get {
      return pos3fField;
    }
    set {
      pos3fField = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class pos3f {
  private float xField;

  private bool xFieldSpecified;

  private float yField;

  private bool yFieldSpecified;

  private float zField;

  private bool zFieldSpecified;

  /// <remarks/>
  [XmlAttribute()]
  public float x {
    get {
      return xField;
    }
    set {
      xField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool xSpecified {
    get {
      return xFieldSpecified;
    }
    set {
      xFieldSpecified = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public float y {
    get {
      return yField;
    }
    set {
      yField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool ySpecified {
    get {
      return yFieldSpecified;
    }
    set {
      yFieldSpecified = value;
    }
  }

  /// <remarks/>
  [XmlAttribute()]
  public float z {
    get {
      return zField;
    }
    set {
      zField = value;
    }
  }

  /// <remarks/>
  [XmlIgnore()]
  public bool zSpecified {
    get {
      return zFieldSpecified;
    }
    set {
      zFieldSpecified = value;
    }
  }
}

/// <remarks/>
[Serializable()]
[DesignerCategory("code")]
[GeneratedCode("xsd", "4.6.81.0")]
[DebuggerStepThrough()]
public class vector3fType {
  private vec3f vec3fField;

  /// <remarks/>
  public vec3f vec3f {
    get {
      return vec3fField;
    }
    set {
      vec3fField = value;
    }
  }
}
