/*
 * Prepares the client against a remote server: it wipes saved preferences and the asset cache when
 * a marker folder exists, loads server values into GM.Ins.init, and fills GM.Ins with language
 * sprites, a font and text strings. The three coroutines report their outcome only through string
 * codes passed to a callback. LanguageImageLoad uses init.language_ver as the bundle cache
 * version, so it relies on CacheChkInit having stored the server's value first.
 */
using UnityEngine;
using System;
using System.IO;
using System.Text;
using UnityEngine.Events;
using UnityEngine.Networking;
using System.Collections;
using System.Collections.Generic;
namespace MO
{
	public class CacheChk
	{
		/// <summary>
		/// The base folder is the parent of persistentDataPath on Android and iOS, or the parent of
		/// dataPath on Windows and the macOS editor; other platforms get no prefix.
		/// </summary>
		public void DirectoryCacheChk()
		{
			StringBuilder directoryPath = new StringBuilder();
			if (Application.platform == RuntimePlatform.Android || Application.platform == RuntimePlatform.IPhonePlayer)
			{
				directoryPath.Append(Application.persistentDataPath.Substring(0, Application.persistentDataPath.LastIndexOf("/")));
			}
			if (Application.platform == RuntimePlatform.WindowsPlayer
				|| Application.platform == RuntimePlatform.WindowsEditor
				|| Application.platform == RuntimePlatform.OSXEditor)
			{
				directoryPath.Append(Application.dataPath.Substring(0, Application.dataPath.LastIndexOf("/")));
			}

			directoryPath.Append("/Data/CacheChk/");
			DirectoryInfo folder = new DirectoryInfo(directoryPath.ToString());
			if (folder.Exists)
			{
				PlayerPrefs.DeleteAll();
				Caching.ClearCache();
				// Inserting before the trailing slash renames ".../CacheChk/" to ".../CacheChk1/".
				// Moving the marker away means the wipe runs only once per marker. Any old target
				// is deleted first because MoveTo fails when the destination exists.
				string doneFolder = directoryPath.Insert(directoryPath.Length - 1, "1").ToString ();
				if (Directory.Exists (doneFolder))
					Directory.Delete (doneFolder, true);
				folder.MoveTo (doneFolder);
			}
		}

		public IEnumerator CacheChkInit(UnityAction<string> action)
		{
			StringBuilder stringBuilder = new StringBuilder ();
			stringBuilder.Clear ();
			stringBuilder.Append ("http://");
			stringBuilder.Append (GM.Ins.url);
			stringBuilder.Append ("MO/DataBase/moIni.php");
			WWWForm formData = new WWWForm ();
			formData.AddField ("instrument", GM.Ins.app?"piano":"drum");
			formData.AddField ("platform", GM.Ins.GetPlatform);
			using (UnityWebRequest www = UnityWebRequest.Post (stringBuilder.ToString (), formData)) {
				www.chunkedTransfer = false;
				yield return www.SendWebRequest ();
				if (www.isNetworkError || www.isHttpError) {
					action.Invoke ("initNetError");
					yield break;
				} else {
					try{
						string[] msg = www.downloadHandler.text.Split ('\n');
						if (msg [0].Contains ("success")) {
							if (msg [1].Contains ("Ini fail")) {
								action.Invoke ("initNetError");
							} else if (msg [1].Contains ("Succesfully Ini!")) {
								if(int.Parse(msg[7]) == 1){
									PlayerPrefs.DeleteAll ();
									Caching.ClearCache ();
								}
								GM.Ins.init.scene_ver = byte.Parse (msg [2]);
								GM.Ins.init.language_ver = byte.Parse (msg [3]);
								GM.Ins.init.update_ver = byte.Parse (msg [4]);
								string[] tempArray = msg [5].Split ('|');
								int length = tempArray.Length;
								GM.Ins.init.study_ver = new byte[length];
								for (int i = 0; i < length; i++) {
									// An empty entry counts as 0. Otherwise the first three
									// characters are dropped, so "abc7" gives 7.
									GM.Ins.init.study_ver [i] = byte.Parse (string.IsNullOrEmpty (tempArray [i])?"0" : tempArray [i].Substring(3));
								}
								GM.Ins.init.system = byte.Parse (msg [6]);
								GM.Ins.init.notics = byte.Parse (msg [8]);
                                GM.Ins.init.tutorial = byte.Parse(msg [9]);
                                GM.Ins.init.urgent = byte.Parse(msg [10]);
								GM.Ins.init.data_type = byte.Parse (msg [11]);
								GM.Ins.init.sprite_type = byte.Parse (msg [12]);
								GM.Ins.init.ticket = byte.Parse (msg [13]);
								GM.Ins.init.homePage = msg [15].Trim ();
								GM.Ins.lessonAvailableNo = int.Parse (msg [14]);
								action.Invoke ("initSuccess");
							} else {
								action.Invoke ("initNetError");
							}
						} else {
							action.Invoke ("initNetError");
						}
					}catch{
						action.Invoke ("initNetError");
					}
				}
			}
		}

