/*
 * Keeps five sound volumes in step across the sliders, the text labels, the audio mixer and
 * PlayerPrefs, and moves the settings panel on or off screen. The volumes are held as ints in
 * GM.Ins.SoundVolume. Init copies them into the UI, SliderSoundChage writes one slider back and
 * pushes it to the mixer, and SettingSave stores all five. Every array uses the same index order:
 * 0 Master, 1 BGM, 2 MR, 3 Voice, 4 Effect.
 */
namespace MO.GamePlay
{
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.Audio;

    public class GameSetting : MonoBehaviour 
    {
        //메인
        public RectTransform rectSetting;

        //사운드
        public Slider[] sliderSound;
        public Text[] textSound;
        public AudioMixer audioMixer;

        public void Init()
        {
            // sliderSound, textSound and SoundVolume must each have at least five entries, because
            // the loop always reads indices 0 to 4.
            for(int i = 0; i < 5; i++)
            {
                sliderSound[i].value = (float) GM.Ins.SoundVolume[i];
                textSound[i].text = GM.Ins.SoundVolume[i].ToString();
            }
        }

        public void SettingForm(bool menu)
        {
            if (menu)
            {
                rectSetting.anchoredPosition = Vector2.zero;
            }
            else
            {
                // (8000, 0) hides the panel by moving it far off to the side instead of disabling
                // it.
                rectSetting.anchoredPosition = v2SettingPos;
            }
        }
        public void SliderSoundChage(int no)
        {
            // The cast truncates, so a slider value of 37.8 is stored and shown as 37, and the
            // mixer then gets the converted value of 37.
            GM.Ins.SoundVolume[no] = (int)sliderSound[no].value;
            textSound[no].text = GM.Ins.SoundVolume[no].ToString();

            switch(no)
            {
                case 0: audioMixer.SetFloat("Master", GM.Ins.MixerSoundVolumeSetting(GM.Ins.SoundVolume[0])); break;
                case 1: audioMixer.SetFloat("BGM", GM.Ins.MixerSoundVolumeSetting(GM.Ins.SoundVolume[1])); break;
                case 2: audioMixer.SetFloat("MR", GM.Ins.MixerSoundVolumeSetting(GM.Ins.SoundVolume[2])); break;
                case 3: audioMixer.SetFloat("Voice", GM.Ins.MixerSoundVolumeSetting(GM.Ins.SoundVolume[3])); break;
                case 4: audioMixer.SetFloat("Effect", GM.Ins.MixerSoundVolumeSetting(GM.Ins.SoundVolume[4])); break;
            }
        }

        public void PlayTempoPitch(float pitch)
        {
            audioMixer.SetFloat("Pitch", pitch);
        }

        /// <summary>
        /// With master true every slider goes to 60; otherwise slider 0 (Master) gets 45 and the
        /// other four get 60. Only the slider values are set here.
        /// </summary>
        public void BtnDefault(bool master)
        {
            for(int i = 0; i < 5; i++)
            {
                if(master)
                {
                    sliderSound[i].value = 60f;
                }
                else
                {
                    if(i == 0)
                        sliderSound[i].value = 45f;
                    else
                        sliderSound[i].value = 60f;
                }
            }
        }

        public void SettingSave()
        {
            for(int i = 0; i < 5; i++)
            {
                // The keys run from SoundSetting_0 to SoundSetting_4, so SoundSetting_2 holds the
                // MR volume.
                PlayerPrefs.SetInt("SoundSetting_"+i, GM.Ins.SoundVolume[i]);
            }
        }

        Vector2 v2SettingPos = new Vector2(8000, 0);
    }
}
