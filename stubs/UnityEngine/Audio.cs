// Stand-in for Unity's audio: AudioSource keeps time (advanced by Host each frame while playing,
// by deltaTime x pitch) and UnityEngine.Audio.AudioMixer keeps named values.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float time { get; set; }
        public float pitch { get; set; } = 1;
        public float volume { get; set; } = 1;
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip != null;
        public void Stop() { isPlaying = false; time = 0; }

        internal override void Tick(float deltaTime)
        {
            if (isPlaying) time += deltaTime * pitch;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
    }
}
