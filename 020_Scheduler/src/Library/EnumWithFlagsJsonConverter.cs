/*
 * Serializes [Flags] enums as JSON arrays of names. The factory claims only enum types marked with
 * FlagsAttribute and builds one generic converter per type, passing on the camel-case setting.
 * Each converter fills its name maps once in its constructor. Read ORs the array entries together,
 * and Write emits one name per set flag.
 */
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Scheduler.Library;

public class EnumWithFlagsJsonConverterFactory : JsonConverterFactory
{
	readonly bool _camelCase;
	
	public EnumWithFlagsJsonConverterFactory(bool camelCase)
	{
		_camelCase = camelCase;
	}
	public override bool CanConvert(Type typeToConvert)
	{
		return typeToConvert.IsEnum && typeToConvert.IsDefined(typeof(FlagsAttribute), false);
	}

	public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
	{
		// Reflection is needed because the enum type is known only at run time.
		return (JsonConverter)Activator.CreateInstance(
			typeof(EnumWithFlagsJsonConverter<>).MakeGenericType(typeToConvert), new object[] { _camelCase })!; // net48 has CreateInstance(Type, bool nonPublic)
	}
}

public class
	EnumWithFlagsJsonConverter<TEnum> : JsonConverter<TEnum>
	where TEnum : struct, Enum
{
	private readonly bool                   _camelCase;
	private readonly Dictionary<TEnum, string> _enumToString = new();
	private readonly Dictionary<string, TEnum> _stringToEnum = new();

	public EnumWithFlagsJsonConverter(bool camelCase)
	{
		_camelCase = camelCase;
		var enumType = typeof(TEnum);

		// The declared name and its lower-first form both map to the value for reading. An
		// EnumMember value, when present, also maps and becomes the written name in lower-first
		// form. TryAdd keeps the first mapping, so aliases that share a value or a name do not
		// throw. Example: Monday without EnumMember writes "monday" and reads either "Monday" or
		// "monday".
		foreach (var enumValue in Enum.GetValues<TEnum>())
		{
			// Enum.GetName: Mono's ToString on a [Flags] value lists zero aliases too ("None, Sunday")
			var enumMember = enumType.GetMember(Enum.GetName(enumType, enumValue))
				[0]
				.GetCustomAttributes(typeof(EnumMemberAttribute), false)
				.Cast<EnumMemberAttribute>()
				.FirstOrDefault(); 
			var stringValue = Enum.GetName(enumType, enumValue);
			var lowerFirstStringValue = stringValue.ToLowerFirstLetter();
			
			_stringToEnum.TryAdd(stringValue, enumValue);
			_stringToEnum.TryAdd(lowerFirstStringValue, enumValue); //NOTE: If duplicates print first one 
			
			if (enumMember?.Value is not null)
			{
				var enumMemberValue = enumMember.Value;
				var lowerFirstEnumMemberValue = enumMemberValue.ToLowerFirstLetter();
				
				_enumToString.TryAdd(enumValue, lowerFirstEnumMemberValue); 
				_stringToEnum.TryAdd(enumMemberValue, enumValue);
				_stringToEnum.TryAdd(lowerFirstEnumMemberValue, enumValue);
			}
			else
				_enumToString.TryAdd(enumValue, lowerFirstStringValue);
		}
	}
	
	public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
	{
		switch (reader.TokenType)
		{
			case JsonTokenType.StartArray:
				var result = default(TEnum);
				// Unknown strings are skipped, so ["monday","friday","x"] reads as Monday |
				// Friday; an empty array gives the zero value.
				while (reader.Read())
				{
					if (reader.TokenType == JsonTokenType.EndArray)
						break;

					var text = reader.GetString();
					if (_stringToEnum.TryGetValue(text!, out var enumValue))
						result = Or(result, enumValue);
				}
				return result;
			case JsonTokenType.Null:
				// A JSON null gives the zero value; any token other than an array or null throws.
				return default;
			case JsonTokenType.None:
			case JsonTokenType.StartObject:
			case JsonTokenType.EndArray:
			case JsonTokenType.EndObject:
			case JsonTokenType.PropertyName:
			case JsonTokenType.Comment:
			case JsonTokenType.String:
			case JsonTokenType.Number:
			case JsonTokenType.True:
			case JsonTokenType.False:
			default:
				throw new JsonException();
		}
	}

	public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
	{
		var parsedEnum = Enum.GetValues<TEnum>();
		
		writer.WriteStartArray();
		
		foreach (var item in parsedEnum)
		{
			// HasFlag is true for the zero member on any value, so that member is written only
			// when the value itself is zero. A defined combination whose bits are all set is
			// written alongside its parts, and bits with no defined member are dropped.
			if (value.HasFlag(item))
			{
				if (item.Equals(default(TEnum)) && value.Equals(item) == false)
					continue;
				// Every defined value got an entry in the constructor, so this lookup finds it.
				writer.WriteStringValue(_enumToString[item]);
			}
		}
		
		writer.WriteEndArray();
	}
	
	static TEnum Or(TEnum a, TEnum b)
	{
		// ulong goes through ToUInt64 because ToInt64 overflows above long.MaxValue; every other
		// underlying type fits in a long.
		if (Enum.GetUnderlyingType(a.GetType()) == typeof(ulong))
			return (TEnum)Enum.ToObject(a.GetType(), Convert.ToUInt64(a) | Convert.ToUInt64(b));
		return (TEnum) Enum.ToObject(a.GetType(), Convert.ToInt64(a) | Convert.ToInt64(b));
	}
}