		/// <summary>
		/// The bundle URL is built from the instrument, the current language code and the platform.
		/// Passing language_ver as the cache version makes a changed version download again, while
		/// an unchanged one is served from the cache.
		/// </summary>
		public IEnumerator LanguageImageLoad(UnityAction<float> actionLoading, UnityAction<string> action)
		{
			StringBuilder stringBuilder = new StringBuilder ();
			stringBuilder.Append ("http://");
			stringBuilder.Append (GM.Ins.url);
			if (GM.Ins.app) {
				stringBuilder.Append ("MO/Language/Piano/language_pack_piano_");
			} else {
				stringBuilder.Append ("MO/Language/Drum/language_pack_drum_");
			}
			stringBuilder.Append (GM.Ins.languageStr[GM.Ins.language]);
			stringBuilder.Append ("_1.");
			stringBuilder.Append (GM.Ins.GetPlatform);
			using (UnityWebRequest www = UnityWebRequestAssetBundle.GetAssetBundle (stringBuilder.ToString (), (uint)GM.Ins.init.language_ver, 0)) {
				AsyncOperation sendRequest = www.SendWebRequest ();
				float tempTimer = 0;
				// Progress is reported every frame. If more than 20 seconds of Time.deltaTime
				// pass, which follows timeScale, it reports an error and stops.
				while (!sendRequest.isDone) {
					actionLoading.Invoke (sendRequest.progress);
					tempTimer = tempTimer + Time.deltaTime;
					if (tempTimer > 20) {
						action.Invoke ("langImageNetError");
						yield break;
					} else {
						yield return null;
					}
				}
				actionLoading.Invoke (1.0f);
				if (www.isNetworkError || www.isHttpError) {
					action.Invoke ("langImageNetError");
				} else {
					AssetBundle assetBundle = DownloadHandlerAssetBundle.GetContent (www);
					// The dictionary is emptied before the bundle is checked, so a failed load
					// leaves no sprites behind.
					if(GM.Ins.languageImage == null)
					{
						GM.Ins.languageImage = new Dictionary<string, Sprite>();
					}else{
						GM.Ins.languageImage.Clear();
					}
					if (assetBundle != null) {
						AssetBundleRequest assetRequest = assetBundle.LoadAssetWithSubAssetsAsync<Sprite> ("LanguageImage_"+GM.Ins.languageStr[GM.Ins.language]);
						yield return assetRequest;
						if (assetRequest.isDone) {
							int length = assetRequest.allAssets.Length;
							for(int i = 0; i < length; i++)
							{
								Sprite sprite = assetRequest.allAssets[i] as Sprite;
								// Sprite names must be unique, since Dictionary.Add throws on a
								// repeated key.
								GM.Ins.languageImage.Add(sprite.name, sprite);
							}
						}
						assetRequest = assetBundle.LoadAssetAsync<Font>("LanguageFont_"+GM.Ins.languageStr[GM.Ins.language]);
						yield return assetRequest;
						GM.Ins.languageFont = assetRequest.asset as Font;
						action.Invoke ("langImageSuccess");
					} else {
						action.Invoke ("langImageNetError");
					}
					if (assetBundle != null) {
						// Unload(false) frees the bundle but keeps the sprites and font already
						// loaded, so the stored references stay valid.
						assetBundle.Unload (false);
					}
					assetBundle = null;
				}
			}
		}

		/// <summary>
		/// The language code is posted, and lines from index 2 onward are split on '|'. The first
		/// two fields become the key and value, extra fields are ignored, and lines without '|' are
		/// skipped. A repeated key throws and is reported as langTextNetError, with the dictionary
		/// partly filled.
		/// </summary>
		public IEnumerator LanguageTextLoad(UnityAction<string> action){
			StringBuilder stringBuilder = new StringBuilder ();
			stringBuilder.Clear ();
			stringBuilder.Append ("http://");
			stringBuilder.Append (GM.Ins.url);
			if (GM.Ins.app) {
				stringBuilder.Append ("MO/DataBase/Piano/pianoLanguage.php");
			} else {
				stringBuilder.Append ("MO/DataBase/Drum/drumLanguage.php");
			}
			WWWForm frm = new WWWForm ();
			frm.AddField ("type", GM.Ins.languageStr[GM.Ins.language]);
			using (UnityWebRequest www = UnityWebRequest.Post (stringBuilder.ToString (), frm)) {
				www.chunkedTransfer = false;
				yield return www.SendWebRequest ();
				if (www.isNetworkError || www.isHttpError) {
					action.Invoke ("langTextNetError");
					yield break;
				} else {
					try{
						string[] msg = www.downloadHandler.text.Split ('\n');
						if (msg [0].Contains ("success")) {
							if (msg [1].Contains ("no language")) {
								action.Invoke ("langTextNotList");
							} else if (msg [1].Contains ("Succesfully language!")) {
								if(GM.Ins.languageText == null)
								{
									GM.Ins.languageText = new Dictionary<string, string>();
								}else{
									GM.Ins.languageText.Clear();
								}
								int length = msg.Length;
								for(int i = 2; i < length; i++)
								{
									string[] msg2 = msg[i].Split ('|');
									if(msg2.Length > 1){
										GM.Ins.languageText.Add(msg2[0], msg2[1]);
									}
								}
								action.Invoke ("langTextSuccess");
							} else {
								action.Invoke ("langTextNetError");
							}
						} else {
							action.Invoke ("langTextNetError");
						}
					}catch{
						action.Invoke ("langTextNetError");
					}
				}
			}
		}
	}
}
