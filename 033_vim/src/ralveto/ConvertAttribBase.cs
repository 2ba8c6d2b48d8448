/*
 * Defines the search-expression model: operators and operands for a stack evaluator, a per-run
 * evaluation context, and condition types that nest inside each other. A Set holds an infix token
 * list whose condition tokens can be SetConditions or SmartSelectionConditions, so Traverse,
 * TraverseStorages, Equals and FillEqualsContext recurse through Set → Token → Condition → Set.
 * Every model type has a constructor from its vim.SearchProto message and a create method back to
 * it, and a Set can also be built from an NwExchange findspec. Equality runs through a shared
 * ConditionEqualsContext whose asSmart and isLink flags each condition saves, changes and restores
 * as it descends.
 */
using System;
using System.Collections.Generic;

namespace ralveto
{
public partial class Project : System.IDisposable
{
 public partial class Props5
 {
   public partial class Search
   {
class UserDataCustomQuery
{
public DBConnection dbc;
public ArrayStates states;
}
class UserDataCustomQueryByEntityId
{
public DBConnection dbc;
public List<string> entityIds;
}
public class Operation
{
public enum Op
{
 LeftBracket,
 RightBracket,
 OR,
 AND,
 NOT,

 PruneBelow,
 Below,

 SEARCH_IN
}
public Op op { get; private set; }
/// <summary>
/// Priority is the enum position, so the declaration order of Op is the precedence order: OR is 2,
/// AND is 3 and NOT is 4, so AND binds tighter than OR.
/// </summary>
public int Priority { get { return (int) op; } }
public override string ToString()
{
 switch(op)
  {
  case Op.LeftBracket: return "(";
  case Op.RightBracket: return ")";
  }
 return op.ToString();
}
public Operation(Op op)
{
 this.op= op;
}
/// <summary>
/// Only bracket, operator and SEARCH_IN tokens are mapped; TokenEnum.Condition matches no case, so
/// op keeps its default value LeftBracket.
/// </summary>
public Operation(Set.TokenEnum token)
{
 switch(token)
  {
  case Set.TokenEnum.LeftBracket: op= Op.LeftBracket; break;
  case Set.TokenEnum.RightBracket: op= Op.RightBracket; break;
  case Set.TokenEnum.OR: op= Op.OR; break;
  case Set.TokenEnum.AND: op= Op.AND; break;
  case Set.TokenEnum.NOT: op= Op.NOT; break;
  case Set.TokenEnum.SEARCH_IN: op= Op.SEARCH_IN; break;
  }
}
}
public class Operand
{
public Condition condition;
public ArrayStates arrayStates;
public override string ToString()
{
 // The subclass check comes first because PropertyConditionFirstObject reports the same
 // ConditionType as its base and would otherwise be indistinguishable in the output.
 if(condition is PropertyConditionFirstObject) return "FirstObject";
 return condition.ConditionType.ToString();
}
public Operand(Condition condition)
{
 this.condition= condition;
}
}
public class Context
{
public System.Collections.Generic.Stack<Operand> stack= new System.Collections.Generic.Stack<Operand>();

public ArrayStates result;
public bool isAnyParentSelected;
public ArrayStates synced;

//надо сохранять между execy
public IEnumerator<ResultExecStep> exec;

//data
public SectionBoxCondition sectionBoxCondition;
public ResultExecStep resultStep;

/// <summary>
/// Pops every operand and returns its pooled ArrayStates to dbc, nulling the reference so the same
/// array can't be returned twice. result and isAnyParentSelected are left as they are.
/// </summary>
public void Reset(DBConnection dbc)
{
 while(stack.Count > 0)
  {
  Operand o= stack.Pop();
  if(o.arrayStates != null)
   {
   dbc.poolArrayStates.Put(o.arrayStates);
   o.arrayStates= null;
   }
  }
 synced= null;
 // Dropping the enumerator makes the next run start from its first step instead of resuming the
 // saved one.
 exec= null;
}
}
public class AppendContext
{
 public bool recurses_loop= false;//надо обязательно устанавливать false
 public System.Threading.CancellationToken cancellationToken= System.Threading.CancellationToken.None;
 public bool asSmart= false;
 public bool isLink= false;
 public SetRef not_found_set = null;
 /// <summary>
 /// Holds set GUIDs; a HashSet ignores duplicates, so each GUID is recorded once.
 /// </summary>
 public HashSet<Guid> setLoaded= new System.Collections.Generic.HashSet<System.Guid>();
}
public interface Condition
{
ConditionEnum ConditionType { get; }

/// <summary>
/// In the implementations shown, a null return from enter skips both the children and leave for
/// that node; non-condition tokens go to token.
/// </summary>
void Traverse(Func<Condition,object> enter,Action<Condition,object> leave,Action<Set.TokenEnum> token);
/// <summary>
/// Returning false from action stops the descent below that condition.
/// </summary>
void Traverse(Func<Condition,bool> action);
void TraverseStorages(Action<SelectionCondition> action);
long AmountParrots { get; }
bool Equals(Condition other, ConditionEqualsContext context);
void FillEqualsContext(ConditionEqualsContext context);
}
public enum ConditionEnum
{
 Set,
 Property,
 SectionBox,
 SmartSelection,
 Selection,
 Current,
 Empty
}
public partial class PropertyCondition: BaseCondition
{
public partial class DataType
{
/// <summary>
/// Reads only the first Text entry; when nw.data is null nothing is set and Values stays
/// unassigned. A failed parse keeps the zero default, e.g. "3.5" gives 3.5 but "abc" gives 0.0. The
/// casts to db.AttribBase.ValueType carry the numeric value across unchanged, e.g. Double stays 2.
/// </summary>
internal DataType(NwExchange.dataType nw)
{
if(nw.data != null)
 {
 setType(nw.data.type);

 string _displayValue= null;
 if(nw.data.Text != null && nw.data.Text.Length > 0) _displayValue= nw.data.Text[0];

 NameType name= null;
 if(nw.data.name != null) name= new Project.Props5.Search.PropertyCondition.NameType(nw.data.name);

 Values= new System.Collections.Generic.List<Project.Props5.Value>(1);

 switch(Type)
  {
  case DataType.TypeEnum.Double:
  case DataType.TypeEnum.Linear:
  case DataType.TypeEnum.Angle:
  case DataType.TypeEnum.Area:
  case DataType.TypeEnum.Volume:
  {
  double r= 0.0;
  if(_displayValue != null) double.TryParse(_displayValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out r);
  Values.Add(new Project.Props5.Value((db.AttribBase.ValueType) Type, r));
  }break;
  
  case DataType.TypeEnum.Long:
  case DataType.TypeEnum.Time:
  {
  long v= 0;
  if(_displayValue != null) long.TryParse(_displayValue, out v);
  Values.Add(new Project.Props5.Value((db.AttribBase.ValueType) Type, v));
  }break;
  
  case DataType.TypeEnum.Bool:
  {
  bool v= false;
  // Case-insensitive match against "true", e.g. "TRUE" stores 1 and any other text stores 0.
  if(_displayValue != null) v= string.Equals(_displayValue, "true", System.StringComparison.InvariantCultureIgnoreCase);
  Values.Add(new Project.Props5.Value((db.AttribBase.ValueType) Type, (long)(v ? 1 : 0)));
  }break;
  
  case DataType.TypeEnum.DisplayString:
  {
  string v= _displayValue;
  // Display strings fall back to the name's Value, identifier strings below to its Internal, and
  // both end at an empty string.
  if(v == null && name != null) v= name.Value;
  if(v == null) v= string.Empty;
  Values.Add(new Project.Props5.Value((db.AttribBase.ValueType) Type, v));
  }break;

  case DataType.TypeEnum.IdentifierString:
  {
  string v= _displayValue;
  if(v == null && name != null) v= name.Internal;
  if(v == null) v= string.Empty;
  Values.Add(new Project.Props5.Value((db.AttribBase.ValueType) Type, v));
  }break;

  }
 }
}
public enum TypeEnum
{
 None= 0,
 Long= 1,
 Double = 2,
 Bool = 3,
 IdentifierString = 4,
 DisplayString = 5,
 Time = 6,
 Linear = 7,
 Angle = 8,
 Area = 9,
 Volume = 10
}
}
[Flags]
public enum FlagsEnum
{
 IgnoreCategoryUserName= 0x0001,
 IgnoreCategoryInternalName= 0x0002,
 IgnorePropertyUserName= 0x0004,
 IgnorePropertyInternalName= 0x0008,
 IgnoreStringValueCase= 0x0010,
 IgnoreStringValueDiacritics= 0x0020,
 IgnoreStringValueCharacterWidths= 0x0040,
 InfCategory= 0x0080,
 InfValue= 0x0100,
 CategoryWithSpaces= 0x0200,
 ValueWithSpaces= 0x0400,
 MatchCase= 0x0800,
 MatchWholeWord= 0x1000,
 ValueAsWords= 0x2000
}
/// <summary>
/// Bit layout differs from FlagsEnum (here diacritics is 0x0080, there 0x0020), so values can't be
/// cast between the two; NOT and OR are read by Set(findspec).
/// </summary>
[Flags]
internal enum NwFlagsEnum
{
 IgnoreCategoryUserName= 0x0001,
 IgnoreCategoryInternalName= 0x0002,
 IgnorePropertyUserName= 0x0004,
 IgnorePropertyInternalName= 0x0008,
 IgnoreStringValueCase= 0x0010,
 NOT= 0x0020,
 OR= 0x0040,
 IgnoreStringValueDiacritics= 0x0080,
 IgnoreStringValueCharacterWidths= 0x0100
}
public enum TestEnum
{
 never,
 attrib,
 no_attrib,
 prop,
 no_prop,
 same_type,
 equals,
 not_equals,
 less_than,
 less_equal,
 greater_equal,
 greater_than,
 contains,
 wildcard
}
}
public class PropertyConditionFirstObject: PropertyCondition
{
public PropertyConditionFirstObject(FlagsEnum Flags,NameType Category,NameType Property,DataType Value, TestEnum Test): base(Flags,Category,Property,Value,Test)
{
}
}
public class SetCondition: BaseCondition
{
public override ConditionEnum ConditionType { get { return ConditionEnum.Set; } }
/// <summary>
/// enter runs before the nested set and leave after it, receiving enter's return value.
/// </summary>
public override void Traverse(Func<Condition, object> enter,Action<Condition,object> leave, Action<Project.Props5.Search.Set.TokenEnum> token)
{
var ret= enter(this);
if(ret != null)
 {
 if(set != null) set.Traverse(enter,leave,token);
 leave(this,ret);
 }
}
public override void Traverse(Func<Condition,bool> action)
{
if(!action(this)) return;

if(set != null) set.Traverse(action);
}
public override void TraverseStorages(Action<SelectionCondition> action)
{
if(set != null) set.TraverseStorages(action);
}
/// <summary>
/// Example: base plus 16, plus 64 when Ref exists, plus 20 + 20·n for a set of n tokens; with Ref
/// and 3 tokens the total is base+16+64+80.
/// </summary>
public override long AmountParrots { get { return base.AmountParrots+16 + (Ref?.AmountParrots ?? 0) + (set?.AmountParrots ?? 0); } }

public SetRef Ref { get; private set; }
public Project.Props5.Search.Set set { get; internal set; }
public void SetSet(Set otherSet)
{
set= otherSet;
}
public override bool Equals(Condition _other, ConditionEqualsContext context)
	{
	var other= _other as SetCondition;
	if(other != null)
		{
		if(context.asSmart)
			{
			 //если не сравним устанавливные сеты то сравнить их 
			 //смысл выполнения такого сравнения в том, что может быть предыдущий сет не сравним. а следующий уже сравним, в этом случае сравнение положительное
			return Project.Props5.Search.Set.IsEquals(set,other.set, context);
			}
		else
			{
			context.existMarkerSearchSet= true; // сразу выходим, так как сеты сравнимы только на последнем шаге
			// Two missing Refs compare equal, because null == null on the GUIDs.
			return Ref?.GUID == other.Ref?.GUID;
			}
		}
		return false;
	}
	public override void FillEqualsContext(ConditionEqualsContext context)
	{
	if(context.asSmart)
		{
		 set?.FillEqualsContext(context);
		}
	else
		{
		context.existMarkerSearchSet= true; // сразу выходим, так как сеты сравнимы только на последнем шаге
		}
	}
/// <summary>
/// Writes exactly one side: for a marker search set only set_ref, otherwise only the inline set.
/// </summary>
public vim.SearchProto.SetCondition create(bool forMarkerSearchSet)
{
return
new vim.SearchProto.SetCondition
 {
 set_ref= Ref != null && forMarkerSearchSet ? Ref.create(): null,
 set= forMarkerSearchSet ? null: set != null ? set.create(forMarkerSearchSet) : null,
 };
}
public SetCondition(vim.SearchProto.SetCondition s)
{
Ref= s.set_ref != null ? new SetRef(s.set_ref) : null;
set= s.set != null ? new Set(s.set) : null;
}
public SetCondition(SetRef Ref, Set set)
{
this.Ref= Ref;
this.set= set;
}
}
public class SmartSelectionCondition: BaseCondition
{
public enum ModeEnum
{
Selected,
Below
}
public override ConditionEnum ConditionType { get { return ConditionEnum.SmartSelection; } }
public override void Traverse(Func<Condition, object> enter,Action<Condition,object> leave, Action<Project.Props5.Search.Set.TokenEnum> token)
{
var ret= enter(this);
if(ret != null)
 {
 foreach(var cond in Items) cond.Traverse(enter,leave,token);
 leave(this,ret);
 }
}
public override void Traverse(Func<Condition,bool> action)
{
if(!action(this)) return;

foreach(var cond in Items) cond.Traverse(action);
}
public void TraverseStorages(Action<SelectionCondition> action,bool asAppearSet)
{
// Skips a link condition when collecting storages for an appear set.
if(asAppearSet && IsLink) return;
TraverseStorages(action);
}
public override void TraverseStorages(Action<SelectionCondition> action)
{
foreach(var cond in Items) cond.TraverseStorages(action);
}
/// <summary>
/// Example: with 3 items this is base + 4 + 8 + 24.
/// </summary>
public override long AmountParrots { get { return base.AmountParrots + 4+8+(Count*8);} }
public long TotalAmountParrots { 
	get
	{
		long total= 0;
		// Sums over this condition and every nested one, since Traverse calls the action on this
		// node first and returning true keeps descending.
		Traverse(cond => {total += cond.AmountParrots; return true;});
		return total;
	} 
}
public ModeEnum Mode { get; protected set; }
public List<Condition> Items { get; protected set; }
public int Count { get { return Items != null ? Items.Count : 0;} }
public bool Empty { get { return Items != null ? Items.Count == 0: true;} }

/// <summary>
/// True only for exactly one item that is a SetCondition carrying a Ref.
/// </summary>
public bool IsLink
{
get
{
return Items != null && Items.Count == 1 && Items[0] is SetCondition && (Items[0] as SetCondition).Ref != null;
}
}

public SetRef LinkRef
{
 get
{
 return IsLink ? (Items[0] as SetCondition).Ref : null;
}
}
public LinkFoundStatusEnum ExecLinkFoundStatus { get; set; } = LinkFoundStatusEnum.Ok;
/// <summary>
/// Queried from SearchSets on every read, unlike ExecLinkFoundStatus, which holds whatever was
/// assigned to it.
/// </summary>
public LinkFoundStatusEnum CurrentLinkFoundStatus
{
 get
	{
    if(IsLink)
		{
        var linkRef= (Items[0] as SetCondition).Ref;

		return vim.Marker.api.SearchSets.GetLinkFoundStatus(linkRef);
		}
    return LinkFoundStatusEnum.Ok;
	}
}

public override bool Equals(Condition _other, ConditionEqualsContext context)
	{
	var other= _other as SmartSelectionCondition;
	if(other != null)
		{
		// Saves the caller's flags: a pending isLink is consumed by the first smart level, any
		// deeper level switches to asSmart comparison, and the flag is restored at the end so
		// sibling comparisons are unaffected.
		var asSmart= context.asSmart;
		if(context.isLink) context.isLink= false;
		else context.asSmart= true;

		var ret= true;
		// Single-pass loop used as a block, so each break lands on the shared flag restore.
		while(true)
			{
			if(Mode != other.Mode)
				{
				ret= false;
				break;
				}
			if(Items == null)
				{
				ret= other.Items == null;
				break;
				}
			if(other.Items == null)
				{
				ret= Items == null;
				break;
				}
			var count= Items.Count;
			if(count != other.Items.Count)
				{
				ret= false;
				break;
				}
			for(var i= 0; i< count; i++)
				{
				if(!BaseCondition.IsEquals(Items[i], other.Items[i], context))
					{
					ret= false;
					// This break leaves only the for loop; the break below then exits the outer
					// block.
					break;
					}
				}
			break;
			}
		context.asSmart= asSmart;
		return ret;
		}
		return false;
	}
	public override void FillEqualsContext(ConditionEqualsContext context)
	{
		// Uses the same save, consume and restore handling of isLink and asSmart as Equals.
		var asSmart = context.asSmart;
		if (context.isLink) context.isLink = false;
		else context.asSmart = true;

		var count = Items?.Count ?? 0;
		for (var i = 0; i < count; i++)
		{
			Items[i].FillEqualsContext(context);
		}
		context.asSmart = asSmart;
	}
public vim.SearchProto.SmartSelectionCondition createForAppearSet()
{
	// For a link only the first item is written, with forMarkerSearchSet true, so its SetCondition
	// keeps set_ref and drops the inline set.
	if(IsLink)
		{
		 var condition= new vim.SearchProto.SmartSelectionCondition
		    {
		    mode= (int) Mode,
		    items= new System.Collections.Generic.List<vim.SearchProto.Condition>()
		    };
		    var item= Project.Props5.Search.create(Items[0], true);

			if(item != null) condition.items.Add(item);
		    return condition;
		}

	var other= create();
	return other;
}//апоминаем в этом сете ТОЛЬКО первый сет - он нужен для сравнения изменений сохраняемых сетов после укакументирования
public vim.SearchProto.SmartSelectionCondition create(bool forMarkerSearchSet= false)
{
	var condition= new vim.SearchProto.SmartSelectionCondition
	{
	mode= (int) Mode,
	items= new System.Collections.Generic.List<vim.SearchProto.Condition>()
	};
	forMarkerSearchSet= false;
	foreach(var cond in Items)
	{
		var item= Project.Props5.Search.create(cond, forMarkerSearchSet);
		// Items that convert to null are dropped rather than written as empty entries.
		if(item != null) condition.items.Add(item);
	}
	return condition;
}
public SmartSelectionCondition(vim.SearchProto.SmartSelectionCondition s)
{
// Any other mode value leaves Mode at its default, Selected.
if(s.mode == 0 || s.mode == 1) Mode= (ModeEnum) s.mode;
Items= new List<Condition>();
foreach(var cond in s.items)
	{
	var item= Project.Props5.Search.create(cond);
	if(item != null) Items.Add(item);
	}
}
public SmartSelectionCondition(ModeEnum Mode, List<Condition> Items)
{
this.Mode= Mode;
this.Items= Items;
}
public SmartSelectionCondition()
{
}
}

public class SetRef
{
public System.Guid GUID { get; private set; }
public List<string> Path { get; private set; }

public long AmountParrots { get { return 64; } } 

/// <summary>
/// Example output: "GUID: &lt;guid&gt; Path: a/b/c"; the Path part is omitted when Path is null.
/// </summary>
public override string ToString()
	{
	var builder= new System.Text.StringBuilder();
	builder.Append("GUID: ");
	builder.Append(GUID.ToString());
	if (Path != null)
	{
		builder.Append(" Path: ");
		for(var i= 0; i< Path.Count; i++)
		{
			if(i != 0) builder.Append('/');
			builder.Append(Path[i]);
		}
	}
	return builder.ToString();
	}
/// <summary>
/// Path is copied into a new list, so Path must be non-null here.
/// </summary>
public vim.SearchProto.SetRef create()
{
	var ret= new vim.SearchProto.SetRef
	{
	 GUID= GUID,
	 path= new System.Collections.Generic.List<string>(Path)
	};
	ret.update_guid();
	return ret;
}
public SetRef(vim.SearchProto.SetRef s)
{
s.update_GUID();
GUID= s.GUID;
Path= new System.Collections.Generic.List<string>(s.path);// нужно имя в случае public/* or private/* патамучто группы мержаться из разных полных имен
}
/// <summary>
/// Keeps the caller's list itself, so later changes to it show through Path.
/// </summary>
public SetRef(System.Guid guid,List<string> Path)
{
GUID= guid;
this.Path= Path;
}
}
public enum ResultExecStep
{
PruneBelow,
Below,
End
}
public enum LinkFoundStatusEnum
{
Ok,
Broken,
Recursive,
SharedToPersonal,
NotFound
}
public class Set
{
public enum TokenEnum
{
Condition,
LeftBracket,
RightBracket,
OR,
AND,
NOT,
SEARCH_IN
}
public enum ResolutionEnum
{
Any,
FirstObject
}
public bool IsPruneBelow { get; private set; }
public ResolutionEnum Resolution { get; private set; }
public List<Token> Expression { get; private set; }

/// <summary>
/// Non-condition tokens match on Type alone; condition tokens are also compared recursively through
/// BaseCondition.IsEquals with the same context.
/// </summary>
public static bool IsEquals(Set o0, Set o1, ConditionEqualsContext context)
	{
	if(o0 == null) return o1 == null;
	if(o1 == null) return o0 == null;
	if(o0.IsPruneBelow != o1.IsPruneBelow) return false;
	if(o0.Resolution != o1.Resolution) return false;
	if(o0.Expression == null) return o1.Expression == null;
	if(o1.Expression == null) return o0.Expression == null;
	int count= o0.Expression.Count;
	if(count != o1.Expression.Count) return false;
	for(int n= 0; n< count; n++)
		{
		var t0= o0.Expression[n];
		var t1= o1.Expression[n];
		if(t0 == null) return t1 == null;
		if(t1 == null) return t0 == null;
		if(t0.Type != t1.Type) return false;
		if(t0.Type == TokenEnum.Condition)
			{
			if(!BaseCondition.IsEquals(t0.condition, t1.condition, context)) return false;
			}
		}
	return true;
	}
public void FillEqualsContext(ConditionEqualsContext context)
	{
	var count = Expression?.Count ?? 0;
	for (int n = 0; n < count; n++)
	{
		var t0 = Expression[n];
		if (t0 != null && t0.Type == TokenEnum.Condition && t0.condition != null)
		{
		    t0.condition.FillEqualsContext(context);
		}

	}
	}
/// <summary>
/// Example: 5 tokens give 20 + 100 = 120.
/// </summary>
public long AmountParrots { get { return 20 + ((Expression?.Count ?? 0)*20); } }
public class Token
{
public TokenEnum Type { get; private set; }
public Condition condition { get; private set; }
public vim.SearchProto.Set.Token create(bool forMarkerSearchSet= false)
{
 return new vim.SearchProto.Set.Token
  {
  type= (int) Type,
  condition= condition != null ? Project.Props5.Search.create(condition, forMarkerSearchSet): null
  };
}
public Token(vim.SearchProto.Set.Token s)
{
Type= (TokenEnum) s.type;
if(s.condition != null) condition= Project.Props5.Search.create(s.condition);
}
/// <summary>
/// Enforces the invariant that only Condition tokens carry a condition and every Condition token
/// has one.
/// </summary>
public Token(TokenEnum Type, Condition condition= null)
{
this.Type= Type;
this.condition= condition;
if(Type == TokenEnum.Condition)
	{
    if(condition == null) throw new System.ArgumentException("condition == null");
	}
else
	{
    if(condition != null) throw new System.ArgumentException("condition != null");
	}
}
}
public vim.SearchProto.Set create(bool forMarkerSearchSet)
{
var marker= new vim.SearchProto.Set
 {
 prune_below= IsPruneBelow,
 resolution= (int) Resolution,
 expression= new System.Collections.Generic.List<vim.SearchProto.Set.Token>()
 };
foreach(var t in Expression) marker.expression.Add(t.create(forMarkerSearchSet));
return marker;
}
public Set(vim.SearchProto.Set s)
{
IsPruneBelow= s.prune_below;
// Any positive value maps to FirstObject, e.g. 2 as well as 1; zero or less stays Any.
if(s.resolution > 0) Resolution= ResolutionEnum.FirstObject;
Expression= new System.Collections.Generic.List<Token>();
foreach(var t in s.expression) Expression.Add(new Token(t));
}
public Set(bool IsPruneBelow, ResolutionEnum Resolution, System.Collections.Generic.List<Token> Expression)
{
this.IsPruneBelow= IsPruneBelow;
this.Resolution= Resolution;
this.Expression= Expression;
}
/// <summary>
/// Turns the flat condition list into an infix expression. The operator before each condition after
/// the first comes from that condition's own flags. Example: A with flags 0, B with 0x40 and C with
/// 0x60 give A OR B OR NOT C.
/// </summary>
public Set(NwExchange.findspec find)
{
int disjoint= 0;
if(find.disjoint != null) int.TryParse(find.disjoint, out disjoint);
// A disjoint value that fails to parse counts as zero, so the set is not prune-below.
IsPruneBelow= disjoint != 0;

if(find.conditions != null)
 {
 Expression= new System.Collections.Generic.List<Token>();
 foreach(NwExchange.condition cond in find.conditions)
  {
  var nw_cond= new PropertyCondition(cond);
  int flags= 0;
  if(cond.flags != null) int.TryParse(cond.flags, out flags);

  if(Expression.Count > 0)
	{
    if((flags & (int) PropertyCondition.NwFlagsEnum.OR) != 0)
      Expression.Add(new Token(TokenEnum.OR));
    else
      Expression.Add(new Token(TokenEnum.AND));
   }
   if((flags & (int) PropertyCondition.NwFlagsEnum.NOT) != 0)
     Expression.Add(new Token(TokenEnum.NOT));
   Expression.Add(new Token(TokenEnum.Condition,nw_cond));
  }
 }

}
public void Traverse(Func<Condition,object> enter,Action<Condition,object> leave, Action<TokenEnum> token)
{
foreach(var t in Expression)
	if(t.Type == TokenEnum.Condition) t.condition.Traverse(enter,leave,token);
	else token(t.Type);
}
public void Traverse(Func<Condition,bool> action)
{
foreach(var t in Expression)
	if(t.Type == TokenEnum.Condition) t.condition.Traverse(action);
}
public void TraverseStorages(Action<SelectionCondition> action)
{
foreach(var t in Expression)
	if(t.Type == TokenEnum.Condition) t.condition.TraverseStorages(action);
}
}
   }
 }
}
}
