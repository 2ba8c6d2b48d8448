// Stand-in for the Revit API (RevitAPI.dll): FilteredElementCollector and the element filters, over the in-memory document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> _items;
        public FilteredElementCollector(Document document) { _items = document.Elements.ToList(); }
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View;
            _items = document.Elements.Where(e => !(e is View) && (view == null || !e.IsHidden(view))
                && (!e.ViewSpecific || e.OwnerViewId == viewId)).ToList();
        }
        public FilteredElementCollector(Document document, ICollection<ElementId> ids) { _items = ids.Select(document.GetElement).Where(e => e != null).ToList(); }
        FilteredElementCollector Where(Func<Element, bool> f) { _items = _items.Where(f).ToList(); return this; }
        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Category?.BuiltInCategory == category);
        public FilteredElementCollector OfCategoryId(ElementId id) => Where(e => e.Category?.Id == id);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => !e.ViewSpecific);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);
        public FilteredElementCollector Excluding(ICollection<ElementId> ids) => Where(e => !ids.Contains(e.Id));
        public FilteredElementCollector IntersectWith(FilteredElementCollector other) { var s = new HashSet<Element>(other._items); return Where(s.Contains); }
        public FilteredElementCollector UnionWith(FilteredElementCollector other) { _items = _items.Union(other._items).ToList(); return this; }
        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public Element FirstElement() => _items.FirstOrDefault();
        public ElementId FirstElementId() => _items.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => _items.Count();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public FilteredElementIdIterator GetElementIdIterator() => new FilteredElementIdIterator(_items.Select(e => e.Id).ToList());
        public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(_items.ToList());
    }
    public partial class FilteredElementIdIterator : IEnumerator<ElementId>
    {
        readonly List<ElementId> _ids; int _i = -1;
        internal FilteredElementIdIterator(List<ElementId> ids) { _ids = ids; }
        public ElementId Current => _ids[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _ids.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
    }
    public partial class FilteredElementIterator : IEnumerator<Element>
    {
        readonly List<Element> _items; int _i = -1;
        internal FilteredElementIterator(List<Element> items) { _items = items; }
        public Element Current => _items[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() => _i = -1;
        public void Dispose() { }
    }

    public abstract partial class ElementFilter : IDisposable
    {
        protected ElementFilter(bool inverted = false) { Inverted = inverted; }
        public bool Inverted { get; }
        public bool PassesFilter(Element e) => Test(e) != Inverted;
        public bool PassesFilter(Document document, ElementId id) => PassesFilter(document.GetElement(id));
        protected abstract bool Test(Element e);
        public void Dispose() { }
    }
    public partial class ElementClassFilter : ElementFilter
    {
        readonly Type _type;
        public ElementClassFilter(Type type, bool inverted = false) : base(inverted) { _type = type; }
        protected override bool Test(Element e) => _type.IsInstanceOfType(e);
    }
    public partial class ElementCategoryFilter : ElementFilter
    {
        readonly ElementId _id;
        public ElementCategoryFilter(BuiltInCategory category, bool inverted = false) : base(inverted) { _id = new ElementId(category); }
        public ElementCategoryFilter(ElementId id, bool inverted = false) : base(inverted) { _id = id; }
        protected override bool Test(Element e) => e.Category?.Id == _id;
    }
    public partial class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<ElementId> _ids;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted = false) : base(inverted) { _ids = new HashSet<ElementId>(categories.Select(c => new ElementId(c))); }
        protected override bool Test(Element e) => e.Category != null && _ids.Contains(e.Category.Id);
    }
    public partial class ElementLevelFilter : ElementFilter
    {
        readonly ElementId _level;
        public ElementLevelFilter(ElementId levelId, bool inverted = false) : base(inverted) { _level = levelId; }
        protected override bool Test(Element e) => e.LevelId == _level;
    }
    public partial class FamilyInstanceFilter : ElementFilter
    {
        readonly ElementId _symbol;
        public FamilyInstanceFilter(Document document, ElementId familySymbolId) : base(false) { _symbol = familySymbolId; }
        protected override bool Test(Element e) => e is FamilyInstance f && f.Symbol?.Id == _symbol;
    }
    public partial class ElementIsElementTypeFilter : ElementFilter
    {
        public ElementIsElementTypeFilter(bool inverted = false) : base(inverted) { }
        protected override bool Test(Element e) => e is ElementType;
    }
    public partial class LogicalOrFilter : ElementFilter
    {
        readonly IList<ElementFilter> _filters;
        public LogicalOrFilter(IList<ElementFilter> filters) : base(false) { _filters = filters; }
        public LogicalOrFilter(ElementFilter a, ElementFilter b) : this(new List<ElementFilter> { a, b }) { }
        protected override bool Test(Element e) => _filters.Any(f => f.PassesFilter(e));
    }
    public partial class LogicalAndFilter : ElementFilter
    {
        readonly IList<ElementFilter> _filters;
        public LogicalAndFilter(IList<ElementFilter> filters) : base(false) { _filters = filters; }
        public LogicalAndFilter(ElementFilter a, ElementFilter b) : this(new List<ElementFilter> { a, b }) { }
        protected override bool Test(Element e) => _filters.All(f => f.PassesFilter(e));
    }
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        readonly Outline _o;
        public BoundingBoxIntersectsFilter(Outline outline, bool inverted = false) : base(inverted) { _o = outline; }
        protected override bool Test(Element e)
        {
            var b = e.get_BoundingBox(null);
            return b != null && b.Min.X <= _o.MaximumPoint.X && b.Max.X >= _o.MinimumPoint.X && b.Min.Y <= _o.MaximumPoint.Y
                && b.Max.Y >= _o.MinimumPoint.Y && b.Min.Z <= _o.MaximumPoint.Z && b.Max.Z >= _o.MinimumPoint.Z;
        }
    }

    public partial class ParameterValueProvider
    {
        public ParameterValueProvider(ElementId parameterId) { ParameterId = parameterId; }
        public ElementId ParameterId { get; }
        internal Parameter Of(Element e) => e.Parameters.Cast<Parameter>().FirstOrDefault(p => p.Id == ParameterId);
    }
    public abstract partial class FilterRule
    {
        internal abstract bool Test(Element e);
        public ElementId GetRuleParameter() => Provider.ParameterId;
        internal ParameterValueProvider Provider;
    }
    public abstract partial class FilterStringRuleEvaluator { internal abstract bool Test(string a, string b); }
    public partial class FilterStringEquals : FilterStringRuleEvaluator { internal override bool Test(string a, string b) => string.Equals(a, b); }
    public partial class FilterStringContains : FilterStringRuleEvaluator { internal override bool Test(string a, string b) => a != null && a.Contains(b); }
    public abstract partial class FilterNumericRuleEvaluator { internal abstract bool Test(double a, double b); }
    public partial class FilterNumericEquals : FilterNumericRuleEvaluator { internal override bool Test(double a, double b) => Math.Abs(a - b) < 1e-9; }
    public partial class FilterStringRule : FilterRule
    {
        readonly FilterStringRuleEvaluator _eval; readonly string _value;
        public FilterStringRule(ParameterValueProvider provider, FilterStringRuleEvaluator evaluator, string value) { Provider = provider; _eval = evaluator; _value = value; }
        public FilterStringRule(ParameterValueProvider provider, FilterStringRuleEvaluator evaluator, string value, bool caseSensitive) : this(provider, evaluator, value) { }
        public string RuleString => _value;
        internal override bool Test(Element e) => _eval.Test(Provider.Of(e)?.AsString(), _value);
    }
    public partial class FilterElementIdRule : FilterRule
    {
        readonly FilterNumericRuleEvaluator _eval; readonly ElementId _value;
        public FilterElementIdRule(ParameterValueProvider provider, FilterNumericRuleEvaluator evaluator, ElementId value) { Provider = provider; _eval = evaluator; _value = value; }
        internal override bool Test(Element e) => _eval.Test(Provider.Of(e)?.AsElementId()?.Value ?? -1, _value.Value);
    }
    public partial class ElementParameterFilter : ElementFilter
    {
        readonly IList<FilterRule> _rules;
        public ElementParameterFilter(FilterRule rule, bool inverted = false) : base(inverted) { _rules = new List<FilterRule> { rule }; }
        public ElementParameterFilter(IList<FilterRule> rules, bool inverted = false) : base(inverted) { _rules = rules; }
        protected override bool Test(Element e) => _rules.All(r => r.Test(e));
        public IList<FilterRule> GetRules() => _rules;
    }

    public partial class ParameterFilterElement : Element
    {
        ElementFilter _filter;
        readonly ICollection<ElementId> _categories;
        ParameterFilterElement(Document document, string name, ICollection<ElementId> categories, ElementFilter filter) : base(document)
        {
            Name = name; _categories = categories; _filter = filter;
        }
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories) => new ParameterFilterElement(document, name, categories, null);
        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter filter) =>
            new ParameterFilterElement(document, name, categories, filter);
        public static bool IsNameUnique(Document document, string name) => !document.Elements.OfType<ParameterFilterElement>().Any(p => p.Name == name);
        public ICollection<ElementId> GetCategories() => _categories;
        public ElementFilter GetElementFilter() => _filter;
        public bool SetElementFilter(ElementFilter filter) { _filter = filter; return true; }
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document document, ICollection<ElementId> categories) => new List<ElementId>();
    }
}
