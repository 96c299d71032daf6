/*
 * Binds the native MidiJackPlugin functions and unpacks the 64-bit values its incoming queue
 * returns into status and data bytes. MIDIInput polls CountEndpoints and DequeueIncomingData and
 * wraps each nonzero result in MidiMessage. GetEndpointName converts the native ANSI endpoint
 * names into managed strings.
 */
using UnityEngine;
using System.Runtime.InteropServices;

namespace MO
{
    public class MIDIReceiver
    {

        public MIDIReceiver()
        {
        }

        public struct MidiMessage
        {
            /// <summary>
            /// The low 32 bits are the source id, followed by status, data1 and data2 one byte
            /// each; the top byte is unused. For example, 0x00403C9000000001 gives source 1, status
            /// 0x90, data1 0x3C and data2 0x40.
            /// </summary>
            public MidiMessage(ulong data)
            {
                source = (uint)(data & 0xffffffff);
                status = (byte)(data >> 32 & 0xff);
                data1 = (byte)(data >> 40 & 0xff);
                data2 = (byte)(data >> 48 & 0xff);
            }

            public override string ToString()
            {
                return string.Format("s({0:X2}) d({1:X2},{2:X2}) from {3:X8}", status, data1, data2, source);
            }

            public uint source;
            public byte status;
            public byte data1;
            public byte data2;
        }

        public static MidiMessage midiMsg;

        #region Plugin interface
        [DllImport("MidiJackPlugin", EntryPoint = "MidiJackDequeueIncomingData")]
        public static extern ulong DequeueIncomingData();

        [DllImport("MidiJackPlugin", EntryPoint = "MidiJackSendData")]
        public static extern uint SendData(uint dist, uint data);

        [DllImport("MidiJackPlugin", EntryPoint = "MidiJackDequeueSendData")]
        public static extern ulong DequeueSendData();

        // Device operations
        // Count the MIDI endpoints.
        [DllImport("MidiJackPlugin", EntryPoint = "MidiJackCountEndpoints")]
        public static extern int CountEndpoints();

        [DllImport("MidiJackPlugin", EntryPoint = "MidiJackGetEndpointIDAtIndex")]
        extern static private uint GetEndpointIdAtIndex(int index);

        [DllImport("MidiJackPlugin", EntryPoint = "MidiJackGetEndpointName")]
        extern static private System.IntPtr MidiJackGetEndpointName(uint id);

        /// <summary>
        /// Turns the plugin's native ANSI string pointer for endpoint id into a managed string.
        /// </summary>
        public static string GetEndpointName(uint id)
        {
            System.IntPtr ptr = MidiJackGetEndpointName(id);
            string str = Marshal.PtrToStringAnsi(ptr);
            return str;
        }
        #endregion
    }
}
