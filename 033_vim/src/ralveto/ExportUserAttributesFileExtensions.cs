/*
 * Converts user attribute definitions and values between the import-side types (UserAttrib, Value,
 * AttribValue) and their DTO forms. ToUserAttrib and ToValue read DTOs back, and ToValue picks one
 * payload slot by the value type code. GetAttributesDto and GetValuesCollectionDTO start from a
 * map of evvirel id to attribute values. The first yields each distinct attribute once, and the
 * second yields the values grouped under their evvirel id. The private ToAttribDto and
 * GetValuesDto do the per-item copying for those two.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ralveto.Project.Props5;
using ralveto.db;
using vim;

namespace ralveto
{
    /// <summary>
    /// Extensions methods for dtoUserAttribsWrapper, helps to transform all user attribute information from dtoUserAttribsWrapper file,
    /// to structures that is used during the import process.
    /// </summary>
    public static class ExportUserAttributesFileExtensions
    {
        /// <summary>
        /// Extracts <see cref="AttribDTO" /> in converts it to <see cref="UserAttrib" />
        /// </summary>
        /// <param name="attribDto">
        /// <see cref="AttribDTO" /> structure that contains information about user attribute.
        /// </param>
        /// <returns>Instance of <see cref="UserAttrib" /></returns>
        public static UserAttrib ToUserAttrib(this AttribDTO attribDto)
            => new UserAttrib
            {
                id = attribDto.Id,
                category_display_name = attribDto.CategoryDisplayName,
                category_name = attribDto.CategoryName,
                display_name = attribDto.DisplayName,
                name = attribDto.Name,
                value_type = attribDto.ValueType
            };

        /// <summary>
        /// Converts <see cref="ValueDTO" /> into <see cref="Value" />
        /// </summary>
        /// <param name="valueDto">
        /// <see cref="ValueDTO" /> structure that contains information about user attribute value.
        /// </param>
        /// <returns>Instance of <see cref="Value" /></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public static Value ToValue(this ValueDTO valueDto)
        {
            // The DTO keeps the type as a plain int. Any int that is not a declared ValueType
            // member falls to the default branch and throws.
            var valueType = (AttribBase.ValueType)valueDto.Type;

            // Only the payload slot that matches the type is read. For example, a Double-typed DTO
            // yields new Value(Double, valueDto.Double) whatever String, Long or Blob hold.
            switch (valueType)
            {
                case AttribBase.ValueType.IdentifierString:
                case AttribBase.ValueType.DisplayString:
                    return new Value(valueType, valueDto.String);
                // Integers, booleans, timestamps, points and references all travel in the 64-bit
                // Long slot.
                case AttribBase.ValueType.Int64:
                case AttribBase.ValueType.Bool:
                case AttribBase.ValueType.DateTime:
                case AttribBase.ValueType.Point2D:
                case AttribBase.ValueType.Point3D:
                case AttribBase.ValueType.ReferenceId:
                case AttribBase.ValueType.SceneNode:
                    return new Value(valueType, valueDto.Long);
                case AttribBase.ValueType.Double:
                case AttribBase.ValueType.DoubleLength:
                case AttribBase.ValueType.DoubleAngle:
                case AttribBase.ValueType.DoubleArea:
                case AttribBase.ValueType.DoubleVolume:
                    return new Value(valueType, valueDto.Double);
                case AttribBase.ValueType.Binary:
                    return new Value(valueType, valueDto.Blob);
                // A None type yields null rather than a Value, so callers must handle a null
                // result.
                case AttribBase.ValueType.None:
                    return null;
                default:
                    throw new ArgumentOutOfRangeException(nameof(valueType), valueType,
                                                          "Unsupported format for attribute value");
            }
        }

        public static IEnumerable<AttribDTO> GetAttributesDto(this Dictionary<long, ICollection<AttribValue>> evvirelIdAttribValues)
        {
            // Flattens every value list and casts each attribute to UserAttrib, so an attribute of
            // another type throws InvalidCastException during enumeration. It then groups by id,
            // so an attribute shared by many evvirel ids is exported once.
            var attribGroups = evvirelIdAttribValues.Values
                                                    .SelectMany(a => a)
                                                    .Select(a => a.Attrib)
                                                    .Cast<UserAttrib>()
                                                    .GroupBy(a => a.id);
            foreach (var attribGroup in attribGroups)
            {
                // The first instance in each group stands for the whole group, and groups come out
                // in the order their id first appears. Nothing runs until the result is
                // enumerated.
                yield return attribGroup.First().ToAttribDto();
            }
        }

        public static IEnumerable<EvvirelIdValuesCollectionDTO> GetValuesCollectionDTO(this Dictionary<long, ICollection<AttribValue>> evvirelIdAttribValues)
        {
            // Produces one DTO per dictionary entry. The outer sequence is lazy, but each entry's
            // values are materialised with ToList when its DTO is built.
            return evvirelIdAttribValues.Select(evvirelIdAttribValue => new EvvirelIdValuesCollectionDTO
            {
                EvvirelId = evvirelIdAttribValue.Key,
                Values = evvirelIdAttribValue.Value.GetValuesDto().ToList()
            });
        }

        private static AttribDTO ToAttribDto(this UserAttrib userAttrib)
            => new AttribDTO
            {
                Id = userAttrib.id,
                CategoryName = userAttrib.category_name,
                CategoryDisplayName = userAttrib.category_display_name,
                Name = userAttrib.name,
                DisplayName = userAttrib.display_name,
                ValueType = userAttrib.value_type,
            };

        private static IEnumerable<ValueDTO> GetValuesDto(this ICollection<AttribValue> attribValues)
        {
            foreach (var attribValue in attribValues)
            {
                // As in GetAttributesDto, each attribute must be a UserAttrib to supply its id.
                var attrib = (UserAttrib)attribValue.Attrib;
                var value = attribValue.Value;
                // All four payload slots are copied regardless of the type, and ToValue later
                // reads back only the slot that matches Type.
                yield return new ValueDTO
                {
                    AttribId = attrib.id,
                    Type = (int)value.Type,
                    String = value.String,
                    Long = value.Long,
                    Double = value.Double,
                    Blob = value.Blob
                };
            }
        }
    }
}
