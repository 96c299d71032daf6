/*
 * Loads the game data after login as a chain of coroutines: scene assets, the music list, the
 * account's music list, and the basic songs when that list is empty. The first failure skips the
 * remaining steps and opens a popup whose button reruns SetStart from the beginning. After that
 * come the shop items, tips, favourites, finished study songs and the album cover. The account
 * music JSON is then saved and a fade leads into the Lobby scene. ManagerLoad skips every download
 * and works from the saved JSON instead.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MO.Splash
{
  /// <summary>
  /// Loads the game data after login, one step after another, and enters the Lobby.
  /// </summary>
  public class Loading : MonoBehaviour
  {
    public GameObject objDownload;

    public void DownloadDisplay( bool display )
    {
      objDownload.SetActive( display );
    }

    public void SetStart()
    {
      StartCoroutine( IESetStart() );
    }

    IEnumerator IESetStart()
    {
      string error = null;
      // Any answer other than "SceneSuccesfully" becomes the error, and each following step runs
      // only while error is still null.
      yield return StartCoroutine( SM.ins.GetDataLoad.AssetSceneLoading( x => LoadingPopup.Ins.Download( true, x ), x => { if ( x != "SceneSuccesfully" ) error = x; } ) );
      if ( error == null )
        yield return StartCoroutine( SM.ins.GetDB.IEServerMOMusicList( x => error = x ) );
      if ( error == null )
        yield return StartCoroutine( SM.ins.GetDB.IEServerMOAccountMusicList( x => error = x ) );
      // The basic songs are requested only for an account that owns none, and the answer "m2"
      // counts as success.
      if ( error == null && GM.Ins.listAccountMusic.Count == 0 )
        yield return StartCoroutine( SM.ins.GetDB.IEServerMOAccountMusicBasicAdd( x => { if ( x != "m2" ) error = x; } ) );
      if ( error != null )
      {
        SM.ins.msgPopup.SplashMsgPopupOpen( Member.LanguageMsg( error ), SetStart, false );
        yield break;
      }

      // The shop and tip loads take no callback, so their failures do not stop the move to the
      // Lobby.
      yield return StartCoroutine( SM.ins.GetDB.IEServerMOShopItemList() );
      yield return StartCoroutine( SM.ins.GetDataLoad.TipText() );
      LoadingPopup.Ins.FavoritesLoad();
      LoadingPopup.Ins.StudyFinishLoad();
      AlbumCover();
      SM.ins.GetDB.AccountMusicListJsonSave();
      LoadingPopup.Ins.FadeInOut( false, LobbyLoad );
    }

    /// <summary>
    /// The manager start skips login and uses the data saved by the last download.
    /// </summary>
    public void ManagerLoad()
    {
      SM.ins.GetDB.AccountMusicListJsonLoad();
      AlbumCover();
      LoadingPopup.Ins.FadeInOut( false, LobbyLoad );
    }

    void AlbumCover()
    {
      // Copies the "ALBUM" image from the loaded language images, so it needs the language pack to
      // be loaded first.
      GM.Ins.albumCover["ALBUM"] = GM.Ins.languageImage["ALBUM"];
    }

    void LobbyLoad()
    {
      SceneManager.LoadScene( "Lobby" );
    }
  }
}
