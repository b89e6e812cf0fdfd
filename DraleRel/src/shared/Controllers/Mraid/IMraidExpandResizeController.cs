/*
 * Declares expand and resize over a settable CurrentPlayer; IsExpanding has only a getter.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.shared.Controllers.Mraid
{
    internal interface IMraidExpandResizeController
    {
        global::DraleRel.adplay.IAdViewPlay CurrentPlayer
        {
            get;
            set;
        }
        bool IsExpanding
        {
            get;
        }
        /// <summary>
        /// width and height are nullable, so either may be null; what a null size means is left to
        /// the implementer.
        /// </summary>
        bool Expand(global::System.Nullable<int> width, global::System.Nullable<int> height);
        bool Resize();
    }
}
#pragma warning restore 108
#pragma warning restore 114
