/*
 * Reads attribute values for one or many entities from a project's SQLite property store, and
 * lists categories, attribs and distinct values for search. Most public methods do their work in a
 * lambda passed to try_transaction, which fills local lists, arrays or caller-supplied maps that
 * the method then returns. User-defined values, found through an evvirel id, are read before
 * standard ones and win over a standard value for the same attrib. The point lookups resolve an
 * attrib given with id 0 by its names through Search.getAttribs and use the first match. The value
 * listings dedupe through a caller-shared ConcurrentDictionary, lock the SortedList while adding,
 * and stop their row loops on IsRequestInterrupt.
 */
using amazon.lib;
using SQLite;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using State = vim.Hash.State64;

namespace ralveto
{
	public partial class Project : IDisposable
	{
		public partial class Props5
		{
			public partial class DBConnection : IEntitiesFactory, IDisposable
			{
				/// <summary>
				/// Returns an empty list when the store has no user properties or evvirelId is 0;
				/// otherwise getUserAttribValues appends into the list captured by the lambda,
				/// which is returned once try_transaction finishes.
				/// </summary>
				public List<AttribValue> GetUserAttribValues(long evvirelId)
				{
					List<AttribValue> attribValues = new List<AttribValue>();

					try_transaction((SQLiteConnection _) =>
					{
						if (!isExistUserProps) return ResultInfo.Ok;
						if (evvirelId != 0)
							getUserAttribValues(evvirelId, attribValues);
						return ResultInfo.Ok;
					}, false);

					return attribValues;
				}

				/// <summary>
				/// Merges one entity's user values with standard values from tables 1 through
				/// max_table_num. User values are read first and their attrib hashes go into exist,
				/// so a table value whose attrib hash matches a user value is dropped; values from
				/// different tables are not checked against each other.
				/// </summary>
				public List<AttribValue> GetAttribValues(int entity_id)
				{
					List<AttribValue> lst = new List<AttribValue>();
					HashSet<long> exist = new HashSet<long>();

					try_transaction((SQLiteConnection sqlc) =>
					{
						if (isExistUserProps)
						{
							// The entity id is wrapped with this factory's id and a zero third
							// part to look up the user-entity id; 0 means there is no user entity.
							long evvirelId = GetEvvirelIdByEntityId(new EntityID(entities_factory_id, entity_id, 0));
							if (evvirelId != 0)
							{
								getUserAttribValues(evvirelId, lst);
								foreach (AttribValue av in lst)
								{
									long hash = av.Attrib.Hash;
									if (!exist.Contains(hash))
										exist.Add(hash);
								}
							}
						}

						// A table that throws is logged and skipped, so values already gathered
						// from other tables are kept.
						for (int i = 1; i <= max_table_num; i++)
						{
							try
							{
								foreach (AttribValue av in GetAttribValuesByTableNum(sqlc, entity_id, i))
								{
									long hash = av.Attrib.Hash;
									if (!exist.Contains(hash))
										lst.Add(av);
								}
							}
							catch (Exception e)
							{
								Log.WriteException("GetAttribValues", e);
							}
						}
						return ResultInfo.Ok;
					}, false);
					return lst;
				}

