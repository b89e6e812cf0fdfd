// Stand-in for Windows.UI.Xaml.Automation: automation ids on elements, and invoking a button as UI automation would.
using System;
using Windows.UI.Xaml.Automation.Provider;
using Windows.UI.Xaml.Controls;

namespace Windows.UI.Xaml.Automation
{
    public static class AutomationProperties
    {
        public static DependencyProperty AutomationIdProperty { get; } = new DependencyProperty();

        public static string GetAutomationId(DependencyObject element)
        {
            return (string)element.GetValue(AutomationIdProperty) ?? "";
        }
    }
}

namespace Windows.UI.Xaml.Automation.Peers
{
    public enum PatternInterface { Invoke = 0 }

    public class AutomationPeer : DependencyObject
    {
        public object GetPattern(PatternInterface patternInterface)
        {
            return GetPatternCore(patternInterface);
        }

        protected virtual object GetPatternCore(PatternInterface patternInterface)
        {
            return null;
        }
    }

    public class ButtonAutomationPeer : AutomationPeer, IInvokeProvider
    {
        private readonly Button owner;

        public ButtonAutomationPeer(Button owner)
        {
            this.owner = owner;
        }

        protected override object GetPatternCore(PatternInterface patternInterface)
        {
            return patternInterface == PatternInterface.Invoke ? this : null;
        }

        /// <summary>
        /// Raises the button's Click on the UI thread; a disabled button refuses, as in Windows.
        /// </summary>
        public void Invoke()
        {
            if (!owner.IsEnabled)
            {
                throw new InvalidOperationException("The element is not enabled.");
            }
            owner.PostClick();
        }
    }
}

namespace Windows.UI.Xaml.Automation.Provider
{
    public interface IInvokeProvider
    {
        void Invoke();
    }
}
