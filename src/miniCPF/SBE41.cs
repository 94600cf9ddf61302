/*
 * Drives a serial instrument on COM4 at 9600 baud on a fixed two-second cycle and turns its text
 * replies into queued messages and a numeric pressure value. Init attaches the serial handler,
 * opens the port and starts a timer. The timer callback steps through five states, pulsing pins 15
 * and 46 and briefly taking pin 6 as a plain output while the port is closed. The DataReceived
 * handler frames each reply line, from a line feed to a carriage return, and enqueues it on
 * Program.MessageQueue behind an 'SBE41 ' prefix. parse reads the first number after a space into
 * pressure and returns a log record built by buildSBELoggerMessage.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using GHI.Premium.IO;
using GHI.Premium.Hardware;
using System.IO.Ports;

namespace miniCPF
{
    class SBE41
    {
        static OutputPort DR = new OutputPort((Cpu.Pin)15, false);
        static OutputPort SPM = new OutputPort((Cpu.Pin)46, true);
        /// <summary>
        /// Exists only while the port is closed: it is created in timer state 0 and disposed in
        /// state 4, before the port is reopened.
        /// </summary>
        static OutputPort serialTX;

        public static double pressure = double.NaN;
        static byte[] pressureByteArray = new byte[8];
        static int pressureByteArrayIndex = 0;

        public static void Init()
        {
            SBE41Port.DataReceived += new SerialDataReceivedEventHandler(portDataReceivedHandler);
            SBE41Port.ReadTimeout = 5000;
            SBE41Port.WriteTimeout = 20; 
            
            SBE41Port.Open();

            DR.Write(false);
            SPM.Write(true);

            // The first callback fires after 500 ms. Each state then reschedules a one-shot with
            // Change(x, 0), which replaces the 2000 ms period given here.
            SBE41Timer = new Timer(new TimerCallback(SBE41TimerCallback), null, 500, 2000);

            // Writes the fixed prefix once; the handler only ever writes the bytes after it.
            Array.Copy(header, message, header.Length);
        }

        static byte[] portReadBytes = new byte[1024];
        static byte[] portInByteArray = new byte[240];
        static byte[] space = new byte[] { 0x20 };
        /// <summary>
        /// -1 means waiting for a line feed; 0 and above is the next write position in
        /// portInByteArray.
        /// </summary>
        static int portInByteArrayIndex = -1;
        static int portBytesToRead;

        static byte[] header = Encoding.UTF8.GetBytes("SBE41 ");
        /// <summary>
        /// Prefix room plus the longest line gives 16 + 240 = 256 bytes, which matches one
        /// ByteQueue slot.
        /// </summary>
        static byte[] message = new byte[16 + 240];
        static SerialPort SBE41Port = new SerialPort("com4",
                                                        9600, Parity.None, 8, StopBits.One);
        static Timer SBE41Timer = null;
        static int timerState = 0;
        static StringBuilder sb = new StringBuilder(256);
        static int messageNum = 0;
        static object SBE41Lock = Program.programLock;

        /// <summary>
        /// The state delays add up to 50 + 150 + 150 + 50 + 1600 = 2000 ms, so the full sequence
        /// repeats every two seconds.
        /// </summary>
        static void SBE41TimerCallback(Object state)
        {
            switch(timerState)
            {
                case 0:
                    // The port stays closed from here until state 4, so no reply bytes are
                    // received during the pin sequence.
                    SBE41Port.Close();
                    serialTX = new OutputPort((Cpu.Pin)6, true);
                    DR.Write(true);
                    SPM.Write(false);
                    timerState = 1;
                    SBE41Timer.Change(50, 0);
                break;
                case 1:
                    DR.Write(false);
                    timerState = 2;
                    SBE41Timer.Change(150, 0);
                break;
                case 2:
                    // Pin 6 is held low from here until state 3, 150 ms later.
                    serialTX.Write(false);
                    timerState = 3;
                    SBE41Timer.Change(150, 0);
                break;
                case 3:
                    SPM.Write(true);
                    serialTX.Write(true);
                    timerState = 4;
                    SBE41Timer.Change(50, 0);
                break;
                case 4:
                    serialTX.Dispose();
                    SBE41Port.Open();
                    timerState = 0;
                    SBE41Timer.Change(1600, 0);
                break;
            }
        }

        static void portDataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            portBytesToRead = SBE41Port.BytesToRead;
            if (portBytesToRead > portReadBytes.Length)
            {
                portBytesToRead = portReadBytes.Length;
            }
            try
            {
                SBE41Port.Read(portReadBytes, 0, portBytesToRead);
            }
            catch
            {
                Debug.Print("SBE41 Read Exception");
            }
            
            for (int i = 0; i < portBytesToRead; i++)
            {
                // Bytes before the first line feed are dropped, and the line feed itself is not
                // stored, so slot 0 holds the byte right after it.
                if (portInByteArrayIndex == -1)
                {
                    if (portReadBytes[i] == 10)
                    {
                        portInByteArrayIndex++;
                    }
                } else {
                    portInByteArray[portInByteArrayIndex] = portReadBytes[i];
                    // Example: after a line feed, the bytes ' 12.34' and CR fill slots 0 to 6. At
                    // the CR the index is 6, so the copy from slot 1 places '12.34' and the CR
                    // right after 'SBE41 '.
                    if (portInByteArray[portInByteArrayIndex] == CR)
                    {
                        // Form message from Pressure reports
                        messageNum++;

                        Array.Copy(portInByteArray, 1, message, header.Length, portInByteArrayIndex);                        
 
                        lock (SBE41Lock)
                        {
                            // ByteQueue.Enqueue copies these bytes into its own slot, so message
                            // can be refilled by the next line.
                            Program.MessageQueue.Enqueue(message);
                        }

                        Array.Clear(portInByteArray, 0, portInByteArray.Length);
                        portInByteArrayIndex = -1;
                    } else {
                        portInByteArrayIndex++;
                        if (portInByteArrayIndex >= portInByteArray.Length)
                        {
                            // Line too long for the buffer; drop it and wait for the next line feed
                            Array.Clear(portInByteArray, 0, portInByteArray.Length);
                            portInByteArrayIndex = -1;
                        }
                    }
                }
            }
        }

        static byte[] parserField = new byte[16];
        static int parserI = 0;
        static int parserJ = 0;
        static int decimalPtIndex = -1;
        static double accum = 0.0;
        static int lastByte = 0;
        static int fieldSign = 1;
        static byte token = (byte)' ';
        static byte CR = 13;
        static byte comma = (byte)',';
        static byte negativeSign = (byte)'-';
        static byte decimalPt = (byte)'.';
        static int inArrayLength = 0;

        /// <summary>
        /// Scans inArray up to its first zero byte and skips everything up to the first space,
        /// along with any spaces that follow it. It then reads one field ended by a space, CR or
        /// comma. Digits go to parserField, a '.' records where the integer part ends, and a '-'
        /// makes the value negative. For input laid out like the handler's message, 'SBE41 ' then
        /// '12.34' and CR, the prefix's space opens the field and the CR closes it.
        /// </summary>
        public static byte[] parse(byte[] inArray)
        {
            parserJ = -1;
            fieldSign = 1;
            decimalPtIndex = -1;
            // If there is no zero byte, IndexOf returns -1 and the loop does not run. In that
            // case, as when the field never ends, pressure keeps its previous value.
            inArrayLength = Array.IndexOf(inArray, (byte)0);
            pressureByteArrayIndex = 0;
            Array.Clear(pressureByteArray, 0, pressureByteArray.Length);

            for (parserI = 0; parserI < inArrayLength; parserI++)
            {
                if (parserJ < 0)
                {
                    if (inArray[parserI] == token)
                    {
                        parserJ = 0;
                        // advance past repeated separators
                        while (parserI + 1 < inArrayLength && inArray[parserI + 1] == token)
                        {
                            parserI++;
                        }
                    }
                } else {
                    if (inArray[parserI] == token || inArray[parserI] == CR || inArray[parserI] == comma)
                    {
                        accum = 0.0;
                        lastByte = parserJ;
                        if (decimalPtIndex < 0)
                        {
                        // With no decimal point, the last digit is taken as the units place.
                        decimalPtIndex = lastByte - 1;
                        }
                        for (parserJ = 0; parserJ < lastByte; parserJ++)
                        {
                            // Each digit is weighted by 10 raised to its distance from the units
                            // place. Example: '12.34' stores 1234 with decimalPtIndex 1, giving 10
                            // + 2 + 0.3 + 0.04 = 12.34.
                            accum += (parserField[parserJ] - 48) * Math.Pow(10.0, decimalPtIndex - parserJ);
                        }
                        accum = fieldSign * accum;

                        pressure = accum;

                        // Only the first field after the space is parsed.
                        break;
                    } else {
                        // Build pressure array for logging 
                        if (pressureByteArrayIndex < pressureByteArray.Length - 1)
                        {
                            // Stops at 7 bytes, so the last byte of the 8-byte array stays zero
                            // and buildSBELoggerMessage can find the end of the text.
                            pressureByteArray[pressureByteArrayIndex++] = inArray[parserI];
                        }

                        // Now copy only the numeric digits, decimal points, and negative signs to our parser buffer
                        if (inArray[parserI] == decimalPt)
                        {
                            // parserJ counts the digits stored so far, so parserJ - 1 is the
                            // position of the last integer digit.
                            decimalPtIndex = parserJ - 1;
                        } else if (inArray[parserI] == negativeSign)
                        {
                            fieldSign = -1;
                        } else if (parserJ < parserField.Length) {
                            parserField[parserJ] = inArray[parserI];
                            parserJ++;
                        }
                    }
                }
            }
            return buildSBELoggerMessage(pressureByteArray);
        }

        static byte[] loggerMessage = new byte[256];
        static int tokenCounter = 0;
        static int loggerMessageIndex = 0;

        /// <summary>
        /// Starts from the array returned by Logger.getNewLogArrayHeader, which replaces
        /// loggerMessage. Because tokenCounter equals the loop index, the pressure text and its
        /// zero terminator go 2 bytes past the header's first zero byte. The remaining iterations
        /// only advance loggerMessageIndex.
        /// </summary>
        static byte[] buildSBELoggerMessage(byte[] pressureByteArray)
        {
            Array.Clear(loggerMessage, 0, loggerMessage.Length);
            loggerMessage = Logger.getNewLogArrayHeader(Encoding.UTF8.GetBytes("SBE Message"));

            tokenCounter = 0;
            loggerMessageIndex = Array.IndexOf(loggerMessage, (byte)0);

            for (int i = 0; i < 16; i++)
            {
                loggerMessageIndex++;
                if (tokenCounter == 1)
                {
                    Array.Copy(pressureByteArray, 0, loggerMessage, loggerMessageIndex, Array.IndexOf(pressureByteArray, (byte)0) + 1);
                    loggerMessageIndex += Array.IndexOf(pressureByteArray, (byte)0);
                }
                tokenCounter++;
            }

            return loggerMessage;
        }
        
    }


}