				/// <summary>
				/// Reads one attrib's value for an entity through the sqlc member rather than a
				/// parameter; the callers shown call it inside try_transaction. value_id stays 0
				/// and the result is null when no row matches or the value type is not one handled
				/// by the switch.
				/// </summary>
				private Props5.Value GetValue(int entity_id, db.Attrib attrib, out long value_id)
				{
					value_id = 0;
					switch (attrib.value_type_enum)
					{
						// Integer, boolean and date values are stored inline, so value_id itself
						// is the value.
						case db.AttribBase.ValueType.Int64:
						case db.AttribBase.ValueType.Bool:
						case db.AttribBase.ValueType.DateTime:
							{
								var rows = sqlc.QueryWith<db.EntityAttribValue>(makeRequestValueLong(attrib));
								db.EntityAttribValue row = rows.With(entity_id).FirstOrDefault();
								if (row != null)
								{
									value_id = row.value_id;
									return new Props5.Value(attrib.value_type_enum, row.value_id);
								}
							}
							break;
						case db.AttribBase.ValueType.Double:
						case db.AttribBase.ValueType.DoubleLength:
						case db.AttribBase.ValueType.DoubleAngle:
						case db.AttribBase.ValueType.DoubleArea:
						case db.AttribBase.ValueType.DoubleVolume:
							{
								var rows = sqlc.QueryWith<db.EntityAttribValue>(makeRequestValueLong(attrib));
								db.EntityAttribValue row = rows.With(entity_id).FirstOrDefault();
								if (row != null)
								{
									value_id = row.value_id;
									// Doubles are kept as their 64-bit pattern in value_id; the
									// union reinterprets those bits, so the stored long turns back
									// into the same double.
									db.DoubleLongUnion dl = new db.DoubleLongUnion { Long = row.value_id };
									return new Props5.Value(attrib.value_type_enum, dl.Double);
								}
							}
							break;
						case db.AttribBase.ValueType.IdentifierString:
						case db.AttribBase.ValueType.DisplayString:
							{
								// String and blob values live in a separate value table, and
								// value_id reports the row id there.
								var rows = sqlc.QueryWith<db.ValueString>(makeRequestValueBlob(attrib));
								db.ValueString row = rows.With(entity_id).FirstOrDefault();
								if (row != null)
								{
									value_id = row.id;
									return new Props5.Value(attrib.value_type_enum, row.value);
								}
							}
							break;
						case db.AttribBase.ValueType.Binary:
							{
								var rows = sqlc.QueryWith<db.ValueBlob>(makeRequestValueBlob(attrib));
								db.ValueBlob row = rows.With(entity_id).FirstOrDefault();
								if (row != null)
								{
									value_id = row.id;
									return new Props5.Value(attrib.value_type_enum, row.value);
								}
							}
							break;
					}
					return null;
				}

				/// <summary>
				/// Returns null without touching the database when the entity belongs to another
				/// factory. An attrib with id 0 is resolved by its category and name parts with the
				/// given flags, limited to its value type; the captured parameter is replaced by
				/// the first match, so the read uses that row's id. No match gives null.
				/// </summary>
				public Props5.Value GetValue(Props5.EntityID entity, db.Attrib attrib, db.AttribBase.FlagsEnum flags)
				{
					if (this.entities_factory_id != entity.FactoryId) return null;

					Props5.Value result = null;

					try_transaction((SQLiteConnection _sqlc) =>
					{
						if (attrib.id == 0)
						{
							List<db.Attrib> attribs = Search.getAttribs(this, attrib.category_display_name, attrib.category_name, attrib.display_name, attrib.name, (int)flags, true, attrib.value_type);
							if (attribs == null || attribs.Count == 0)
								return ResultInfo.Ok;
							attrib = attribs[0];
						}

						long value_id;
						result = GetValue(entity.IdInFactory, attrib, out value_id);

						return ResultInfo.Ok;
					}, false);

					return result;
				}

				public Props5.Value GetValue(Props5.EntityID entity, db.Attrib attrib)
				{
					// The factory check applies only once EntitiesFactoryIdInited is set, so
					// before that any factory id is accepted; a mismatch is logged once and gives
					// null.
					if (EntitiesFactoryIdInited && this.entities_factory_id != entity.FactoryId)
					{
						Log.WriteOnce(string.Format("entities_factory_id ({0}) != entity.FactoryId ({1})", entities_factory_id, entity.FactoryId));
						return null;
					}

					Props5.Value result = null;

					try_transaction((SQLiteConnection _sqlc) =>
					{
						if (attrib.id == 0)
						{
							// Unlike the flags overload, resolution here passes flags 0.
							List<db.Attrib> attribs = Search.getAttribs(this, (db.AttribBase)attrib, 0, true);
							if (attribs == null || attribs.Count == 0)
								return ResultInfo.Ok;
							attrib = attribs[0];
						}

						long value_id;
						result = GetValue(entity.IdInFactory, attrib, out value_id);

						return ResultInfo.Ok;
					}, false);

					return result;
				}

