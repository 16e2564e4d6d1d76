// Stand-in for Prism (Prism.Behaviors): EventToCommandBehavior runs a command when the named event of the attached element fires.
using System;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace Prism.Behaviors
{
    /// <summary>
    /// Runs Command with CommandParameter, or else with the event args, when the named event fires.
    /// Unlike Prism's behavior it has no EventArgsConverter or EventArgsParameterPath, so the event
    /// args cannot be converted or narrowed before they reach the command.
    /// </summary>
    public class EventToCommandBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty EventNameProperty = BindableProperty.Create(
            nameof(EventName), typeof(string), typeof(EventToCommandBehavior), propertyChanged: OnEventNameChanged);

        public static readonly BindableProperty CommandProperty = BindableProperty.Create(
            nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(
            nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

        private static readonly MethodInfo _onEventMethod =
            typeof(EventToCommandBehavior).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance);

        private VisualElement _associatedObject;
        private EventInfo _event;
        private Delegate _handler;

        public string EventName
        {
            get => (string)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            _associatedObject = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnElementBindingContextChanged;
            AttachEvent();
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            DetachEvent();
            bindable.BindingContextChanged -= OnElementBindingContextChanged;
            BindingContext = null;
            _associatedObject = null;
            base.OnDetachingFrom(bindable);
        }

        private void OnElementBindingContextChanged(object sender, EventArgs e) => BindingContext = _associatedObject?.BindingContext;

        private static void OnEventNameChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var behavior = (EventToCommandBehavior)bindable;
            if (behavior._associatedObject != null)
            {
                behavior.DetachEvent();
                behavior.AttachEvent();
            }
        }

        private void AttachEvent()
        {
            if (string.IsNullOrEmpty(EventName))
            {
                return;
            }
            _event = _associatedObject.GetType().GetRuntimeEvent(EventName)
                ?? throw new ArgumentException($"EventToCommandBehavior: no event '{EventName}' on {_associatedObject.GetType().Name}.");
            _handler = _onEventMethod.CreateDelegate(_event.EventHandlerType, this);
            _event.AddEventHandler(_associatedObject, _handler);
        }

        private void DetachEvent()
        {
            if (_event != null)
            {
                _event.RemoveEventHandler(_associatedObject, _handler);
            }
            _event = null;
            _handler = null;
        }

        private void OnEvent(object sender, EventArgs eventArgs)
        {
            var parameter = CommandParameter ?? eventArgs;
            var command = Command;
            if (command != null && command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }
}
