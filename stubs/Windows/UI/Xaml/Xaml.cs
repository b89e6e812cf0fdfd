// Stand-in for Windows.UI.Xaml elements: they keep their properties, parent, children and events; no layout, no drawing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;

namespace Windows.UI.Xaml
{
    public enum Visibility { Visible = 0, Collapsed = 1 }
    public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Stretch = 3 }
    public enum VerticalAlignment { Top = 0, Center = 1, Bottom = 2, Stretch = 3 }
    public enum FocusState { Programmatic = 3 }
    public enum TextWrapping { NoWrap = 1, Wrap = 2, WrapWholeWords = 3 }
    public enum GridUnitType { Auto = 0, Star = 2 }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public delegate void ExceptionRoutedEventHandler(object sender, ExceptionRoutedEventArgs e);
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class RoutedEventArgs
    {
    }

    public sealed class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        internal ExceptionRoutedEventArgs(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; }
    }

    public sealed class SizeChangedEventArgs : RoutedEventArgs
    {
        internal SizeChangedEventArgs(Size newSize)
        {
            NewSize = newSize;
        }

        public Size NewSize { get; }
    }

    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan)
        {
            TimeSpan = timeSpan;
            HasTimeSpan = true;
        }

        public bool HasTimeSpan { get; }
        public TimeSpan TimeSpan { get; }
    }

    public sealed class DependencyProperty
    {
        internal DependencyProperty()
        {
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public void SetValue(DependencyProperty dp, object value)
        {
            values[dp] = value;
        }

        public object GetValue(DependencyProperty dp)
        {
            object value;
            // A property that was never set gives null here, whereas in Windows GetValue gives the
            // property's default value.
            return values.TryGetValue(dp, out value) ? value : null;
        }
    }

    public class SetterBase
    {
    }

    public sealed class Setter : SetterBase
    {
        public Setter(DependencyProperty targetProperty, object value)
        {
            Property = targetProperty;
            Value = value;
        }

        public DependencyProperty Property { get; set; }
        public object Value { get; set; }
    }

    public sealed class SetterBaseCollection : Collection<SetterBase>
    {
    }

    /// <summary>
    /// Kept as given; its setters are not applied to the element.
    /// </summary>
    public sealed class Style
    {
        public Style(Type targetType)
        {
            TargetType = targetType;
        }

        public Type TargetType { get; set; }
        public SetterBaseCollection Setters { get; } = new SetterBaseCollection();
    }

    public class UIElement : DependencyObject
    {
        internal UIElement parent;
        private bool inTree;
        private bool loaded;

        public double Opacity { get; set; } = 1;
        public Visibility Visibility { get; set; }
        public bool IsTapEnabled { get; set; } = true;

#pragma warning disable CS0067 // no pointer or focus input happens in the stand-in
        public event TappedEventHandler Tapped;
        public event RoutedEventHandler GotFocus;
#pragma warning restore CS0067

        public bool Focus(FocusState value)
        {
            // Always reports success, moves no focus and raises no GotFocus, whereas in Windows
            // Focus returns false when the element cannot take focus.
            return true;
        }

        /// <summary>
        /// No layout: the identity transform.
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement visual)
        {
            return new GeneralTransform();
        }

        /// <summary>
        /// The logical children (panel children, content).
        /// </summary>
        internal virtual IEnumerable<UIElement> LogicalChildren()
        {
            yield break;
        }

        /// <summary>
        /// Makes child a child of parent (null: the window's root); it joins the window's tree
        /// when parent is in it. An element has one parent at most, as in Windows.
        /// </summary>
        internal static void Adopt(UIElement parent, UIElement child)
        {
            if (child == null)
            {
                return;
            }
            if (child.parent != null || child.inTree)
            {
                throw new InvalidOperationException("Element is already the child of another element.");
            }
            child.parent = parent;
            if (parent == null || parent.inTree)
            {
                child.Join();
            }
        }

        internal static void Release(UIElement child)
        {
            if (child == null)
            {
                return;
            }
            child.parent = null;
            if (child.inTree)
            {
                child.Leave();
            }
        }

        private void Join()
        {
            inTree = true;
            CoreDispatcher.PostToUI(() =>
            {
                if (inTree && !loaded)
                {
                    loaded = true;
                    OnLoadedChanged(true);
                }
            });
            foreach (var child in LogicalChildren())
            {
                child.Join();
            }
        }

        private void Leave()
        {
            inTree = false;
            CoreDispatcher.PostToUI(() =>
            {
                if (!inTree && loaded)
                {
                    loaded = false;
                    OnLoadedChanged(false);
                }
            });
            foreach (var child in LogicalChildren())
            {
                child.Leave();
            }
        }

        internal virtual void OnLoadedChanged(bool isLoaded)
        {
        }
    }

    public class FrameworkElement : UIElement
    {
        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double MinWidth { get; set; }
        public double MaxWidth { get; set; } = double.PositiveInfinity;
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public Style Style { get; set; }

        public DependencyObject Parent => parent;

        /// <summary>
        /// Width when set, else the parent's, else the window's.
        /// </summary>
        public double ActualWidth => !double.IsNaN(Width) ? Width
            : parent is FrameworkElement p ? p.ActualWidth : Window.Current?.Bounds.Width ?? 0;

        /// <summary>
        /// Like ActualWidth, this is computed on each read instead of by layout, so margins and
        /// alignment never change it, whereas in Windows both are 0 until the element has been laid
        /// out.
        /// </summary>
        public double ActualHeight => !double.IsNaN(Height) ? Height
            : parent is FrameworkElement p ? p.ActualHeight : Window.Current?.Bounds.Height ?? 0;

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event SizeChangedEventHandler SizeChanged;

        internal override void OnLoadedChanged(bool isLoaded)
        {
            if (isLoaded)
            {
                // SizeChanged is raised only here, once for each load, with the computed size;
                // Windows raises it after each layout pass that changes the size, so later changes
                // to Width or Height raise nothing in this stub.
                SizeChanged?.Invoke(this, new SizeChangedEventArgs(new Size(ActualWidth, ActualHeight)));
                Loaded?.Invoke(this, new RoutedEventArgs());
            }
            else
            {
                Unloaded?.Invoke(this, new RoutedEventArgs());
            }
        }
    }
}

namespace Windows.UI.Xaml.Input
{
    public delegate void TappedEventHandler(object sender, TappedRoutedEventArgs e);

    public sealed class TappedRoutedEventArgs : RoutedEventArgs
    {
    }
}
