using ralveto.db;
using System.Collections.Generic;

namespace vimexp {
	/// <summary>
	/// Класс необходим для поиска свойств с одинаковыми именами, значениями и группами. Группа формируется из DisplayName category объекта.
	/// </summary>
	[System.Obsolete("Old way of properties uniqueness checking. Used as baseline for benchmarking")]
	public class DuplicatePropertiesCheckerString {
		private readonly HashSet<string> _Set = new HashSet<string>();
		/// <summary>
		/// Добавляет свойство, если его с таким именем+значение+группа в базе нету
		/// </summary>
		public bool Check(AttribBase attrib, string propValue) {
			return Check(attrib.display_name, propValue, attrib.category_display_name);
		}

		public bool Check(string propName, string propValue, string propGroup) {
			return _Set.Add(propName + propValue + propGroup);  //_set.Add возвращает, было ли успешно добавление в список (что равнозначно отсутствию аналогичного значения в нем)
		}
	}

	/// <summary>
	/// Класс необходим для поиска свойств с одинаковыми именами, значениями и группами. Группа формируется из DisplayName category объекта.
	/// </summary>
	public class DuplicatePropertiesChecker {
		/// <summary>
		/// Values are compared by their ToString text. For example, the int 5 and the string "5"
		/// with the same name and group count as duplicates.
		/// </summary>
		private readonly HashSet<AttributeValue> _set = new HashSet<AttributeValue>();
		/// <summary>
		/// Добавляет свойство, если его с таким именем+значение+группа в базе нету
		/// </summary>
		public bool Check(AttribBase attrib, object propValue) {
			return Check(attrib.display_name, propValue, attrib.category_display_name);
		}
		public bool Check(string propName, object propValue, string propGroup) {
			var attVal = new AttributeValue(propName, propGroup, propValue?.ToString() ?? string.Empty);
			return _set.Add(attVal);  //_set.Add возвращает, было ли успешно добавление в список (что равнозначно отсутствию аналогичного значения в нем)
		}
	}

	/// <summary>
	/// Key for the duplicate set. All three parts are compared ordinally, so case matters. The hash
	/// is computed once, in the constructor.
	/// </summary>
	internal class AttributeValue {
		private readonly string PropertyName;
		private readonly string PropertyGroup;
		private readonly string PropertyValue;
		private readonly int _Hash;
		public AttributeValue(string propertyName, string propertyGroup, string propertyValue) {
			PropertyName = propertyName;
			PropertyGroup = propertyGroup;
			PropertyValue = propertyValue;
			// A null name or group throws NullReferenceException here. The value is never null,
			// since the checker passes string.Empty in its place.
			_Hash = propertyName.GetHashCode() ^ propertyGroup.GetHashCode() ^ propertyValue.GetHashCode();
		}
		public override int GetHashCode() => _Hash;
		public override bool Equals(object obj) {
			var av = obj as AttributeValue;
			if (av == null)
				return false;
			return string.Equals(PropertyName, av.PropertyName, System.StringComparison.Ordinal)
				&& string.Equals(PropertyValue, av.PropertyValue, System.StringComparison.Ordinal)
				&& string.Equals(PropertyGroup, av.PropertyGroup, System.StringComparison.Ordinal);
		}

		public override string ToString() => $"{PropertyGroup} > {PropertyName} : {PropertyValue}";
	}
}
