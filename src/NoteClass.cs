/*
 * Holds one note's number, side, timing and long-note data as set by the constructor. The
 * inputOnOff callback is not set by the constructor and is assigned by other code.
 */
using UnityEngine.Events;

namespace MO {
	public class NoteClass {
		public UnityAction<bool> inputOnOff;
		public int noteNo;
		public int noteLR;
		public float noteTime;
		public float longNoteTime;
		public float noteDropTime;
		public int longNoteCount;

		public NoteClass(int noteNo, int noteLR, float noteTime, float longNoteTime, float noteDropTime, int longNoteCount) {
			this.noteNo = noteNo;
			this.noteLR = noteLR;
			this.noteTime = noteTime;
			this.longNoteTime = longNoteTime;
			this.noteDropTime = noteDropTime;
			this.longNoteCount = longNoteCount;
		}
	}
}
