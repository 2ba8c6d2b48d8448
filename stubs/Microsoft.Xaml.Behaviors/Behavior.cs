// Stand-in for Microsoft.Xaml.Behaviors.Wpf: Behavior, Behavior<T>, BehaviorCollection and the
// Interaction.Behaviors attached collection (the members the suite calls).
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]
[assembly: XmlnsPrefix("http://schemas.microsoft.com/xaml/behaviors", "b")]

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>Base of a behavior: is attached to one object and hooks its events.</summary>
    public abstract class Behavior : Animatable
    {
        private readonly Type _associatedType;

        protected Behavior(Type associatedType) => _associatedType = associatedType;

        public DependencyObject AssociatedObject { get; private set; }

        protected Type AssociatedType => _associatedType;

        public void Attach(DependencyObject dependencyObject)
        {
            if (ReferenceEquals(dependencyObject, AssociatedObject)) return;
            if (AssociatedObject != null)
                throw new InvalidOperationException("The behavior is already attached to another object.");
            if (dependencyObject != null && !_associatedType.IsInstanceOfType(dependencyObject))
                throw new InvalidOperationException($"{GetType().Name} can't be attached to {dependencyObject.GetType().Name}.");
            AssociatedObject = dependencyObject;
            if (dependencyObject != null) OnAttached();
        }

        public void Detach()
        {
            if (AssociatedObject == null) return;
            OnDetaching();
            AssociatedObject = null;
        }

        protected virtual void OnAttached() { }

        protected virtual void OnDetaching() { }

        protected override Freezable CreateInstanceCore() => (Freezable)Activator.CreateInstance(GetType());
    }

    /// <summary>A behavior for objects of type <typeparamref name="T"/>.</summary>
    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T)) { }

        public new T AssociatedObject => (T)base.AssociatedObject;
    }

    /// <summary>The behaviors of one object; attaches each behavior added, detaches each removed.</summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        public BehaviorCollection() => ((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;

        public DependencyObject AssociatedObject { get; private set; }

        public void Attach(DependencyObject dependencyObject)
        {
            if (ReferenceEquals(dependencyObject, AssociatedObject)) return;
            AssociatedObject = dependencyObject;
            foreach (var behavior in this) behavior.Attach(dependencyObject);
        }

        public void Detach()
        {
            foreach (var behavior in this) behavior.Detach();
            AssociatedObject = null;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (Behavior behavior in e.OldItems) behavior.Detach();
            if (e.Action == NotifyCollectionChangedAction.Reset)
                return;
            if (AssociatedObject != null && e.NewItems != null)
                foreach (Behavior behavior in e.NewItems) behavior.Attach(AssociatedObject);
        }

        protected override Freezable CreateInstanceCore() => new BehaviorCollection();
    }

    /// <summary>Holds the attached <c>Interaction.Behaviors</c> collection.</summary>
    public static class Interaction
    {
        private static readonly DependencyProperty ShadowBehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (obj.GetValue(ShadowBehaviorsProperty) is not BehaviorCollection behaviors)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(ShadowBehaviorsProperty, behaviors);
                behaviors.Attach(obj);
            }
            return behaviors;
        }
    }
}
