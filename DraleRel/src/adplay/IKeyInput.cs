/*
 * Declares a key input source: start returns a bool and onKeyEvent delivers KeyInputEvent values;
 * it extends IDisposable, so it needs disposing.
 */
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
namespace DraleRel.adplay
{
    internal interface IKeyInput : global::System.IDisposable
    {
        bool start();
        // Events
        event global::System.EventHandler<KeyInputEvent> onKeyEvent;
    }
}
#pragma warning restore 108
#pragma warning restore 114
