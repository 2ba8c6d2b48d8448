/*
 * Finds entities that match search conditions by querying the project database and marking each
 * matching entity id as a set bit in an ArrayStates. The two create methods translate conditions
 * to and from vim.SearchProto.Condition messages. getAttribs builds a parameterized query on the
 * Attrib table to resolve attribute names into attribute rows. doAttrib and executeCustom then
 * query the value tables and feed the rows to callbacks that set bits or collect ids.
 * DBConnection.IsRequestInterrupt is polled before and after queries and inside row loops, so a
 * cancelled request stops early and returns null or partial results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using amazon.lib;
using SQLite;

using ralveto.db;

namespace ralveto
{
  public partial class Project
  {
    public partial class Props5
    {
      /// <summary>
      /// Search single Search in DB
      /// </summary>
      public partial class Search
      {
        public Action<Props5.ArrayStates, Props5.DBConnection, SectionBoxCondition> DoSectionBoxCondition;

        /// <summary>
        /// 2^-52, the gap between 1.0 and the next larger double; the string below spells the same
        /// value in fixed notation.
        /// </summary>
        public const double MachineDoubleEpsilon = 2.22044604925032E-16;
        const string MachineDoubleEpsilonS = "0.000000000000000222044604925032";
        #region conditions
        /// <summary>
        /// Puts a condition into the message field that matches its runtime type. The checks run in
        /// this order, so a type that passes more than one test takes the first branch. An
        /// unrecognised type yields null. forMarkerSearchSet is passed only to set and
        /// smart-selection conditions.
        /// </summary>
        static vim.SearchProto.Condition create(Props5.Search.Condition c, bool forMarkerSearchSet = false)
        {
          vim.SearchProto.Condition res = new vim.SearchProto.Condition();
          if (c is Props5.Search.SetCondition)
          {
            res.set_cond = (c as Props5.Search.SetCondition).create(forMarkerSearchSet);
          }
          else if (c is Props5.Search.PropertyCondition)
          {
            res.prop_cond = (c as Props5.Search.PropertyCondition).create();
          }
          else if (c is Props5.Search.SectionBoxCondition)
          {
            res.box_cond = (c as Props5.Search.SectionBoxCondition).create();
          }
          else if (c is Props5.Search.SmartSelectionCondition)
          {
            res.smart_selection_cond = (c as Props5.Search.SmartSelectionCondition).create(forMarkerSearchSet);
          }
          else if (c is Props5.Search.SelectionCondition)
          {
            res.selection_cond = (c as Props5.Search.SelectionCondition).create();
          }
          else
          {
            return null;
          }

          return res;
        }


        /// <summary>
        /// The reverse mapping: the first non-null field, in the order set, property, section box,
        /// smart selection, selection, decides the condition type. A message with no field set
        /// gives null.
        /// </summary>
        static Project.Props5.Search.Condition create(vim.SearchProto.Condition s)
        {
          if (s.set_cond != null)
          {
            return new Project.Props5.Search.SetCondition(s.set_cond);
          }
          else if (s.prop_cond != null)
          {
            return new Project.Props5.Search.PropertyCondition(s.prop_cond);
          }
          else if (s.box_cond != null)
          {
            return new Project.Props5.Search.SectionBoxCondition(s.box_cond);
          }
          else if (s.smart_selection_cond != null)
          {
            return new Project.Props5.Search.SmartSelectionCondition(s.smart_selection_cond);
          }
          else if (s.selection_cond != null)
          {
            return new Project.Props5.Search.SelectionCondition(s.selection_cond);
          }

          return null;
        }
        #endregion

        /// <param name="iflags"><see cref="vib.db.AttribBase.FlagsEnum"/></param>
        /// <param name="isShort">Do not query all columns except id, value_type, table_num, one_attrib_in_table</param>
        public static List<Attrib> getAttribs(Props5.DBConnection dbc, AttribBase att, int iflags, bool isShort = false)
        {
          // An interrupted request returns null before any query runs, so callers must handle null
          // as well as an empty list.
          if (dbc.IsRequestInterrupt)
            return null;

          StringBuilder sb = null;
          if (isShort)
            sb = new StringBuilder("SELECT at.id AS id, at.value_type AS value_type, at.table_num AS table_num, at.one_attrib_in_table AS one_attrib_in_table FROM Attrib at WHERE ");
          else
            sb = new StringBuilder("SELECT at.id AS id, at.value_type AS value_type, at.table_num AS table_num, at.one_attrib_in_table AS one_attrib_in_table, at.category_name AS category_name, at.category_display_name AS category_display_name, at.name AS name, at.display_name AS display_name  FROM Attrib at WHERE ");

          AttribBase.FlagsEnum flags = (AttribBase.FlagsEnum) iflags;

          // If all four name flags are ignored the query would not be limited by name, so null is
          // returned instead of running it, as in the overload below.
          const AttribBase.FlagsEnum allNames = AttribBase.FlagsEnum.IgnoreCategoryUserName | AttribBase.FlagsEnum.IgnoreCategoryInternalName
            | AttribBase.FlagsEnum.IgnorePropertyUserName | AttribBase.FlagsEnum.IgnorePropertyInternalName;
          if ((flags & allNames) == allNames)
            return null;

          List<object> values = new List<object>();

          sb.Append(" 1 ");

          if ((flags & AttribBase.FlagsEnum.IgnoreCategoryInternalName) == 0)
          {
            // A null or empty name is matched with IS NULL, so a row that stores an empty string
            // is not found by an empty argument.
            if (string.IsNullOrEmpty(att.category_name))
            {
              // The WHERE starts with a constant true term, so every clause is joined with AND.
              sb.Append(" AND at.category_name IS NULL ");
            }
            else
            {
              sb.Append(" AND at.category_name == ? ");
              values.Add(att.category_name);
            }
          }

          if ((flags & AttribBase.FlagsEnum.IgnoreCategoryUserName) == 0)
          {
            if (string.IsNullOrEmpty(att.category_display_name))
            {
              sb.Append(" AND at.category_display_name IS NULL ");
            }
            else
            {
              sb.Append(" AND at.category_display_name == ? ");
              values.Add(att.category_display_name);
            }
          }

          if ((flags & AttribBase.FlagsEnum.IgnorePropertyInternalName) == 0)
          {
            if (string.IsNullOrEmpty(att.name))
            {
              sb.Append(" AND at.name IS NULL ");
            }
            else
            {
              sb.Append(" AND at.name == ? ");
              values.Add(att.name);
            }
          }

          if ((flags & AttribBase.FlagsEnum.IgnorePropertyUserName) == 0)
          {
            if (string.IsNullOrEmpty(att.display_name))
            {
              sb.Append(" AND at.display_name IS NULL ");
            }
            else
            {
              sb.Append(" AND at.display_name == ? ");
              values.Add(att.display_name);
            }
          }

          // A value_type of 0 means any value type.
          if (att.value_type != 0)
          {
            sb.Append(" AND at.value_type == ? ");
            values.Add(att.value_type);
          }

          // Values bind to the ? placeholders in the order the clauses were appended.
          List<Attrib> attribs = dbc.sqlc.Query<Attrib>(sb.ToString(), values.ToArray());

          // If the request was interrupted while the query ran, the fetched rows are discarded and
          // null is returned.
          if (dbc.IsRequestInterrupt)
            return null;

          return attribs;
        }

        /// <param name="iflags"><see cref="AttribBase.FlagsEnum"/></param>
        /// <param name="isShort">Do not query all columns except id, value_type, table_num, one_attrib_in_table</param>
        public static List<Attrib> getAttribs(Props5.DBConnection dbc, string category_display_name, string category_name, string display_name, string name, int iflags, bool isShort = false, int value_type = 0)
        {
          if (dbc.IsRequestInterrupt)
            return null;

          StringBuilder sb = null;
          if (isShort)
            sb = new StringBuilder("SELECT at.id AS id, at.value_type AS value_type, at.table_num AS table_num, at.one_attrib_in_table AS one_attrib_in_table FROM Attrib at WHERE ");
          else
            sb = new StringBuilder("SELECT at.id AS id, at.value_type AS value_type, at.table_num AS table_num, at.one_attrib_in_table AS one_attrib_in_table, at.category_name AS category_name, at.category_display_name AS category_display_name, at.name AS name, at.display_name AS display_name  FROM Attrib at WHERE ");

          AttribBase.FlagsEnum flags = (AttribBase.FlagsEnum) iflags;

          List<object> values = new List<object>();

          // Counts the name clauses written so far. There is no leading constant term here, so AND
          // is placed only between clauses.
          int was = 0;

          if ((flags & AttribBase.FlagsEnum.IgnoreCategoryUserName) == 0)
          {
            if (string.IsNullOrEmpty(category_display_name))
            {
              sb.Append(" at.category_display_name IS NULL ");
            }
            else
            {
              sb.Append(" at.category_display_name == ? ");
              values.Add(category_display_name);
            }

            was++;
          }

          if ((flags & AttribBase.FlagsEnum.IgnoreCategoryInternalName) == 0)
          {
            if (was > 0) sb.Append(" AND ");

            if (string.IsNullOrEmpty(category_name))
            {
              sb.Append(" at.category_name IS NULL ");
            }
            else
            {
              sb.Append(" at.category_name == ? ");
              values.Add(category_name);
            }

            was++;
          }

          // Example: with both category names ignored, display_name "Width" and name null, the
          // WHERE becomes " at.display_name == ?  AND  at.name IS NULL " with values ["Width"].
          if ((flags & AttribBase.FlagsEnum.IgnorePropertyUserName) == 0)
          {
            if (was > 0) sb.Append(" AND ");

            if (string.IsNullOrEmpty(display_name))
            {
              sb.Append(" at.display_name IS NULL ");
            }
            else
            {
              sb.Append(" at.display_name == ? ");
              values.Add(display_name);
            }

            was++;
          }

          if ((flags & AttribBase.FlagsEnum.IgnorePropertyInternalName) == 0)
          {
            if (was > 0) sb.Append(" AND ");

            if (string.IsNullOrEmpty(name))
            {
              sb.Append(" at.name IS NULL ");
            }
            else
            {
              sb.Append(" at.name == ? ");
              values.Add(name);
            }

            was++;
          }

          if (value_type != 0)
          {
            if (was > 0) sb.Append(" AND ");
            sb.Append(" at.value_type == ? ");
            values.Add(value_type);
          }

          // value_type adds a clause but does not raise was. A query limited only by value_type,
          // or with all four name flags ignored, therefore returns null without running.
          if (was == 0)
            return null;

          List<Attrib> attribs = dbc.sqlc.Query<Attrib>(sb.ToString(), values.ToArray());

          if (dbc.IsRequestInterrupt)
            return null;

          return attribs;
        }

        /// <summary>
        /// Do internal by Attrib
        /// </summary>
        void doAttrib(Props5.ArrayStates states, Props5.DBConnection dbc, List<Attrib> attribs)
        {
          // For each attribute, marks every entity that has a value row for it. Bits from all
          // attributes accumulate, and earlier bits are never cleared.
          foreach (Attrib at in attribs)
          {
            if (dbc.IsRequestInterrupt)
            {
              break;
            }

            bool isSingleAtrrib;
            // isSingleAtrrib tells whether the table holds values of this attribute only.
            string type_tablename = dbc.entityAttribValueTableName(at, out isSingleAtrrib);

            string q = null;

            // A single-attribute table needs no attrib_id filter. Otherwise the numeric id is
            // written directly into the query text.
            if (isSingleAtrrib)
              q = "SELECT eav.entity_id AS entity_id FROM " + type_tablename + " eav";
            else
              q = string.Format("SELECT eav.entity_id AS entity_id FROM {0} eav WHERE attrib_id == {1}", type_tablename, at.id);

            // The lambda steps the statement itself and reads column 0 as the entity id.
            // states.Set ignores ids at or above states.Count, and the interrupt check leaves in
            // the middle of the result.
            dbc.sqlc.ExecuteCustom(null, (user_data, statementHandle) =>
              {
                while (SQLite.SQLite3.Step(statementHandle) == SQLite.SQLite3.Result.Row)
                {
                  if (dbc.IsRequestInterrupt)
                    return;

                  int entity_id = SQLite.SQLite3.ColumnInt(statementHandle, 0);
                  // States[EntityId]
                  states.Set(entity_id, true);
                }
              }
            , q);
          }
        }

        /// <summary>
        /// Row callback for ExecuteCustom that receives a UserDataCustomQuery. Like the loop in
        /// doAttrib, it sets one bit for each returned entity_id.
        /// </summary>
        void actionCustomQuery(object user_data, IntPtr statementHandle)
        {
          UserDataCustomQuery data = user_data as UserDataCustomQuery;
          var dbc = data.dbc;
          var states = data.states;

          while (SQLite.SQLite3.Step(statementHandle) == SQLite.SQLite3.Result.Row)
          {
            if (dbc.IsRequestInterrupt)
              return;

            int entity_id = SQLite.SQLite3.ColumnInt(statementHandle, 0);
            // States[EntityId]
            states.Set(entity_id, true);
          }
        }

        /// <summary>
        /// Same row loop, but appends each entity_id as text to data.entityIds instead of setting
        /// bits, so a repeated id is added again.
        /// </summary>
        void actionCustomQueryByEntityId(object user_data, IntPtr statementHandle)
        {
          UserDataCustomQueryByEntityId data = user_data as UserDataCustomQueryByEntityId;
          var dbc = data.dbc;
          List<string> eids = data.entityIds;

          while (SQLite.SQLite3.Step(statementHandle) == SQLite.SQLite3.Result.Row)
          {
            if (dbc.IsRequestInterrupt)
              return;

            int entity_id = SQLite.SQLite3.ColumnInt(statementHandle, 0);
            // States[EntityId]
            eids.Add(entity_id.ToString());
          }
        }

        /// <summary>
        /// This function splits by sql maximum restiction of 999 args per query
        /// </summary>
        void executeCustom(Props5.ArrayStates states, Props5.DBConnection dbc, PropertyCondition condition, string query, string item, params object[] args)
        {
          // When Values is null or empty, the method logs and returns without querying, and states
          // is left unchanged.
          int cntValues = condition.Value.Values != null ? condition.Value.Values.Count : 0;

          if (cntValues == 0)
          {
            if (condition.Value.Values == null)
              Log.Write(string.Format("Search.executeCustom: Values is null"));
            else
              Log.Write(string.Format("Search.executeCustom: Values count == 0"));

            return;
          }

          // 999 is SQLite's default limit of bound parameters per statement. The fixed args count
          // toward it, and surplus values are left out of the query. Example: 3 fixed args and
          // 1000 values keep 996 values.
          if (cntValues + args.Length > 999)
          {
            Log.Write(string.Format("Search.executeCustom: Values count clamped {0} -> {1}", cntValues, 999 - args.Length));
            // sqlite3 Go! :D
            cntValues = 999 - args.Length;
          }

          StringBuilder sb = new StringBuilder(query);

          sb.Append(" (");

          // item is repeated once per value. The copies are joined with OR so that any value
          // matches, or with AND for not_equals so that an entity must differ from every value.
          // Example: two values with equals give " (item OR item)".
          for (int i = 0; i < cntValues; i++)
          {
            if (i != 0)
              sb.Append(condition.Test == PropertyCondition.TestEnum.not_equals ? " AND " : " OR ");

            sb.Append(item);
          }

          sb.Append(")");

          // "SELECT eav.entity_id AS entity_id FROM  type_tablename eav WHERE attrib_id = ? ) AND ( `value_string` [Eq[C][D][W]]<>|= ? OR `value_string` [Eq[C][D][W]]<>|= ?)";
          object[] args_ = new object[args.Length + condition.Value.Values.Count];
          // Fixed args are copied first because their placeholders come before the value list in
          // query.
          int j = 0;
          for (int i = 0; i < args.Length; i++)
            args_[j++] = args[i];

          // String types bind condition.cachedValue, indexed like Values, instead of the raw
          // values. Other types bind each value's AsObject.
          if (condition.Value.Type == Props5.Search.PropertyCondition.DataType.TypeEnum.DisplayString || condition.Value.Type == Props5.Search.PropertyCondition.DataType.TypeEnum.IdentifierString)
          {
            for (int i = 0; i < cntValues; i++)
            {
              args_[j++] = condition.cachedValue[i];
            }
          }
          else
          {
            for (int i = 0; i < cntValues; i++)
            {
              args_[j++] = condition.Value.Values[i].AsObject;
            }
          }

          // Rows go to actionCustomQuery, which sets the matching bits in states.
          dbc.sqlc.ExecuteCustom(new UserDataCustomQuery()
          {
            dbc = dbc,
            states = states
          }, actionCustomQuery, sb.ToString(), args_);

        }

        /// <summary>
        /// Builds the comparison function name from the string flags in the fixed order C, D, W.
        /// Ignoring case and width gives "EqCW"; no flags gives "Eq".
        /// </summary>
        string sqlFuncEqName(PropertyCondition.FlagsEnum flags)
        {
          StringBuilder sb = new StringBuilder();
          sb.Append("Eq");
          if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCase) != 0)
            sb.Append("C");

          if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueDiacritics) != 0)
            sb.Append("D");

          if ((flags & PropertyCondition.FlagsEnum.IgnoreStringValueCharacterWidths) != 0)
            sb.Append("W");

          return sb.ToString();
        }

        internal static SQLite.IIcuTransliterator icuTransliterator;
      }
    }
  }
}
