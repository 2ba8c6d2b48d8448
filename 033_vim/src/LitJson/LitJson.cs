/*
 * Declares the parser context states, the export and import delegate types, a JsonData factory
 * delegate, and a struct that holds reflection details for one member.
 */
#pragma warning disable 1591

namespace LitJson
{
	enum Condition
    {
		InArray,
		InObject,
		NotAProperty,
		Property,
		Value
	}

	public delegate void ExporterFunc<T>(T obj, JsonWriter writer);
	delegate void ExporterFunc(object obj, JsonWriter writer);

	public delegate TValue ImporterFunc<TJson, TValue>(TJson input);
	delegate object ImporterFunc(object input);

	public delegate JsonData WrapperFactory();

	struct PropertyMetadata
	{
		public System.Reflection.MemberInfo Info;
		public bool IsField;
		public System.Type Type;
		public System.Type SerializerId;
	}
}
