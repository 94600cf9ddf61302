// Stand-in for the board's Microsoft.SPOT.Hardware library: the board clock and its pins.
// SetLocalTime would set the board clock; this machine's clock is left alone.
// An OutputPort keeps the level it was given; no pin is driven.
using System;

namespace Microsoft.SPOT.Hardware
{
    public static class Utility
    {
        public static void SetLocalTime(DateTime time)
        {
        }
    }

    public static class Cpu
    {
        public enum Pin
        {
            GPIO_NONE = -1,
        }
    }

    public class OutputPort : IDisposable
    {
        private Cpu.Pin pin;
        private bool level;

        public OutputPort(Cpu.Pin portId, bool initialState)
        {
            pin = portId;
            level = initialState;
        }

        public void Write(bool state)
        {
            level = state;
        }

        public void Dispose()
        {
        }
    }
}
