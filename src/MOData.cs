/*
 * Plain data holders: each Json or List struct wraps a single list, and Init groups version bytes,
 * display flags and a home page string.
 */
using System.Collections.Generic;

namespace MO
{
  [System.Serializable]
  public struct FavoritesList
  {
    public List<string> favorites;
  }

  /// <summary>
  /// SplashNotics reads three of these flags: urgent equal to 1 shows the urgent notice, tutorial
  /// non-zero enables the tutorial, and notics gives how many notices to step through.
  /// </summary>
  public struct Init
  {
    public byte[] study_ver;
    public byte scene_ver;
    public byte language_ver;
    public byte update_ver;
    public byte system;
    public byte notics;
    public byte tutorial;
    public byte urgent;
    public byte data_type;
    public byte sprite_type;
    public byte ticket;
    public string homePage;
  }

  public struct JsonAccountMusicList
  {
    public List<AccountMusic> AccountMusicList;
  }

  public struct JsonAlbumVer
  {
    public List<AlbumVer> musicAlbumVer;
  }

  public struct JsonMOVerList
  {
    public List<MOVer> MOVerList;
  }

  public struct JsonMusicList
  {
    public List<MusicInfo> MusicInfoList;
  }

  [System.Serializable]
  public struct StudyFinishList
  {
    public List<string> studyFinish;
  }
}