				/// <summary>
				/// Fills a caller-sized array, indexed by entity id, with raw value_id for integer,
				/// boolean or date attribs; any other type returns WrongParameters before a query
				/// runs. Slots for entities without a row keep their prior content.
				/// </summary>
				public ResultInfo GetAllRows(db.Attrib attrib, db.AttribBase.FlagsEnum flags, long[] result)
				{
				    switch (attrib.value_type_enum)
				    {
				        case db.AttribBase.ValueType.Int64:
				        case db.AttribBase.ValueType.Bool:
				        case db.AttribBase.ValueType.DateTime:
				            break;
				        default:
				            return new ResultInfo(Result.WrongParameters);
				    }

					return try_transaction((SQLiteConnection _sqlc) =>
					{
						if (attrib.id == 0)
						{
							List<db.Attrib> attribs = Search.getAttribs(this, (db.AttribBase)attrib, (int)flags, true);
							// An attrib that cannot be resolved returns Ok and leaves the array
							// untouched.
							if (attribs == null || attribs.Count == 0)
								return ResultInfo.Ok;
							attrib = attribs[0];
						}

						string sql = makeRequestValuesLong(attrib);

						foreach (var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql))
						{
							// Rows outside 0..Length-1 are skipped; with a 10-slot array a row for
							// entity 12 is ignored.
							if (row.entity_id >= 0 && row.entity_id < result.Length)
							{
								result[row.entity_id] = row.value_id;
							}
						}

						return ResultInfo.Ok;
					}, false);
				}

				/// <summary>
				/// String counterpart for identifier and display strings: each row's value is
				/// stored at the index given by the id column of makeRequestValuesBlob's query,
				/// with the same bounds check.
				/// </summary>
				public ResultInfo GetAllRows(db.Attrib attrib, db.AttribBase.FlagsEnum flags, String[] result)
				{
				    switch (attrib.value_type_enum)
				    {
				        case db.AttribBase.ValueType.IdentifierString:
				        case db.AttribBase.ValueType.DisplayString:
				            break;
				        default:
				            return new ResultInfo(Result.WrongParameters);
				    }

					return try_transaction((SQLiteConnection _sqlc) =>
					{
						if (attrib.id == 0)
						{
							List<db.Attrib> attribs = Search.getAttribs(this, (db.AttribBase)attrib, (int)flags, true);
							if (attribs == null || attribs.Count == 0)
								return ResultInfo.Ok;
							attrib = attribs[0];
						}

						string sql = makeRequestValuesBlob(attrib);

						foreach (var row in sqlc.DeferredQuery<db.ValueString>(sql))
						{
							if (row.id >= 0 && row.id < result.Length)
							{
								result[row.id] = row.value;
							}
						}

						return ResultInfo.Ok;
					}, false);
				}

				/// <summary>
				/// Collects distinct category pairs into res_map. The key is a 64-bit hash seeded
				/// with 0 and fed category_name then category_display_name, so the same pair yields
				/// the same key on every call. An existing key keeps its first entry, and an
				/// interrupt leaves what was already added.
				/// </summary>
				public ResultInfo GetCategories(ConcurrentDictionary<long, Search.PropertyCondition.NameType> res_map)
				{
					return try_transaction((SQLiteConnection _sqlc) =>
					{
						string sql = "SELECT DISTINCT a.category_name AS category_name, a.category_display_name as category_display_name FROM Attrib a";

						foreach (var row in sqlc.DeferredQuery<db.Attrib>(sql))
						{
							if (IsRequestInterrupt)
							{
								break;
							}

							State s = vim.Hash.Reset(0);
							s.Update(row.category_name);
							s.Update(row.category_display_name);
							long attrib_hash = (long)s.Get();

							if (!res_map.ContainsKey(attrib_hash))
							{
								res_map.TryAdd(attrib_hash, new Search.PropertyCondition.NameType(row.category_name, row.category_display_name));
							}
						}

						return ResultInfo.Ok;
					}, false);
				}

