/*
 * Turns incoming MIDI notes into game key presses, either on an 88-key keyboard or, when
 * GM.Ins.app is false, on drum pads numbered 1 to 9. On Windows, Update drains the native plugin's
 * queue each frame and reroutes drum input into text form. The public methods take notes as text
 * in the form "x|status|note|velocity". Accepted notes end in MidiInputInstrumentOn or
 * MidiInputInstrumentOff, which update the on-screen keyboard and notify PM.ins.gamePlay. Presses
 * count only while playing or in the Practice, StudyPractice or Lesson list modes.
 */
using System;
using UnityEngine;
using MO.GamePlay;

namespace MO
{
    public class MIDIInput : MonoBehaviour
    {

        // Use this for initialization
        void Start()
        {

        }

        // Update is called once per frame
        
        void Update()
        {
            // Only Windows editor and player builds poll the native plugin; on other platforms
            // Update does nothing.
            if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
            {
                // Get events from MIDI devices
                if (MIDIReceiver.CountEndpoints() == 0)
                {
                    return;
                }
                // Reads queued messages until DequeueIncomingData returns 0, which marks an empty
                // queue and ends the loop.
                while (true)
                {
                    var data = MIDIReceiver.DequeueIncomingData();
                    if (data == 0) break;
                    var msg = new MIDIReceiver.MidiMessage(data);
                    int status = 0;
                    int noteNo = 0;

                    status = msg.status;
                    // A drum's notes go through the text entry point, which maps them onto pads.
                    if (!GM.Ins.app)
                    {
                        // The text is "0|status|note|velocity" with decimal numbers, the layout
                        // MidiIOSMessageNoteOnOff splits on '|'; its first field is never read.
                        MidiIOSMessageNoteOnOff("0|" + status + "|" + msg.data1 + "|" + msg.data2);
                        continue;
                    }
                    switch (status)
                    {
                        // Only these three note-on status bytes are handled here; any other status
                        // matches no case and the message is dropped.
                        case 0x90: // note on
                        case 0x95:
                        case 0x9F:
                            // Outside play and the three practice-like list modes, note-ons are
                            // skipped but the loop keeps reading the queue.
                            if (PM.ins.gamePlayState != PM.GamePlayState.PLAY && GM.Ins.musicListMode != GM.MusicListMode.Practice && GM.Ins.musicListMode != GM.MusicListMode.StudyPractice && GM.Ins.musicListMode != GM.MusicListMode.Lesson) continue;
                            // MIDI note 21 maps to key 1 and note 108 to key 88.
                            noteNo = msg.data1 - 20;
                            if (noteNo < 1 || noteNo > 88) return;
                            // A note-on with velocity below 3 counts as a release, so a note-on
                            // with velocity 0, 1 or 2 lifts the key instead of pressing it.
                            if (msg.data2 >= 3)
                            {
                                MidiInputInstrumentOn(noteNo);
                            }
                            else
                            {
                                MidiInputInstrumentOff(noteNo);
                            }
                            break;
                        // Note-offs are not gated by game state, so keys pressed before a pause or
                        // mode change can still be released.
                        case 0x80: // note off
                        case 0x85:
                        case 0x8F:
                            noteNo = msg.data1 - 20;
                            if (noteNo < 1 || noteNo > 88) return;
                            MidiInputInstrumentOff(noteNo);
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Presses key noteNo, a 1-based piano key in app mode and otherwise a 1-based drum pad.
        /// The on-screen key is always pressed, but gameplay is told only when the game is not
        /// paused.
        /// </summary>
        private void MidiInputInstrumentOn(int noteNo)
        {
            if (GM.Ins.app)
            {
                LoadingPopup.Ins.keyboard.KeyboardOnOff(noteNo, true);
                    if (PM.ins.gamePlayState != PM.GamePlayState.PAUSE)
                    {
                        PM.ins.gamePlay.NoteKeyDown(noteNo);
                    }
            }
            else
            {
                // The drum keyboard takes a 0-based pad index, so pad 1 becomes index 0.
                PM.ins.drumKeyboard.KeyboardDown(noteNo - 1);
                if (PM.ins.gamePlayState != PM.GamePlayState.PAUSE)
                {
                    PM.ins.gamePlay.NoteKeyDown(noteNo);
                }
            }
        }
        /// <summary>
        /// Releases happen only in app mode; drum pads register hits and have no key-up. NoteKeyUp
        /// is sent even while paused, unlike NoteKeyDown.
        /// </summary>
        void MidiInputInstrumentOff(int noteNo)
        {
            if (GM.Ins.app)
            {
                LoadingPopup.Ins.keyboard.KeyboardOnOff(noteNo, false);
                    PM.ins.gamePlay.NoteKeyUp(noteNo);
            }
        }

        /// <summary>
        /// Handles a note-on given as text "x|status|note|velocity"; the status field is not
        /// checked. A missing field or a non-numeric value throws, and the empty catch drops the
        /// message.
        /// </summary>
        public void MidiMessageNoteOn(string midi)
        {
            try
            {
                if (string.IsNullOrEmpty(midi))
                {
                    return;
                }
                char splitFilter = '|';
                string[] sTmp = midi.Trim().Split(splitFilter);
                // The state is checked before any field is parsed, so in other states even
                // malformed text is ignored.
                if (PM.ins.gamePlayState == PM.GamePlayState.PLAY || GM.Ins.musicListMode == GM.MusicListMode.Practice || GM.Ins.musicListMode == GM.MusicListMode.StudyPractice || GM.Ins.musicListMode == GM.MusicListMode.Lesson)
                {
                    if (GM.Ins.app)
                    {

                        int noteNo = 0;
                        int upDownValue = 0;

                        noteNo = int.Parse(sTmp[2].Trim()) - 20;
                        upDownValue = int.Parse(sTmp[3].Trim());
                        // Velocity below 3 is ignored here rather than treated as a release.
                        if (noteNo < 1 || noteNo > 88 || upDownValue < 3) return;
                        MidiInputInstrumentOn(noteNo);

                    }
                    else
                    {
                        // 10 is the no-match value: unlisted drum notes keep it and are dropped at
                        // the check below.
                        int noteNo = 10;
                        // Drum hits need velocity above 3, one higher than the piano threshold, so
                        // velocity 3 presses a piano key but not a pad.
                        if (int.Parse(sTmp[3].Trim()) <= 3) return;
                        // Several incoming note numbers share a pad; for example 31, 34, 37 and 38
                        // all hit pad 4.
                        switch (int.Parse(sTmp[2].Trim()))
                        {
                            case 29:
                            case 49:
                            case 55:
                            case 57:
                                noteNo = 1;
                                break;
                            case 42:
                                noteNo = 2;
                                break;
                            case 46:
                                noteNo = 3;
                                break;
                            case 31:
                            case 34:
                            case 37:
                            case 38:
                                noteNo = 4;
                                break;
                            case 33:
                            case 36:
                                noteNo = 5;
                                break;
                            case 48:
                                noteNo = 6;
                                break;
                            case 45:
                            case 47:
                                noteNo = 7;
                                break;
                            case 41:
                            case 43:
                                noteNo = 8;
                                break;
                            case 51:
                            case 52:
                            case 59:
                                noteNo = 9;
                                break;
                        }
                        if (noteNo == 10) return;
                        MidiInputInstrumentOn(noteNo);
                    }
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Releases a piano key from text "x|status|note|velocity", reading only the note field.
        /// Drum mode ignores it, and the game state is not checked.
        /// </summary>
        public void MidiMessageNoteOff(string midi)
        {
            if (!GM.Ins.app) return;
            try
            {
                if (string.IsNullOrEmpty(midi))
                {
                    return;
                }
                char splitFilter = '|';
                string[] sTmp = midi.Trim().Split(splitFilter);
                int noteNo = 0;
                noteNo = int.Parse(sTmp[2].Trim()) - 20;
                if (noteNo < 1 || noteNo > 88) return;
                MidiInputInstrumentOff(noteNo);

            }
            catch
            {
            }
        }

        public void MidiMessageGuitar(string midi)
        {
        }

        /// <summary>
        /// Text counterpart of Update's message handling, taking "x|status|note|velocity" with a
        /// decimal status. Velocity is parsed first, so text with fewer than four fields throws
        /// before anything happens and the catch drops it.
        /// </summary>
        public void MidiIOSMessageNoteOnOff(string midi)
        {
            try
            {
                if (string.IsNullOrEmpty(midi))
                {
                    return;
                }


                char splitFilter = '|';
                string[] sTmp = midi.Trim().Split(splitFilter);
                int data2 = int.Parse(sTmp[3].Trim());
                if (GM.Ins.app)
                {
                    int status = 0;
                    int noteNo = 0;

                    // Status is read as decimal, so the note-on byte 0x90 must arrive as 144,
                    // which is how Update writes it.
                    status = int.Parse(sTmp[1].Trim());
                    switch (status)
                    {
                        case 0x90: // note on
                        case 0x95:
                        case 0x9F:
                            if (PM.ins.gamePlayState != PM.GamePlayState.PLAY && GM.Ins.musicListMode != GM.MusicListMode.Practice && GM.Ins.musicListMode != GM.MusicListMode.StudyPractice && GM.Ins.musicListMode != GM.MusicListMode.Lesson) break;
                            noteNo = int.Parse(sTmp[2].Trim()) - 20;
                            if (noteNo < 1 || noteNo > 88) return;
                            // Same rule as Update: velocity 3 or more presses the key, lower
                            // releases it.
                            if (data2 >= 3)
                            {
                                MidiInputInstrumentOn(noteNo);
                            }
                            else
                            {
                                MidiInputInstrumentOff(noteNo);
                            }
                            break;
                        case 0x80: // note off
                        case 0x85:
                        case 0x8F:
                            noteNo = int.Parse(sTmp[2].Trim()) - 20;
                            data2 = int.Parse(sTmp[3].Trim());
                            if (noteNo < 1 || noteNo > 88) return;
                            MidiInputInstrumentOff(noteNo);
                            break;
                    }
                }
                else
                {
                    // Only a note-on, of any channel, with velocity above 3 counts as a hit.
                    if (data2 <= 3 || (int.Parse(sTmp[1].Trim()) & 0xF0) != 0x90) return;
                    // Drum hits are checked against the game state only after the status and
                    // velocity check, and use the same pad table as MidiMessageNoteOn.
                    if (PM.ins.gamePlayState == PM.GamePlayState.PLAY || GM.Ins.musicListMode == GM.MusicListMode.Practice || GM.Ins.musicListMode == GM.MusicListMode.StudyPractice || GM.Ins.musicListMode == GM.MusicListMode.Lesson)
                    {
                        int noteNo = 10;
                        switch (int.Parse(sTmp[2].Trim()))
                        {
                            case 29:
                            case 49:
                            case 55:
                            case 57:
                                noteNo = 1;
                                break;
                            case 42:
                                noteNo = 2;
                                break;
                            case 46:
                                noteNo = 3;
                                break;
                            case 31:
                            case 34:
                            case 37:
                            case 38:
                                noteNo = 4;
                                break;
                            case 33:
                            case 36:
                                noteNo = 5;
                                break;
                            case 48:
                                noteNo = 6;
                                break;
                            case 45:
                            case 47:
                                noteNo = 7;
                                break;
                            case 41:
                            case 43:
                                noteNo = 8;
                                break;
                            case 51:
                            case 52:
                            case 59:
                                noteNo = 9;
                                break;
                        }
                        if (noteNo == 10) return;
                        MidiInputInstrumentOn(noteNo);
                    }
                }

            }
            catch
            {
            }
        }
    }
}
