/*
 * Starts the game to its login scene and checks what start-up produces: the login controls, the
 * cached word data files, the debug log viewer, the update advice and network failures. Restart
 * shows that a second start reads the cached files instead of downloading them. Game's arguments
 * set debug mode and whether the server is up.
 */
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>Start-up, version check, word data download and cache, debug mode.</summary>
public class StartupTests
{
    [Fact]
    public void StartShowsTheLoginControlsAndCachesTheWordData()
    {
        using (var game = new Game())
        {
            // The first start has no cache, so it downloads (DownLoad is logged) and writes
            // w_ipa.dat, w_sen.dat and w_word.dat.
            string screen = game.Show();
            foreach (string control in new[] { "bLogin:", "bReg:", "bForget:", "bQuit:", "iUserName:", "iPassword:", "tVer: Version 1.0.0" })
                Assert.Contains(control, screen);
            Assert.DoesNotContain("ERROR", screen);
            Assert.Null(game.Find("tTip"));
            Assert.Null(game.Find("Reporter"));
            foreach (string file in new[] { "w_ipa.dat", "w_sen.dat", "w_word.dat" })
                Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, file)), file);
            Assert.Contains("DownLoad :", game.Log);

            // After Restart, the files are decompressed from the cache and no download is logged.
            game.Restart();
            Assert.Contains("##Start Decompress", game.Log);
            Assert.DoesNotContain("DownLoad :", game.Log);
            Assert.Contains("bLogin:", game.Show());
        }
    }

    [Fact]
    public void DebugModeShowsTheTipAndTheLogViewer()
    {
        // With DEBUGMODE=1 in the config text, the tip shows and the Reporter is attached. The
        // Reporter has captured the version check and shows every line it holds.
        using (var game = new Game("DEBUGMODE=1\n"))
        {
            Assert.NotNull(game.Find("tTip"));
            Reporter reporter = game.Find("Reporter").GetComponent<Reporter>();
            Assert.Contains(reporter.Lines, l => l.Contains("version check return"));
            Assert.Equal(reporter.Lines.Count, reporter.Shown);
        }
    }

    [Fact]
    public void AnAdvisedUpdateIsShownAndTheWordDataStillLoads()
    {
        using (var game = new Game(serverUp: false))
        {
            // VersionUpdate is set before the server starts, so the restart's version check gets
            // the update advice. Dismissing it still lets login and the word list load.
            game.Server.VersionUpdate = 1;
            game.Server.Start(game.Port);
            game.Restart();
            Assert.Equal("已有新版本，建议退出之后下载新版本", game.Text("Message"));
            game.Do("click yesButton");
            game.Login("learner01", "Study2024");
            string screen = game.Do("click bCloseTip", "click bWhite", "show");
            Assert.Contains("word0: apple", screen);
            Assert.DoesNotContain("ERROR", screen);
        }
    }

    [Fact]
    public void NoServerShowsTheNetworkFailure()
    {
        using (var game = new Game(serverUp: false))
        {
            // With no server, the start shows the failure id 1010A.
            Assert.Contains("id:1010A", game.Show());

            // The network drops before the word data comes: the failure shows and no empty file is cached.
            game.Server.Start(game.Port);
            // The server stops once md5_ipa is logged, so the word download fails with 1010C and
            // w_ipa.dat is never written.
            game.StopServerAt("md5_ipa : ");
            game.Restart();
            string screen = game.Show();
            Assert.Contains("id:1010C", screen);
            Assert.DoesNotContain("ERROR", screen);
            Assert.False(File.Exists(Path.Combine(Application.persistentDataPath, "w_ipa.dat")));
        }
    }
}
