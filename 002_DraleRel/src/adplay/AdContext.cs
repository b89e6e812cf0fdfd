using System.Runtime.InteropServices.WindowsRuntime;
using DraleRel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace DraleRel.adplay
{
    /// <summary>
    /// One ad playback session; the namespace passed at construction identifies it and is also
    /// handed to its mediator.
    /// </summary>
    class AdContext
    {
        public BidirectionAPIMediator APIMediator { get; }
        public Config AdConfig { get; set; }
        public UIElement PublisherView { get; set; }

        public string Namespace { get; }
        public AdContext(string ns)
        {
            Namespace = ns;
            // The mediator is created once per context, from the same namespace, and cannot be
            // replaced.
            APIMediator = new BidirectionAPIMediator(ns);
        }
    }
}
