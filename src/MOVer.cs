/*
 * Pairs a string key with an integer value as a serializable record.
 */
using System;

namespace MO {
	[Serializable]
	public class MOVer {
		public string key;
		public int value;

		public MOVer(string key, int value) {
			this.key = key;
			this.value = value;
		}
	}
}
