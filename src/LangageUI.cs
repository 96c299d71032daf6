/*
 * Binds a Text and/or Image on the same GameObject to GM.Ins localisation entries keyed by
 * langageID. Each instance stays registered on the shared languageUI callback while it exists, so
 * one invocation refreshes every live element.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MO
{
    public class LangageUI : MonoBehaviour
    {
        public string langageID;

        Image langageImg;
        Text langageTxt;
        
        void Awake()
        {
            langageImg = this.GetComponent<Image>();
            langageTxt = this.GetComponent<Text>();
            // LangagePrint is not called here, so a new element shows localised content only at
            // the next languageUI invocation.
            GM.Ins.languageUI += LangagePrint;
        }
        void OnDestroy()
        {
            GM.Ins.languageUI -= LangagePrint;
        }

        public void LangagePrint()
        {
            if (langageTxt != null)
            {
                langageTxt.font = GM.Ins.languageFont;
                try
                {
                    if (GM.Ins.languageText.ContainsKey(langageID))
                    {
                        // Literal backslash-n sequences become real line breaks. The font is set
                        // even when the ID has no entry, and a null text table is caught and
                        // logged.
                        langageTxt.text = GM.Ins.languageText[langageID].Replace("\\n", "\n");
                    }
                }
                catch
                {
                    Debug.Log("Error");
                }
                
            }
            if (langageImg != null)
            {
                if (GM.Ins.languageImage.ContainsKey(langageID))
                {
                    langageImg.sprite = GM.Ins.languageImage[langageID];
                }
            }
        }
    }

}
