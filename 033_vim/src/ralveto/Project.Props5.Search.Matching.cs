/*
 * Evaluates search conditions into per-entity bit sets (ArrayStates) and builds the infix token
 * stream that describes a whole search expression. Property tests become SQL over
 * entity-attribute-value tables, handed to executeCustom one attribute at a time; selection,
 * current and section-box conditions set bits directly, from the connection, or through a
 * delegate. Property results are then intersected with dbc.IsVisibleStates. The Append methods
 * walk condition trees, sets and smart selections, pushing bracketed Operand and Operation tokens
 * into infixStream, loading referenced sets asynchronously and using context.setLoaded to reject
 * reference loops. String matching depends on the static transliterator set by
 * InitIcuTransliterator, and fillCachedValue prepares normalised values and user-attribute lookups
 * on a condition.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using SQLite;
using ralveto.db;

namespace ralveto
{
	public partial class Project
	{
		public partial class Props5
		{
			public partial class Search
			{


                /// <summary>
                /// Adds the entities whose stored value equals (or, with not set, differs from) the
                /// condition's value, issuing one query per attribute through executeCustom. The
                /// test fragment keeps a ? for the compared value, which is not bound here;
                /// condition is passed along with it. Attributes whose value type has no case in
                /// the switch (any type other than numeric, bool, date or string) are skipped
                /// silently.
                /// </summary>
                void doEquals(ArrayStates states, DBConnection dbc, List<Attrib> attribs, PropertyCondition condition, bool not = false)
                {
                    foreach (Attrib attrib in attribs)
                    {
                        // An interrupt request stops the loop between attributes; whatever earlier
                        // queries already put into states is kept.
                        if (dbc.IsRequestInterrupt) break;
                        // Raw value_type integers that are not defined members of ValueType are
                        // skipped rather than cast into an unknown case.
                        if (Enum.IsDefined(typeof(AttribBase.ValueType), attrib.value_type))
                        {
                            AttribBase.ValueType value_type = (AttribBase.ValueType)attrib.value_type;
                            switch (value_type)
                            {
                                case AttribBase.ValueType.Int64:
                                case AttribBase.ValueType.Bool:
                                case AttribBase.ValueType.DateTime:
                                    {
                                        bool is_common = true;
                                        // is_common tells which query shape to use. When it is
                                        // true the query below has no attrib_id filter, so every
                                        // row of the returned table is a candidate. When it is
                                        // false the table is shared and attrib.id is passed as the
                                        // extra parameter for the attrib_id placeholder.
                                        string table = dbc.entityAttribValueTableName(attrib, out is_common);
                                        // Int64, Bool and DateTime values are compared directly
                                        // against value_id. For these types value_id itself holds
                                        // the value, not a key into another table.
                                        string test = not ? "eav.value_id != ?" : "eav.value_id == ?";
                                        if (is_common)
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {table} eav WHERE", //FROM ElementToAttributeValue eav WHERE eav.attrib_id == 123 AND eav.value_id == 1
                                                test);
                                        else
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {table} eav WHERE eav.attrib_id == ? AND", //FROM ElementToAttributeValue eav WHERE eav.attrib_id == 123 AND eav.value_id == 1
                                                test, attrib.id);
                                    }
                                    break;
                                case AttribBase.ValueType.Double:
                                case AttribBase.ValueType.DoubleLength:
                                case AttribBase.ValueType.DoubleAngle:
                                case AttribBase.ValueType.DoubleArea:
                                case AttribBase.ValueType.DoubleVolume:
                                    {
                                        bool is_common = true;
                                        string table = dbc.entityAttribValueTableName(attrib, out is_common);
                                        // Doubles are matched within a fixed absolute band of
                                        // about 2.2e-16 on each side of LasD(value_id), not with
                                        // ==. For example, a stored 1.0 accepts a search value
                                        // from 1.0 - 2.2e-16 to 1.0 + 2.2e-16. Because the band is
                                        // absolute, for stored values well above 1 it is narrower
                                        // than the gap between neighbouring doubles and the test
                                        // acts as an exact match.
                                        string test = not 
                                            ? "? NOT BETWEEN LasD(eav.value_id) - 0.000000000000000222044604925032" +
                                                " AND LasD(eav.value_id) + 0.000000000000000222044604925032"
                                            : "? BETWEEN LasD(eav.value_id) - 0.000000000000000222044604925032" +
                                                " AND LasD(eav.value_id) + 0.000000000000000222044604925032";
                                        if (is_common)
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {table} eav WHERE", //FROM ElementToAttributeValue eav WHERE eav.attrib_id == 123 AND eav.value_id == 1
                                                test);
                                        else
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {table} eav WHERE eav.attrib_id == ? AND", //FROM ElementToAttributeValue eav WHERE eav.attrib_id == 123 AND eav.value_id == 1
                                                test, attrib.id);
                                    }
                                    break;
                                case AttribBase.ValueType.IdentifierString:
                                case AttribBase.ValueType.DisplayString:
                                    {
                                        bool is_common = true;
                                        string base_table = null;
                                        // String attributes keep only an id in the entity table.
                                        // This overload also returns the table holding the text,
                                        // which is joined on v.id == eav.value_id so the SQL
                                        // function can see v.value.
                                        string value_table = dbc.entityAttribValueTableName(attrib, out is_common, out base_table);
                                        // The SQL function name is chosen from the condition's
                                        // string flags by sqlFuncEqName. A result of 1 means the
                                        // strings match, so not simply negates that test.
                                        string test = not
                                            ? sqlFuncEqName(condition.Flags) + "(v.value, ?) != 1"
                                            : sqlFuncEqName(condition.Flags) + "(v.value, ?) == 1";
                                        if (is_common)
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {value_table} eav INNER JOIN {base_table} v ON v.id == eav.value_id WHERE", //FROM ElementToAttributeValue eav INNER ON StringValue v WHERE eav.attrib_id == 123 AND eav.value_id == 1 AND StringValue.value == 'bbb'
                                                test);
                                        else
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {value_table} eav INNER JOIN {base_table} v ON v.id == eav.value_id WHERE eav.attrib_id == ? AND", //FROM ElementToAttributeValue eav INNER ON StringValue v WHERE eav.attrib_id == 123 AND eav.value_id == 1 AND StringValue.value == 'bbb'
                                                test, attrib.id);
                                    }
                                    break;
                            }
                        }
                    }
                }

                /// <summary>
                /// Adds entities whose value stands in the ordering relation given by
                /// condition.Test to the condition's value. Only Int64, DateTime and the double
                /// kinds are handled; bool and string attributes produce nothing here.
                /// </summary>
                void doCompare(ArrayStates states, DBConnection dbc, List<Attrib> attribs, PropertyCondition condition)
                {
                    string cmp_test = "";
                    switch (condition.Test)
                    {
                        case PropertyCondition.TestEnum.greater_equal:
                            cmp_test = ">=";
                            break;
                        case PropertyCondition.TestEnum.greater_than:
                            cmp_test = ">";
                            break;
                        case PropertyCondition.TestEnum.less_equal:
                            cmp_test = "<=";
                            break;
                        case PropertyCondition.TestEnum.less_than:
                            cmp_test = "<";
                            break;
                        // Any test other than the four orderings leaves states untouched.
                        // Returning before the loop means no query is issued.
                        default: 
                            return;
                    }
                    foreach (Attrib attrib in attribs)
                    {
                        if (dbc.IsRequestInterrupt) break;
                        if (Enum.IsDefined(typeof(AttribBase.ValueType), attrib.value_type))
                        {
                            AttribBase.ValueType value_type = (AttribBase.ValueType)attrib.value_type;
                            switch (value_type)
                            {
                                case AttribBase.ValueType.Int64:
                                case AttribBase.ValueType.DateTime:
                                    {
                                        bool is_common = true;
                                        string table = dbc.entityAttribValueTableName(attrib, out is_common);
                                        string cmp_test_string = $"eav.value_id {cmp_test} ?";
                                        if (is_common)
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {table} eav WHERE", //FROM ElementToAttributeValue eav WHERE eav.attrib_id == 123 AND eav.value_id == 1
                                                cmp_test_string);
                                        else
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {table} eav WHERE eav.attrib_id == ? AND", //FROM ElementToAttributeValue eav WHERE eav.attrib_id == 123 AND eav.value_id == 1
                                                cmp_test_string, attrib.id);
                                    }
                                    break;
                                case AttribBase.ValueType.Double:
                                case AttribBase.ValueType.DoubleLength:
                                case AttribBase.ValueType.DoubleAngle:
                                case AttribBase.ValueType.DoubleArea:
                                case AttribBase.ValueType.DoubleVolume:
                                    {
                                        bool is_common = true;
                                        string table = dbc.entityAttribValueTableName(attrib, out is_common);
                                        // Doubles are compared after passing value_id through
                                        // LasD, while Int64 and DateTime above compare value_id
                                        // itself.
                                        string cmp_test_string = $"LasD(eav.value_id) {cmp_test} ?";
                                        if (is_common)
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {table} eav WHERE", //FROM ElementToAttributeValue eav WHERE eav.attrib_id == 123 AND eav.value_id == 1
                                                cmp_test_string);
                                        else
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {table} eav WHERE eav.attrib_id == ? AND", //FROM ElementToAttributeValue eav WHERE eav.attrib_id == 123 AND eav.value_id == 1
                                                cmp_test_string, attrib.id);
                                    }
                                    break;
                            }
                        }
                    }
                }

                /// <summary>
                /// Builds the SQL function name for substring tests by adding one letter per
                /// string-matching flag, always in the order C, D, W. For example,
                /// IgnoreStringValueCase plus IgnoreStringValueCharacterWidths gives "ContainsCW",
                /// and no flags gives "Contains". The same letters name the transliterator methods
                /// used by IcuTransliterator.
                /// </summary>
                string sqlFuncContainsName(PropertyCondition.FlagsEnum flags)
                {
                    System.Text.StringBuilder name = new System.Text.StringBuilder();
                    name.Append("Contains");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCase) != 0) name.Append("C");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics) != 0) name.Append("D");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0) name.Append("W");
                    return name.ToString();
                }

                /// <summary>
                /// Adds entities whose string value contains the condition's value, as decided by
                /// the flag-specific Contains function. Only IdentifierString and DisplayString
                /// attributes take part; every other type is skipped.
                /// </summary>
                void doContains(ArrayStates states, DBConnection dbc, List<Attrib> attribs, PropertyCondition condition)
                {
                    foreach (Attrib attrib in attribs)
                    {
                        if (dbc.IsRequestInterrupt) break;
                        if (Enum.IsDefined(typeof(AttribBase.ValueType), attrib.value_type))
                        {
                            AttribBase.ValueType value_type = (AttribBase.ValueType)attrib.value_type;
                            switch (value_type)
                            {
                                case AttribBase.ValueType.IdentifierString:
                                case AttribBase.ValueType.DisplayString:
                                    {
                                        bool is_common = true;
                                        string base_table = null;
                                        string value_table = dbc.entityAttribValueTableName(attrib, out is_common, out base_table);
                                        string test = sqlFuncContainsName(condition.Flags) + "(v.value, ?) == 1";
                                        if (is_common)
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {value_table} eav INNER JOIN {base_table} v ON v.id == eav.value_id WHERE", //FROM ElementToAttributeValue eav INNER ON StringValue v WHERE eav.attrib_id == 123 AND eav.value_id == 1 AND StringValue.value == 'bbb'
                                                test);
                                        else
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {value_table} eav INNER JOIN {base_table} v ON v.id == eav.value_id WHERE eav.attrib_id == ? AND", //FROM ElementToAttributeValue eav INNER ON StringValue v WHERE eav.attrib_id == 123 AND eav.value_id == 1 AND StringValue.value == 'bbb'
                                                test, attrib.id);
                                    }

                                    break;
                            }
                        }
                    }
                }

                /// <summary>
                /// Same lettering scheme as sqlFuncContainsName, with a "Wildcard" prefix. For
                /// example, IgnoreStringValueDiacritics alone gives "WildcardD".
                /// </summary>
                string sqlFuncWildcardName(PropertyCondition.FlagsEnum flags)
                {
                    System.Text.StringBuilder name = new System.Text.StringBuilder();
                    name.Append("Wildcard");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCase) != 0) name.Append("C");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics) != 0) name.Append("D");
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0) name.Append("W");
                    return name.ToString();
                }

                /// <summary>
                /// Adds entities whose string value matches the condition's pattern under the
                /// flag-specific Wildcard function. Only the two string value types take part; the
                /// query shapes match doContains.
                /// </summary>
                void doWildcard(ArrayStates states, DBConnection dbc, List<Attrib> attribs, PropertyCondition condition)
                {
                    foreach (Attrib attrib in attribs)
                    {
                        if (dbc.IsRequestInterrupt) break;
                        if (Enum.IsDefined(typeof(AttribBase.ValueType), attrib.value_type))
                        {
                            AttribBase.ValueType value_type = (AttribBase.ValueType)attrib.value_type;
                            switch (value_type)
                            {
                                case AttribBase.ValueType.IdentifierString:
                                case AttribBase.ValueType.DisplayString:
                                    {
                                        bool is_common = true;
                                        string base_table = null;
                                        string value_table = dbc.entityAttribValueTableName(attrib, out is_common, out base_table);
                                        string test = sqlFuncWildcardName(condition.Flags) + "(v.value, ?) == 1";
                                        if (is_common)
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {value_table} eav INNER JOIN {base_table} v ON v.id == eav.value_id WHERE", //FROM ElementToAttributeValue eav INNER ON StringValue v WHERE eav.attrib_id == 123 AND eav.value_id == 1 AND StringValue.value == 'bbb'
                                                test);
                                        else
                                            executeCustom(states, dbc, condition,
                                                $"SELECT eav.entity_id AS entity_id FROM {value_table} eav INNER JOIN {base_table} v ON v.id == eav.value_id WHERE eav.attrib_id == ? AND", //FROM ElementToAttributeValue eav INNER ON StringValue v WHERE eav.attrib_id == 123 AND eav.value_id == 1 AND StringValue.value == 'bbb'
                                                test, attrib.id);
                                    }

                                    break;
                            }
                        }
                    }
                }

                /// <summary>
                /// Public entry that makes sure the connection's first-object bit set exists, using
                /// the lazily built firstObjectCondition.
                /// </summary>
                public void MakeFirstObjectStates(DBConnection dbc)
                {
                    makeFirstObjectStates(dbc, firstObjectCondition);
                }
                void makeFirstObjectStates(DBConnection dbc, PropertyConditionFirstObject condition)
                {
                    // The result is computed once per connection and cached in
                    // dbc.firstObjectStates. A null field means it has not been built yet; later
                    // calls reuse the cache whatever condition they pass.
                    if (dbc.firstObjectStates == null)
                    {
                        // A fresh set sized to the pool's bit count is used, not one from the
                        // pool, because it is kept on the connection instead of being returned.
                        dbc.firstObjectStates = new ArrayStates(dbc.poolArrayStates.BitsCount);
                        doPropertyCondition(dbc.firstObjectStates, dbc, condition);
                        // The cached set is passed through MakePruneBelow after evaluation, so the
                        // cache holds the pruned form.
                        dbc.MakePruneBelow(dbc.firstObjectStates, false);
                    }
                }

                void doPropertyConditionFirstObject(ArrayStates states, DBConnection dbc, PropertyConditionFirstObject condition)
                {
                    makeFirstObjectStates(dbc, condition);
                    // OR merges the cached first-object entities into whatever states already
                    // holds, without touching the cache.
                    states.OR(dbc.firstObjectStates);
                }

                /// <summary>
                /// Evaluates one property condition into states inside dbc.try_transaction, so the
                /// attribute lookup and every query share a single transaction. User-defined
                /// attributes (condition.userAttribs, filled by fillCachedValue) are applied first
                /// when the connection has an evvirel id table. Attributes from the database are
                /// then resolved with getAttribs and dispatched by test kind. On the normal path,
                /// visibility is applied last.
                /// </summary>
                void doPropertyCondition(ArrayStates states, DBConnection dbc, PropertyCondition condition)
				{
					dbc.try_transaction(_sqlc =>
					{
						// The user-property path runs only when both the connection's evvirel id
						// table name is set and fillCachedValue has produced userAttribs.
						if (!string.IsNullOrEmpty(dbc.evvirelIdTableName) && condition.userAttribs != null)
						{
							if (condition.Property?.Internal?.Equals("evvirel_name") ?? false)
							{
								doUserPropertyCondition(states, dbc, condition, true);
								// The evvirel_name branch skips the database attribute lookup
								// entirely. Visibility must still be applied before returning
								// early.
								if (dbc.IsVisibleStates != null) states.AND(dbc.IsVisibleStates);
								return ResultInfo.Ok;
							}
							// For any other property, the user-attribute matches are added first
							// and database attributes are still searched after them.
							doUserPropertyCondition(states, dbc, condition, false);
						}

						// A condition with no Value looks up attributes with TypeEnum.None as the
						// value type.
						int value_type = (int)(condition.Value?.Type ?? PropertyCondition.DataType.TypeEnum.None);
						PropertyCondition.FlagsEnum flags = condition.Flags;
						// Presence tests (attrib and no_attrib) add both IgnoreProperty*Name flags
						// to the lookup, the same widening fillCachedValue applies to userAttribs.
						if (condition.Test == PropertyCondition.TestEnum.attrib ||
							condition.Test == PropertyCondition.TestEnum.no_attrib)
							flags |= PropertyCondition.FlagsEnum.IgnorePropertyUserName | PropertyCondition.FlagsEnum.IgnorePropertyInternalName;
						var attribs = getAttribs(dbc,
							condition.Category?.Value,
							condition.Category?.Internal,
							condition.Property?.Value,
							condition.Property?.Internal,
							(int)flags, true,
							value_type);
						// No matching database attribute: states keeps only what the user path put
						// in. The visibility mask is not applied on this path unless the no_attrib
						// case below runs.
						if (attribs == null)
						{
							if (!string.IsNullOrEmpty(dbc.evvirelIdTableName) && condition.userAttribs != null)
							{
								// For no_attrib, inversion turns "has the user attribute" into
								// "lacks it". The following AND then clears invisible entities
								// that inversion switched on.
								if (condition.Test == PropertyCondition.TestEnum.no_attrib)
								{
									states.Invert();
									if (dbc.IsVisibleStates != null) states.AND(dbc.IsVisibleStates);
								}
							}
							return ResultInfo.Ok;
						}

						ArrayStates tmp_states = null;
						switch (condition.Test)
						{
							case PropertyCondition.TestEnum.attrib:
							case PropertyCondition.TestEnum.prop:
								doAttrib(states, dbc, attribs);
								break;
							// doAttrib marks entities that have any of the attributes; Invert
							// flips that to entities having none. The visibility AND at the end
							// must come after this inversion, or hidden entities would be
							// reported.
							case PropertyCondition.TestEnum.no_attrib:
								doAttrib(states, dbc, attribs);
								states.Invert();
								break;
							// no_prop is only evaluated here when the user-property path is off.
							// Otherwise states keeps just what doUserPropertyCondition produced.
							case PropertyCondition.TestEnum.no_prop:
								if (string.IsNullOrEmpty(dbc.evvirelIdTableName) || condition.userAttribs == null)
								{ //не работает когда исключенное свойство участвует для объекта как категория.
									//например, приоритет есть для ренжирования
									PropertyCondition.FlagsEnum flags2 = condition.Flags | PropertyCondition.FlagsEnum.IgnorePropertyUserName | PropertyCondition.FlagsEnum.IgnorePropertyInternalName;
									// attribs2 is the broader lookup, with property names ignored
									// and any value type (0). It covers entities that carry the
									// category in any form.
									var attribs2 = getAttribs(dbc,
										condition.Category?.Value,
										condition.Category?.Internal,
										condition.Property?.Value,
										condition.Property?.Internal,
										(int)flags2, true, 0);
									if (attribs2 == null) return ResultInfo.Ok;
									doAttrib(states, dbc, attribs2);
									// tmp_states comes from the connection pool and is returned
									// right after the XOR, so the pool gets back every set it
									// lends here.
									tmp_states = dbc.poolArrayStates.Get();
									doAttrib(tmp_states, dbc, attribs);
									// XOR keeps entities found by exactly one of the two lookups.
									// For example, an entity with both the category and the
									// property is in both sets and is cleared, while one with the
									// category but not the property stays set.
									states.XOR(tmp_states);
									dbc.poolArrayStates.Put(tmp_states);
								}
								break;
							case PropertyCondition.TestEnum.equals:
								doEquals(states, dbc, attribs, condition, false);
								break;
							case PropertyCondition.TestEnum.not_equals:
								doEquals(states, dbc, attribs, condition, true);
								break;
							case PropertyCondition.TestEnum.less_than:
							case PropertyCondition.TestEnum.less_equal:
							case PropertyCondition.TestEnum.greater_equal:
							case PropertyCondition.TestEnum.greater_than:
								doCompare(states, dbc, attribs, condition);
								break;
							case PropertyCondition.TestEnum.contains:
								doContains(states, dbc, attribs, condition);
								break;
							case PropertyCondition.TestEnum.wildcard:
								doWildcard(states, dbc, attribs, condition);
								break;
							// never adds nothing, so states ends up as the user-path result masked
							// by visibility.
							case PropertyCondition.TestEnum.never:
								break;
						}
						// Restricts every test result to visible entities, when the connection has
						// a visibility mask.
						if (dbc.IsVisibleStates != null) states.AND(dbc.IsVisibleStates);

						return ResultInfo.Ok;
					}, false);
				}

                /// <summary>
                /// Sets the bit for each listed entity that belongs to the connection's current
                /// factory, indexed by its IdInFactory. Items from other factories are ignored, and
                /// a null Items list leaves states unchanged.
                /// </summary>
                void doSelectionCondition(ArrayStates states, DBConnection dbc, SelectionCondition condition)
                {
                    int current_factoryId = dbc.EntitiesFactoryId;
                    List<EntityID> entities = condition.Items;
                    if (entities == null) return;
                    foreach (var entity in entities)
                        if (entity.FactoryId == current_factoryId)
                        {
                            states.Set(entity.IdInFactory, true);
                        }
                }

                /// <summary>
                /// Adds the connection's currently selected entities to states.
                /// </summary>
                void doCurrentCondition(ArrayStates states, DBConnection dbc, CurrentCondition condition)
                {
                    states.OR(dbc.IsSelectedStates);
                }

                /// <summary>
                /// Section-box filtering is delegated to DoSectionBoxCondition. When no handler is
                /// attached, states stays as it was.
                /// </summary>
                void doSectionBoxtCondition(ArrayStates states, DBConnection dbc, SectionBoxCondition condition)
                {
                    DoSectionBoxCondition?.Invoke(states, dbc, condition);
                }

                /// <summary>
                /// Stores the transliterator used by IcuTransliterator for every Search instance.
                /// It must be set before any string condition with an Ignore* string flag reaches
                /// fillCachedValue.
                /// </summary>
                public static void InitIcuTransliterator(SQLite.IIcuTransliterator _icuTransliterator)
				{
					icuTransliterator = _icuTransliterator;
				}

				/// <summary>
				/// Normalises a string according to the three string flags, picking one of seven
				/// transliterator methods named by the letters C, D and W, in the same order as the
				/// SQL function names. For example, IgnoreStringValueCase with
				/// IgnoreStringValueCharacterWidths calls CW.
				/// </summary>
				static string IcuTransliterator(string from, PropertyCondition.FlagsEnum flags)
				{
                    if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCase) != 0)
					{
						if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics) != 0)
						{
							if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0)
							{
								return icuTransliterator.CDW(from);
							}
							else
							{
								return icuTransliterator.CD(from);
							}
						}
						else
						{
							if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0)
							{
								return icuTransliterator.CW(from);
							}
							else
							{
								return icuTransliterator.C(from);
							}
						}
					}
					else
					{
                        if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics) != 0)
						{
							if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0)
							{
								return icuTransliterator.DW(from);
							}
							else
							{
								return icuTransliterator.D(from);
							}
						}
						else
						{
							if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0)
							{
								return icuTransliterator.W(from);
							}
							else
							{
								// With no string flags the input is returned unchanged and
								// icuTransliterator is not touched, so this case works even before
								// InitIcuTransliterator.
								return from;
							}
						}
					}
				}


				/// <summary>
				/// Precomputes per-condition data used at evaluation time. String values are
				/// normalised into cachedValue, and userAttribs (plus userAttribsCategory for
				/// no_prop) are looked up from project.UserProps with the same flag and value-type
				/// rules doPropertyCondition uses for database attributes.
				/// </summary>
				static void fillCachedValue(Project project, PropertyCondition condition)
				{
					if (condition.Value?.Values != null)
					{
						if (condition.Value.Type == PropertyCondition.DataType.TypeEnum.DisplayString ||
							condition.Value.Type == PropertyCondition.DataType.TypeEnum.IdentifierString)
						{
							// cachedValue keeps the same count and order as Value.Values, so index
							// i in one matches index i in the other.
							condition.cachedValue = new System.Collections.Generic.List<string>(condition.Value.Values.Count);
							foreach (var value in condition.Value.Values)
							{
								string v = value.String;
								// Null or empty values become string.Empty without calling the
								// transliterator.
								if (!string.IsNullOrEmpty(v)) v = IcuTransliterator(v, condition.Flags);
								else v = string.Empty;
								condition.cachedValue.Add(v);
							}
						}
					}

					{
						// Like doPropertyCondition, presence tests widen the lookup by ignoring
						// the property's user and internal names.
						var flags = condition.Flags;
						if (condition.Test == PropertyCondition.TestEnum.attrib || condition.Test == PropertyCondition.TestEnum.no_attrib)
						{
							flags |= PropertyCondition.FlagsEnum.IgnorePropertyUserName | PropertyCondition.FlagsEnum.IgnorePropertyInternalName;
						}
						int value_type = (int)(condition.Value?.Type ?? PropertyCondition.DataType.TypeEnum.None);
						condition.userAttribs = project.UserProps.getAttribs(condition.Category?.Value, condition.Category?.Internal, condition.Property?.Value, condition.Property?.Internal,
							(int)flags, true, value_type);
						// no_prop also needs the broader category-level lookup with any value type
						// (0), mirroring attribs2 in doPropertyCondition.
						if (condition.Test == PropertyCondition.TestEnum.no_prop)
						{
							PropertyCondition.FlagsEnum flags2 = condition.Flags | PropertyCondition.FlagsEnum.IgnorePropertyInternalName | PropertyCondition.FlagsEnum.IgnorePropertyUserName;
							condition.userAttribsCategory = project.UserProps.getAttribs(condition.Category?.Value, condition.Category?.Internal, condition.Property?.Value, condition.Property?.Internal,
								(int)flags2, true, 0);
						}
					}
				}

				/// <summary>
				/// Renders both token streams for logging as two lines, for example "infix: ( a AND
				/// b )" followed by "postfix: a b AND".
				/// </summary>
				public override string ToString()
                {
                    System.Text.StringBuilder str = new System.Text.StringBuilder();

                    str.Append("infix:");
                    foreach (var item in infixStream)
                    {
                        str.Append(" ");
                        str.Append(item.ToString());
                    }
                    str.Append("\n");

                    //postfix stream of object
                    str.Append("postfix:");
                    foreach (var item in postfixStream)
                    {
                        str.Append(" ");
                        str.Append(item.ToString());
                    }

                    return str.ToString();
                }

                /// <summary>
                /// Walks a condition tree with a fresh DebugStructTraverser and writes the text it
                /// builds to the log. Each field is reset first, so no state carries over between
                /// calls.
                /// </summary>
                public void DebugStruct(Condition condition)
                {
                    var traverser = new DebugStructTraverser();
                    traverser.builder = new System.Text.StringBuilder();
                    traverser.level = 0;
                    traverser.asSmart = false;
                    traverser.map = new System.Collections.Generic.HashSet<System.Guid>();
                    traverser.exit = false;
                    condition.Traverse
                    (
                        traverser.OnEnter,
                        traverser.OnLeave,
                        traverser.OnToken);

                    Log.Write(traverser.builder.ToString());
                }

                /// <summary>
                /// Append and its helpers only add tokens, so both streams must be cleared before
                /// building a new expression.
                /// </summary>
                public void Reset()
                {
                    infixStream.Clear();
                    postfixStream.Clear();
                }

                /// <summary>
                /// Emits a smart selection as one bracketed group. Selection items join with OR
                /// when their Operation is Add and with AND NOT otherwise, and every other item
                /// joins with AND. For example, items [a (Add), b (remove), c (property)] give "( a
                /// AND NOT b AND c )". The first item is added without any operator, whatever its
                /// Operation.
                /// </summary>
                async System.Threading.Tasks.Task<ResultInfo> AppendSmart(SmartSelectionCondition smart, AppendContext context)
                {
                    // Below mode prefixes the group with a Below operation that applies to the
                    // bracket that follows.
                    if (smart.Mode == SmartSelectionCondition.ModeEnum.Below)
                        infixStream.Add(new Operation(Operation.Op.Below));

                    infixStream.Add(new Operation(Operation.Op.LeftBracket));
                    bool first = true;
                    // asSmart is saved here and restored at the end, so the flag only holds for
                    // items nested inside this group.
                    bool prev = context.asSmart;
                    // A pending isLink is consumed instead of setting asSmart. The group reached
                    // through a link is then appended with asSmart unchanged.
                    if (context.isLink) context.isLink = false; else context.asSmart = true;
                    if (smart.Items != null && smart.Items.Count > 0)
                    {
                        foreach (var item in smart.Items)
                        {
                            switch (item.ConditionType)
                            {
                                case ConditionEnum.Selection:
                                    if (!first)
                                    {
                                        var selection = item as SelectionCondition;
                                        if (selection.Operation == SelectionCondition.OperationEnum.Add) //перезаписываем +
                                        {
                                            infixStream.Add(new Operation(Operation.Op.OR));
                                        }
                                        else //добавляем -
                                        {
                                            infixStream.Add(new Operation(Operation.Op.AND));
                                            infixStream.Add(new Operation(Operation.Op.NOT));
                                        }
                                    }
                                    infixStream.Add(new Operand(item)); // нам нет смысла время тратить

                                    break;
                                // Non-selection items are appended recursively; an error from that
                                // call is returned at once.
                                default:
                                    if (!first)
                                        infixStream.Add(new Operation(Operation.Op.AND));
                                    var res = await Append(item, context);
                                    if (!res.IsOk) return res;
                                    break;
                            }
                            first = false;
                        }
                    }
                    else
                    {
                        // A smart selection with no items still yields a valid group holding a
                        // single empty operand.
                        infixStream.Add(new Operand(new EmptyContition()));
                    }
                    infixStream.Add(new Operation(Operation.Op.RightBracket));
                    context.asSmart = prev;
                    return ResultInfo.Ok;
                }


                /// <summary>
                /// Lazily built condition used for FirstObject sets: the EvvirelNodeTypeAttrib
                /// attribute with an Int64 value greater than 3. It is created on first use and
                /// reused afterwards.
                /// </summary>
                PropertyConditionFirstObject firstObjectCondition
                {
                    get
                    {
                        if (_firstObjectCondition == null)
                        {
                            var attrib = EntityAttributes.EvvirelNodeTypeAttrib;
                            _firstObjectCondition = new PropertyConditionFirstObject(0,
                                new PropertyCondition.NameType(attrib.category_name, attrib.category_display_name),
                                new PropertyCondition.NameType(attrib.name, attrib.display_name),
                                new PropertyCondition.DataType(PropertyCondition.DataType.TypeEnum.Long, new System.Collections.Generic.List<Value>() { new Value(AttribBase.ValueType.Int64, 3L) }),
                                PropertyCondition.TestEnum.greater_than);
                        }
                        return _firstObjectCondition;
                    }
                }

                /// <summary>
                /// Emits a set as nested brackets: "(" then, for FirstObject, an extra "(", then
                /// PruneBelow if requested, then "( expression )". For FirstObject it then closes
                /// the extra bracket and adds AND with firstObjectCondition, then closes the outer
                /// bracket. For example, a FirstObject set with pruning gives "( ( PruneBelow (
                /// expr ) ) AND first ) ".
                /// </summary>
                public async System.Threading.Tasks.Task<ResultInfo> AppendSet(Set set, AppendContext context)
                {
                    infixStream.Add(new Operation(Operation.Op.LeftBracket));
                    if (set.Resolution == Set.ResolutionEnum.FirstObject) infixStream.Add(new Operation(Operation.Op.LeftBracket));
                    if (set.IsPruneBelow) infixStream.Add(new Operation(Operation.Op.PruneBelow));
                    infixStream.Add(new Operation(Operation.Op.LeftBracket));
                    if (set.Expression != null && set.Expression.Count > 0)
                    {
                        foreach (var item in set.Expression)
                        {
                            if (item.Type == Set.TokenEnum.Condition)
                            {

                                var res = await Append(item.condition, context);
                                if (!res.IsOk) return res;
                            }
                            else
                            {
                                // Tokens that are not conditions are operators of the set's
                                // expression and are pushed as Operations built from the token
                                // type.
                                infixStream.Add(new Operation(item.Type));
                            }
                        }
                    }
                    else
                    {
                        // An empty expression becomes a single empty operand so the brackets never
                        // enclose nothing.
                        infixStream.Add(new Operand(new EmptyContition()));
                    }
                    infixStream.Add(new Operation(Operation.Op.RightBracket));

                    if (set.Resolution == Set.ResolutionEnum.FirstObject)
                    {
                        infixStream.Add(new Operation(Operation.Op.RightBracket));
                        infixStream.Add(new Operation(Operation.Op.AND));
                        var res = await Append(firstObjectCondition, context);
                        if (!res.IsOk) return res;
                    }

                    infixStream.Add(new Operation(Operation.Op.RightBracket));
                    return ResultInfo.Ok;
                }

                /// <summary>
                /// Pushes one condition onto infixStream by type: property, empty, current and
                /// section-box conditions become operands, while sets and smart selections expand
                /// into bracketed groups. Any unhandled type becomes an empty operand. Errors from
                /// nested appends are returned unchanged.
                /// </summary>
                public async System.Threading.Tasks.Task<ResultInfo> Append(Condition condition, AppendContext context)
                {
                    switch (condition.ConditionType)
                    {
                        case ConditionEnum.Property:
                            infixStream.Add(new Operand(condition));
                            break;
                        case ConditionEnum.Set: // if the request is to be performed once, then it is necessary to exclude repeats and loops.
                            var setCondition = condition as SetCondition;
                            var setRef = setCondition.Ref;
                            var set = setCondition.set;
                            // A set is loaded by its reference only when the GUID is non-empty and
                            // we are not inside a smart selection. Otherwise the set already
                            // attached to the condition is used.
                            var isLoadSet = (setRef != null && setRef.GUID != Guid.Empty && !context.asSmart);
                            if (isLoadSet)
                            {
                                // setLoaded holds the GUIDs of sets being expanded along the
                                // current path. Meeting one again means a set refers back to
                                // itself, and the search fails as a loop.
                                if (context.setLoaded.Contains(setRef.GUID))
                                {
                                    Log.Write("Search.Set '" + setCondition.Ref.ToString() + "' recurses loop");
                                    context.recurses_loop = true;
                                    return new ResultInfo(Result.UnexpectedError, "Search.Set '" + setCondition.Ref.ToString() + "' recurses loop", null);
                                }

                                context.setLoaded.Add(setRef.GUID);

                                // The second argument is !context.asSmart, which is always true
                                // here, because this branch only runs when asSmart is false.
                                var mss = vim.Marker.api.SearchSets.GetLoaded(setRef, !context.asSmart);
                                if (mss == null)
                                {
                                    context.not_found_set = setRef;
                                    Log.Write("Search.Set '" + setRef.ToString() + "' NOT found");
                                    return new ResultInfo(Result.MissingObject, "Search.Set '" + setRef.ToString() + "' NOT found", null);
                                }

                                // Loading honours the context's cancellation token; a failed
                                // result is passed back to the caller as is.
                                var setRes = await vim.Marker.api.SearchSets.GetSetAsync(mss, context.cancellationToken, true);
                                if (!setRes.result.IsOk)
                                {
                                    Log.Write(string.Format("Search.Set GetSetAsync return {0}", setRes.result));
                                    return setRes.result;
                                }

                                // The loaded set is stored on the condition, so later appends of
                                // this condition can use it directly.
                                set = setRes.set;
                                setCondition.set = set;
                            }

                            // A set that is still null is replaced by an Any-resolution set with a
                            // single empty condition, so the output stays bracketed and well
                            // formed.
                            if (set == null)
                                set = new Set(false, Set.ResolutionEnum.Any, new System.Collections.Generic.List<Set.Token>() { new Set.Token(Set.TokenEnum.Condition, new EmptyContition()) });
                            {
                                var res = await AppendSet(set, context);
                        		if (!res.IsOk) return res;
                            }

                            // The GUID is removed after expansion, so the same set may appear
                            // again in sibling branches. Only cycles along one path are rejected.
                            if (isLoadSet)
                                context.setLoaded.Remove(setRef.GUID);
                            break;
                        case ConditionEnum.Empty:
                        case ConditionEnum.Current:
                        case ConditionEnum.SectionBox:
                            infixStream.Add(new Operand(condition));
                            break;
                        case ConditionEnum.SmartSelection:
                            {
                                var res = await AppendSmart(condition as SmartSelectionCondition, context);
                            	if (!res.IsOk) return res;
                            }
                            break;
                        default:
                            infixStream.Add(new Operand(new EmptyContition()));
                            break;
                    }
                    return ResultInfo.Ok;
                }

                /// <summary>
                /// Pushes a bare operator, letting callers place their own operators between
                /// appended conditions.
                /// </summary>
                public void Append(Operation.Op op)
                {
                    infixStream.Add(new Operation(op));
                }
            }
		}
	}
}
