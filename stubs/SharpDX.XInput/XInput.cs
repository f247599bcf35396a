// Stand-in for the SharpDX.XInput game controller library: the controller, state and vibration
// types that the program and the engine stand-in use. No device is read: a controller reports
// not connected until a caller sets its state with Controller.SetState.

namespace SharpDX.XInput
{
    /// <summary>The buttons and triggers of one pad.</summary>
    public struct Gamepad
    {
        /// <summary>Bit mask of the pressed buttons.</summary>
        public ushort Buttons;

        public byte LeftTrigger;

        public byte RightTrigger;
    }

    /// <summary>One reading of a pad.</summary>
    public struct State
    {
        public Gamepad Gamepad;
    }

    /// <summary>Motor speeds of a pad's rumble.</summary>
    public struct Vibration
    {
        public ushort LeftMotorSpeed;

        public ushort RightMotorSpeed;
    }

    /// <summary>The pad in one XInput user slot.</summary>
    public class Controller
    {
        /// <summary>XInput serves four user slots, 0 to 3.</summary>
        public const int SlotCount = 4;

        private static readonly object Gate = new object();
        private static readonly State?[] States = new State?[SlotCount];

        public Controller(int userIndex)
        {
            UserIndex = userIndex;
        }

        public int UserIndex { get; }

        public bool IsConnected
        {
            get
            {
                lock (Gate)
                {
                    return States[UserIndex].HasValue;
                }
            }
        }

        /// <summary>The last vibration set on this pad.</summary>
        public Vibration Vibration { get; private set; }

        /// <summary>
        /// Sets what the pad in a slot reports; null disconnects it. This is how a test or a run
        /// plugs in a pad, since the stand-in reads no device.
        /// </summary>
        public static void SetState(int userIndex, State? state)
        {
            lock (Gate)
            {
                States[userIndex] = state;
            }
        }

        /// <summary>False, with a default state, while the pad is not connected.</summary>
        public bool GetState(out State state)
        {
            lock (Gate)
            {
                state = States[UserIndex] ?? default(State);
                return States[UserIndex].HasValue;
            }
        }

        public void SetVibration(Vibration vibration)
        {
            Vibration = vibration;
        }
    }
}
