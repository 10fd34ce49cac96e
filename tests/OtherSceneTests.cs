/*
 * Drives the running game through login and then the book chooser, dictionary, settings and
 * assistant chooser, asserting on the screen dump, the log, sprite names and the shared
 * Global.User state. Each test opens its own Game in a using block, so its state is disposed at
 * the end. Tests that check persistence call Restart and log in again, so only what the server
 * kept can show up. Server.GrantBook and Server.Stop set up the paid-book and failure cases before
 * the clicks that depend on them.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The book chooser, the dictionary, the settings and the assistant chooser.</summary>
public class OtherSceneTests
{
    /// <summary>
    /// Returns the name of the overrideSprite on a control's Image, which is how on, off and
    /// disabled states are told apart (book/bookdisable, setting/sbOn, setting/sbOff). Find returns
    /// null for a control that isn't shown, so calling this on a hidden control throws rather than
    /// returning a name.
    /// </summary>
    static string Sprite(Game game, string button) => game.Find(button).GetComponent<Image>().overrideSprite.name;

    [Fact]
    public void BookListsTheFreeBookRefusesThePaidOneAndLoadsTheChoice()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // This account starts on the free book, so only that book is listed and ticked, and
            // the paid book's button is disabled.
            string screen = game.Do("click bBook", "show");
            Assert.Contains("item0: [x] 入门词汇（样例）", screen);
            Assert.Contains("bCet4:  (disabled)", screen);
            Assert.Equal("book/bookdisable", Sprite(game, "bCet4"));
            // A click on a disabled control is refused with a message instead of acting, and the
            // screen afterwards still lists no paid book.
            Assert.Equal("bCet4 can't be clicked", game.Do("click bCet4"));
            Assert.DoesNotContain("四级", game.Show());

            // Ok confirms the choice, the one-second wait lets the load reply come back, and
            // bWhite opens the box whose first lesson shows that the book's lessons were loaded.
            screen = game.Do("click bOk", "wait 1", "click bWhite", "show");
            Assert.Contains("LoadAndQuit Return:{\"error\":0", game.Log);
            Assert.Contains("lesson0: [x] 水果", screen);
            Assert.Equal(30001, Global.User.CurrentBookId);
            Assert.DoesNotContain("ERROR", screen);
        }
    }

    [Fact]
    public void BookTakesAGrantedBookWithItsExpiryAndCancelKeepsTheCurrentOne()
    {
        using (var game = new Game())
        {
            // The grant is made before login, so the paid book is listed for this account, with an
            // expiry field after its name.
            game.Server.GrantBook("learner01", 40001);
            game.Login("learner01", "Study2024");
            string screen = game.Do("click bBook", "click bCet4", "show");
            Assert.Contains("item0: [x] 四级核心词汇（样例） | 有效期: ", screen);

            // Cancel keeps the current book: the first lesson is still the free book's, and the
            // book id is still 30001.
            screen = game.Do("click bCancel", "click bWhite", "show");
            Assert.Contains("lesson0: [x] 水果", screen);
            Assert.Equal(30001, Global.User.CurrentBookId);

            // Confirming the granted book switches both the book id and the lexicon id, from 3 to
            // 4 in this data, and the box then lists that book's lessons.
            screen = game.Do("click bBook", "click bCet4", "click bOk", "wait 1", "click bWhite", "show");
            Assert.Contains("lesson0: [x] A 开头的词（一）", screen);
            Assert.Equal(40001, Global.User.CurrentBookId);
            Assert.Equal(4, Global.User.CurrentLexiconId);
            Assert.DoesNotContain("ERROR", game.Show());
        }
    }

    [Fact]
    public void ALexiconWithNoPermittedBookKeepsTheCurrentOneAndAFailedLoadClosesTheWait()
    {
        using (var game = new Game())
        {
            // learner01's paid book leaves its lexicon open for the next user on this computer, who has no book in it.
            game.Server.GrantBook("learner01", 40001);
            game.Login("learner01", "Study2024");
            // Returns to the login scene so that a second account can sign in within the same Game
            // and its local state.
            game.Do("scene login", "wait 2", "click bRight");
            game.Login("newcomer1", "Welcome123");
            // The lexicon stays selected, but this account has no book in it, so the chooser lists
            // no item and raises no error.
            string screen = game.Do("click bActiveNext", "wait 1", "click bBook", "click bCet4", "show");
            Assert.DoesNotContain("item0", screen);
            Assert.DoesNotContain("ERROR", screen);
            // Confirming with nothing listed leaves the previous book 30001 and lexicon 3 in
            // place.
            game.Do("click bOk", "wait 1");
            Assert.Equal(30001, Global.User.CurrentBookId);
            Assert.Equal(3, Global.User.CurrentLexiconId);

            game.Do("click bBook");
            // The server is stopped only after the chooser is open, so the load fails on Ok. The
            // failure box must also clear the loading text, and after its yes button the chooser
            // stays open with bCancel found.
            game.Server.Stop();
            game.Do("click bOk");
            Assert.Equal("加载数据失败，请重新尝试", game.Text("Message"));
            Assert.DoesNotContain("正在加载数据", game.Do("click yesButton", "show"));
            Assert.NotNull(game.Find("bCancel"));
        }
    }

    [Fact]
    public void DictShowsAWordIgnoringCaseAndSaysWhenNoneIsFound()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // The search runs from bSearch here and from the Return key below, so both ways in are
            // covered.
            game.Do("click bDict", "type iWord apple", "click bSearch");
            Assert.Equal("apple", game.Text("tWord"));
            // Both IPA forms share one text, each one in brackets.
            Assert.Equal("[ˈæpl] [ˈæpəl]", game.Text("tIpa"));
            Assert.Equal("n. 苹果", game.Text("tExplain"));
            // Each sentence text holds the English line with the headword in square brackets, then
            // a newline and the translation.
            Assert.Equal("I eat an [apple] every morning.\n我每天早上吃一个苹果。", game.Text("tSen1"));
            Assert.Equal("This apple is very sweet.\n这个苹果很甜。", game.Text("tSen2"));

            // The typed value has surrounding spaces and a capital letter, yet the lowercase entry
            // is found.
            game.Do("type iWord  Lemon ", "key Return");
            Assert.Equal("lemon", game.Text("tWord"));
            Assert.Equal("n. 柠檬", game.Text("tExplain"));

            // An unknown word hides the pWord panel and puts the not-found tip into tTip.
            game.Do("type iWord zzz", "click bSearch");
            Assert.Null(game.Find("pWord"));
            Assert.Equal("没有找到", game.Text("tTip"));
            Assert.DoesNotContain("ERROR", game.Show());
        }
    }

    [Fact]
    public void SettingsAreSavedAndComeBackAtTheNextLogin()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // This account's defaults: US IPA and the first voice toggle are selected, sound is on
            // and the slow voice is off.
            string screen = game.Do("click bSetting", "show");
            Assert.Contains("toIpaUs: [x]", screen);
            Assert.Contains("to0: [x]", screen);
            Assert.Equal("setting/sbOn", Sprite(game, "bSound"));
            Assert.Equal("setting/sbOff", Sprite(game, "bVoiceSlow"));

            // Every setting is flipped, then Ok saves to the server (SaveConfig is logged) and
            // returns to main, where bBook is found.
            game.Do("toggle toIpaUk", "toggle to2", "click bSound", "click bVoiceSlow", "click bOk", "wait 1");
            Assert.Contains("SaveConfig:", game.Log);
            Assert.NotNull(game.Find("bBook"));

            // Restart discards the in-memory state, so the values read after the next login come
            // from the saved config.
            game.Restart();
            game.Login("learner01", "Study2024");
            screen = game.Do("click bSetting", "show");
            Assert.Contains("toIpaUk: [x]", screen);
            Assert.Contains("toIpaUs: [ ]", screen);
            Assert.Contains("to2: [x]", screen);
            Assert.Contains("to0: [ ]", screen);
            // Selecting the voice toggle to2 sets the engine name paul in Global.User.
            Assert.Equal("paul", Global.User.VoiceEngine);
            Assert.Equal("setting/sbOff", Sprite(game, "bSound"));
            Assert.Equal("setting/sbOn", Sprite(game, "bVoiceSlow"));
            Assert.DoesNotContain("ERROR", game.Show());
        }
    }

    [Fact]
    public void AssistantPreviewsSavesTheChoiceAndMainAndStudyUseIt()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            game.Do("click bAssistant");
            // The chooser opens on the account's current assistant.
            Assert.Equal("丸子", game.Text("tAssistantName"));
            // Each of the four buttons previews its assistant's name without saving it.
            foreach (var (button, name) in new[] { ("b1", "Bobo"), ("b2", "夫子"), ("b3", "Lily"), ("b4", "丸子") })
            {
                game.Do("click " + button);
                Assert.Equal(name, game.Text("tAssistantName"));
            }
            // Cancel after a preview discards it, so reopening still shows the saved assistant.
            game.Do("click b3", "click bCancel", "click bAssistant");
            Assert.Equal("丸子", game.Text("tAssistantName"));

            // OK saves b1's assistant and returns to main. There, sA takes Bobo's animator
            // controller and the talk text begins with the sign-in streak line.
            game.Do("click b1", "click bOK", "wait 1", "click bCloseTip");
            Assert.Equal("assistant/BoboAnima/bobo", game.Find("sA").GetComponent<Animator>().runtimeAnimatorController.name);
            Assert.StartsWith("你已连续签到", game.Text("tTalk"));

            game.Restart();
            game.Login("learner01", "Study2024");
            // The choice is stored as the key AssistantBobo, the same kind of key that SpriteAct
            // scripts are set under.
            Assert.Equal("AssistantBobo", Global.User.Assistant);
            // After 25 seconds in the study scene, the assistant speaks its own greeting.
            game.Do("click bWhite", "click bStart", "wait 25");
            Assert.Equal("嗨，我是波波！准备好开始今天的学习了吗？", game.Text("tTalk"));
            Assert.DoesNotContain("ERROR", game.Show());
        }
    }

    [Fact]
    public void SettingAndAssistantStayOpenWhenTheSaveFails()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // The server is stopped before either scene opens, so each save shows the save-failure
            // text in tWaitting.
            game.Server.Stop();
            game.Do("click bSetting", "click bOk");
            Assert.Equal("保存失败，请重试", game.Text("tWaitting"));
            // The wait panel closes by itself within two seconds and leaves the setting scene
            // open, so Cancel can still be clicked.
            game.Do("wait 2");
            Assert.Null(game.Find("pWaitting"));
            game.Do("click bCancel", "click bAssistant", "click bOK");
            Assert.Equal("保存失败，请重试", game.Text("tWaitting"));
            // A failed save leaves the assistant chooser open too, with b1 still found.
            Assert.NotNull(game.Find("b1"));
        }
    }
}
