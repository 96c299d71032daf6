/*
 * Drives the game's MIDI input end to end: each test appends raw MIDI bytes to the file named by
 * the MIDIJACK_DEVICE environment variable, steps one frame with Host.Frame, and then checks the
 * piano key sprites, the drum animators or the score that the read produced. The constructor
 * creates the empty device file and sets the variable before any test body runs. Dispose removes
 * the variable again before the base class tears the game down. Bytes accumulate in the file
 * across Send calls within a test.
 */
using System.Runtime.InteropServices;
using MO.GamePlay;
using UnityEngine;
using Xunit;

namespace MO.Tests
{
    /// <summary>
    /// The Windows editor path: MIDIInput.Update reads the device that MIDIJACK_DEVICE names through
    /// MIDIReceiver and the MidiJackPlugin stand-in; here the device is a file of raw MIDI bytes.
    /// </summary>
    public class MidiTests : Game
    {
        /// <summary>
        /// Changes the process environment through the C library, so the value sits in the
        /// process's C environment; overwrite 1 replaces any value already set.
        /// </summary>
        [DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);
        [DllImport("libc")]
        static extern int unsetenv(string name);

        /// <summary>
        /// Path of the device file, inside the base class's dir.
        /// </summary>
        readonly string device;

        public MidiTests()
        {
            device = dir + "/midi";
            // Starts empty, so nothing is read until a test calls Send.
            File.WriteAllBytes(device, new byte[0]);
            setenv("MIDIJACK_DEVICE", device, 1);
        }

        public override void Dispose()
        {
            // The variable goes first, so the CountEndpoints call below is made with no device
            // named; NoDeviceNothingRead shows that the count is then 0.
            unsetenv("MIDIJACK_DEVICE");
            MIDIReceiver.CountEndpoints();
            base.Dispose();
        }

        /// <summary>
        /// Appends rather than overwrites, so several messages sent before one frame queue in
        /// order. Disposing the stream closes the file before Host.Frame reads it.
        /// </summary>
        void Send(params byte[] bytes)
        {
            using (FileStream file = new FileStream(device, FileMode.Append))
                file.Write(bytes);
        }

        /// <summary>
        /// Colour of the White_&lt;key&gt; sprite: gray while pressed, white when released. Note 60
        /// shows on White_40 and note 62 on White_42.
        /// </summary>
        static Color Key(int key) => Find("White_" + key).GetComponent<SpriteRenderer>().color;

        [Fact]
        public void MidiMessageUnpacking()
        {
            // The 64-bit value holds the source in its low 32 bits, then status, data1 and data2
            // one byte each going up: 0x0040_3C90_0000_0001 gives source 1, status 0x90, data1
            // 0x3C (note 60) and data2 0x40.
            MIDIReceiver.MidiMessage msg = new MIDIReceiver.MidiMessage(0x0040_3C90_0000_0001);
            Assert.Equal(1u, msg.source);
            Assert.Equal(0x90, msg.status);
            Assert.Equal(0x3C, msg.data1);
            Assert.Equal(0x40, msg.data2);
        }

        [Fact]
        public void NoteOnAndOffFromTheDevice()
        {
            ToLobby();
            Play("P0000", 3);
            // Waits for the song clock to reach 2 s, where a note-on for 60 counts as one Perfect.
            Until(() => Clock >= 2.0f);
            Send(0x90, 60, 100);
            Host.Frame(1 / 60f);
            Assert.Equal(Color.gray, Key(40));
            Assert.Equal(1, GM.Ins.playScoreInfo.i_Perfect);
            // A note-on with a velocity below 3 releases, as a note-off does.
            Send(0x80, 60, 0, 0x90, 62, 100, 0x90, 62, 0);
            Host.Frame(1 / 60f);
            // Key 40 is released by the explicit note-off; key 42 is white because it was pressed
            // and released within this one frame's read.
            Assert.Equal(Color.white, Key(40));
            Assert.Equal(Color.white, Key(42));
            // Channel 6: 0x95 presses, 0x85 releases whatever its velocity.
            Send(0x95, 62, 100, 0x85, 62, 64);
            Host.Frame(1 / 60f);
            Assert.Equal(Color.white, Key(42));
        }

        [Fact]
        public void DrumPath()
        {
            ToLobby(false);
            Play("D0000", 3);
            Until(() => Clock >= 3.0f);
            // General MIDI drum notes on channel 10: 38 the snare, 36 the kick.
            Send(0x99, 38, 100);
            Host.Frame(1 / 60f);
            Assert.Equal("Hit", Find("Snare").GetComponent<Animator>().lastTrigger);
            Assert.Equal(1, GM.Ins.playScoreInfo.i_Perfect);
            Send(0x99, 36, 100);
            Host.Frame(1 / 60f);
            Assert.Equal("Hit", Find("Kick").GetComponent<Animator>().lastTrigger);
        }

        [Fact]
        public void NoteOutOfRangeEndsThatFramesReading()
        {
            ToLobby();
            Play("P0000", 3);
            // Note 10 is out of range, so this frame's read stops there and the note-on for 60
            // behind it is only applied on the next frame.
            Send(0x90, 10, 100, 0x90, 60, 100);
            Host.Frame(1 / 60f);
            Assert.Equal(Color.white, Key(40));
            Host.Frame(1 / 60f);
            Assert.Equal(Color.gray, Key(40));
        }

        [Fact]
        public void NoteOnsSkippedOutsidePlayWhileNoteOffsPass()
        {
            ToLobby();
            Play("P0000", 3);
            // While paused, the note-on is dropped and key 40 stays white.
            Click("Pause", "BtnPause");
            Send(0x90, 60, 100);
            Host.Frame(1 / 60f);
            Assert.Equal(Color.white, Key(40));
            // Key 42 is pressed directly rather than through MIDI, so the paused note-off that
            // follows has something to release.
            LoadingPopup.Ins.keyboard.KeyboardOnOff(42, true);
            Send(0x80, 62, 0);
            Host.Frame(1 / 60f);
            Assert.Equal(Color.white, Key(42));
        }

        [Fact]
        public void NoDeviceNothingRead()
        {
            ToLobby();
            Play("P0000", 3);
            // The variable is removed mid-play; the bytes sent next are never read and no endpoint
            // is counted.
            unsetenv("MIDIJACK_DEVICE");
            Send(0x90, 60, 100);
            Host.Frame(1 / 60f);
            Assert.Equal(0, MIDIReceiver.CountEndpoints());
            Assert.Equal(Color.white, Key(40));
        }
    }
}
