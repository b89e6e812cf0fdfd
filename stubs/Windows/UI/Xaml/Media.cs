// Stand-in for Windows.UI.Xaml.Media (+ .Imaging, .Animation): brushes and images are plain values, the tree is the logical one, animations jump to their end value.
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.UI.Xaml.Media
{
    public enum Stretch { None = 0 }
    public enum MediaElementState { Closed = 0, Opening = 1, Buffering = 2, Playing = 3, Paused = 4, Stopped = 5 }

    public class Brush : DependencyObject
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public class ImageSource : DependencyObject
    {
    }

    /// <summary>
    /// No layout: points are not moved.
    /// </summary>
    public class GeneralTransform : DependencyObject
    {
        internal GeneralTransform()
        {
        }

        public Point TransformPoint(Point point)
        {
            return point;
        }
    }

    /// <summary>
    /// Walks the logical tree (panel children, content).
    /// </summary>
    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference)
        {
            return (reference as UIElement)?.parent;
        }

        public static int GetChildrenCount(DependencyObject reference)
        {
            return (reference as UIElement)?.LogicalChildren().Count() ?? 0;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((UIElement)reference).LogicalChildren().ElementAt(childIndex);
        }

        /// <summary>
        /// No hit testing: the subtree's elements, wherever the point is.
        /// </summary>
        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Point intersectingPoint, UIElement subtree)
        {
            if (subtree == null)
            {
                return Enumerable.Empty<UIElement>();
            }
            return new[] { subtree }.Concat(subtree.LogicalChildren().SelectMany(c => FindElementsInHostCoordinates(intersectingPoint, c)));
        }
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        /// <summary>
        /// Reads the stream; no image is decoded.
        /// </summary>
        public void SetSource(IRandomAccessStream streamSource)
        {
            streamSource.AsStreamForRead().CopyTo(Stream.Null);
        }
    }

    public sealed class BitmapImage : BitmapSource
    {
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    public class Timeline : DependencyObject
    {
        internal DependencyObject Target;
        internal string TargetProperty;

        public Duration Duration { get; set; }

        public FillBehavior FillBehavior { get; set; }
    }

    public enum FillBehavior
    {
        HoldEnd,
        Stop
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
    }

    public sealed class TimelineCollection : Collection<Timeline>
    {
    }

    /// <summary>
    /// No animation engine: Begin sets each target property to its animation's To value at once.
    /// </summary>
    public sealed class Storyboard : Timeline
    {
        public TimelineCollection Children { get; } = new TimelineCollection();

        public static void SetTarget(Timeline timeline, DependencyObject target)
        {
            timeline.Target = target;
        }

        public static void SetTargetProperty(Timeline element, string path)
        {
            element.TargetProperty = path;
        }

        public void Begin()
        {
            foreach (var animation in Children.OfType<DoubleAnimation>().Where(a => a.Target != null && a.To.HasValue))
            {
                animation.Target.GetType().GetProperty(animation.TargetProperty)?.SetValue(animation.Target, animation.To.Value);
            }
        }
    }
}