				public ResultInfo GetAttribs(Search.PropertyCondition.NameType name, ConcurrentDictionary<long, db.AttribBase> res_map)
				{
					return try_transaction((SQLiteConnection _sqlc) =>
					{
						// With both name flags set, the lookup matches on category only:
						// name.Value goes in as category display name, name.Internal as category
						// name and both attribute names are null, so every attrib found for that
						// category lands in res_map keyed by its Hash.
						db.AttribBase.FlagsEnum flags =
							db.AttribBase.FlagsEnum.IgnorePropertyUserName |
							db.AttribBase.FlagsEnum.IgnorePropertyInternalName;

						List<db.Attrib> attribs = Search.getAttribs(this, name.Value, name.Internal, null, null, (int)flags, false, 0);
						if (attribs != null)
						{
							foreach (var attrib in attribs)
							{
								if (IsRequestInterrupt)
								{
									break;
								}

								long hash = attrib.Hash;
								if (!res_map.ContainsKey(hash))
								{
									res_map.TryAdd(hash, attrib);
								}
							}
						}

						return ResultInfo.Ok;
					}, false);
				}

				public ResultInfo GetAttribsByNameContains(string substring, ConcurrentDictionary<long, db.AttribBase> res_map)
				{
					// The search text is converted by icuTransliterator.C before it is bound as
					// the ContainsC argument against display_name.
					substring = Search.icuTransliterator.C(substring);

					return try_transaction((SQLiteConnection _sqlc) =>
					{
						string sql = "SELECT a.id AS id, a.category_name AS category_name, a.category_display_name as category_display_name, a.name AS name, a.display_name AS display_name, a.value_type AS value_type " +
							"FROM Attrib a WHERE " +
							"ContainsC(a.display_name, ?) == 1";

						foreach (var row in sqlc.DeferredQuery<db.Attrib>(sql, substring))
						{
							if (IsRequestInterrupt)
							{
								break;
							}

							// Rows whose value_type lies outside 1..10 are left out.
							if (row.value_type <= 0 || row.value_type > 10)
								continue;

							long hash = row.Hash;
							if (!res_map.ContainsKey(hash))
							{
								res_map.TryAdd(hash, row);
							}
						}

						return ResultInfo.Ok;
					}, false);
				}

