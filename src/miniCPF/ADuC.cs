/*
 * Receives ASCII packets from a serial device, frames them, and turns their numeric fields into
 * doubles. The receive handler reads the available bytes into a large buffer. It then feeds them
 * one at a time into a 256-byte packet buffer, where a packet starts on STX and ends on ETX. Each
 * complete packet is printed to the debug output and handed to parseADuC. The parser fills
 * aducVolts with up to 12 signed decimal fields, copies the first into bellowsPosition and
 * compares the second against configFile.batteryBusThreshold.
 */
using System;
using System.Text;
using Microsoft.SPOT;
using System.IO.Ports;
using GHI.Premium.IO;

namespace miniCPF
{
    class ADuC
    {
        #region "ADuC Stuff"
        private static byte[] ADuCPortReadBytes = new byte[10240];
        private static SerialPort ADuCPort = new SerialPort("COM2", 9600, Parity.None);
        /// <summary>
        /// Holds the count requested from the port, then the count Read actually returned, so the
        /// framing loop runs over exactly that many bytes.
        /// </summary>
        private static int ADuCPortBytesToRead = 0;

        // Used for parsing CPF Uart packets from ADuC on Serial bus 2
        private static byte[] ADuCPortInByteArray = new byte[256];
        /// <summary>
        /// Next write position in the packet buffer; 0 means waiting for STX. It carries over
        /// between DataReceived calls, so one packet may span several reads.
        /// </summary>
        private static int ADuCPortInByteArrayIndex = 0;


        // Pressure sensor results
        private static double bellowsPosition = 0;

        //lock for ADuC
        private static object ADuCLock = new object();

        // Flask delimiters and tokens
        private static byte STX = 0x24;
        private static byte ETX = 0x0A;
        private static byte negativeSign = 0x2D;
        private static byte decimalPt = 0x2E;
        private static byte CR = 0x0D;
        /// <summary>
        /// Field separator: the parser skips everything up to the first token, ends a field at each
        /// later token, and stops at CR.
        /// </summary>
        private static byte token = 0x20;


        // for serial diagnostics
        private static int messageNum = 0;

        // Some instances to save cpu cycles and thus power
        private static StringBuilder sb = new StringBuilder(256);
        #endregion

        #region "ADuC initializations"
        // Initialize
        public static void Init()
        {
            ADuCPort.Open();
            // The buffers are cleared before the handler is attached, so bytes that arrived before
            // Init are never framed.
            ADuCPort.DiscardInBuffer();
            ADuCPort.DiscardOutBuffer();
            ADuCPort.DataReceived += new SerialDataReceivedEventHandler(ADuCPortDataReceived);                     
        }
        #endregion

        #region "ADuC message handler"
        // ADuC Rx Message handler
        private static void ADuCPortDataReceived(object sender, SerialDataReceivedEventArgs e)
            {
                ADuCPortBytesToRead = ADuCPort.BytesToRead;
                // Example: with 12000 bytes waiting, 10240 are read now and the other 1760 stay in
                // the port for a later event.
                if (ADuCPortBytesToRead > ADuCPortReadBytes.Length) ADuCPortBytesToRead = ADuCPortReadBytes.Length;
                try
                {
                    ADuCPortBytesToRead = ADuCPort.Read(ADuCPortReadBytes, 0, ADuCPortBytesToRead);
                }
                catch
                {
                    Debug.Print("ADuC Read Exception");
                }

                for (int i = 0; i < ADuCPortBytesToRead; i++)
                {
                    ADuCPortInByteArray[ADuCPortInByteArrayIndex] = ADuCPortReadBytes[i];
                    // At index 0 every byte other than STX is dropped, which resynchronizes after
                    // noise or a partial packet.
                    if (ADuCPortInByteArrayIndex == 0)
                    {
                        if (ADuCPortInByteArray[ADuCPortInByteArrayIndex] == STX)
                        {
                            ADuCPortInByteArrayIndex++;
                        }
                    }
                    else
                    {
                        if (ADuCPortInByteArray[ADuCPortInByteArrayIndex] == ETX)
                        {
                            ADuCPortInByteArrayIndex = 0;
                            messageNum++;

                            sb.Clear();
                            sb.Append(Encoding.UTF8.GetChars(ADuCPortInByteArray));
                            Debug.Print(sb.ToString());

                            parseADuC(ADuCPortInByteArray);
                        }
                        else
                        {
                            ADuCPortInByteArrayIndex++;
                            // A packet that reaches 256 bytes without ETX is abandoned, and
                            // framing waits for a new STX.
                            if (ADuCPortInByteArrayIndex >= ADuCPortInByteArray.Length)
                            {
                                ADuCPortInByteArrayIndex = 0;
                            }
                        }
                    }
                }
            }


