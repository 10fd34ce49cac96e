/*
 * Drives the exam scene through the Game harness: each test logs in as learner01, clicks into the
 * exam scene, then sends clicks, keys and waits and checks texts and objects found by name. The
 * tests cover the book and lesson lists, a full lesson word test with a right, a wrong and a
 * timed-out answer and its saved score, pausing with Escape, the single test allowed for an
 * unbought book, the 180-day limit of the memory test and a word without sentences. Answer reads
 * the expected word from examword's PageList, so the tests never hard-code answers.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The test lists of the exam scene and the word test of examword.</summary>
public class ExamTests
{
    /// <summary>
    /// Game.Login already waits 3 seconds after clicking bLogin, so the main scene is up before
    /// bExam is clicked.
    /// </summary>
    static void Enter(Game game)
    {
        game.Login("learner01", "Study2024");
        game.Do("click bExam");
    }

    /// <summary>
    /// List items carry their label in a child Text, so the first Text below the named object is
    /// read rather than one on the object itself.
    /// </summary>
    static string Label(Game game, string name) => game.Find(name).GetComponentInChildren<Text>().text;

    /// <summary>Types the letters of the current question's answer that its blanks hide.</summary>
    static void Answer(Game game)
    {
        // The current question's page sits at 1 + 2 * TestWordId, so question 0 reads page 1 and
        // question 2 reads page 5.
        var pages = game.Find("examword").GetComponent<examword>().PageList;
        string answer = pages[1 + 2 * examword.TestWordId].originContent, shown = game.Text("tWord");
        // Only the letters at blank positions are typed: for an answer "apple" shown as "a____",
        // the keys sent are "pple". Each index of the answer is looked up in the shown text, so
        // the shown word must be at least as long as the answer.
        game.Do("keys " + new string(answer.Where((c, i) => shown[i] == '_').ToArray()));
    }

    [Fact]
    public void ExamListsTheBooksAndLessonsAndBackReturnsToMain()
    {
        using (var game = new Game())
        {
            Enter(game);
            // The first book listed is the sample book, which has no test yet, so its start button
            // is enabled.
            game.Do("click bBook");
            Assert.Equal("入门词汇（样例）", Label(game, "item0"));
            Assert.Equal("该课本还没有进行过测试，可以测试！", game.Text("tBook1"));
            Assert.True(game.Find("bBookStart").GetComponent<Button>().interactable);

            game.Do("click bLesson");
            Assert.Equal("入门词汇（样例） - 水果", Label(game, "item0"));
            Assert.Equal("入门词汇（样例） - 日常生活", Label(game, "item2"));
            Assert.Equal("本课你还没有进行过测试", game.Text("tLesson1"));

            // Loading exammem fails with an error printed on screen, and the exam scene stays, so
            // bMem is still found.
            game.Do("click bMem");
            Assert.Contains("ERROR: Scene 'exammem' couldn't be loaded", game.Show());
            Assert.NotNull(game.Find("bMem"));

            // Going back loads main, which drops both the exam objects and the earlier load error
            // from the screen.
            game.Do("click bLessonBack");
            Assert.Null(game.Find("bMem"));
            Assert.NotNull(game.Find("bExam"));
            Assert.DoesNotContain("ERROR", game.Show());
        }
    }

    [Fact]
    public void LessonTestAsksEachWordAndSavesTheScore()
    {
        using (var game = new Game())
        {
            Enter(game);
            // The lesson test starts with an intro that waits for Space; the one-second wait lets
            // the test scene come up first.
            game.Do("click bLesson", "click bLessonStart", "wait 1");
            Assert.Contains("按空格键开始测试", game.Text("tIntro"));

            game.Do("key Space");
            // Lesson 301 has six words, so the count runs to 6.
            Assert.Equal("题目 - 1/6", game.Text("tCount"));
            // Space on a sentence question plays that sentence's downloaded clip.
            game.Do("key Space");
            var page = game.Find("examword").GetComponent<examword>().PageList[1];
            var audio = game.Find("pageAudio").GetComponent<AudioSource>();
            // audioSource is a 1-based index into the word's SenList, so the clip must be the very
            // sentence clip object that was downloaded, not a copy.
            Assert.True(page.audioSource > 0 && audio.isPlaying);
            Assert.NotNull(audio.clip);
            Assert.Same(page.WordInfo.SenList[page.audioSource - 1].SenAudio, audio.clip);
            string blank = game.Text("tWord");
            // "qz" fills the first two blanks and Backspace takes z back, so only the first blank
            // now holds q.
            game.Do("keys qz", "key Backspace");
            Assert.Equal(blank.Substring(0, blank.IndexOf('_')) + "q" + blank.Substring(blank.IndexOf('_') + 1), game.Text("tWord"));
            // The second Backspace removes the q, so every blank is open again before the real
            // answer is typed.
            game.Do("key Backspace");
            Answer(game);
            Assert.StartsWith("正确！", game.Text("tIntro"));

            // After the 3-second result pause the next question comes; Return with nothing typed
            // counts as wrong and reveals the whole word.
            game.Do("wait 3", "key Return");
            Assert.StartsWith("错误！", game.Text("tIntro"));
            Assert.DoesNotContain("_", game.Text("tWord"));

            // Waiting 15 seconds with no input gives the timeout result.
            game.Do("wait 3", "wait 15");
            Assert.StartsWith("超时！", game.Text("tIntro"));

            // The last three questions are answered correctly, giving 4 right of 6: questions 1,
            // 4, 5 and 6.
            for (int i = 0; i < 3; i++) { game.Do("wait 3"); Answer(game); }
            game.Do("wait 3");
            Assert.Contains("总计测试单词数量为：6个\n其中正确数量为：4个", game.Text("tIntro"));

            game.Do("key Space", "click bExam", "click bLesson");
            Assert.StartsWith("第一次测试", game.Text("tLesson1"));
            // 4 of 6 is 66.7%, saved and shown as 67%.
            Assert.EndsWith("正确率:67%", game.Text("tLesson1"));
            Assert.DoesNotContain("ERROR", game.Show());
        }
    }

    [Fact]
    public void EscapeThenNResumesTheCountAndYLeavesWithoutSaving()
    {
        using (var game = new Game())
        {
            Enter(game);
            // Escape during a question opens the quit panel, and the countdown in tSec stops while
            // it is open.
            game.Do("click bLesson", "click bLessonStart", "wait 1", "key Space", "key Escape");
            Assert.NotNull(game.Find("pQuit"));
            string sec = game.Text("tSec");
            game.Do("wait 3");
            Assert.Equal(sec, game.Text("tSec"));

            // N closes the panel and the countdown goes on, so one second later tSec is lower.
            game.Do("key N", "wait 1");
            Assert.Null(game.Find("pQuit"));
            Assert.True(int.Parse(game.Text("tSec")) < int.Parse(sec));

            // Y leaves the test without saving, so the lesson still shows as never tested.
            game.Do("key Escape", "key Y", "click bExam", "click bLesson");
            Assert.Equal("本课你还没有进行过测试", game.Text("tLesson1"));
        }
    }

    [Fact]
    public void AnUnboughtBookIsTestedOnceAndThenRefused()
    {
        using (var game = new Game())
        {
            Enter(game);
            // bCet4 switches to the second book, which learner01 has not bought.
            game.Do("click bBook", "click bCet4");
            Assert.Equal("四级核心词汇（样例）", Label(game, "item0"));
            game.Do("click bBookStart", "wait 1", "key Space");
            // Each of the six questions is sent empty with Return, so none is right.
            for (int i = 0; i < 6; i++) game.Do("key Return", "wait 3");
            Assert.Contains("其中正确数量为：0个", game.Text("tIntro"));

            game.Do("key Escape", "click bExam", "click bBook");
            // The sample book's status is untouched by the other book's test.
            Assert.Equal("该课本还没有进行过测试，可以测试！", game.Text("tBook1"));
            game.Do("click bCet4");
            Assert.StartsWith("第一次测试", game.Text("tBook1"));
            Assert.EndsWith("正确率:0%", game.Text("tBook1"));
            // After its single test the unbought book shows its 0% result, refuses another test
            // and disables the start button.
            Assert.Equal("您没有开通该课本权限，已经进行过一次测试，无法再次测试", game.Text("tBook2"));
            Assert.False(game.Find("bBookStart").GetComponent<Button>().interactable);
        }
    }

    [Fact]
    public void MemoryTestIsRefusedUntil180DaysHavePassed()
    {
        using (var game = new Game())
        {
            Enter(game);
            // MemoryTestTime is set relative to the player's own clock date, so the check is
            // independent of the machine's day; 179 days back is still inside the limit.
            Global.User.MemoryTestTime = AppData.MemoryerNow.Date.AddDays(-179);
            game.Do("click bMem");
            Assert.Contains("6个月内不能够再次测试", game.Text("Message"));
            game.Do("click yesButton");

            // At exactly 180 days the check passes and the player tries to load exammem.
            Global.User.MemoryTestTime = AppData.MemoryerNow.Date.AddDays(-180);
            game.Do("click bMem");
            Assert.Contains("ERROR: Scene 'exammem' couldn't be loaded", game.Show());
        }
    }

    [Fact]
    public void AWordWithNoSentenceIsAskedByItselfAndBackspaceTakesALetterBack()
    {
        using (var game = new Game())
        {
            Enter(game);
            // Lesson 301's words as if they had no example sentence: the plain-word question (fill mode 1).
            var bare = new[] { 101, 102, 103, 104, 105, 106 }.Select(AppData.GetWordById)
                .Select(w => new AppData.WordInfo { WordId = w.WordId, Word = w.Word, Explain = w.Explain }).ToList();
            // AppData.WordList is static and shared by every test, so the copies go at the front,
            // ahead of the originals, and the finally block removes exactly that many entries from
            // the front again.
            AppData.WordList.InsertRange(0, bare);
            try
            {
                game.Do("click bLesson", "click bLessonStart", "wait 1", "key Space");
                string blank = game.Text("tWord");
                // A word without sentences shows its first letter and one blank per remaining
                // letter.
                Assert.Matches("^[a-z]_+$", blank);
                game.Do("keys q", "key Backspace");
                Assert.Equal(blank, game.Text("tWord"));
                Answer(game);
                Assert.StartsWith("正确！", game.Text("tIntro"));
                Assert.DoesNotContain("ERROR", game.Show());
            }
            finally { AppData.WordList.RemoveRange(0, bare.Count); }
        }
    }
}
