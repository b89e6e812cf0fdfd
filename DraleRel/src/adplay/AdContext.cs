/*
 * Groups one namespace's ad state: a mediator built from that namespace, plus a config and
 * publisher view set later.
 */
using Windows.UI.Xaml;

namespace DraleRel.adplay
{
    class AdContext
    {
        public AdContext(string ns)
        {
            Namespace = ns;
            APIMediator = new BidirectionAPIMediator(ns);
        }

        public string Namespace { get; }

        public BidirectionAPIMediator APIMediator { get; }

        /// <summary>
        /// Config and view have no default assignment, so they stay null until a caller sets them.
        /// </summary>
        public AdConfig AdConfig { get; set; }

        public UIElement PublisherView { get; set; }
    }
}
