/*
 * Drives a motor controller by writing semicolon-terminated ASCII commands to a 19200-baud serial
 * port. init opens the port, clears its buffers, attaches receive and error handlers that do
 * nothing, and sends a stop command. sendJV then enables the motor, sets the jog velocity and
 * begins motion on each call. Nothing is read back from the controller.
 */
using System;
using System.IO.Ports;
using Microsoft.SPOT;
using System.Text;

namespace miniCPF
{
    public static class Elmo
    {
        public static int init()
        {
            ElmoPort.ReadTimeout = 1000;
            
            // Open up port and read serial bus
            ElmoPort.Open();
            ElmoPort.DiscardInBuffer();
            ElmoPort.DiscardOutBuffer();
            ElmoPort.DataReceived += new SerialDataReceivedEventHandler(ElmoPort_DataReceived);
            ElmoPort.ErrorReceived += new SerialErrorReceivedEventHandler(ElmoPort_ErrorReceived);

            stopBEMotor();

            // Always returns 0.
            return 0;
        }

        // Hard coded strings, easy to change format later
        private static byte[] ElmoStop = Encoding.UTF8.GetBytes("ST;");
        private static byte[] ElmoMotorOn = Encoding.UTF8.GetBytes("MO=1;");
        private static byte[] ElmoMotorOff = Encoding.UTF8.GetBytes("MO=0;");
        private static byte[] ElmoJogVelocity = Encoding.UTF8.GetBytes("JV=");
        private static byte[] ElmoBegin = Encoding.UTF8.GetBytes("BG;");
        private static byte[] ElmoVelocityMode = Encoding.UTF8.GetBytes("UM=2;");
        private static byte[] semicolon = Encoding.UTF8.GetBytes(";");

        // Serial port
        private static SerialPort ElmoPort = new SerialPort("COM2", 19200, Parity.None, 8, StopBits.One);

        // Byte array for TX messages - max size if the ascii number of the velocity is 32 (?)
        private static byte[] TXBytes = new byte[64];
        private static int TXBytesLength = 0;

        // Interface to Elmo - ignore method data in favor of file wide data
        public static bool sendJV(double jogVelocityCPS)
        {
            // Each call sends the full sequence MO=1; JV=<n>; BG;, so the motor is re-enabled and
            // motion restarted on every control step.
            ElmoPort.Write(ElmoMotorOn, 0, ElmoMotorOn.Length);
            ElmoPort.Write(ElmoJogVelocity, 0, ElmoJogVelocity.Length);
            // The velocity is rounded to whole counts per second, so 1234.7 is sent as "1235" and
            // -12.3 as "-12". TXBytes is replaced by a new array sized to that text.
            TXBytes = Encoding.UTF8.GetBytes(((int)Math.Round(jogVelocityCPS)).ToString());
            TXBytesLength = TXBytes.Length;
            ElmoPort.Write(TXBytes, 0, TXBytesLength);
            ElmoPort.Write(semicolon, 0, semicolon.Length);
            ElmoPort.Write(ElmoBegin, 0, ElmoBegin.Length);
            // Always returns true; exceptions from Write are not caught here.
            return true;
        }

        public static int stopBEMotor()
        {
            ElmoPort.Write(ElmoStop, 0, ElmoStop.Length);
            return 0;
        }



        // Data IO
        private static void ElmoPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
        }

        private static void ElmoPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }
    }
}