           // Parse out the ADuC packets
        private static int parserJ = 0;
        private static byte[] parserField = new byte[16];
        private static int parserI = 0;
        private static int decimalPtIndex = -1;
        private static double[] aducVolts = new double[12];
        private static int fieldNum = 0;
        private static double accum = 0;
        private static int lastByte = 0;
        private static int fieldSign = 1;
        /// <summary>
        /// Stores a field's digits in parserField and counts them in parserJ; decimalPtIndex is the
        /// power of ten of the first digit. Example "12.5": digits 1, 2 and 5 with decimalPtIndex 1
        /// give 1·10 + 2·1 + 5·0.1 = 12.5. Without a point, decimalPtIndex becomes the digit count
        /// minus one, so "42" gives 4·10 + 2 = 42.
        /// </summary>
        private static bool parseADuC(byte[] inArray)
        {
            // parserJ of -1 means the parser is still before the first token, so the leading bytes
            // of the packet are skipped.
            parserJ = -1;
            fieldNum = 0;
            fieldSign = 1;
            decimalPtIndex = -1;
            for (parserI = 0; parserI < inArray.Length; parserI++)
                {
                    if (parserJ < 0)
                    {
                        if (inArray[parserI] == token)
                        {
                            parserJ++;
                        }
                    }
                    else
                    {
                        if (inArray[parserI] == token | inArray[parserI] == CR)
                        {
                            accum = 0;
                            // We have a number
                            lastByte = parserJ;
                            if (decimalPtIndex < 0) decimalPtIndex = lastByte - 1;
                            for (parserJ = 0; parserJ < lastByte; parserJ++)
                            {
                                // Subtracting 0x30 turns an ASCII digit into its value.
                                accum += (parserField[parserJ] - 0x30) * (Math.Pow(10, (decimalPtIndex - parserJ)));
                            }
                            accum = fieldSign * accum;
                            aducVolts[fieldNum] = accum;

                            if (inArray[parserI] == CR)
                            {
                                parserI = inArray.Length;
                            }
                            else
                            {
                                fieldSign = 1;
                                parserJ = -1;
                                fieldNum++;
                                decimalPtIndex = -1;
                                // Stepping back re-reads this token with parserJ at -1, which
                                // opens the next field at index 0. Two tokens in a row therefore
                                // store a field of 0.
                                parserI--;
                                // The parse stops once all 12 slots are filled, and later fields
                                // are ignored.
                                if (fieldNum >= aducVolts.Length)
                                {
                                    parserI = inArray.Length;
                                }
                            }
                        }
                        else if (parserJ >= parserField.Length)
                        {
                            parserI = inArray.Length;
                        }
                        else
                        {
                            parserField[parserJ] = inArray[parserI];
                            // The point and the minus sign are written into parserField, but
                            // parserJ does not advance, so the next digit overwrites them. For
                            // "-3.5", fieldSign becomes -1 and decimalPtIndex 0, giving -(3 +
                            // 0.5).
                            if (inArray[parserI] == decimalPt) decimalPtIndex = (parserJ - 1);
                            else
                                if (inArray[parserI] == negativeSign) fieldSign = -1;
                                else parserJ++;
                        }
                    }
                }
            // do pressure
            bellowsPosition = aducVolts[0];


            // True when the second field is at or above the threshold. Slots not reached in this
            // packet keep their values from earlier packets.
            if (aducVolts[1] < configFile.batteryBusThreshold) return false;
            return true;

        }
        #endregion
    }
}
