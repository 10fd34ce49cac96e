using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The main scene after a login, and the background timer.</summary>
public class MainTests
{
    /// <summary>learner01 as the server stand-in keeps it in its state file.</summary>
    static JsonNode Saved(Game game) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(game.Dir, "state.json")))["Users"].AsArray().First(u => (string)u["Name"] == "learner01");

    /// <summary>
    /// Daily figures are keyed by the day formatted as year-month-day with dashes, so Day looks up
    /// the same key the server wrote.
    /// </summary>
    static JsonNode Day(Game game, DateTime day) => Saved(game)["Stats"][day.ToString("yyyy-MM-dd")];
    /// <summary>
    /// Splitting on the marker gives one more piece than there are markers: two save lines give
    /// three pieces, so the result is 2.
    /// </summary>
    static int LessonSaves(Game game) => game.Log.Split("SaveLessonRecord :").Length - 1;

    [Fact]
    public void TipShowsStreakAndPointsAndCloseTipShowsTheBoxesAndTheRemark()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // On a first login the streak is 1 day with 10 points, and no paid book means no
            // remaining-days text.
            Assert.Equal("1", game.Text("tLoginTipDay"));
            Assert.Equal("10", game.Text("tScore"));
            Assert.Equal("", game.Text("tRemainDay"));
            Assert.NotNull(game.Find("PanelLogin"));
            Assert.Null(game.Find("pBox"));

            // Closing the tip replaces the login panel with the boxes and makes the sprite say the
            // remark in its "say" state.
            game.Do("click bCloseTip");
            Assert.Null(game.Find("PanelLogin"));
            Assert.NotNull(game.Find("pBox"));
            Assert.Equal("你已连续签到1天，积分10。今天也一起加油吧！", game.Text("tTalk"));
            Assert.Equal("say", game.Find("sA").GetComponent<Animator>().state);
        }
    }

    [Fact]
    public void APaidBookShowsItsRemainingDaysOnTheTipAndTheQuitPanel()
    {
        using (var game = new Game())
        {
            // Granting book 40001 on the server makes the Cet4 book a paid one for learner01.
            game.Server.GrantBook("learner01", 40001);
            game.Login("learner01", "Study2024");
            game.Do("click bBook", "click bCet4", "click bOk", "wait 1", "click bQuit");
            Assert.Contains("到期，剩余", game.Text("tQuitDay"));
            // bQuitYes with a 5-second wait saves and ends the player before the second run.
            game.Do("click bQuitYes", "wait 5");

            game.Restart();
            game.Login("learner01", "Study2024");
            // On the next run the tip shows the remaining days, and the pattern accepts 364 to
            // 366.
            Assert.Matches("^当前课本.*到期，剩余36[4-6]天$", game.Text("tRemainDay"));
        }
    }

    [Fact]
    public void WhiteBoxListsLessonsAndWordsAndAWordOpensItsCard()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            string screen = game.Do("click bCloseTip", "click bWhite", "show");
            // Lesson 301 is listed first and ticked with its six words; the third lesson is
            // unticked.
            Assert.Contains("lesson0: [x] 水果 | 本课单词数： 6", screen);
            Assert.Contains("lesson2: [ ] 日常生活", screen);
            Assert.Contains("word0: apple", screen);
            Assert.Contains("word5: peach", screen);
            // Every box button shows as disabled on this screen.
            foreach (string box in new[] { "bWhite", "bYellow", "bGreen", "bBlue", "bPurple" })
                Assert.Contains(box + ":  (disabled)", screen);
            Assert.Equal("点击开始学习", game.Text("tLesson"));

            game.Do("click word1");
            Assert.NotNull(game.Find("pWord"));
            Assert.Equal("banana", game.Text("tWordWord"));
            Assert.Equal("[bəˈnɑːnə]", game.Text("tWordIpa"));
            Assert.Equal("n. 香蕉", game.Text("tWordExplain"));
            // The first sentence marks the word in brackets and puts its translation on a second
            // line.
            Assert.Equal("He put a [banana] in his bag.\n他把一根香蕉放进了包里。", game.Text("tWordSen1"));
            Assert.StartsWith("The banana is yellow", game.Text("tWordSen2"));

            // Ticking lesson1 replaces the word list with that lesson's words, so apple is gone.
            screen = game.Do("click bWordOk", "toggle lesson1", "show");
            Assert.Null(game.Find("pWord"));
            Assert.Contains("lesson1: [x] 动物", screen);
            Assert.Contains("word0: tiger", screen);
            Assert.DoesNotContain("apple", screen);
            Assert.DoesNotContain("ERROR", screen);
        }
    }

    [Fact]
    public void StartLoadsTheMnemonicsAndTheAudioAndOpensTheStudyScene()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            game.Do("click bCloseTip", "click bWhite", "click bStart", "wait 2");
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<study>());
            Assert.Contains("LoadWordMem return - {\"error\":0", game.Log);
            // LoadWordMem stored two mnemonics on word 101.
            Assert.Equal(2, AppData.GetWordById(101).MemList.Count);
            // The six words' audio and that of their twelve sentences.
            string[] mp3 = Directory.GetFiles(Application.persistentDataPath, "*.mp3", SearchOption.AllDirectories);
            // Word audio and sentence audio are told apart by their folder names in the path.
            Assert.Equal(6, mp3.Count(f => f.Contains("/word/")));
            Assert.Equal(12, mp3.Count(f => f.Contains("/sen/")));
            Assert.Equal(301, Global.User.CurrentLesson.LessonId);
        }

        // The network drops after the mnemonics: no failed download is kept as audio, and the study scene still opens.
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // The server stops as soon as the client logs the LoadWordMem reply, so every later
            // audio download fails.
            game.StopServerAt("LoadWordMem return");
            game.Do("click bCloseTip", "click bWhite", "click bStart", "wait 2");
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<study>());
            // No failed download leaves an mp3 behind, yet the study scene still opens.
            Assert.Empty(Directory.GetFiles(Application.persistentDataPath, "*.mp3", SearchOption.AllDirectories));
        }
    }

    [Fact]
    public void APurpleLessonAsksBeforeItStartsItsNextRound()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // The lesson's box is set to 6 directly, and main is reloaded so the purple box lists
            // it.
            AppData.GetLessonById(302, 0).BoxId = 6;
            game.Do("scene main", "click bPurple");
            Assert.StartsWith("该课已进入紫盒子，点击开始学习第2遍", game.Text("tLesson"));

            game.Do("click bStart");
            Assert.NotNull(game.Find("pContinue"));
            // bContinueNo closes the prompt and stays on main.
            game.Do("click bContinueNo");
            Assert.Null(game.Find("pContinue"));
            Assert.NotNull(game.Find("main"));

            // bContinueYes starts the next round: lesson 302 opens with StudyLoop 1 and the
            // current box back at 2.
            game.Do("click bStart", "click bContinueYes", "wait 2");
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<study>());
            Assert.Equal(302, Global.User.CurrentLesson.LessonId);
            Assert.Equal(1, Global.User.CurrentLesson.StudyLoop);
            Assert.Equal(2, Global.User.CurrentBoxId);
        }
    }

    [Fact]
    public void QuitShowsTheFiguresAndTheReportCodeThenSavesLogsOutAndEnds()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // Login's 3 seconds plus the 30 waited give about half a minute, shown to one decimal
            // as 0.6 minutes both for today and in total.
            game.Do("click bCloseTip", "wait 30", "click bQuit");
            Assert.NotNull(game.Find("pQuit"));
            Assert.StartsWith("您今日使用时间为<Color=#20a1e1ff>0.6</Color>分", game.Text("tQuit1"));
            Assert.StartsWith("您总计使用时间为<Color=#20a1e1ff>0.6</Color>分", game.Text("tQuit2"));
            Assert.Equal("", game.Text("tQuitDay"));
            Texture2D code = game.Find("iQcode").GetComponent<Image>().overrideSprite.texture;
            // The 150×150 report code is read pixel by pixel, index i going to (i % 150, i / 150),
            // so 151 gives (1, 1); both black and white must appear, so a code was actually drawn.
            var pixels = Enumerable.Range(0, 150 * 150).Select(i => code.GetPixel(i % 150, i / 150)).ToList();
            Assert.Contains(Color.black, pixels);
            Assert.Contains(Color.white, pixels);

            // bQuitNo closes the panel without ending the player.
            game.Do("click bQuitNo");
            Assert.Null(game.Find("pQuit"));
            Assert.False(Host.Quit);

            // bQuitYes saves, logs out and ends; the server state then shows the logout, a total
            // and today's seconds, about 38 after the 5 more waited.
            game.Do("click bQuit", "click bQuitYes", "wait 5");
            Assert.True(Host.Quit);
            Assert.Contains("User Logout return - {\"error\":0", game.Log);
            JsonNode saved = Saved(game);
            Assert.True((bool)saved["LoggedOut"]);
            Assert.NotEqual("", (string)saved["TotalSaved"]);
            Assert.InRange((int)Day(game, DateTime.Now)["study_sec"], 36, 40);
        }
    }

    [Fact]
    public void MenuPanelsLinksAndSceneButtons()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            Animator menu = game.Find("aMenu").GetComponent<Animator>();
            game.Do("click bCloseTip", "click bMenu");
            // The menu's animator state shows whether it is unfolded, and the boxes panel is
            // hidden while it is open.
            Assert.Equal("main_menu_unfold", menu.state);
            Assert.Null(game.Find("pBox"));
            game.Do("click bMenu");
            Assert.Equal("main_menu_fold", menu.state);
            Assert.NotNull(game.Find("pBox"));

            // Each panel is closed before opening the next, so "open" in the screen comes only
            // from the panel under test.
            foreach (var (open, close, panel) in new[] { ("bHelp", "bCloseHelp", "pHelp"), ("bTip", "bTipOk", "pTip"), ("bShowDataIntro", "bDataIntroClose", "pDataIntro") })
            {
                Assert.Null(game.Find(panel));
                Assert.Contains(panel + ": open", game.Do("click " + open, "show"));
                Assert.DoesNotContain(panel + ": open", game.Do("click " + close, "show"));
            }

            game.Do("click bLogo", "click bLink");
            // Carriage returns are removed so the line break right after the site URL matches on
            // any platform, which shows the logo's link has no path.
            Assert.Contains("OpenURL: http://www.wordbox.example\n", game.Log.Replace("\r", ""));
            Assert.Contains("OpenURL: http://www.wordbox.example/point.php?id=1001", game.Log);

            var scenes = new Dictionary<string, Type>
            {
                ["bExam"] = typeof(exam), ["bBook"] = typeof(book), ["bAssistant"] = typeof(assistant),
                ["bUser"] = typeof(data), ["bDict"] = typeof(dict), ["bSetting"] = typeof(setting),
            };
            foreach (var (button, script) in scenes)
            {
                // main is reloaded before each button, so each scene is reached from a fresh main
                // and main's script is gone afterwards.
                game.Do("scene main", "click " + button);
                Assert.NotNull(UnityEngine.Object.FindObjectOfType(script));
                Assert.Null(UnityEngine.Object.FindObjectOfType<main>());
            }
        }
    }

    [Fact]
    public void BackTimerRefreshesTheOnlineStatusAndSavesTheDayAndTheLesson()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // Within 20 seconds the timer refreshes the online status, the server records when,
            // and the sprite's words change to the daily remark.
            game.Do("wait 20");
            Assert.Contains("RefreshOnlineStatus return - {\"error\":0", game.Log);
            Assert.NotEqual("", (string)Saved(game)["LastRefresh"]);
            Assert.Equal("今天也要坚持学习哦！", SpriteAct.GetAct().Words);

            game.Do("click bCloseTip", "click bWhite", "click bStart", "wait 300");
            // Five minutes of study are saved for the day as 300 to 305 seconds, and lesson 301 in
            // box 2 is saved as the only lesson.
            Assert.InRange((int)Day(game, DateTime.Now)["study_sec"], 300, 305);
            JsonNode lesson = Saved(game)["Lessons"].AsArray().Single();
            Assert.Equal("301", (string)lesson["lesson_id"]);
            Assert.Equal("2", (string)lesson["box_id"]);

            // With the network down, the day's save fails and the lesson save is still tried.
            game.Server.Stop();
            // With the server stopped, the day's save fails without raising the error count, and
            // one more lesson save is still logged.
            int errors = UnityStandIn.Engine.ErrorCount, saves = LessonSaves(game);
            game.Do("wait 300");
            Assert.Equal(errors, UnityStandIn.Engine.ErrorCount);
            Assert.Equal(saves + 1, LessonSaves(game));
        }
    }

    [Fact]
    public void BackTimerSavesYesterdaysFiguresWhenTheDayChanges()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // Moving the login time back a day makes the timer treat the day as changed.
            DateTime yesterday = AppData.CurrentUserLoginTime.AddDays(-1);
            AppData.CurrentUserLoginTime = yesterday;
            game.Do("wait 20");
            // The 20 seconds studied go to yesterday's figures, the login time is reset to the
            // player's clock, and today's count starts again near zero.
            Assert.InRange((int)Day(game, yesterday)["study_sec"], 20, 25);
            Assert.Equal(AppData.MemoryerNow, AppData.CurrentUserLoginTime);
            Assert.InRange(Global.User.TodayStudySec, 0, 6);
        }
    }
}
