// Stand-in for Windows.UI.Xaml.Controls: controls and panels that hold their state and children; dialogs answer as a user pressing Enter.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml.Media;

namespace Windows.UI.Xaml.Controls
{
    public enum Orientation { Vertical = 0, Horizontal = 1 }
    public enum ContentDialogResult { None = 0, Primary = 1, Secondary = 2 }

    public class Control : FrameworkElement
    {
        public static DependencyProperty BackgroundProperty { get; } = new DependencyProperty();
        public static DependencyProperty BorderThicknessProperty { get; } = new DependencyProperty();
        public static DependencyProperty PaddingProperty { get; } = new DependencyProperty();

        public Brush Background
        {
            get => (Brush)GetValue(BackgroundProperty);
            set => SetValue(BackgroundProperty, value);
        }

        /// <summary>
        /// A plain value here: changing it raises no IsEnabledChanged event, which Windows raises
        /// when a control's enabled state changes.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        public int TabIndex { get; set; }
    }

    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get => content;
            set
            {
                if (value == content)
                {
                    return;
                }
                Adopt(this, value as UIElement);
                Release(content as UIElement);
                content = value;
            }
        }

        internal override IEnumerable<UIElement> LogicalChildren()
        {
            if (content is UIElement element)
            {
                yield return element;
            }
        }
    }

    public class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get => content;
            set
            {
                if (value == content)
                {
                    return;
                }
                Adopt(this, value);
                Release(content);
                content = value;
            }
        }

        internal override IEnumerable<UIElement> LogicalChildren()
        {
            if (content != null)
            {
                yield return content;
            }
        }
    }

    public class Page : UserControl
    {
    }

    public class Button : Primitives.ButtonBase
    {
    }

    public sealed class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; }
    }

    public sealed class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public Brush Foreground { get; set; }
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public Brush Background { get; set; }
        public UIElementCollection Children { get; }

        internal override IEnumerable<UIElement> LogicalChildren()
        {
            return Children;
        }
    }

    public class Grid : Panel
    {
        private static readonly DependencyProperty RowProperty = new DependencyProperty();

        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();

        public static void SetRow(FrameworkElement element, int value)
        {
            element.SetValue(RowProperty, value);
        }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Canvas : Panel
    {
        private static readonly DependencyProperty ZIndexProperty = new DependencyProperty();

        public static void SetZIndex(UIElement element, int value)
        {
            element.SetValue(ZIndexProperty, value);
        }
    }

    /// <summary>
    /// Adding or removing an element sets or clears its parent.
    /// </summary>
    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            UIElement.Adopt(owner, item);
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            var old = this[index];
            UIElement.Adopt(owner, item);
            base.SetItem(index, item);
            UIElement.Release(old);
        }

        protected override void RemoveItem(int index)
        {
            var old = this[index];
            base.RemoveItem(index);
            UIElement.Release(old);
        }

        protected override void ClearItems()
        {
            var old = this.ToList();
            base.ClearItems();
            old.ForEach(UIElement.Release);
        }
    }

    public sealed class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public sealed class RowDefinitionCollection : Collection<RowDefinition>
    {
    }

    /// <summary>
    /// Not drawn: ShowAsync answers Primary, as a user pressing Enter would.
    /// </summary>
    public class ContentDialog : ContentControl
    {
        /// <summary>
        /// Stand-in hooks: the dialogs shown so far, and how the user answers a dialog; without
        /// an answer set, the primary button, as a user pressing Enter would.
        /// </summary>
        public static readonly global::System.Collections.Concurrent.ConcurrentQueue<ContentDialog> Shown = new global::System.Collections.Concurrent.ConcurrentQueue<ContentDialog>();
        public static Func<ContentDialog, Task<ContentDialogResult>> Answer;

        public object Title { get; set; }
        public string PrimaryButtonText { get; set; } = "";
        public string SecondaryButtonText { get; set; } = "";

        /// <summary>
        /// Nothing stops a second dialog from being shown while another is open: each call is
        /// queued and answered. Windows throws when a ContentDialog is shown while another is still
        /// open.
        /// </summary>
        public IAsyncOperation<ContentDialogResult> ShowAsync()
        {
            Shown.Enqueue(this);
            return (Answer?.Invoke(this) ?? Task.FromResult(ContentDialogResult.Primary)).AsAsyncOperation();
        }
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>
        /// Raises Click on the UI thread (what an automation Invoke does).
        /// </summary>
        internal void PostClick()
        {
            CoreDispatcher.PostToUI(() => Click?.Invoke(this, new RoutedEventArgs()));
        }
    }
}
