// Stand-in for the Blend SDK's System.Windows.Interactivity behaviours: a behaviour is attached to one
// element (AssociatedObject) through the attached collection Interaction.Behaviors; attaching calls
// OnAttached, detaching calls OnDetaching.
using System;
using System.Windows;

namespace System.Windows.Interactivity
{
    public interface IAttachedObject
    {
        DependencyObject AssociatedObject { get; }

        void Attach(DependencyObject dependencyObject);

        void Detach();
    }

    public abstract class Behavior : Freezable, IAttachedObject
    {
        private readonly Type mAssociatedType;
        private DependencyObject mAssociatedObject;

        internal Behavior(Type associatedType)
        {
            mAssociatedType = associatedType;
        }

        protected DependencyObject AssociatedObject
        {
            get { return mAssociatedObject; }
        }

        DependencyObject IAttachedObject.AssociatedObject
        {
            get { return mAssociatedObject; }
        }

        public void Attach(DependencyObject dependencyObject)
        {
            if (dependencyObject == mAssociatedObject)
            {
                return;
            }

            if (mAssociatedObject != null)
            {
                throw new InvalidOperationException("The behavior is already attached to another element.");
            }

            if (dependencyObject != null && !mAssociatedType.IsInstanceOfType(dependencyObject))
            {
                throw new InvalidOperationException("The behavior cannot be attached to a " + dependencyObject.GetType().Name + ".");
            }

            mAssociatedObject = dependencyObject;
            OnAttached();
        }

        public void Detach()
        {
            OnDetaching();
            mAssociatedObject = null;
        }

        protected virtual void OnAttached()
        {
        }

        protected virtual void OnDetaching()
        {
        }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    public abstract class Behavior<T> : Behavior where T : DependencyObject
    {
        protected Behavior() : base(typeof(T))
        {
        }

        protected new T AssociatedObject
        {
            get { return (T)base.AssociatedObject; }
        }
    }

    /// <summary>The behaviours of one element; adding attaches, removing detaches.</summary>
    public sealed class BehaviorCollection : FreezableCollection<Behavior>
    {
        private DependencyObject mOwner;

        internal void Attach(DependencyObject owner)
        {
            mOwner = owner;
            foreach (var behavior in this)
            {
                behavior.Attach(owner);
            }

            ((System.Collections.Specialized.INotifyCollectionChanged)this).CollectionChanged += (s, e) =>
            {
                // Clear raises a Reset change with no old items, so behaviours removed by Clear
                // are not detached in this stub; the Blend SDK's collection detaches every item it
                // held when it sees a Reset.
                if (e.OldItems != null)
                {
                    foreach (Behavior b in e.OldItems)
                    {
                        b.Detach();
                    }
                }

                if (e.NewItems != null)
                {
                    foreach (Behavior b in e.NewItems)
                    {
                        // A behaviour added twice to one collection is listed twice but attached
                        // once, because Attach returns when the element is the same; the Blend
                        // SDK's collection throws on such a duplicate instead.
                        b.Attach(mOwner);
                    }
                }
            };
        }

        protected override Freezable CreateInstanceCore()
        {
            return new BehaviorCollection();
        }
    }

    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction), new FrameworkPropertyMetadata(null));

        public static BehaviorCollection GetBehaviors(DependencyObject obj)
        {
            var behaviors = (BehaviorCollection)obj.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection();
                obj.SetValue(BehaviorsProperty, behaviors);
                behaviors.Attach(obj);
            }

            return behaviors;
        }
    }
}
