using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>The login scene's log in, remembered users, register, forgotten password, activation,
/// forced password change, quit and LogClick.</summary>
public class LoginTests
{
    /// <summary>
    /// Server and client messages are shown in a dialog whose text is the object named Message.
    /// </summary>
    static string Message(Game game) => game.Text("Message");

    [Fact]
    public void LogInReachesMainAndBadInputIsRefusedWithTheServersMessage()
    {
        using (var game = new Game())
        {
            // A password of blanks with a user name filled in still leaves bLogin disabled.
            Assert.Contains("bLogin:  (disabled)", game.Do("type iUserName learner01", "type iPassword  ", "show"));

            // The wrong password and the unknown name each show the server's own message text.
            game.Login("learner01", "WrongPass1");
            Assert.Equal("密码错误，请重新登录", Message(game));
            game.Do("click yesButton");
            game.Login("nobody999", "Study2024");
            Assert.Equal("用户名不存在，请检查后重新输入", Message(game));
            game.Do("click yesButton");

            game.Login("learner01", "Study2024");
            Assert.NotNull(game.Find("bCloseTip"));
            // A successful login loads two books and four lessons, as the log records.
            Assert.Contains("load book : 2", game.Log);
            Assert.Contains("load lesson : 4", game.Log);
            Assert.DoesNotContain("ERROR", game.Show());
        }
    }

    /// <summary>
    /// A selected saved user shows its name in tUserName; the new-user entry shows the iUserName
    /// field instead, reported as "(new)", and "?" marks neither.
    /// </summary>
    static string Current(Game game) => game.Find("tUserName") != null ? game.Text("tUserName") : game.Find("iUserName") != null ? "(new)" : "?";

    [Fact]
    public void SavedUsersAreListedAndCycledWithANewName()
    {
        using (var game = new Game())
        {
            game.Login("learner01", "Study2024");
            // Back on the login scene, the user who last logged in is preselected.
            game.Do("scene login", "wait 2");
            Assert.Equal("learner01", Current(game));
            game.Do("click bRight");
            Assert.Equal("(new)", Current(game));
            game.Login("newcomer1", "Welcome123");
            // newcomer1 is unactivated, so bActiveNext skips activation before the scene is
            // reloaded with two saved users.
            game.Do("click bActiveNext", "wait 1", "scene login", "wait 2");

            string first = Current(game);
            var cycle = new List<string>();
            // Three presses of bRight pass through all three entries and return to the start; the
            // list is sorted before comparing, so the check holds whatever order the entries come
            // in.
            for (int i = 0; i < 3; i++) { game.Do("click bRight"); cycle.Add(Current(game)); }
            Assert.Equal(new[] { "(new)", "learner01", "newcomer1" }, cycle.OrderBy(x => x, StringComparer.Ordinal));
            Assert.Equal(first, cycle[2]);
            // bLeft steps back one entry, to the one reached by the second press.
            game.Do("click bLeft");
            Assert.Equal(cycle[1], Current(game));

            while (Current(game) != "learner01") game.Do("click bRight");
            // The saved entry supplies the user name, so only the password is typed.
            game.Do("type iPassword Study2024", "click bLogin", "wait 3");
            Assert.NotNull(game.Find("bCloseTip"));
        }
    }

    [Fact]
    public void RegisterChecksEachFieldSendsACodeAndTheNewAccountLogsIn()
    {
        using (var game = new Game())
        {
            // "abc" breaks the name rule, so no code is sent.
            game.Do("click bReg", "type iRegName abc", "click bRegVcode");
            Assert.Equal("新用户名最小8位，以小写字母开头，只能包含小写字母、数字和下划线", Message(game));
            // A seven-digit phone number is refused before any code is sent.
            game.Do("click yesButton", "type iRegName newuser01", "type iRegPhone 1390000", "click bRegVcode");
            Assert.Equal("请输入正确的手机号", Message(game));
            game.Do("click yesButton", "type iRegPhone 13900000009", "click bRegVcode");
            Assert.Equal("验证码发送成功", Message(game));

            // "secret12" has no capital letter, so the password rule rejects it.
            game.Do("click yesButton", "type iRegVcode " + game.Server.LastCode("13900000009"), "type iRegPwd secret12", "type iRegPwd2 secret12", "click bRegOk");
            Assert.Equal("密码最小8位，需同时包含大小写字母和数字，不能包含其他字符", Message(game));
            game.Do("click yesButton", "type iRegPwd Secret12", "click bRegOk");
            Assert.Equal("两次密码不一样", Message(game));
            // With the terms toggle off, bRegOk cannot be clicked at all.
            game.Do("click yesButton", "toggle toTerm");
            Assert.Equal("bRegOk can't be clicked", game.Do("click bRegOk"));
            game.Do("toggle toTerm", "type iRegPwd2 Secret12", "click bRegOk");
            Assert.Equal("注册成功！请登录", Message(game));
            // A successful registration closes the register panel, and the new account then logs
            // in.
            Assert.Null(game.Find("pReg"));

            game.Do("click yesButton");
            game.Login("newuser01", "Secret12");
            Assert.NotNull(game.Find("bCloseTip"));
        }
    }

