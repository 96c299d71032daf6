/*
 * Holds one song's catalog record, with the constructor copying each argument into the matching
 * field. As a struct it is copied on assignment, so editing a copy does not change the collection
 * it was read from.
 */
using System;

namespace MO {
	[Serializable]
	public struct MusicInfo {
		public string musicID;
		public string title;
		public string artists;
		public int[] level;
		public int category1;
		public int category2;
		public int bpm;
		public int ruby_price;
		public string date;
		/// <summary>
		/// Byte fields hold 0 to 255. pl_ver is used as the preview bundle's cache version when
		/// downloading.
		/// </summary>
		public byte ver;
		public byte pl_ver;
		public byte cover_ver;
		public byte difficulty;
		public string mb;
		public bool available;
		public bool new_music;
		public string comment;

		public MusicInfo(string musicID, string title, string artists, int[] level, int category1, int category2, int bpm, int ruby_price, string date, byte ver, byte pl_ver, byte cover_ver, byte difficulty, string mb, bool available, bool new_music, string comment) {
			this.musicID = musicID;
			this.title = title;
			this.artists = artists;
			this.level = level;
			this.category1 = category1;
			this.category2 = category2;
			this.bpm = bpm;
			this.ruby_price = ruby_price;
			this.date = date;
			this.ver = ver;
			this.pl_ver = pl_ver;
			this.cover_ver = cover_ver;
			this.difficulty = difficulty;
			this.mb = mb;
			this.available = available;
			this.new_music = new_music;
			this.comment = comment;
		}
	}
}
