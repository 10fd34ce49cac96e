/*
 * Plays through the study scene from main with the free book's first lesson, answering with arrow
 * keys, typed letters and button clicks. Each test checks both the screen and the lesson record
 * that state.json holds for lesson 301. The helpers at the end share the flow: StartLesson logs in
 * and opens the first lesson, Finish answers until the end page, Box opens the next box, and
 * Missing reads study's private originContent to know the letters for the blanks. The tests rely
 * on the record's box_id rising to 3, 4, 5 and 6 as each stage is finished.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The study scene, reached from main with the free book's first lesson.</summary>
public class StudyTests
{
    [Fact]
    public void WhiteBoxCountsDownRequeuesWrongWordsAndGoesOnToSpelling()
    {
        using (var game = Study())
        {
            // The countdown starts at 5 seconds or less, and the word's letters are spread over
            // the Text children of pWord.
            Assert.InRange(int.Parse(game.Text("tSec")), 1, 5);
            Assert.Equal(Word, string.Concat(game.Find("pWord").GetComponentsInChildren<Text>().Select(t => t.text)));
            // Letting the countdown run out marks the word as timed out.
            game.Do("wait 5");
            Assert.Equal("超时!", game.Text("tPass"));
            // LeftArrow and then Yes open the explanation, with the UK IPA in brackets.
            game.Do("key LeftArrow", "wait 2", "click bYes");
            Assert.True(On(game, "pExplain"));
            Assert.Equal("[" + AppData.CurrentWord.Ipauk + "]", game.Text("tIpa"));
            int wrong = AppData.CurrentWord.WordId;
            game.Do("click bWrong");
            Assert.Equal("请仔细记忆这个单词", game.Text("tPass"));
            // bWrong requeues the word so that it appears twice more, as WordSort does on a first
            // miss.
            Assert.Equal(2, WordSort.WordNumAfter(wrong));
            game.Do("click bPass", "wait 2", "click bNo", "key RightArrow", "wait 2", "click bYes", "click bRight");

            // After this first stage, the end page offers Continue but not EndBack. The saved
            // record moves to box 3, with the missed word in word_array.
            Finish(game);
            Assert.True(On(game, "bContinue"));
            Assert.False(On(game, "bEndBack"));
            Assert.Equal("3", (string)Lesson(game)["box_id"]);
            Assert.Contains(wrong + ",", (string)Lesson(game)["word_array"]);
            // The wrong word came back and was answered rightly: "id,right,wrong,mem".
            int[] status = ((string)Lesson(game)["word_status"]).Split(';').First(w => w.StartsWith(wrong + ",")).Split(',').Select(int.Parse).ToArray();
            // status[1] is the right count and status[2] the wrong count, and both must be at
            // least 1.
            Assert.True(status[1] >= 1 && status[2] >= 1);
            Assert.Contains("SaveUserDayStatistic return - {\"error\":0", game.Log);
            // Continue goes straight on to spelling, whose word shows blanks.
            game.Do("click bContinue", "wait 2");
            Assert.True(On(game, "pSpell"));
            Assert.Contains("_", game.Text("tWord"));
        }
    }

    [Fact]
    public void SpellingGuessingAndSentenceFillTakeTypedLettersAndCountTheAnswers()
    {
        using (var game = Study())
        {
            Finish(game);
            game.Do("click bContinue", "wait 2");
            string blanks = game.Text("tWord");
            // UpArrow leaves the blanks unchanged; only typed letters fill them.
            game.Do("key UpArrow");
            Assert.Equal(blanks, game.Text("tWord"));
            // Three full attempts of z letters reveal the word and show the three-miss tip.
            for (int i = 0; i < 3; i++) game.Do("keys " + new string('z', blanks.Count(c => c == '_')));
            Assert.Contains("错三次", game.Text("tPass"));
            int wrong = AppData.CurrentWord.WordId;
            Assert.Equal(Word, game.Text("tWord"));
            // bSpell moves that word on to the pass page, and letting the next word's timer run
            // out lands there as well.
            game.Do("key LeftArrow", "wait 2", "click bSpell");
            Assert.True(On(game, "pPass"));
            game.Do("key LeftArrow", "wait 2");
            game.Do("wait " + game.Text("tSec"));
            Assert.True(On(game, "pPass"));
            game.Do("key LeftArrow", "wait 2");
            blanks = game.Text("tWord");
            // A letter button followed by Backspace restores the blanks, so the on-screen letters
            // and the keyboard feed the same input.
            game.Do("click b" + char.ToUpper(Missing(game)[0]), "key Backspace");
            Assert.Equal(blanks, game.Text("tWord"));
            game.Do("keys " + Missing(game));
            Assert.Equal("拼写正确", game.Text("tPass"));
            Finish(game);
            game.Do("click bEndBack", "wait 2");
            Assert.Equal("4", (string)Lesson(game)["box_id"]);
            Assert.Contains(wrong + ",", (string)Lesson(game)["word_array"]);
            // The can't-spell click is counted once in the user's day statistics.
            Assert.Equal(1, (int)User(game)["Stats"].AsObject().Single().Value["cantspell_click"]);

            // The green box shows one blank per letter, and the word is typed in full.
            Box(game, "bGreen");
            Assert.Equal(new string('_', Word.Length), game.Text("tWord"));
            game.Do("keys " + Word);
            Assert.Equal("拼写正确", game.Text("tPass"));
            Finish(game);
            game.Do("click bEndBack", "wait 2");
            Assert.Equal("5", (string)Lesson(game)["box_id"]);

            Box(game, "bBlue");
            // The blue box's text contains a space, and its blanks are filled from Missing.
            Assert.Contains(" ", game.Text("tWord"));
            game.Do("keys " + Missing(game));
            Assert.Equal("拼写正确", game.Text("tPass"));
            Finish(game);
            game.Do("click bEndBack", "wait 2");
            Assert.Equal("6", (string)Lesson(game)["box_id"]);
            // Once the lesson's record reaches box 6, the user's current lesson is cleared.
            Assert.Null(Global.User.CurrentLesson);
        }
    }

    [Fact]
    public void FocusIsKeptInTheRecordAndTheSoundControlsPlay()
    {
        using (var game = Study())
        {
            int words = Plays(game, "WordSource");
            // Clicking the word, Space and UpArrow each play the word once more.
            game.Do("click pWord", "key Space", "key UpArrow");
            Assert.Equal(words + 3, Plays(game, "WordSource"));
            Assert.NotNull(game.Find("WordSource").GetComponent<AudioSource>().clip);
            // The sentence controls stop the word and play the sentence's downloaded clip.
            game.Do("click bYes", "click bSpeak1");
            Assert.False(game.Find("WordSource").GetComponent<AudioSource>().isPlaying);
            var sen1 = game.Find("Sen1Source").GetComponent<AudioSource>();
            Assert.True(sen1.isPlaying);
            Assert.NotNull(sen1.clip);
            Assert.Same(AppData.CurrentWord.SenList[0].SenAudio, sen1.clip);

            int id = AppData.CurrentWord.WordId;
            // Focus switches the sprite each time. Switched off, it leaves FocusList empty; set
            // again before Back, it is saved in word_mem as the word id followed by a comma.
            game.Do("click bFocus");
            Assert.Equal("study/focused", game.Find("bFocus").GetComponent<Image>().overrideSprite.name);
            game.Do("click bFocus");
            Assert.Equal("study/focus", game.Find("bFocus").GetComponent<Image>().overrideSprite.name);
            Assert.Empty(Global.User.CurrentLesson.FocusList);
            game.Do("click bFocus", "click bBack", "wait 2");
            Assert.Equal(id + ",", (string)Lesson(game)["word_mem"]);
        }
    }

    [Fact]
    public void MnemonicsShowByTypeAndOnesOwnIsPostedChosenAndReported()
    {
        using (var game = Study())
        {
            // Takes at most 40 steps until apple is shown, so the mnemonic checks run on that
            // word.
            for (int i = 0; i < 40 && !(On(game, "pShow") && Word == "apple"); i++)
                game.Do(On(game, "pShow") || On(game, "pExplain") || On(game, "pPass") ? "key LeftArrow" : "wait 1");
            game.Do("click bYes");
            // For apple the homophone method comes first. bMemM switches to the morpheme method
            // and disables its own button.
            Assert.Equal("谐音法:", game.Text("tMemTitle"));
            game.Do("click bMemM");
            Assert.Equal("词素法:", game.Text("tMemTitle"));
            Assert.False(game.Find("bMemM").GetComponent<Button>().interactable);
            game.Do("click bMemN");
            Assert.True(On(game, "pMemShowN"));
            // bNUse starts disabled in the panel of others' mnemonics.
            Assert.False(game.Find("bNUse").GetComponent<Button>().interactable);
            // An aid used before it is posted has no id to report yet.
            game.Do("click bNClose", "click bMemU", "type iMemU 苹果：爱剖开吃", "click bUUse");
            // That early use must not raise an error.
            Assert.DoesNotContain("ERROR", game.Show());
            // Posting and then using the aid stores it as type 5 in the server data and shows it
            // as the user's own.
            game.Do("click bMemU", "type iMemU 苹果：爱剖开吃", "click bUPost", "click bUUse");
            Assert.Equal("我的记忆法:", game.Text("tMemTitle"));
            JsonNode mine = State(game)["Mems"].AsArray().Single(m => (int)m["Type"] == 5);
            Assert.Equal("苹果：爱剖开吃", (string)mine["Context"]);
            // The user's post is also listed among others' mnemonics. Using it there and moving on
            // records a use count of 2, one for each panel.
            game.Do("click bMemN", "click bNUse");
            Assert.Equal("网友记忆法:", game.Text("tMemTitle"));
            Assert.Equal("苹果：爱剖开吃", game.Text("tMemTip"));
            game.Do("key LeftArrow", "wait 2");
            Assert.Equal(2, (int)State(game)["Mems"].AsArray().Single(m => (int)m["Type"] == 5)["Used"]);

            // When apple was the lesson's last word, the lesson has ended and waits in the yellow box.
            game.Do(On(game, "pEnd") ? "scene main" : "click bYes", "click bBack", "wait 2");
            // Reopening the box that now holds the lesson reloads its mnemonics, and the last
            // LoadWordMem reply in the log carries the posted text.
            Box(game, (string)Lesson(game)["box_id"] == "3" ? "bYellow" : "bWhite");
            Assert.Contains("\"context\":\"苹果：爱剖开吃\"", game.Log.Split("LoadWordMem return").Last());
        }
    }

    [Fact]
    public void IdlePausesTheClockTheAssistantSpeaksAndBackLeavesTheLessonInterrupted()
    {
        using (var game = Study())
        {
            // After 20 idle seconds the assistant greets. After 41 more the idle pause appears,
            // and from then on BackTimerSec stays still.
            game.Do("click bYes", "wait 20");
            Assert.Equal("欢迎回来，我是丸子，我们开始吧！", game.Text("tTalk"));
            game.Do("wait 41");
            Assert.Equal("您长时间没有操作，计时暂停", game.Text("Message"));
            int sec = Global.UserStatus.BackTimerSec;
            game.Do("wait 5");
            Assert.Equal(sec, Global.UserStatus.BackTimerSec);
            // Dismissing the pause resumes, and 20 seconds later the assistant asks where the user
            // went.
            game.Do("click yesButton", "wait 20");
            Assert.False(On(game, "modalPanelObject"));
            Assert.Equal("小明，你去哪儿了？", game.Text("tTalk"));

            // Back in mid-lesson leaves the lesson interrupted: the resume tip shows and the
            // record has box 2.
            game.Do("click bBack", "wait 2", "click bWhite");
            Assert.Equal("您中断了本课的学习，点击开始继续学习", game.Text("tLesson"));
            Assert.Equal("2", (string)Lesson(game)["box_id"]);
        }

        // With the network down, Back still returns to main.
        using (var game = Study())
        {
            // The server is stopped before Back, so the failed save must still reach main.
            game.Server.Stop();
            game.Do("click bYes", "click bBack", "wait 2");
            Assert.NotNull(UnityEngine.Object.FindObjectOfType<main>());
            Assert.DoesNotContain("ERROR", game.Show());
        }
    }

    [Fact]
    public void AClosedPanelsControlsAreNeitherShownNorClickableAndSettingOffersThreeVoices()
    {
        using (var game = new Game())
        {
            // Controls of closed panels are left out of the screen dump, and clicks on them are
            // refused.
            Assert.DoesNotContain("bActiveNext", game.Show());
            Assert.Equal("no active bActiveNext", game.Do("click bActiveNext"));
            StartLesson(game);
            Assert.DoesNotContain("bEndBack", game.Show());
            Assert.Equal("no active bEndBack", game.Do("click bEndBack"));

            // Only the voice toggles up to to2 are offered: to3 isn't shown and to4 isn't active.
            string screen = game.Do("scene setting", "show");
            Assert.Contains("to2:", screen);
            Assert.DoesNotContain("to3:", screen);
            Assert.Equal("no active to4", game.Do("toggle to4"));
        }
    }

    static Game Study() => StartLesson(new Game());

    /// <summary>
    /// Logs in, closes the tip and opens the first lesson of the box, then waits three seconds for
    /// the study scene.
    /// </summary>
    static Game StartLesson(Game game)
    {
        game.Login("learner01", "Study2024");
        game.Do("click bCloseTip", "click bWhite", "toggle lesson0", "click bStart", "wait 3");
        return game;
    }

    static string Word => AppData.CurrentWord.Word;
    static bool On(Game game, string name) => game.Find(name) != null;
    static int Plays(Game game, string source) => game.Find(source).GetComponent<AudioSource>().playCount;

    /// <summary>The letters the blanks of tWord stand for, in order.</summary>
    static string Missing(Game game)
    {
        string shown = game.Text("tWord");
        // Reads study's private originContent by reflection. The blanks in tWord sit at the same
        // indexes as the answer's letters.
        string answer = (string)typeof(study).GetField("originContent", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(game.Find("study").GetComponent<study>());
        return string.Concat(Enumerable.Range(0, shown.Length).Where(i => shown[i] == '_').Select(i => answer[i]));
    }

    /// <summary>Answers every word rightly (arrow keys on white, typed letters on the other boxes) until the end page.</summary>
    static void Finish(Game game)
    {
        // At most 60 steps: the spelling page gets the missing letters, the word pages get
        // LeftArrow and anything else a one-second wait. The assert fails if pEnd isn't reached.
        for (int i = 0; i < 60 && !On(game, "pEnd"); i++)
        {
            if (On(game, "pSpell")) game.Do("keys " + Missing(game));
            else if (On(game, "pShow") || On(game, "pExplain") || On(game, "pPass")) game.Do("key LeftArrow");
            else game.Do("wait 1");
        }
        Assert.True(On(game, "pEnd"));
    }

    /// <summary>
    /// Reads the persisted server data afresh on each call, so whatever the last step saved shows
    /// up.
    /// </summary>
    static JsonNode State(Game game) => JsonNode.Parse(File.ReadAllText(Path.Combine(game.Dir, "state.json")));
    static JsonNode User(Game game) => State(game)["Users"].AsArray().First(u => (string)u["Name"] == "learner01");
    /// <summary>
    /// The free book's first lesson is stored with lesson_id 301.
    /// </summary>
    static JsonNode Lesson(Game game) => User(game)["Lessons"].AsArray().First(l => (string)l["lesson_id"] == "301");

    /// <summary>
    /// Opens the given box and its first lesson, then waits as StartLesson does.
    /// </summary>
    static void Box(Game game, string button) => game.Do("click " + button, "toggle lesson0", "click bStart", "wait 3");
}
