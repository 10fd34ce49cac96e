/*
 * Covers the report, the forced quit after a pause, the profile, the intro pages and the test
 * scene through a full Game. SmallBehaviourTests then attaches single UI behaviours to bare
 * objects and drives them with Engine.Frame, Engine.Run and Engine.Send. The Game tests read the
 * persisted server data from state.json in game.Dir and check that Engine.ErrorCount stays 0.
 * SmallBehaviourTests resets Engine in both its constructor and Dispose, so each test starts with
 * an empty scene and leaves none behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;
using ZenFulcrum.EmbeddedBrowser;

/// <summary>The study report, the forced quit, the profile, the intro pages and the test scene.</summary>
public class SmallSceneTests
{
    [Fact]
    public void DataOpensTheReportWithTheStampAndClosesTheWaitingPanelOnceLoaded()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            game.Do("click bCloseTip");
            // The button's handler is invoked directly and frames are stepped one at a time, so
            // the report's waiting text can be seen before it closes.
            game.Find("bUser").GetComponent<Button>().onClick.Invoke();
            Engine.Frame();
            Engine.Frame();
            Assert.Contains("tMsg: 正在生成学习报告...", game.Show());
            // The report URL carries the user's 16-character stamp and mode=win.
            Assert.Equal("http://info.wordstudy.example/word.php?stamp=" + Global.User.Stamp + "&mode=win",
                game.Find("browser").GetComponent<Browser>().Url);
            Assert.Equal(16, Global.User.Stamp.Length);
            // One more frame after the page is set removes the waiting text.
            Engine.Frame();
            Assert.DoesNotContain("tMsg:", game.Show());

            Assert.Contains("bUser:", game.Do("click bBack", "show"));
            Assert.Equal(0, Engine.ErrorCount);
        }
    }

    [Fact]
    public void AShortPauseStaysAPauseOfOverFiveMinutesQuitsToLogin()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // A short pause and resume stays in main, and the resume checks the online status.
            Assert.Contains("bUser:", game.Do("pause", "resume", "show"));
            Assert.Contains("CheckOnlineStatus return", game.Log);
            // The server's last refresh a second off the time this client holds is drift.
            AppData.MemoryerNow = LastTime(game).AddSeconds(-1);
            // With the one-second drift, the refresh still counts as this client's, so main stays.
            Assert.Contains("bUser:", game.Do("pause", "resume", "show"));

            game.Do("pause");
            // PauseTime is set 301 seconds back, which is just over five minutes (300 seconds), so
            // the resume shows the restart tip.
            Global.PauseTime = DateTime.Now.AddSeconds(-301);
            string screen = game.Do("resume", "show");
            Assert.Contains("tTip: 您中断的时间过长，程序将重启，请重新登录", screen);
            Assert.Contains("pInfo: open", screen);

            // Ok plays the end sound once. Two seconds later the login scene is shown with the
            // user name kept and HasLogin cleared.
            game.Do("click bOk");
            Assert.Equal(1, game.Find("EndAudio").GetComponent<AudioSource>().playCount);
            screen = game.Do("wait 2", "show");
            Assert.Contains("tUserName: learner01", screen);
            Assert.Contains("bLogin:", screen);
            Assert.False(Global.User.HasLogin);
            Assert.Equal(0, Engine.ErrorCount);
        }
    }

    [Fact]
    public void ALoginOnAnotherDeviceQuitsToLoginOnResume()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // Logs in as the same user from device other through AppData.POST, as a second client
            // would.
            var other = new JSONStr { { "act", "login" }, { "id", Global.User.UserId.ToString() }, { "pwd", Global.User.PassWord }, { "device", "other" }, { "pwd_norm", "1" } };
            Assert.Null(AppData.POST(Global.Server + "userinfo.php", other).error);

            // On resume, the online check sees the other login and shows the other-device tip, and
            // Ok leads back to login.
            Assert.Contains("tTip: 您的账户在其他手机或电脑上登录了，程序将重启", game.Do("pause", "resume", "show"));
            Assert.Contains("tUserName: learner01", game.Do("click bOk", "wait 2", "show"));
            Assert.Equal(0, Engine.ErrorCount);
        }

        // A refresh a whole minute after this client's last one was made by another run of the client.
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // A full minute off counts as another client, unlike the one-second drift above.
            AppData.MemoryerNow = LastTime(game).AddMinutes(-1);
            Assert.Contains("tTip: 您的账户在其他手机或电脑上登录了，程序将重启", game.Do("pause", "resume", "show"));
        }
    }

    /// <summary>The server stand-in's last online time of learner01.</summary>
    static DateTime LastTime(Game game) => DateTime.Parse((string)JsonNode.Parse(File.ReadAllText(Path.Combine(game.Dir, "state.json")))
        ["Users"].AsArray().First(u => (string)u["Name"] == "learner01")["LastTime"]);

    [Fact]
    public void UserShowsTheProfileAndAsksDataPhp()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // Opening the user scene asks for today's data. The profile fields, a disabled sign
            // button and an open sign panel must appear, and the waiting text must be gone.
            string screen = game.Do("scene user", "show");
            foreach (string line in new[] { "tName: learner01", "tNick: 小明", "tSex: 男", "tBirthday: 2005/03/12", "tSchool: 示例中学", "bSign:  (disabled)", "pSign: open" })
                Assert.Contains(line, screen);
            Assert.DoesNotContain("tMsg:", screen);
            Assert.Contains("Load Today UserData return : {\"error\":0", game.Log);
            Assert.Contains("bUser:", game.Do("click bBack", "show"));
            Assert.Equal(0, Engine.ErrorCount);
        }
    }

    [Fact]
    public void IntroPagesThroughThreePicturesHidingTheButtonsAtEachEnd()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            game.Do("scene intro");
            // The current page is read from the image's sprite name, Intro001 to Intro003.
            Func<string> page = () => game.Find("image").GetComponent<Image>().overrideSprite.name;
            // The hidden buttons are not found: bPrev on the first page and bNext on the last.
            Assert.Null(game.Find("bPrev"));
            game.Do("click bNext");
            Assert.Equal("intro/Intro002", page());
            game.Do("click bNext");
            Assert.Equal("intro/Intro003", page());
            Assert.Null(game.Find("bNext"));
            game.Do("click bPrev", "click bPrev");
            Assert.Equal("intro/Intro001", page());
            Assert.Null(game.Find("bPrev"));
            Assert.NotNull(game.Find("bNext"));

            // Help opens the help site through OpenURL, which shows in the log.
            game.Do("click bHelp");
            Assert.Contains("OpenURL: http://www.help-site.example", game.Log);
            Assert.Contains("bUser:", game.Do("click bBack", "show"));
            Assert.Equal(0, Engine.ErrorCount);
        }
    }

    [Fact]
    public void TestAsksTheAudioServerOfConfigAndPlaysTheClip()
    {
        using (var game = new Game())
        {
            // Without any login, the test scene fetches clip 1_800.ogg from the local server's
            // port, and the clip is named by that URL.
            game.Do("scene test", "click bTest");
            var audio = game.Find("aWord").GetComponent<AudioSource>();
            Assert.Equal($"http://127.0.0.1:{game.Port}/test/1_800.ogg", audio.clip.name);
            Assert.True(audio.isPlaying);
            Assert.Equal(0, Engine.ErrorCount);
        }
    }
}

/// <summary>The small behaviours, each on an object of its own with the message the stand-in delivers.</summary>
public class SmallBehaviourTests : IDisposable
{
    public SmallBehaviourTests() => Engine.Reset();
    public void Dispose() => Engine.Reset();

    /// <summary>
    /// Creates a root object, inactive if asked, and registers it with Engine so that frames and
    /// messages reach it.
    /// </summary>
    static GameObject Object(string name, bool active = true)
    {
        var g = new GameObject(name);
        g.SetActive(active);
        Engine.AddRoot(g);
        return g;
    }

    [Fact]
    public void StudyPanelsPlayTheirClipEachTimeTheyAreEnabled()
    {
        // Each panel script gets its Animator, and then its panel is enabled from inactive. The
        // clip must play on the first enable and again after a disable and enable, so the script
        // reacts to every enable, not just the first.
        var panels = new (GameObject panel, Animator animator, string clip)[3];
        GameObject g = Object("pAnima", false);
        Animator a = g.AddComponent<Animator>();
        g.AddComponent<pAnima>().aAnima = a;
        panels[0] = (g, a, "study_character_fall");
        g = Object("pAnimaUp", false);
        a = g.AddComponent<Animator>();
        g.AddComponent<pAnimaUp>().aAnimaUp = a;
        panels[1] = (g, a, "study_character_up_fall");
        g = Object("pPoint", false);
        a = g.AddComponent<Animator>();
        g.AddComponent<pPoint>().aPoint = a;
        panels[2] = (g, a, "study_point_fade");

        foreach (var (panel, animator, clip) in panels)
        {
            Assert.Null(animator.state);
            panel.SetActive(true);
            Assert.Equal(clip, animator.state);
            // Clearing the state before re-enabling shows that the second play is a new one.
            animator.state = null;
            panel.SetActive(false);
            panel.SetActive(true);
            Assert.Equal(clip, animator.state);
        }
        Assert.Equal(0, Engine.ErrorCount);
    }

    [Fact]
    public void UICircleBuildsOneQuadPerDegreeOfItsPercent()
    {
        UICircle circle = Object("cStudyWord").AddComponent<UICircle>();
        Engine.Frame();
        // Before any percent is set, the circle builds no vertices.
        Assert.Empty(circle.mesh.vertices);
        circle.SetPercent(50);
        Engine.Frame();
        // 50 percent gives 180 quads of 4 vertices each, and 100 percent gives 361 quads, one more
        // than 360.
        Assert.Equal(180 * 4, circle.mesh.vertices.Count);
        // The 90th segment ends on the radius -50 (pivot 0.5, width 100) turned 90 degrees.
        Assert.Equal(-50, circle.mesh.vertices[90 * 4 + 1].position.y, 3);
        circle.SetPercent(100);
        Engine.Frame();
        Assert.Equal(361 * 4, circle.mesh.vertices.Count);
    }

    [Fact]
    public void RotateSpinsAHundredDegreesASecond()
    {
        GameObject g = Object("spinner");
        g.transform.eulerAngles = new Vector3(10, 20, 30);
        g.AddComponent<Rotate>();
        // One second of Run takes y from 20 to 120 and leaves x untouched.
        Engine.Run(1);
        Assert.Equal(120, g.transform.eulerAngles.y, 2);
        Assert.Equal(10, g.transform.eulerAngles.x);
    }

    [Fact]
    public void MouseEnterEnlargesByAThirdAndExitRestores()
    {
        GameObject g = Object("icon");
        // The scale starts at 2,2,1, which shows that enter multiplies every axis by 1.3, z
        // included (1 becomes 1.3), and that exit puts back the original 2.
        g.transform.localScale = new Vector3(2, 2, 1);
        var m = g.AddComponent<MouseEnter>();
        Engine.Frame();
        // Two rounds show that repeated enter and exit don't compound the scale.
        for (int i = 0; i < 2; i++)
        {
            Engine.Send(m, "OnMouseEnter");
            Assert.Equal(2.6f, g.transform.localScale.x, 4);
            Assert.Equal(1.3f, g.transform.localScale.z, 4);
            Engine.Send(m, "OnMouseExit");
            Assert.Equal(2f, g.transform.localScale.x);
        }
    }

    [Fact]
    public void MouseClickMoveDragsKeepingTheGrabOffset()
    {
        GameObject g = Object("card");
        var rect = (RectTransform)g.transform;
        rect.anchoredPosition = new Vector2(100, 100);
        var drag = g.AddComponent<MouseClickMove>();
        // The grab point is at 110,90 against the card at 100,100. Moving the mouse to 160,40
        // keeps that offset and puts the card at 150,50.
        Input.mousePosition = new Vector3(110, 90, 0);
        Input.mouseButton = true;
        Engine.Send(drag, "OnMouseDown");
        Input.mousePosition = new Vector3(160, 40, 0);
        // The button is held again before each frame.
        for (int i = 0; i < 2; i++) { Input.mouseButton = true; Engine.Frame(); }
        Assert.Equal(150, rect.anchoredPosition.x);
        Assert.Equal(50, rect.anchoredPosition.y);
        // The button isn't held again after the drag, so a later move doesn't carry the card.
        Input.mousePosition = new Vector3(300, 300, 0);
        Engine.Run(0.1f);
        Assert.Equal(150, rect.anchoredPosition.x);
    }

    [Fact]
    public void BringToFrontRaisesItsObjectWhenEnabled()
    {
        GameObject parent = Object("panel");
        GameObject front = new GameObject("front");
        front.transform.SetParent(parent.transform, false);
        new GameObject("other").transform.SetParent(parent.transform, false);
        front.SetActive(false);
        // front starts as the first child, and enabling it moves it to the last place among its
        // siblings.
        front.AddComponent<BringToFront>();
        Assert.Equal("front", parent.transform.GetChild(0).name);
        front.SetActive(true);
        Assert.Equal("front", parent.transform.GetChild(1).name);
    }

    [Fact]
    public void SpriteHideHidesTheAnimatorsObjectOnStateEntry()
    {
        GameObject g = Object("sprite");
        Animator animator = g.AddComponent<Animator>();
        // The state machine callback is called directly, and entering the state deactivates the
        // animator's object.
        new SpriteHide().OnStateEnter(animator, new AnimatorStateInfo(), 0);
        Assert.False(g.activeInHierarchy);
    }
}
