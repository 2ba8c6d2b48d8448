namespace bcf21
{
	[System.SerializableAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.0.30319.33440")]
	public enum BitmapFormat
	{
		
		/// <remarks/>
		PNG,
		
		/// <remarks/>
		JPG,
	}
}

namespace bcf30
{
	/// <remarks/>
	[System.SerializableAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	public enum BitmapFormat
	{
		
		/// <remarks/>
		png,
		
		/// <remarks/>
		jpg,
	}
	
	/// <remarks/>
	[System.SerializableAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema=false)]
	public enum ItemChoiceType
	{
		
		/// <remarks/>
		DocumentGuid,
		
		/// <remarks/>
		Url,
	}
}