				// attrib.flags не имеет значение
				public ResultInfo GetAttribValues(db.AttribBase attrib, ConcurrentDictionary<long, long> check_map, SortedList<Props5.Value, long> res_map)
				{
					// Gathers every distinct value of all attribs matching attrib with flags 0
					// into res_map, ordered by Props5.Value. A key reaches res_map only when its
					// TryAdd into check_map succeeds, so several calls sharing check_map, even on
					// different threads, add each key once, and res_map is locked around each Add.
					// Numeric types key on raw value_id and strings on a hash of the text; binary
					// attribs add nothing.
					return try_transaction((SQLiteConnection _sqlc) =>
					{
						db.AttribBase.ValueType valType = attrib.value_type_enum;

						List<db.Attrib> attribs = Search.getAttribs(this, attrib, 0, true);
						if (attribs != null && attribs.Count > 0)
						{
							switch (valType)
							{
								case db.AttribBase.ValueType.Int64:
								case db.AttribBase.ValueType.Bool:
								case db.AttribBase.ValueType.DateTime:
									{
										foreach (db.Attrib a in attribs)
										{
											bool single_table;
											// single_table means the table holds only this attrib,
											// so no attrib_id filter is needed; otherwise rows are
											// filtered by a.id.
											string table = entityAttribValueTableName(a, out single_table);

											string sql = single_table ?
												"SELECT DISTINCT eav.value_id AS value_id FROM " + table + " eav" :
												string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE attrib_id == {1}", table, a.id);
											foreach (var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql))
											{
												// This break leaves only the current attrib's row
												// loop; each later attrib's query still runs and
												// stops at its first row.
												if (IsRequestInterrupt)
												{
													break;
												}

												long value_id = row.value_id;
												if (check_map.TryAdd(value_id, value_id))
												{
													lock (res_map)
													{
														res_map.Add(new Props5.Value(valType, row.value_id), value_id);
													}
												}
											}
										}
									}
									break;
								case db.AttribBase.ValueType.Double:
								case db.AttribBase.ValueType.DoubleLength:
								case db.AttribBase.ValueType.DoubleAngle:
								case db.AttribBase.ValueType.DoubleArea:
								case db.AttribBase.ValueType.DoubleVolume:
									{
										foreach (db.Attrib a in attribs)
										{
											bool single_table;
											string table = entityAttribValueTableName(a, out single_table);

											string sql = single_table ?
												"SELECT DISTINCT eav.value_id AS value_id FROM " + table + " eav" :
												string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE attrib_id == {1}", table, a.id);
											foreach (var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql))
											{
												if (IsRequestInterrupt)
												{
													break;
												}

												long value_id = row.value_id;
												if (check_map.TryAdd(value_id, value_id))
												{
													lock (res_map)
													{
														// The double is rebuilt from the stored bits for the
														// sort key while check_map still uses the raw bits.
														db.DoubleLongUnion dl = new db.DoubleLongUnion { Long = row.value_id };
														res_map.Add(new Props5.Value(valType, dl.Double), value_id);
													}
												}
											}
										}
									}
									break;
								case db.AttribBase.ValueType.IdentifierString:
								case db.AttribBase.ValueType.DisplayString:
									{
										foreach (db.Attrib a in attribs)
										{
											bool single_table;
											string table = entityAttribValueTableName(a, out single_table, out string value_table);

											string sql = single_table ?
												"SELECT DISTINCT eav.value_id AS id, v.value as value FROM " + table + " eav INNER JOIN " + value_table + " v ON v.id == eav.value_id" :
												string.Format("SELECT DISTINCT eav.value_id AS id, v.value as value FROM {0} eav INNER JOIN {1} v ON v.id == eav.value_id WHERE attrib_id == {2}", table, value_table, a.id);

											foreach (var row in sqlc.DeferredQuery<db.ValueString>(sql))
											{
												if (IsRequestInterrupt)
												{
													break;
												}

												// Keying strings on a hash of their text means equal
												// text stored under different value ids or tables
												// appears once.
												long value_id = (long)vim.Hash.Long(row.value);

												if (check_map.TryAdd(value_id, value_id))
												{
													lock (res_map)
													{
														res_map.Add(new Props5.Value(valType, row.value), value_id);
													}
												}
											}
										}
									}
									break;
							}
						}

						return ResultInfo.Ok;
					}, false);
				}

