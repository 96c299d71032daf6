/*
 * Downloads a song's preview asset bundle, plays its audio clip on the given AudioSource, and
 * reports through two callbacks. The download callback receives request progress and then 1. The
 * action callback receives "e0" on a network or HTTP failure, "e1" when the bundle or clip can't
 * be read, or a success string once playback starts.
 */
using UnityEngine.Events;
using UnityEngine;
using System.Collections;
using UnityEngine.Networking;
using System;
using System.Text;
using UnityEngine.SceneManagement;

namespace MO {
	public class MusicDataDownload   {
		public IEnumerator AssetBundlePreListening(string id, AudioSource audioSource ,UnityAction<float> download ,UnityAction<string> action ) { // id, 오디오소스 ,로딩 UI, 결과 콜백
			AudioClip ac = null;
			// The song's pl_ver is passed as the bundle's cache version, so raising it makes Unity
			// fetch the bundle again instead of reusing the cached copy.
			int ver = GM.Ins.listMusicInfo.Find(x => x.musicID== id).pl_ver;
			StringBuilder sb = new StringBuilder();
			sb.Clear();
			sb.Append("http://");
			sb.Append(GM.Ins.url);
			if (GM.Ins.app) {
				sb.Append("MO/PreListening/Piano/");
			}
			else {
				sb.Append("MO/PreListening/Drum/");
			}
			sb.Append(id.ToLower());
			sb.Append(".pre.");
			sb.Append(GM.Ins.GetPlatform);
			
			// Cached bundle requests need Caching to be ready, so the coroutine yields one frame
			// at a time until it is.
			while (!Caching.ready)
				yield return null;

			using (UnityWebRequest www = UnityWebRequestAssetBundle.GetAssetBundle(sb.ToString(), (uint)ver, 0)) {
				AsyncOperation sendRequest = www.SendWebRequest();

				while (!sendRequest.isDone) {// 로딩바                   
					download(sendRequest.progress);
					yield return null;
				}
				// The loop exits without reporting the final value, so the bar is forced to full
				// here.
				download(1);
				if (www.isNetworkError || www.isHttpError) {
					action("e0");
					yield break;
				}
				else {
					AssetBundle assetBundle = DownloadHandlerAssetBundle.GetContent(www);
					if (assetBundle == null) {
						action("e1");
						yield break;
					}

					sb.Clear();
					// The asset name uses id as given, while the URL above uses its lowercase
					// form.
					sb.Append(id);
					sb.Append("_p.ogg");
					AssetBundleRequest request = assetBundle.LoadAssetAsync<AudioClip>(sb.ToString());
					yield return request;

					ac = request.asset as AudioClip;
					if (ac == null) {
						audioSource.clip = null;
						action("e1");
					}
					else {
						audioSource.clip = ac;
						audioSource.Play();
						action("audio Succesfully");
					}

					// Unload(false) frees the bundle but leaves the loaded clip on the
					// AudioSource.
					assetBundle.Unload(false);
					assetBundle = null;
				}
			}
		}
	}
}
