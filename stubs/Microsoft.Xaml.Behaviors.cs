/*
 * Stand-in for the Microsoft.Xaml.Behaviors.Wpf package, which no package registry here serves.
 * It holds only what this app uses: Behavior<T>, the base of DragBehavior, and the pieces the views
 * use to turn an element's event into a view-model command: the attached Interaction.Triggers
 * collection, EventTrigger (an event picked by name, a plain CLR event such as Window.Closing or a
 * routed event with a CLR wrapper such as NotifyIconWrapper.OpenSelected) and InvokeCommandAction.
 * Triggers and actions are Freezables, so their bindings resolve against the element's DataContext.
 */
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace Microsoft.Xaml.Behaviors
{
    /// <summary>
    /// Base of a behavior that adds logic to one element of type T. Attach sets AssociatedObject and
    /// calls OnAttached.
    /// </summary>
    public abstract class Behavior<T> where T : DependencyObject
    {
        protected T AssociatedObject { get; private set; }

        public void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = (T)associatedObject;
            OnAttached();
        }

        protected virtual void OnAttached()
        {
        }
    }

    /// <summary>
    /// Owner of the attached Triggers collection. XAML reads it through GetTriggers and adds the
    /// triggers to it; the value is stored under another name so that XAML does not set it directly.
    /// </summary>
    public static class Interaction
    {
        private static readonly DependencyProperty TriggerListProperty =
            DependencyProperty.RegisterAttached("TriggerList", typeof(TriggerCollection), typeof(Interaction), new PropertyMetadata(null));

        public static TriggerCollection GetTriggers(DependencyObject obj)
        {
            var triggers = (TriggerCollection)obj.GetValue(TriggerListProperty);
            if (triggers == null)
            {
                triggers = new TriggerCollection(obj);
                obj.SetValue(TriggerListProperty, triggers);
            }
            return triggers;
        }
    }

    /// <summary>
    /// The triggers of one element: each trigger added is hooked to the element.
    /// </summary>
    public class TriggerCollection : FreezableCollection<EventTrigger>
    {
        private readonly DependencyObject _owner;

        internal TriggerCollection(DependencyObject owner)
        {
            _owner = owner;
            ((INotifyCollectionChanged)this).CollectionChanged += OnTriggersChanged;
        }

        private void OnTriggersChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (EventTrigger trigger in e.NewItems)
                {
                    trigger.Attach(_owner);
                }
            }
        }
    }

    /// <summary>
    /// Runs its actions, with the event args, whenever the element raises the event named EventName.
    /// </summary>
    [ContentProperty("Actions")]
    public class EventTrigger : Freezable
    {
        private static readonly DependencyPropertyKey ActionsPropertyKey =
            DependencyProperty.RegisterReadOnly("Actions", typeof(FreezableCollection<InvokeCommandAction>), typeof(EventTrigger), new PropertyMetadata(null));

        public static readonly DependencyProperty ActionsProperty = ActionsPropertyKey.DependencyProperty;

        private string _eventName;
        private DependencyObject _source;
        private Delegate _handler;

        public EventTrigger()
        {
            SetValue(ActionsPropertyKey, new FreezableCollection<InvokeCommandAction>());
        }

        /// <summary>
        /// The event may be named before or after the trigger joins its element; it is hooked once
        /// both are known.
        /// </summary>
        public string EventName
        {
            get { return _eventName; }
            set
            {
                _eventName = value;
                Hook();
            }
        }

        public FreezableCollection<InvokeCommandAction> Actions
        {
            get { return (FreezableCollection<InvokeCommandAction>)GetValue(ActionsProperty); }
        }

        internal void Attach(DependencyObject source)
        {
            _source = source;
            Hook();
        }

        private void Hook()
        {
            if (_source == null || _eventName == null || _handler != null)
                return;

            EventInfo evt = _source.GetType().GetEvent(_eventName);
            if (evt == null)
                throw new ArgumentException("No event '" + _eventName + "' on " + _source.GetType().Name);

            // The handler takes (object, EventArgs), which binds to any event handler type whose
            // arguments derive from EventArgs.
            MethodInfo onEvent = typeof(EventTrigger).GetMethod("OnEvent", BindingFlags.Instance | BindingFlags.NonPublic);
            _handler = Delegate.CreateDelegate(evt.EventHandlerType, this, onEvent);
            evt.AddEventHandler(_source, _handler);
        }

        private void OnEvent(object sender, EventArgs e)
        {
            foreach (InvokeCommandAction action in Actions)
            {
                action.Invoke(e);
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new EventTrigger();
        }
    }

    /// <summary>
    /// Executes Command when its trigger fires, if the command can execute. The parameter is the
    /// event args when PassEventArgsToCommand is set, else CommandParameter.
    /// </summary>
    public class InvokeCommandAction : Freezable
    {
        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(InvokeCommandAction), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register("CommandParameter", typeof(object), typeof(InvokeCommandAction), new PropertyMetadata(null));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        public bool PassEventArgsToCommand { get; set; }

        internal void Invoke(EventArgs e)
        {
            ICommand command = Command;
            object parameter = PassEventArgsToCommand ? e : CommandParameter;
            if (command != null && command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new InvokeCommandAction();
        }
    }
}