				// attrib.flags не имеет значение
				public ResultInfo GetAttribValuesContains(db.AttribBase attrib, string substring, Func<db.AttribBase.ValueType, db.DoubleLongUnion, string> format, ConcurrentDictionary<long, long> check_map, SortedList<Props5.Value, long> res_map)
				{
					// Same collection as GetAttribValues but keeps only values matching substring,
					// tested by type: Bool compares exactly, Int64 and strings filter in SQL,
					// DateTime and doubles are fetched in full and filtered on their formatted
					// text.
					return try_transaction((SQLiteConnection _sqlc) =>
					{
						db.AttribBase.ValueType valType = attrib.value_type_enum;

						List<db.Attrib> attribs = Search.getAttribs(this, attrib, 0, true);
						if (attribs != null && attribs.Count > 0)
						{
							switch (valType)
							{
								case db.AttribBase.ValueType.Bool:
									{
										// "true" or "false" in any case, "0" or "1" pick the
										// value; any other text leaves val at 0, so "yes" searches
										// for false.
										int val = 0;
										if (string.Equals("true", substring, StringComparison.InvariantCultureIgnoreCase))
											val = 1;
										else if (string.Equals("false", substring, StringComparison.InvariantCultureIgnoreCase))
											val = 0;
										else if ("0" == substring)
											val = 0;
										else if ("1" == substring)
											val = 1;

										foreach (db.Attrib a in attribs)
										{
											bool single_table;
											string table = entityAttribValueTableName(a, out single_table);

											string sql = single_table ?
												string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE value_id == {1}", table, val) :
												string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE attrib_id == {1} AND value_id == {2}", table, a.id, val);

											foreach (var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql))
											{
												if (IsRequestInterrupt)
												{
													break;
												}

												long value_id = row.value_id;

												if (check_map.TryAdd(value_id, value_id))
												{
													lock (res_map)
													{
														res_map.Add(new Props5.Value(valType, row.value_id), value_id);
													}
												}
												// The query is DISTINCT and fixes value_id, so it
												// can return one row at most; the loop ends after
												// it.
												break;
											}
										}
									}
									break;
								case db.AttribBase.ValueType.Int64:
									{
										foreach (db.Attrib a in attribs)
										{
											bool single_table;
											string table = entityAttribValueTableName(a, out single_table);

											// Matching is done by the SQL Contains function on
											// value_id with substring bound as the parameter.
											string sql = single_table ?
												"SELECT DISTINCT eav.value_id AS value_id FROM " + table + " eav WHERE Contains(value_id, ?) == 1" :
												string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE attrib_id == {1} AND Contains(value_id, ?) == 1", table, a.id);

											foreach (var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql, substring))
											{
												if (IsRequestInterrupt)
												{
													break;
												}

												long value_id = row.value_id;

												if (check_map.TryAdd(value_id, value_id))
												{
													lock (res_map)
													{
														res_map.Add(new Props5.Value(valType, row.value_id), value_id);
													}
												}
											}
										}
									}
									break;
								case db.AttribBase.ValueType.DateTime:
									{
										foreach (db.Attrib a in attribs)
										{
											bool single_table;
											string table = entityAttribValueTableName(a, out single_table);

											string sql = single_table ?
												"SELECT DISTINCT eav.value_id AS value_id FROM " + table + " eav" :
												string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE attrib_id == {1}", table, a.id);

											foreach (var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql))
											{
												if (IsRequestInterrupt)
												{
													break;
												}

												db.DoubleLongUnion dl = new db.DoubleLongUnion { Long = row.value_id };

												long value_id = row.value_id;

												// Without format nothing is filtered and the key is
												// the raw value_id. With format a value is dropped
												// unless its text contains substring ignoring case,
												// and the key becomes the hash of that text, so
												// values that format alike collapse: two times on
												// one day give one entry when format prints only the
												// date.
												if (format != null)
												{
													string str = format(valType, dl);
													if (str.IndexOf(substring, StringComparison.InvariantCultureIgnoreCase) < 0)
														continue;
													value_id = (long)vim.Hash.Long(str);
												}

												if (check_map.TryAdd(value_id, value_id))
												{
													lock (res_map)
													{
														res_map.Add(new Props5.Value(valType, row.value_id), value_id);
													}
												}
											}
										}
									}
									break;
								case db.AttribBase.ValueType.Double:
								case db.AttribBase.ValueType.DoubleLength:
								case db.AttribBase.ValueType.DoubleAngle:
								case db.AttribBase.ValueType.DoubleArea:
								case db.AttribBase.ValueType.DoubleVolume:
									{
										foreach (db.Attrib a in attribs)
										{
											bool single_table;
											string table = entityAttribValueTableName(a, out single_table);

											string sql = single_table ?
												"SELECT DISTINCT eav.value_id AS value_id FROM " + table + " eav" :
												string.Format("SELECT DISTINCT eav.value_id AS value_id FROM {0} eav WHERE attrib_id == {1}", table, a.id);

											foreach (var row in sqlc.DeferredQuery<db.EntityAttribValue>(sql))
											{
												if (IsRequestInterrupt)
												{
													break;
												}

												db.DoubleLongUnion dl = new db.DoubleLongUnion { Long = row.value_id };

												long value_id = row.value_id;

												// Same rule as for dates: with format the text
												// decides both the match and the dedupe key.
												if (format != null)
												{
													string str = format(valType, dl);
													if (str.IndexOf(substring, StringComparison.InvariantCultureIgnoreCase) < 0)
														continue;

													value_id = (long)vim.Hash.Long(str);
												}

												if (check_map.TryAdd(value_id, value_id))
												{
													lock (res_map)
													{
														res_map.Add(new Props5.Value(valType, dl.Double), value_id);
													}
												}
											}
										}
									}
									break;
								case db.AttribBase.ValueType.IdentifierString:
								case db.AttribBase.ValueType.DisplayString:
									{
										// substring is converted once before the loop; the
										// reassignment changes the captured parameter for the rest
										// of this call.
										substring = Search.icuTransliterator.C(substring);

										foreach (db.Attrib a in attribs)
										{
											bool single_table;
											string table = entityAttribValueTableName(a, out single_table, out string value_table);

											string sql = single_table ?
												"SELECT DISTINCT eav.value_id AS id, v.value as value FROM " + table + " eav INNER JOIN " + value_table + " v ON v.id == eav.value_id WHERE ContainsC(v.value, ?) == 1" :
												string.Format("SELECT DISTINCT eav.value_id AS id, v.value as value FROM {0} eav INNER JOIN {1} v ON v.id == eav.value_id WHERE attrib_id == {2} AND ContainsC(v.value, ?) == 1", table, value_table, a.id);

											foreach (var row in sqlc.DeferredQuery<db.ValueString>(sql, substring))
											{
												if (IsRequestInterrupt)
												{
													break;
												}

												long value_id = (long)vim.Hash.Long(row.value);

												if (check_map.TryAdd(value_id, value_id))
												{
													lock (res_map)
													{
														res_map.Add(new Props5.Value(valType, row.value), value_id);
													}
												}
											}
										}
									}
									break;
							}
						}

