using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace MO {
	public class Notice {
		// 텍스트 요청 (Send Request)
		public IEnumerator NoticeText(UnityEngine.Events.UnityAction<string> action) {
			while (!Caching.ready)
				yield return null;
			StringBuilder sb = new StringBuilder();
			sb.Clear();
			sb.Append("http://");
			sb.Append(GM.Ins.url);
			if (GM.Ins.app) {
				sb.Append("MO/Notice/Piano/MOPNotice_");
			}
			else {
				sb.Append("MO/Notice/Drum/MODNotice_");
			}
			sb.Append(GM.Ins.languageStr[GM.Ins.language]);
			sb.Append(".txt");
			using (UnityWebRequest www = UnityWebRequest.Get(sb.ToString())) {
				AsyncOperation sendRequest = www.SendWebRequest();


				while (!sendRequest.isDone) {
					yield return null;
				}
				if (www.isNetworkError || www.isHttpError) {
					yield break;
				}
				else {
					yield return new WaitForEndOfFrame();
					string str = www.downloadHandler.text;
					action(str);
				}
			}
		}
		// 이미지 요청 (Send Request)
		public IEnumerator NoticeImg(string name, Image img, UnityEngine.Events.UnityAction<int> action = null) {

			while (!Caching.ready)
				yield return null;
			StringBuilder sb = new StringBuilder();
			sb.Clear();
			sb.Append("http://");
			sb.Append(GM.Ins.url);
			if (GM.Ins.app) {
				sb.Append("MO/Notice/Piano/");
			}
			else {
				sb.Append("MO/Notice/Drum/");
			}
			sb.Append(name);
			sb.Append(GM.Ins.languageStr[GM.Ins.language]);
			sb.Append(".png");
			using (UnityWebRequest www = UnityWebRequestTexture.GetTexture(sb.ToString())) {
				yield return www.SendWebRequest();

				if (www.isNetworkError || www.isHttpError) {
					Debug.Log(www.error);
					if (action != null)
						action(0);
				}
				else {
					Texture2D b = DownloadHandlerTexture.GetContent(www);
					if (b == null) {
						if(action != null)
							action(0);
					}
					else {
						img.sprite = Sprite.Create(b, new Rect(0.0f, 0.0f, b.width, b.height), new Vector2(0.5f, 0.5f), 1);
						if (action != null)
							action(1);
					}
				}
			}
		}

		public IEnumerator VerUpdateUrlText(UnityEngine.Events.UnityAction<string> action) {
			while (!Caching.ready)
				yield return null;
			StringBuilder sb = new StringBuilder();
			sb.Clear();
			sb.Append("http://");
			sb.Append(GM.Ins.url);
			if (GM.Ins.app) {
				sb.Append("MO/Notice/Piano/MOPVerUpdateUrl.txt");
			}
			else {
				sb.Append("MO/Notice/Drum/MODVerUpdateUrl.txt");
			}
			using (UnityWebRequest www = UnityWebRequest.Get(sb.ToString())) {
				AsyncOperation sendRequest = www.SendWebRequest();
				while (!sendRequest.isDone) {
					yield return null;
				}
				if(www.isNetworkError || www.isHttpError) {
					yield break;
				}
				else {
					yield return new WaitForEndOfFrame();
					string[] str = www.downloadHandler.text.Split('\n');
#if UNITY_EDITOR || UNITY_STANDALONE
					if (Application.platform == RuntimePlatform.WindowsEditor) {
						action(str[0]);

					}
					else if(Application.platform == RuntimePlatform.WindowsPlayer) {
						action(str[1]);

					}
					else if (Application.platform == RuntimePlatform.OSXPlayer) {
						action(str[2]);
					}
#elif UNITY_ANDROID
				action(str[3]);
#elif UNITY_IOS
				action(str[4]);
#endif
				}
			}
		}
	}
}
