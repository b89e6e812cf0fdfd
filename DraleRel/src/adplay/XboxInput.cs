/*
 * Polls controller 0 through XInput every 50 ms and turns new presses into key events. start first
 * calls XInputGetState once to check that the DLL loads, then runs a DispatcherTimer. Each tick
 * reads the state, XORs it with the previous reading and fires a KeyInputEvent only for buttons or
 * stick directions that changed and are now on. D-pad left and right and the left stick's
 * horizontal axis map to LEFT and RIGHT; A and B map to BUTE and ZU. Handlers live in a token
 * table and are called through its invocation list.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Devices.HumanInterfaceDevice;
using Windows.Foundation;
using Windows.UI.Xaml;

namespace DraleRel.adplay{
    /// <summary>
    /// P/Invoke to XInputGetState; it returns a status code and writes the controller state into
    /// the ref argument.
    /// </summary>
    class XinputWrapper{
        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState", CallingConvention = CallingConvention.StdCall)]
        public static extern uint GetState(uint userIndex, ref XinputState state);
    }

    // windows 8.1 universal app
    partial class XboxInput81: IKeyInput, IDisposable{
        /// <summary>
        /// Token table backs a Windows Runtime style event.
        /// </summary>
        private readonly System.Runtime.InteropServices.WindowsRuntime.EventRegistrationTokenTable<System.EventHandler<DraleRel.KeyInputEvent>> keyEventTable = new System.Runtime.InteropServices.WindowsRuntime.EventRegistrationTokenTable<System.EventHandler<DraleRel.KeyInputEvent>>();

        public event EventHandler<KeyInputEvent>  onKeyEvent{
            add{
                keyEventTable.AddEventHandler(value);
            }
            remove{
                keyEventTable.RemoveEventHandler(value);
            }
        }
        private Windows.UI.Xaml.DispatcherTimer xboxInputCheckTimer;
        private IDiagnosticLog Log;
        private bool started;
        /// <summary>
        /// State from the last successful poll; each new reading is compared against it.
        /// </summary>
        private XinputState oldState;
        private readonly uint ERROR_SUCCESS = 0;

        /// <summary>
        /// Direction values from getDirection are separate bits, so an XOR of two readings shows
        /// which sides changed.
        /// </summary>
        private readonly ushort DIRECT_POSITIVE = 1;
        private readonly ushort DIRECT_NEGATIVE = 2;
        /// <summary>
        /// Bit masks tested against the Buttons field of the gamepad state.
        /// </summary>
        private readonly ushort DPAD_UP = 1;
        private readonly ushort DPAD_DOWN = 2;
        private readonly ushort DPAD_LEFT = 4;
        private readonly ushort DPAD_RIGHT = 8;
        private readonly ushort BUTTON_A = 4096;
        private readonly ushort BUTTON_B = 8192;

        /// <summary>
        /// An environment must already be registered under ns, because the logger is fetched from
        /// it here.
        /// </summary>
        public XboxInput81(string ns){
            Log = InstanceManager.Environment[ns].GetLogger<XboxInput81>();
            started = false;
        }

        /// <summary>
        /// Returns false without starting the timer only when the DLL is missing. The probe's
        /// return code is ignored, so polling still starts with no controller connected.
        /// </summary>
        public bool start(){
            // try to check if driver installed
            try{
                var testState = new XinputState();
                XinputWrapper.GetState(0, ref testState);
            } catch (DllNotFoundException dnfe){
                Log.Error("can not found xinput1_4.dll, won't start event check loop " + dnfe);
                return false;
            }
            started = true;
            xboxInputCheckTimer = new Windows.UI.Xaml.DispatcherTimer();
            xboxInputCheckTimer.Interval = System.TimeSpan.FromMilliseconds(50);
            xboxInputCheckTimer.Tick += processXboxInput;
            xboxInputCheckTimer.Start();
            return true;
        }

        #region private methods

        private void processXboxInput(object sender, object e){
            var xboxOneState = new XinputState();


            // A failed read leaves oldState untouched, so the next successful poll compares
            // against the last good reading.
            if (XinputWrapper.GetState(0, ref xboxOneState) == ERROR_SUCCESS){
                // XOR keeps only the bits that differ. For example, with A held (0x1000) and D-pad
                // left newly pressed (0x1004), the change is 0x0004, so LEFT fires and A does not
                // fire again.
                var buttonChanges = (ushort) (xboxOneState.Gamepad.Buttons ^ oldState.Gamepad.Buttons);
                checkButtons(buttonChanges, xboxOneState.Gamepad.Buttons);


                // Only the left stick's X axis is read, reduced to a direction so small movements
                // inside the dead zone fire nothing.
                var stickD = getDirection(xboxOneState.Gamepad.ThumbLX);
                var oldStickD = getDirection(oldState.Gamepad.ThumbLX);
                var newDirection = (ushort) (stickD ^ oldStickD);

                checkDirection(newDirection, stickD);
                oldState = xboxOneState;
            }
        }

        private void checkDirection(ushort dirChange, ushort newDirection){
            // Right is tried first and left only if right did not fire, so one tick gives at most
            // one stick event. For example, moving from left (2) to right (1) gives a change of 3,
            // and RIGHT fires.
            if (!checkAndFire(dirChange, newDirection, DIRECT_POSITIVE, (int) KeyValue.RIGHT)){
                checkAndFire(dirChange, newDirection, DIRECT_NEGATIVE, (int) KeyValue.LEFT);
            }
        }

        private bool checkAndFire(ushort changes, ushort values, ushort checkFlag, int keyValue){
            // Fires only when the flag both changed and is now set, so releases and held buttons
            // raise nothing; ?. skips the call when the table yields no invocation list.
            if ((changes & checkFlag) != 0 && (values & checkFlag) != 0){
                this.keyEventTable.InvocationList?.Invoke(this, new KeyInputEvent(keyValue));
                return true;
            }
            return false;
        }

        /// <summary>
        /// For example, 8000 gives POSITIVE, -8000 gives NEGATIVE, and -7849 gives 0 because the
        /// bounds are strict.
        /// </summary>
        private ushort getDirection(short value){
            if (value > LEFT_THUMB_DEADZONE){
                return DIRECT_POSITIVE;
            }
            if (value < (-LEFT_THUMB_DEADZONE)){
                return DIRECT_NEGATIVE;
            }
            return 0;
        }

        /// <summary>
        /// Buttons are checked independently, so several new presses in one tick fire several
        /// events, in the order left, right, A, B.
        /// </summary>
        private void checkButtons(ushort changes, ushort values){
            checkAndFire(changes, values, DPAD_LEFT, (int) KeyValue.LEFT);
            checkAndFire(changes, values, DPAD_RIGHT, (int) KeyValue.RIGHT);
            checkAndFire(changes, values, BUTTON_A, (int) KeyValue.BUTE);
            checkAndFire(changes, values, BUTTON_B, (int) KeyValue.ZU);
        }

        #endregion

        private static readonly int LEFT_THUMB_DEADZONE = 7849;
    }
}