						return ResultInfo.Ok;
					}, false);
				}

				/// <summary>
				/// Returns, for each entity id, the values of each requested attrib. userAttribs,
				/// when given, runs parallel to attribs: a non-null entry at index n is the user
				/// attrib for attribs[n], and its values are read first. Standard attribs matching
				/// attribs[n] with flags are then read through QuickAttrib, skipping entities that
				/// already got a user value for that n. Every entity id gets a list, empty if
				/// nothing was found, even when an interrupt stops the loops.
				/// </summary>
				public Dictionary<int, List<AttribValue>> GetQuickAttribValues(IReadOnlyList<int> entityIds, IReadOnlyList<db.AttribBase> attribs, IReadOnlyList<db.UserAttrib> userAttribs, bool cached, db.AttribBase.FlagsEnum flags)
				{
					Dictionary<int, List<AttribValue>> result = new Dictionary<int, List<AttribValue>>(entityIds.Count);

					for (int i = 0; i < entityIds.Count; i++)
					{
						// Creating lists up front lets later code call result[entityId].Add
						// without a check; a repeated id ends with one list.
						result[entityIds[i]] = new List<AttribValue>(attribs.Count);
					}

					try_transaction((SQLiteConnection _sqlc) =>
					{
						List<long> evvirelIds = null;
						bool[] is_user_value = null;
						if (isExistUserProps && userAttribs != null)
						{
							// evvirelIds and is_user_value are parallel to entityIds by position.
							evvirelIds = new List<long>(entityIds.Count);
							foreach (int i in entityIds)
							{
								// если будет значение 0, то этот идентификатор проигнорируется позже
								evvirelIds.Add(GetEvvirelIdByEntityId(new EntityID(entities_factory_id, i, 0)));
							}

							is_user_value = new bool[entityIds.Count];
						}

						for (int nt_i = 0; nt_i < attribs.Count; nt_i++)
						{
							if (IsRequestInterrupt)
							{
								break;
							}

							if (isExistUserProps && userAttribs != null && userAttribs[nt_i] != null)
							{
								db.UserAttrib a = userAttribs[nt_i];

								// A user value is read only when getTableName finds a table for
								// the user attrib.
								bool hasTable = getTableName(a, out string table_single, out string table_multi);
								if (hasTable)
								{
									int entId_i = 0;
									while (entId_i < entityIds.Count)
									{
										if (IsRequestInterrupt)
										{
											break;
										}

										long evvirelId = evvirelIds[entId_i];
										if (evvirelId == 0)
										{
											++entId_i;
											continue;
										}

										Props5.Value value = GetValue(evvirelId, a, out long value_id);
										if (value != null)
										{
											// The user value is stored under attribs[nt_i], so in
											// the output it stands in for the standard attrib.
											result[entityIds[entId_i]].Add(new AttribValue(attribs[nt_i], value));
											is_user_value[entId_i] = true;
										}

										++entId_i;
									}
								}
							}

							// Each standard attrib matching the description is read, so one
							// description can add several values to an entity.
							List<db.Attrib> list = Search.getAttribs(this, attribs[nt_i], (int)flags, false);
							if (list != null && list.Count > 0)
							{
								for (int attr_i = 0; attr_i < list.Count; ++attr_i)
								{
									if (IsRequestInterrupt)
									{
										break;
									}

									db.Attrib a = list[attr_i];
									QuickAttrib qa = null;
									// With cached, one QuickAttrib is fetched per matched attrib
									// before the entity loop; otherwise getQuickAttrib runs again
									// for each entity. qa is read only after one of these sets it.
									if (cached)
										qa = getQuickAttrib(a, cached, flags);

									int entId_i = 0;
									while (entId_i < entityIds.Count)
									{
										if (IsRequestInterrupt)
										{
											break;
										}

										// For entityIds [5, 7] with a user value found only for 5,
										// the standard lookup runs only for 7.
										if ((is_user_value != null && is_user_value[entId_i]))
										{
											// имя пользовательского атрибута позволяет зарезервировать значение атрибута ревита
											++entId_i;
											continue;
										}

										int entityId = entityIds[entId_i];

										if (!cached)
											qa = getQuickAttrib(a, cached, flags);

										AttribValue v = qa.Get(entityId);
										if (v != null)
											result[entityId].Add(v);

										++entId_i;
									}
								}
							}

							// Flags are set only in the user branch above, so clearing them under
							// the same condition leaves every flag false before the next attrib.
							if (isExistUserProps && userAttribs != null && userAttribs[nt_i] != null)
							{
								// пользовательское свойство перекрывает любое стандартное с таким же сочетанием категория/имя
								for (int entId_i = 0; entId_i < is_user_value.Length; entId_i++)
									is_user_value[entId_i] = false;
							}
						}

						return ResultInfo.Ok;
					}, false);

					return result;
				}

				/// <summary>
				/// Looks for entities of this factory from index 1 on; entities[0] is not examined.
				/// The first match becomes the single id, later matches fill the array, and both go
				/// to the three-argument overload with common. For [X, B, C, D] with B and D in
				/// this factory: num counts 2, drops to 1, the array holds D's id and the single id
				/// is B's. With no match common is untouched.
				/// </summary>
				public void AndCommonAttribValues(AttribValue[] common, List<EntityID> entities)
				{
					int num = 0; // кол-во сущностей, которые будем опрашивать
					// NOTE -1 не является допустимым идентификатором
					int only_one_entEntityID_idInFactoryId = -1; // не допустимо начинать с 0, т.к. 0 является допустимым идентификатором
					int[] entities_IdInFactory = null; // только эти сущности будем опрашивать

					int entities_count = entities.Count;

					for (int i = 1; i < entities_count; i++)
					{
						if (entities[i].FactoryId == EntitiesFactoryId)
							++num;
					}

					if (num == 0)
						return;
					--num; // пропускаем первую, она идёт отдельно

					// With exactly one match the array stays null and only the single id is
					// passed.
					if (num > 0)
						entities_IdInFactory = new int[num];

					num = 0; // теперь это кол-во сохранённых дополнительных entities_IdInFactory

					for (int i = 1; i < entities_count; i++)
					{
						EntityID ent = entities[i];
						if (ent.FactoryId == EntitiesFactoryId)
						{
							if (only_one_entEntityID_idInFactoryId == -1)
								only_one_entEntityID_idInFactoryId = ent.IdInFactory;
							else
								entities_IdInFactory[num++] = ent.IdInFactory;
						}
					}

					AndCommonAttribValues(common, only_one_entEntityID_idInFactoryId, entities_IdInFactory);
				}
			}
		}
	}
}
