/*
 * Downloads the scene asset bundle and the loading-screen tip strings from the server at
 * GM.Ins.url and stores both on the GM.Ins singleton. Each coroutine first waits for Unity's cache
 * to be ready. The scene loader reports progress and network errors through the caller's
 * callbacks, while the tip loader reports nothing and keeps the previous tips on any failure.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using UnityEngine.UI;
using System.Text;
using System;

namespace MO
{
    public class AssetDataLoad
    {
        // 씬파일
        public IEnumerator AssetSceneLoading(UnityAction<float> download, UnityAction<string> action, bool user = false)
        {
            // When GM.Ins.SceneLoad is already set, the caller gets "SceneSuccesfully" at once and
            // no request is made.
            if (GM.Ins.SceneLoad)
            {
                action("SceneSuccesfully");
            }
            else
            {
                StringBuilder requestURL = new StringBuilder();
                while (!Caching.ready)
                {
                    yield return null;
                }
                requestURL = new StringBuilder();
                requestURL.Append("http://");
                requestURL.Append(GM.Ins.url);
                requestURL.Append("MO/SceneData/moplay_");
                requestURL.Append(GM.Ins.app == true ? "piano" : "drum");
                requestURL.Append("_scene_1.");
                requestURL.Append(GM.Ins.GetPlatform);
                // Passing scene_ver as the version lets Unity's bundle cache reuse a copy already
                // downloaded for that version; a CRC of 0 skips the checksum check.
                using (UnityWebRequest www = UnityWebRequestAssetBundle.GetAssetBundle(requestURL.ToString(), (uint)GM.Ins.init.scene_ver, 0))
                {
                    AsyncOperation sendRequest = www.SendWebRequest();
                    while (!sendRequest.isDone)
                    {
                        download(sendRequest.progress);
                        yield return null;
                    }
                    // The polling loop ends without a final report, so 1 is sent once the request
                    // finishes, error or not.
                    download(1);
                    if (www.isNetworkError || www.isHttpError)
                    {
                        // 네트워크 에러
                        action("NetError");
                        yield break;
                    }
                    else
                    {
                        // With user set, the bundle is only fetched into the cache and
                        // GM.Ins.sceneAssetBundle is left as it was.
                        if (user) yield break;
                        if (GM.Ins.sceneAssetBundle != null)
                        {
                            // Unload(false) drops the old bundle but keeps objects already loaded
                            // from it; the old one must go before the new content is read, since
                            // Unity rejects a second loaded bundle of the same name.
                            GM.Ins.sceneAssetBundle.Unload(false);
                            GM.Ins.sceneAssetBundle = null;
                        }
                        GM.Ins.sceneAssetBundle = DownloadHandlerAssetBundle.GetContent(www);
                    }
                }
                yield return null;
            }
        }

        // 팁 텍스트
        public IEnumerator TipText()
        {
            while (!Caching.ready)
            {
                yield return null;
            }
            StringBuilder requestURL = new StringBuilder();
            requestURL.Clear();
            requestURL.Append("http://");
            requestURL.Append(GM.Ins.url);
            requestURL.Append("MO/DataBase/Piano/moTip.php");
            WWWForm form = new WWWForm();
            form.AddField("type", GM.Ins.languageStr[GM.Ins.language]);

            float timeOut = 0;
            using (UnityWebRequest www = UnityWebRequest.Post(requestURL.ToString(), form))
            {
                www.chunkedTransfer = false;
                yield return www.SendWebRequest();

                if (www.isNetworkError || www.isHttpError)
                {
                    timeOut += Time.deltaTime;
                    yield break;
                }
                try
                {
                    string[] contentsDivine = www.downloadHandler.text.Split('|');
                    if (contentsDivine[0].Contains("success"))
                    {
                        if (contentsDivine[1].Contains("Tip fail"))
                        {
                        }
                        else if (contentsDivine[1].Contains("Succesfully Tip!"))
                        {
                            // The tip part is cut at its last '=' and split on '=', so "A=B="
                            // gives ["A","B"]; with no '=' at all, Remove(-1) throws and the catch
                            // leaves stringTip unchanged.
                            GM.Ins.stringTip = contentsDivine[2].Remove(contentsDivine[2].LastIndexOf('=')).Split('=');
                        }
                    }
                }
                catch
                {
                }
            }
        }
    }
}
