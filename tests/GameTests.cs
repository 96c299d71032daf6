using MO.GamePlay;
using UnityEngine;
using Xunit;

namespace MO.Tests
{
    public class GameTests : Game
    {
        [Fact]
        public void SongPlayedToItsEnd()
        {
            ToLobby();
            Play("P0000", 3);
            Hit(40, 2.0f);
            Hit(42, 2.5f);
            Hit(44, 3.0f, 0.4f);
            Hit(45, 3.5f);
            Hit(47, 4.0f);
            Until(() => Host.SceneName == "Result");
            Assert.Equal(5, GM.Ins.playScoreInfo.i_Perfect + GM.Ins.playScoreInfo.i_Great);
            Assert.Equal(5, GM.Ins.playScoreInfo.i_MaxCombo);
        }
    }
}