    [Fact]
    public void ForgottenPasswordIsResetByCodeAndTheNewOneLogsIn()
    {
        using (var game = new Game())
        {
            // Asking for a code with no user name is refused.
            game.Do("click bForget", "click bForgetReg");
            Assert.Equal("请输入您的用户名", Message(game));
            game.Do("click yesButton", "type iForgetName learner01", "click bForgetReg");
            Assert.Equal("验证码发送成功！", Message(game));
            // A wrong code is refused even when both new passwords match.
            game.Do("click yesButton", "type iForgetReg 000000", "type iForgetPwd Better2025", "type iForgetPwd2 Better2025", "click bForgetOk");
            Assert.Equal("验证码错误", Message(game));
            // The code goes to learner01's registered phone, and the new passwords typed earlier
            // are still in their fields.
            game.Do("click yesButton", "type iForgetReg " + game.Server.LastCode("13800000001"), "click bForgetOk");
            Assert.Equal("重置密码成功！", Message(game));
            Assert.Null(game.Find("pForget"));

            game.Do("click yesButton");
            // After the reset the old password no longer works.
            game.Login("learner01", "Study2024");
            Assert.Equal("密码错误，请重新登录", Message(game));
            game.Do("click yesButton");
            game.Login("learner01", "Better2025");
            Assert.NotNull(game.Find("bCloseTip"));
        }
    }

    [Fact]
    public void AnUnactivatedAccountSkipsOrActivatesAndBothReachMain()
    {
        using (var game = new Game())
        {
            game.Login("newcomer1", "Welcome123");
            Assert.NotNull(game.Find("pActive"));
            // The activation panel shows the registered phone number masked in the middle.
            Assert.Equal("注册手机号: 138****0002", game.Text("tPhone"));
            game.Do("click bActiveNext", "wait 1");
            Assert.NotNull(game.Find("bCloseTip"));

            // Restart runs the player again in the same folder, so the account is still
            // unactivated and the panel shows once more.
            game.Restart();
            game.Login("newcomer1", "Welcome123");
            game.Do("click bActiveSend");
            Assert.Equal("验证码发送成功", Message(game));
            game.Do("click yesButton", "type iCode 000000", "click bActiveOk");
            Assert.Equal("激活失败(error id:-5,验证码错误)请重新尝试", Message(game));
            game.Do("click yesButton", "type iCode " + game.Server.LastCode("13800000002"), "click bActiveOk");
            Assert.Equal("激活成功!", Message(game));
            game.Do("click yesButton", "wait 1");
            Assert.NotNull(game.Find("bCloseTip"));

            // Once activated, a third run goes straight to the main tip without the panel.
            game.Restart();
            game.Login("newcomer1", "Welcome123");
            Assert.NotNull(game.Find("bCloseTip"));
        }
    }

    [Fact]
    public void AWeakPasswordMustBeChangedAndCancelReturns()
    {
        using (var game = new Game())
        {
            game.Login("weakuser1", "abc123");
            Assert.NotNull(game.Find("pChange"));
            // The forced-change panel greets the user by name and shows the masked phone number.
            Assert.StartsWith("尊敬的用户 weakuser1 ，", game.Text("tChangeName"));
            Assert.Contains("138****0003", game.Text("tChangeName"));
            // Cancel closes the panel and returns to an empty user name field.
            game.Do("click bChangeCancel");
            Assert.Null(game.Find("pChange"));
            Assert.Contains("iUserName: \"\"", game.Show());

            game.Login("weakuser1", "abc123");
            game.Do("click bChangeVcode");
            Assert.Equal("验证码发送成功！", Message(game));
            // New passwords that differ are refused even with a valid code.
            game.Do("click yesButton", "type iChangeVcode " + game.Server.LastCode("13800000003"), "type iChangeNewPwd Strong123", "type iChangeNewPwd2 Strong124", "click bChangeOk");
            Assert.Equal("两次密码输入请保持一致！", Message(game));
            game.Do("click yesButton", "type iChangeNewPwd2 Strong123", "click bChangeOk");
            Assert.Equal("修改密码成功！", Message(game));
            Assert.Null(game.Find("pChange"));

            game.Do("click yesButton");
            game.Login("weakuser1", "Strong123");
            Assert.NotNull(game.Find("bCloseTip"));
        }
    }

    [Fact]
    public void QuitButtonAndEscapeEndThePlayer()
    {
        using (var game = new Game())
        {
            game.Do("click bQuit");
            // Host.Quit is set when the player ends; Restart clears it for the next check.
            Assert.True(Host.Quit);
            game.Restart();
            Assert.False(Host.Quit);
            // Escape on the login scene also ends the player and logs the key press.
            game.Do("key Escape");
            Assert.True(Host.Quit);
            Assert.Contains("Press Esc", game.Log);
        }
    }

    [Fact]
    public void LogButtonLogsItsClick()
    {
        using (var game = new Game())
        {
            // Nothing is logged before the click, so the line seen afterwards comes from it.
            Assert.DoesNotContain("Log Click!", game.Log);
            game.Do("click LogButton");
            Assert.Contains("Log Click!", game.Log);
        }
    }
}
