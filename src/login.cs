/*
 * Runs the login scene: at start it posts the client version to version.php, takes server
 * addresses and data checksums from the reply, then downloads or reads from local cache the IPA,
 * sentence and word data, decoding each and filling AppData lists. A login goes through
 * ConnectCheck, which looks the name up to get the id, salt and phone, and then ConnectLogin,
 * which posts the salted hash, fills Global.User, loads the book and lesson data, rebuilds the
 * lesson box state, remembers the user in PlayerPrefs and loads the next scene. Side panels handle
 * registration, a forgotten password, a password change the server asks for, and account
 * activation; each requests a verification code and then runs a 60-second resend countdown.
 * Remembered users are read in Awake into TinyUserList, sorted newest first and cycled with the
 * arrow buttons. FixedUpdate animates a pulsing light and a dotted status line, and Update handles
 * keys and whether the login button can be pressed.
 */
using Ionic.Zlib;
using SimpleJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public class login : MonoBehaviour
{
    /// <summary>
    /// Both dialog helpers are fetched in Awake. Every network coroutine reports failure through
    /// modalPanel.ChoiceOne, and the callback it passes decides what follows: ModalClose only
    /// closes, ModalCloseFunction also brings the login controls back, and ModalQuitFunction exits.
    /// </summary>
    private ModalPanel modalPanel;
    private ModalWaitting modalWaitting;

    public Image iLight;

    public Button bLogin;
    public Button bQuit;

    public Button bLeft;
    public Button bRight;

    public Button bTest;

    public Button bForget;
    public Button bForgetOk;
    public Button bForgetBack;
    public Button bForgetReg;

    public Button bReg;
    public Button bRegOk;
    public Button bRegBack;
    public Button bRegVcode;

    public Button bTerm;
    public Button bTermOk;

    public InputField iCode;

    public Text tPhone;

    public Button bActiveOk;
    public Button bActiveNext;
    public Button bActiveSend;

    public GameObject pActive;
    public GameObject pForget;
    public GameObject pReg;
    public GameObject pTerm;
    public GameObject Reporter;
    public GameObject pChange;

    public Text tTip;

    public Text tVer;

    public InputField iUserName;

    public InputField iPassword;

    public InputField iForgetName;
    public InputField iForgetReg;
    public InputField iForgetPwd;
    public InputField iForgetPwd2;

    public InputField iRegName;
    public InputField iRegPhone;
    public InputField iRegVcode;
    public InputField iRegPwd;
    public InputField iRegPwd2;

    public Text tUserName;
    public Text tMsg;
    public Button bChangeOk;
    public Button bChangeCancel;
    public Button bChangeVcode;
    public AudioSource aWelcome;
    public InputField iChangeVcode;
    public InputField iChangeNewPwd;
    public InputField iChangeNewPwd2;
    public Text tChangeName;

    public Toggle toTerm;

    /// <summary>
    /// Alpha of iLight. FixedUpdate moves it by LIGHT_SPEED per tick between 0 and 1, and aUp holds
    /// the direction, so one full rise takes 100 fixed steps.
    /// </summary>
    float lightAlpha;
    const float LIGHT_SPEED = 0.01f;
    /// <summary>
    /// Index into TinyUserList of the remembered user on screen. It runs from 0 to
    /// TinyUserList.Count inclusive, and the value equal to Count is the slot where a new name is
    /// typed into iUserName.
    /// </summary>
    int currentUserId;
    bool loadComplte;
    /// <summary>
    /// Set to 1 when w_ipa.dat is missing. From then on every data file (ipa, sen, word, book,
    /// lesson) is downloaded whatever its checksum, and the status text uses the first-setup
    /// wording instead of the update wording.
    /// </summary>
    int NeedDown;
    /// <summary>
    /// Per-file flags, set to 1 when the local file is missing or its MD5 differs from the checksum
    /// version.php returned for it.
    /// </summary>
    int NeedDownIpa;
    int NeedDownBook;
    int NeedDownLesson;
    int NeedDownWord;
    int NeedDownSen;
    /// <summary>
    /// Grows by 20 on each FixedUpdate call, which matches Unity's default 0.02 s fixed step. It
    /// reaches 600 after 30 calls and the dot animation then advances.
    /// </summary>
    int tmpMilliSec;
    /// <summary>
    /// Number of dots appended to the status text. It shows 1 to 5 and then wraps to 0.
    /// </summary>
    int tmpPointNum;
    /// <summary>
    /// While true, FixedUpdate writes downloadOperation.progress into tMsg. It is set in the same
    /// frame just before downloadOperation is assigned, so no tick reads the flag before a request
    /// exists. It stays true until the end of each loading pass.
    /// </summary>
    bool Downloading;
    WWW downloadOperation;
    /// <summary>
    /// Checksums from version.php. Book and lesson are held until ConnectLogin loads those files
    /// after the user signs in.
    /// </summary>
    string Md5Sen;
    string Md5Book;
    string Md5Lesson;
    string Md5Word;
    string Md5Ipa;
    /// <summary>
    /// Name and phone captured by ConnectCheck. The password-change panel (ChangeVcode, ChangePwd)
    /// and its masked phone text use them.
    /// </summary>
    string TmpUserName;
    string TmpPhone;
    /// <summary>
    /// Set to 1 by ConnectCheck when the account's ActiveTime is DateTime's default value.
    /// ConnectLogin then shows pActive instead of loading a scene.
    /// </summary>
    int NeedActive;

    void Awake()
    {
        // In debug mode the tip text is shown, and so is the Reporter object, but only when
        // Global.IfContinueRun is 0; otherwise Reporter is left as it is.
        if (Global.DebugMode == 1)
        {
            tTip.gameObject.SetActive(true);
            if (Global.IfContinueRun == 0)
            {
                this.Reporter.SetActive(true);
            }

        }
        else
        {
            tTip.gameObject.SetActive(false);
            if (Global.IfContinueRun == 0)
            {
                this.Reporter.SetActive(false);
            }
        }
        // The version label is built from the same three numbers that CheckVersion and
        // ConnectLogin send to the server.
        tVer.text = "Version " + Global.MajorVer + "." + Global.MinorVer + "." + Global.RevisionVer;
        modalPanel = ModalPanel.Instance();
        modalWaitting = ModalWaitting.Instance();
        // Remembered users are kept under PlayerPrefs keys "user{i}_name", "user{i}_password" and
        // "user{i}_logintime" for i = 0, 1, 2 and so on. The scan stops at the first index with no
        // name, so the slots must be contiguous, and SaveUser only ever appends at the next free
        // index.
        int i = 0;
        while (PlayerPrefs.HasKey("user" + i + "_name"))
        {
            TinyUserInfo onetUser = new TinyUserInfo();
            // UserLoginId keeps the PlayerPrefs slot number, which stays correct after
            // SortUserList reorders the list; SaveUser uses it to write back to the right keys.
            onetUser.UserLoginId = i;
            onetUser.UserName = PlayerPrefs.GetString("user" + i + "_name");
            onetUser.PassWord = PlayerPrefs.GetString("user" + i + "_password");
            // The stored time is written with DateTime.Now.ToString() in SaveUser.
            // Convert.ToDateTime throws on a string it cannot parse, which would stop Awake here.
            onetUser.LoginTime = Convert.ToDateTime(PlayerPrefs.GetString("user" + i + "_logintime"));
            TinyUserList.Add(onetUser);
            i++;
        }
        // Sorting newest first and starting at index 0 puts the most recently used account on
        // screen; with no remembered users, 0 equals Count and the new-name slot is shown.
        SortUserList();
        currentUserId = 0;
    }

    void FixedUpdate()
    {
        // FixedUpdate drives two things: the animated status line in tMsg and the fade of iLight.
        // The animation builds on tmpMsg, so a message set through ShowMsg keeps animating while
        // it is visible.
        tmpMilliSec += 20;
        if (Downloading)
            tMsg.text = tmpMsg + " - " + string.Format("{0:F}%", downloadOperation.progress*100);
        if (tmpMilliSec >= 600)
        {
            tmpPointNum++;
            String tmpPoint = "";
            for (int i = 0; i < tmpPointNum; i++)
                tmpPoint = tmpPoint + ".";
            tMsg.text = tmpMsg + tmpPoint;
            tmpMilliSec = 0;
        }
        // The reset comes after the fifth dot is drawn, so the cycle shows 1, 2, 3, 4 and 5 dots,
        // each for 30 ticks, before starting again at one.
        if (tmpPointNum == 5)
            tmpPointNum = 0;
        // Triangle wave: aUp 1 raises alpha until it reaches 1, then clamps it and turns down; aUp
        // 0 lowers it to 0 and turns up. One full pulse is 200 fixed steps, about 4 s at the
        // default step. The clamp removes float drift from repeated 0.01 steps.
        if (aUp == 1)
        {
            lightAlpha += LIGHT_SPEED;
            if (lightAlpha >= 1f)
            {
                aUp = 0;
                lightAlpha = 1f;
            }
        }
        else if (aUp == 0)
        {
            lightAlpha -= LIGHT_SPEED;
            if (lightAlpha <= 0f)
            {
                aUp = 1;
                lightAlpha = 0f;
            }
        }
    }

    void Start()
    {
        // Global state is reset before anything else so that values from a previous session do not
        // leak into this login.
        Global.LoginReset();
        tmpMilliSec = 0;
        tmpPointNum = 0;
        tmpMsg = "欢迎";
        bLogin.onClick.AddListener(OnLoginClick);
        bQuit.onClick.AddListener(OnQuitClick);
        bLeft.onClick.AddListener(OnLeftClick);
        bRight.onClick.AddListener(OnRightClick);
        bForget.onClick.AddListener(OnForgetClick);
        bReg.onClick.AddListener(OnRegClick);
        bRegOk.onClick.AddListener(OnRegOkClick);
        bRegVcode.onClick.AddListener(OnRegVcodeClick);
        bRegBack.onClick.AddListener(OnRegBackClick);
        bTest.onClick.AddListener(OnTestClick);
        bForgetBack.onClick.AddListener(OnForgetBackClick);
        bForgetReg.onClick.AddListener(OnForgetRegClick);
        bForgetOk.onClick.AddListener(OnForgetOkClick);
        bTerm.onClick.AddListener(OnTermClick);
        bTermOk.onClick.AddListener(OnTermOkClick);
        bActiveOk.onClick.AddListener(OnActiveOkClick);
        bActiveNext.onClick.AddListener(OnActiveNextClick);
        bActiveSend.onClick.AddListener(OnActiveSendClick);
        bChangeOk.onClick.AddListener(OnChangeOkClick);
        bChangeCancel.onClick.AddListener(OnChangeCancelClick);
        bChangeVcode.onClick.AddListener(OnChangeVcodeClick);
        // The terms toggle decides whether registration can be submitted: bRegOk follows
        // toTerm.isOn on each change. Its state before the first change comes from the scene.
        toTerm.onValueChanged.AddListener((bool value) => {
            if (toTerm.isOn)
                bRegOk.interactable = true;
            else
                bRegOk.interactable = false;
        });
        // ShowMsg hides every login control. They reappear only when CheckVersion reaches
        // ShowButton or when a dialog closes through ModalCloseFunction, so an early stop in
        // CheckVersion leaves only the dialog on screen.
        ShowMsg("正在连接网络");
        StartCoroutine(CheckVersion());
    }

    /// <summary>
    /// Bubble sort, newest LoginTime first. Each pass walks from the end toward index i and swaps
    /// neighbours when the later one is newer. Example with times [1,3,2]: pass 1 gives [3,1,2],
    /// pass 2 gives [3,2,1]. Equal times are never swapped, so ties keep their slot order.
    /// </summary>
    private void SortUserList()
    {
        if (TinyUserList.Count == 0)
            return;
        for (int i = 1; i < TinyUserList.Count; i++)
        {
            for (int j = TinyUserList.Count - 1; j >= i; j--)
            {
                if (TinyUserList[j].LoginTime.CompareTo(TinyUserList[j - 1].LoginTime) > 0)
                {
                    TinyUserInfo tmpTLI = TinyUserList[j];
                    TinyUserList[j] = TinyUserList[j - 1];
                    TinyUserList[j - 1] = tmpTLI;
                }
            }
        }
    }

    /// <summary>
    /// Startup sequence. It checks the version, takes the server addresses and checksums from the
    /// reply, loads the welcome image, then loads the ipa, sentence and word data, each from the
    /// cache or the data server. Only then does it show the login controls. Any network failure
    /// here offers only quitting.
    /// </summary>
    IEnumerator CheckVersion()
    {
        WWW downloadWWW;

        string url = Global.WebServer + "version.php";
        JSONStr checkVersionPar = new JSONStr();
        checkVersionPar.Add("act", "check");
        checkVersionPar.Add("platform", Global.Platform);
        checkVersionPar.Add("major", Global.MajorVer.ToString());
        checkVersionPar.Add("minor", Global.MinorVer.ToString());
        checkVersionPar.Add("revision", Global.RevisionVer.ToString());
        checkVersionPar.Add("soft", Global.SoftName);
        // Debug builds mark the request, and below any server error is ignored when DebugMode is
        // 1.
        if (Global.DebugMode == 1)
            checkVersionPar.Add("mode", "debug");
        Global.Log("CheckVersion:" + url + "?" + checkVersionPar.ToUrlPar());

        WWW www = AppData.POST(url, checkVersionPar);
        // 等待，Unity会先执行下面的语句再回来
        yield return www;
        // A transport error ends startup with a dialog whose only button quits the app.
        if (!String.IsNullOrEmpty(www.error))// 错误
        {
            Global.Log(www.error);
            modalPanel.ChoiceOne("网络连接失败(id:1010A)，请检查网络再重新尝试", "确定", ModalQuitFunction);
            yield break;
        }

        // 下载成功
        Global.Log("version check return - " + www.text);
        if (www.text.Trim() == "" || www.text == null)
        {
            modalPanel.ChoiceOne("网络连接失败(id:1010B)，请检查网络再重新尝试", "确定", ModalQuitFunction);
            yield break;
        }
        JSONNode aNode = JSON.Parse(www.text.Trim());
        // error 1 shows the server's info but carries on with startup; error 2 offers only
        // quitting; any other non-zero code closes the dialog, restores the buttons and stops
        // before the data loads.
        int error = aNode["error"].AsInt;
        if ((error != 0) && (Global.DebugMode != 1))
        {
            if (error == 1)
            {
                modalPanel.ChoiceOne(aNode["info"].Value, "确定", ModalCloseFunction);
            }
            else if (error == 2)
            {
                modalPanel.ChoiceOne(aNode["info"].Value, "点击退出", ModalQuitFunction);
                yield break;
            }
            else
            {
                modalPanel.ChoiceOne(aNode["info"].Value, "确定", ModalCloseFunction);
                yield break;
            }
        }
        // Three addresses are set here: Server serves userinfo.php (login and password reset),
        // DataServer serves the .dat files, and VoiceServer is only stored. WebServer, already set
        // elsewhere, keeps version.php and userreg.php.
        Global.Server = aNode["server"].Value;
        Global.VoiceServer = aNode["voice_server"].Value;
        // Server time from this reply. ConnectLogin uses it to work out the remaining days of book
        // permissions, before replacing it with the login reply's server_time.
        AppData.MemoryerNow = DateTime.Parse(aNode["time"].Value);
        int update = aNode["update"].AsInt;
        String tWelcome = aNode["welcome"].Value;

        string tUrlFuzi = aNode["fuzi_welcome"].Value;
        string tUrlBobo = aNode["bobo_welcome"].Value;
        string tUrlWanzi = aNode["wanzi_welcome"].Value;
        string tUrlLily = aNode["lily_welcome"].Value;

        Global.DataServer = aNode["data_server"].Value;
        // Each checksum is compared as a string with the lowercase hex that BuildFileMd5 produces,
        // so the server must send the same format for cached files to be reused.
        Md5Sen = aNode["md5_sen"].Value;
        Md5Book = aNode["md5_book"].Value;
        Md5Lesson = aNode["md5_lesson"].Value;
        Md5Word = aNode["md5_word"].Value;
        Md5Ipa = aNode["md5_ipa"].Value;
        // The welcome script of each of the four assistants is set from the URL in this reply,
        // after GenScriptList has built the script list.
        SpriteAct.GenScriptList();
        SpriteAct.SetScript(Global.ASSISTANT_FUZI,"Welcome", tUrlFuzi);
        SpriteAct.SetScript(Global.ASSISTANT_BOBO, "Welcome", tUrlBobo);
        SpriteAct.SetScript(Global.ASSISTANT_WANZI, "Welcome", tUrlWanzi);
        SpriteAct.SetScript(Global.ASSISTANT_LILY, "Welcome", tUrlLily);

        // update 2 stops startup and offers only quitting; update 1 shows advice and carries on;
        // any other value goes straight on.
        if (update == 2)
        {
            modalPanel.ChoiceOne("你的版本已经过期，请退出之后下载新版本", "确定", ModalQuitFunction);
            yield break;
        }
        else if (update == 1)
        {
            modalPanel.ChoiceOne("已有新版本，建议退出之后下载新版本", "确定", ModalCloseFunction);
        }

        Global.Log("url welcome - " + tWelcome);

        // Welcome image. After the request completes, its texture goes into Global.Welcome.
        downloadWWW = new WWW(tWelcome);

        if (!String.IsNullOrEmpty(downloadWWW.error))// 错误
        {
            Global.Log("load png error!");
            yield break;
        }

        // 等待，Unity会先执行下面的语句再回来
        yield return downloadWWW;
        Global.Welcome = downloadWWW.texture;

        NeedDown = 0;
        NeedDownIpa = 0;
        NeedDownBook = 0;
        NeedDownLesson = 0;
        NeedDownWord = 0;
        NeedDownSen = 0;
        // The log line marks the start of data loading; Insert(11, ".") only splits the tick count
        // for reading.
        Global.Log("##Start Load Ipa & Sen & Word: " + DateTime.Now.Ticks.ToString().Insert(11, "."));

        // =============================ipa=================
        string pathIpa;
        string pathSen;
        string pathWord;
        String[] strUnzipIpa;
        // Whether w_ipa.dat exists is the only test of a first setup, and the result governs every
        // later file through NeedDown.
        pathIpa = Application.persistentDataPath + "/w_ipa.dat";
        if (!File.Exists(pathIpa))
            NeedDown = 1;
        Global.Log("md5_ipa : " + Md5Ipa);
        if (File.Exists(pathIpa))
        {
            // The hash covers the stored text, which is the base64 body exactly as downloaded. So
            // the server checksum must be of that text and not of the decompressed data.
            string ipaMd5 = BuildFileMd5(pathIpa);
            if (Md5Ipa != ipaMd5)
            {
                NeedDownIpa = 1;
            }
        }
        else
            NeedDownIpa = 1;
        String strIpa = "";
        // Download path: the raw response text is saved as the new cache, then decoded in memory.
        // Decoding is base64 to bytes, zlib decompression, then UTF-8 text. A failed request
        // offers only quitting.
        if (NeedDown == 1 || NeedDownIpa == 1)
        {
            if (NeedDown == 1)
                ShowMsg("正在初始化音标数据");
            else
                ShowMsg("检查到新版词库文件，正在更新音标");
            Downloading = true;
            downloadOperation = new WWW(Global.DataServer + "w_ipa.dat");
            yield return downloadOperation;
            if (!String.IsNullOrEmpty(downloadOperation.error))// 错误
            {
                modalPanel.ChoiceOne("网络连接失败(id:1010C)，请检查网络再重新尝试", "确定", ModalQuitFunction);
                yield break;
            }
            Global.Log("DownLoad :" + Global.DataServer + "w_ipa.dat");
            File.WriteAllText(Application.persistentDataPath + "/w_ipa.dat", downloadOperation.text);
            strIpa = Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(downloadOperation.text)));
        }
        else
        {
            Global.Log("##Start Decompress: " + DateTime.Now.Ticks.ToString().Insert(11, "."));
            // Cache path: the saved file is read through WWW with a file URL and decoded the same
            // way as a download.
            www = new WWW("file:///" + Application.persistentDataPath + "/w_ipa.dat");
            yield return www;
            strIpa = Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(www.text)));
            Global.Log("##End Decompress: " + DateTime.Now.Ticks.ToString().Insert(11, "."));
        }
        // Records are CRLF lines, and empty lines are dropped. An IPA line has at least five '#'
        // fields: id, word, UK IPA, US IPA, divide. The word is trimmed and lowercased, so
        // "12#Apple #x#y#z" gives WordId 12 and Word "apple". This loop has no try/catch, so one
        // bad line throws and ends the coroutine.
        strUnzipIpa = strIpa.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in strUnzipIpa)
        {
            AppData.WordIdInfo tmpWordId = new AppData.WordIdInfo();
            string[] fields = line.Split('#');
            tmpWordId.WordId = Int32.Parse(fields[0]);
            tmpWordId.Word = fields[1].Trim().ToLower();
            tmpWordId.IpaUk = fields[2];
            tmpWordId.IpaUs = fields[3];
            tmpWordId.Divide = fields[4];
            AppData.WordIdList.Add(tmpWordId);
        }
        Global.Log(AppData.WordIdList.Count);
        // --------------- sen word -----------------
        pathSen = Application.persistentDataPath + "/w_sen.dat";
        pathWord = Application.persistentDataPath + "/w_word.dat";
        if (File.Exists(pathSen))
        {
            string senMd5 = BuildFileMd5(pathSen);
            if (Md5Sen != senMd5)
            {
                NeedDownSen = 1;
            }
        }
        else
            NeedDownSen = 1;
        if (File.Exists(pathWord))
        {
            string wordMd5 = BuildFileMd5(pathWord);
            if (Md5Word != wordMd5)
            {
                NeedDownWord = 1;
            }
        }
        else
            NeedDownWord = 1;

        // ----------------load sen-------------------
        if (NeedDown == 1 || NeedDownSen == 1)
        {
            if (NeedDown == 1)
                ShowMsg("正在初始化例句数据");
            else
                ShowMsg("检查到新版词库文件，正在更新例句");
            Downloading = true;
            downloadOperation = new WWW(Global.DataServer + "w_sen.dat");
            yield return downloadOperation;
            if (!String.IsNullOrEmpty(downloadOperation.error))// 错误
            {
                modalPanel.ChoiceOne("网络连接失败(id:1010C)，请检查网络再重新尝试", "确定", ModalQuitFunction);
                yield break;
            }
            File.WriteAllText(Application.persistentDataPath + "/w_sen.dat", downloadOperation.text);
            // strIpa is reused to hold the decoded sentence text.
            strIpa = Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(downloadOperation.text)));
        }
        else
        {
            www = new WWW("file:///" + Application.persistentDataPath + "/w_sen.dat");
            yield return www;
            strIpa = Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(www.text)));
        }
        // Sentence lines are id#chinese#english, and the first letter of the English is
        // uppercased, so "hello there" becomes "Hello there". A line with an empty English field
        // or a bad id throws; the error is logged with the current list size and that line is
        // skipped.
        strUnzipIpa = strIpa.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in strUnzipIpa)
        {
            try
            {
                AppData.SenInfo tmpSen = new AppData.SenInfo();
                string[] fields = line.Split('#');
                tmpSen.SenId = Int32.Parse(fields[0]);
                tmpSen.Chn = fields[1];
                tmpSen.Eng = fields[2].Substring(0, 1).ToUpper() + fields[2].Substring(1);
                AppData.SenList.Add(tmpSen);
            }
            catch (Exception e)
            {
                Global.Error("Senlist add id - " + AppData.SenList.Count + " error :" + e);
            }

        }

        // ----------------load word-------------------

        if (NeedDown == 1 || NeedDownWord == 1)
        {
            if (NeedDown == 1)
                ShowMsg("正在初始化单词数据");
            else
                ShowMsg("检查到新版词库文件，正在更新单词");
            Downloading = true;
            downloadOperation = new WWW(Global.DataServer + "w_word.dat");
            yield return downloadOperation;
            if (!String.IsNullOrEmpty(downloadOperation.error))// 错误
            {
                modalPanel.ChoiceOne("网络连接失败(id:1010C)，请检查网络再重新尝试", "确定", ModalQuitFunction);
                yield break;
            }
            File.WriteAllText(Application.persistentDataPath + "/w_word.dat", downloadOperation.text);
            strIpa = Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(downloadOperation.text)));
        }
        else
        {
            www = new WWW("file:///" + Application.persistentDataPath + "/w_word.dat");
            yield return www;
            strIpa = Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(www.text)));
        }
        strUnzipIpa = strIpa.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        // Word lines are id#word#explain#sentence text. "^^" in the explanation becomes a CRLF
        // line break, so "a^^b" shows as two lines. A bad line is logged with its full text and
        // skipped.
        foreach (string line in strUnzipIpa)
        {
            try {
                AppData.WordInfo tmpWord = new AppData.WordInfo();
                string[] fields = line.Split('#');
                tmpWord.WordId = Int32.Parse(fields[0]);
                tmpWord.Word = fields[1];
                tmpWord.Explain = fields[2].Replace("^^", "\r\n");
                tmpWord.SenText = fields[3];
                AppData.WordList.Add(tmpWord);
            }
            catch (Exception e)
            {
                Global.Error("Wordlist add id - " + AppData.WordList.Count + " context:" + line + " error :" + e);
            }
        }
        Global.Log("load word :" + AppData.WordList.Count);
        // Loading is done: progress display stops, the login controls come back with the welcome
        // sound, and focus goes to the name field for the new-user slot (also when no users are
        // remembered, as 0 equals Count) or to the password otherwise.
        Downloading = false;
        Global.Log("##End Load Ipa & Sen & Word: " + DateTime.Now.Ticks.ToString().Insert(11, "."));
        ShowButton();
        aWelcome.Play();

        if (currentUserId == TinyUserList.Count)
            iUserName.Select();
        else
            iPassword.Select();

        yield break;
    }

    /// <summary>
    /// Switches the screen to status mode: it hides the name, password and all login buttons and
    /// shows msg in tMsg. It does not touch the side panels. tmpMsg also drives the dot animation
    /// in FixedUpdate.
    /// </summary>
    void ShowMsg(String msg)
    {
        tmpMsg = msg;
        tUserName.gameObject.SetActive(false);
        bLogin.gameObject.SetActive(false);
        bReg.gameObject.SetActive(false);
        bForget.gameObject.SetActive(false);
        bQuit.gameObject.SetActive(false);
        bLeft.gameObject.SetActive(false);
        bRight.gameObject.SetActive(false);
        iUserName.gameObject.SetActive(false);
        iPassword.gameObject.SetActive(false);

        tMsg.text = tmpMsg;
        tMsg.gameObject.SetActive(true);
    }

    /// <summary>
    /// Restores the login controls for the current slot. A remembered user shows its name as text
    /// with both arrows; the new-user slot shows the name field; with no remembered users the
    /// arrows are hidden. The password is cleared and login stays disabled until Update sees input.
    /// </summary>
    void ShowButton()
    {
        if (TinyUserList.Count == 0)
        {
            bLeft.gameObject.SetActive(false);
            bRight.gameObject.SetActive(false);
            tUserName.gameObject.SetActive(false);
            iUserName.gameObject.SetActive(true);
        }
        else if (currentUserId == 0)
        {
            Global.User.UserName = TinyUserList[currentUserId].UserName;
            tUserName.text = TinyUserList[currentUserId].UserName;
            bRight.gameObject.SetActive(true);
            bLeft.gameObject.SetActive(true);
            tUserName.gameObject.SetActive(true);
            iUserName.gameObject.SetActive(false);
        }
        else if (currentUserId == TinyUserList.Count)
        {
            bRight.gameObject.SetActive(true);
            bLeft.gameObject.SetActive(true);
            tUserName.gameObject.SetActive(false);
            iUserName.gameObject.SetActive(true);
        }
        else
        {
            Global.User.UserName = TinyUserList[currentUserId].UserName;
            tUserName.text = TinyUserList[currentUserId].UserName;
            bRight.gameObject.SetActive(true);
            bLeft.gameObject.SetActive(true);
            tUserName.gameObject.SetActive(true);
            iUserName.gameObject.SetActive(false);
        }

        iPassword.text = "";
        bLogin.gameObject.SetActive(true);
        bLogin.interactable = false;
        bReg.gameObject.SetActive(true);
        bForget.gameObject.SetActive(true);
        bQuit.gameObject.SetActive(true);
        iPassword.gameObject.SetActive(true);
        tMsg.gameObject.SetActive(false);
    }

    /// <summary>
    /// Per frame: Escape quits, iLight takes the alpha computed in FixedUpdate, and keys decide
    /// login readiness. The panels do not block these key checks.
    /// </summary>
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            Global.Log("Press Esc");
            OnQuitClick();
        }
        iLight.color = new Color(iLight.color.r, iLight.color.g, iLight.color.b, lightAlpha);

        // Readiness is re-evaluated only on frames where a key goes down. The new-user slot needs
        // both fields non-blank and copies the typed name into Global.User.UserName; a remembered
        // slot only needs a password.
        if (Input.anyKeyDown)
        {
            if (currentUserId == TinyUserList.Count)
            {
                if (iPassword.text.Trim() != "" && iUserName.text.Trim() != "")
                {
                    Global.User.UserName = iUserName.text;
                    bLogin.interactable = true;
                }
                else
                    bLogin.interactable = false;
            }
            else
            {
                if (iPassword.text.Trim() != "")
                    bLogin.interactable = true;
                else
                    bLogin.interactable = false;
            }
        }

        // Return starts a login under the same conditions as the button check, copying the typed
        // name first for the new-user slot.
        if (Input.GetKeyDown(KeyCode.Return))
        {
            if (currentUserId == TinyUserList.Count)
            {
                if (iPassword.text.Trim() != "" && iUserName.text.Trim() != "")
                {
                    Global.User.UserName = iUserName.text;
                    OnLoginClick();
                }
            }
            else
            {
                if (iPassword.text.Trim() != "")
                    OnLoginClick();
            }
        }

        // Tab switches focus between name and password in the new-user slot; for a remembered user
        // only the password field is used.
        if (Input.GetKeyDown(KeyCode.Tab))
        {
            if (currentUserId == TinyUserList.Count)
            {
                if (iUserName.isFocused)
                    iPassword.Select();
                else
                    iUserName.Select();
            }
            else
                iPassword.Select();
        }
    }

    /// <summary>
    /// The arrows cycle through Count + 1 slots in a ring. With two remembered users the slots are
    /// 0, 1 and 2 (new); Left from 0 goes to 2.
    /// </summary>
    void OnLeftClick()
    {
        if (currentUserId == 0)
            currentUserId = TinyUserList.Count;
        else
            currentUserId--;
        ShowButton();
    }

    /// <summary>
    /// Right from the new-user slot wraps back to 0.
    /// </summary>
    void OnRightClick()
    {
        if (currentUserId == TinyUserList.Count)
            currentUserId = 0;
        else
            currentUserId++;
        ShowButton();
    }

    /// <summary>
    /// Opens the registration panel with every field blank and the code button enabled.
    /// </summary>
    void OnRegClick()
    {
        Global.Log("OnRegClick");
        iRegName.text = "";
        iRegPhone.text = "";
        iRegVcode.text = "";
        iRegPwd.text = "";
        iRegPwd2.text = "";
        bRegVcode.interactable = true;
        pReg.SetActive(true);
    }
    /// <summary>
    /// Before a code is requested, the name must start with a lowercase letter followed by at least
    /// 7 lowercase letters, digits or underscores (8 characters minimum), so "abc_1234" passes and
    /// "Abc12345" fails. The phone must be exactly 11 digits.
    /// </summary>
    void OnRegVcodeClick()
    {
        if (iRegName.text.Trim() == "")
        {
            modalPanel.ChoiceOne("请输入你要注册的用户名", "确定", ModalClose);
            return;
        }
        Regex nameRule = new Regex("^[a-z][a-z0-9_]{7,}$");
        if (!nameRule.IsMatch(iRegName.text.Trim()))
        {
            modalPanel.ChoiceOne("新用户名最小8位，以小写字母开头，只能包含小写字母、数字和下划线", "确定", ModalClose);
            return;
        }

        if (!new Regex("^[0-9]{11}$").IsMatch(iRegPhone.text.Trim()))
        {
            modalPanel.ChoiceOne("请输入正确的手机号", "确定", ModalClose);
            return;
        }

        StartCoroutine(RegVcode());
    }

    /// <summary>
    /// The code is sent for TmpUserName from the last ConnectCheck, so there is no input to check.
    /// </summary>
    void OnChangeVcodeClick()
    {
        StartCoroutine(ChangeVcode());
    }

    /// <summary>
    /// Checks, in order: a new password is present, the code is exactly six digits, both entries
    /// match, and the rule holds. The rule needs at least 8 characters drawn only from letters and
    /// digits, with at least one uppercase letter, one lowercase letter and one digit. "Abcdefg1"
    /// passes; "abcdefg1" and "Abcdef1!" fail.
    /// </summary>
    void OnChangeOkClick()
    {
        if (iChangeNewPwd.text.Trim() == "")
        {
            modalPanel.ChoiceOne("请输入新密码！", "确定", ModalClose);
            return;
        }
        if(!new Regex("^[0-9]{6}$").IsMatch(iChangeVcode.text.Trim())){
            modalPanel.ChoiceOne("请输入验证码！", "确定", ModalClose);
            return;
        }
        if (iChangeNewPwd.text.Trim() != iChangeNewPwd2.text.Trim())
        {
            modalPanel.ChoiceOne("两次密码输入请保持一致！", "确定", ModalClose);
            return;
        }
        Regex pwdRule = new Regex(@"^(?=.*[A-Z])(?=.*[a-z])(?=.*\d)[A-Za-z\d]{8,}$");
        if (!pwdRule.IsMatch(iChangeNewPwd.text.Trim()))
        {
            modalPanel.ChoiceOne("密码最小8位，需同时包含大小写字母和数字，不能包含其他字符", "确定", ModalClose);
            return;
        }
        StartCoroutine(ChangePwd());
    }

    /// <summary>
    /// Posts the same reset action as RestPwd, but for TmpUserName. On success the name field is
    /// cleared, the login controls that ShowMsg hid during login return, and the panel closes, so
    /// the user signs in again with the new password.
    /// </summary>
    IEnumerator ChangePwd()
    {
        string url = Global.Server + "userinfo.php";

        string username = UnityWebRequest.EscapeURL(TmpUserName);
        string pwd = iChangeNewPwd.text.Trim();
        string vcode = iChangeVcode.text.Trim();

        JSONStr changePar = new JSONStr();
        changePar.Add("act", "reset");
        changePar.Add("username", username);
        changePar.Add("pwd", pwd);
        changePar.Add("vcode", vcode);
        Global.Log("RestPwd reset:" + url);

        WWW www = AppData.POST(url, changePar);
        // 等待，Unity会先执行下面的语句再回来
        yield return www;
        if (!String.IsNullOrEmpty(www.error))// 错误
        {
            Global.Log(www.error);
            modalPanel.ChoiceOne("网络连接失败(id:1070A)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }

        // 下载成功
        Global.Log("RestPwd reset return - " + www.text);
        if (www.text.Trim() == "" || www.text == null)
        {
            modalPanel.ChoiceOne("网络连接失败(id:1070B)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }
        JSONNode aNode = JSON.Parse(www.text.Trim());
        int error = aNode["error"].AsInt;
        if (error != 0)
        {
            modalPanel.ChoiceOne(aNode["info"].Value, "确定", ModalClose);
            yield break;
        }
        iUserName.text = "";
        ShowButton();
        pChange.SetActive(false);
        modalPanel.ChoiceOne("修改密码成功！", "确定", ModalClose);
        yield break;
    }

    /// <summary>
    /// Leaves the password-change panel without a request and brings back the controls that the
    /// interrupted login hid.
    /// </summary>
    void OnChangeCancelClick()
    {
        iUserName.text = "";
        ShowButton();
        pChange.SetActive(false);
    }

    /// <summary>
    /// Asks userreg.php for a code with act "forget", tagged with the platform plus "_change". Only
    /// send_ret 1 counts as sent; anything else is shown with its value. On success the button is
    /// locked until the countdown ends.
    /// </summary>
    IEnumerator ChangeVcode()
    {
        string url = Global.WebServer + "userreg.php";
        JSONStr usernamePar = new JSONStr();
        usernamePar.Add("act", "forget");
        usernamePar.Add("username", TmpUserName);
        usernamePar.Add("from", Global.Platform + "_change");
        Global.Log("SendVcode vcode:" + url);

        WWW www = AppData.POST(url, usernamePar);
        // 等待，Unity会先执行下面的语句再回来
        yield return www;
        if (!String.IsNullOrEmpty(www.error))// 错误
        {
            Global.Log(www.error);
            modalPanel.ChoiceOne("网络连接失败(id:1080A)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }

        // 下载成功
        Global.Log("SendVcode vcode return - " + www.text);
        if (www.text.Trim() == "" || www.text == null)
        {
            modalPanel.ChoiceOne("网络连接失败(id:1080B)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }
        JSONNode aNode = JSON.Parse(www.text.Trim());
        int error = aNode["error"].AsInt;
        if (error != 0)
        {
            modalPanel.ChoiceOne(aNode["info"].Value, "确定", ModalClose);
            yield break;
        }
        int send_ret = aNode["send_ret"].AsInt;
        if (send_ret != 1)
        {
            modalPanel.ChoiceOne("验证码发送失败(id:10801 - " + send_ret + ")，请重新尝试", "确定", ModalClose);
            yield break;
        }
        bChangeVcode.interactable = false;
        StartCoroutine(bChangeVcodeCount());
        modalPanel.ChoiceOne("验证码发送成功！", "确定", ModalClose);
        yield break;
    }

    /// <summary>
    /// The label counts from 60 down to 0, one second per step (61 seconds in all), and then the
    /// label and the button are restored.
    /// </summary>
    IEnumerator bChangeVcodeCount()
    {
        Text tCount = bChangeVcode.GetComponentInChildren<Text>();
        for (int i = 60; i >= 0; i--)
        {
            tCount.text = i.ToString();
            yield return new WaitForSeconds(1);
        }
        tCount.text = "获取验证码";
        bChangeVcode.interactable = true;
    }

    /// <summary>
    /// Two requests in a row. The first asks whether the name is taken: is_register 1 stops with a
    /// message. Only after that is a code sent to the phone, tagged with the platform plus "_reg".
    /// Each step stops at its first network, empty-reply or server error.
    /// </summary>
    IEnumerator RegVcode()
    {
        string url = Global.WebServer + "userreg.php";
        string username = UnityWebRequest.EscapeURL(iRegName.text.Trim());
        JSONStr usernamePar = new JSONStr();
        usernamePar.Add("act", "check");
        usernamePar.Add("username", username);

        Global.Log("RegVcode check:" + url + "?" + usernamePar.ToUrlPar());

        WWW www = AppData.POST(url, usernamePar);
        // 等待，Unity会先执行下面的语句再回来
        yield return www;
        if (!String.IsNullOrEmpty(www.error))// 错误
        {
            Global.Log(www.error);
            modalPanel.ChoiceOne("网络连接失败(id:1040A)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }

        // 下载成功
        Global.Log("RegVcode check return - " + www.text);
        if (www.text.Trim() == "" || www.text == null)
        {
            modalPanel.ChoiceOne("网络连接失败(id:1040B)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }
        JSONNode aNode = JSON.Parse(www.text.Trim());
        int error = aNode["error"].AsInt;
        if (error != 0)
        {
            modalPanel.ChoiceOne(aNode["info"].Value, "确定", ModalClose);
            yield break;
        }
        int is_register = aNode["is_register"].AsInt;
        if (is_register == 1)
        {
            modalPanel.ChoiceOne("用户名已存在，换个用户名吧！", "确定", ModalClose);
            yield break;
        }
        string phone = iRegPhone.text.Trim();
        url = Global.WebServer + "userreg.php";
        usernamePar = new JSONStr();
        usernamePar.Add("act", "send");
        usernamePar.Add("username", username);
        usernamePar.Add("phone", phone);
        usernamePar.Add("from", Global.Platform + "_reg");
        Global.Log("RegVcode send:" + url);

        www = AppData.POST(url, usernamePar);
        // 等待，Unity会先执行下面的语句再回来
        yield return www;
        if (!String.IsNullOrEmpty(www.error))// 错误
        {
            Global.Log(www.error);
            modalPanel.ChoiceOne("网络连接失败(id:1050A)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }

        // 下载成功
        Global.Log("RegVcode send return - " + www.text);
        if (www.text.Trim() == "" || www.text == null)
        {
            modalPanel.ChoiceOne("网络连接失败(id:1050B)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }


        aNode = JSON.Parse(www.text.Trim());
        error = aNode["error"].AsInt;
        if (error != 0)
        {
            modalPanel.ChoiceOne(aNode["info"].Value, "确定", ModalClose);
            yield break;
        }
        int send_ret = aNode["send_ret"].AsInt;
        if (send_ret == 1)
        {
            // The button stays disabled whether or not this branch ran, and the countdown started
            // below rewrites its label on its first step.
            bRegVcode.GetComponentInChildren<Text>().text = "发送成功";
            bRegVcode.interactable = false;
        }
        else
        {
            modalPanel.ChoiceOne("验证码发送失败(id:10501 - " + send_ret + ")，请重新尝试", "确定", ModalClose);
            yield break;
        }

        bRegVcode.interactable = false;
        StartCoroutine(bRegVcodeCount());
        modalPanel.ChoiceOne("验证码发送成功", "确定", ModalClose);
        yield break;
    }

    IEnumerator bRegVcodeCount()
    {
        Text tCount = bRegVcode.GetComponentInChildren<Text>();
        for (int i = 60; i >= 0; i--)
        {
            tCount.text = i.ToString();
            yield return new WaitForSeconds(1);
        }
        tCount.text = "获取验证码";
        bRegVcode.interactable = true;
    }

    /// <summary>
    /// Re-checks all registration fields in order: name present and valid, phone present and 11
    /// digits, code present, password present and meeting the rule used in OnChangeOkClick, then
    /// both passwords equal. The code's format is not checked here; the server judges it.
    /// </summary>
    void OnRegOkClick()
    {
        Regex nameRule = new Regex("^[a-z][a-z0-9_]{7,}$");
        if (iRegName.text.Trim() == "")
        {
            modalPanel.ChoiceOne("请输入您的用户名", "确定", ModalClose);
            return;
        }
        if (!nameRule.IsMatch(iRegName.text.Trim()))
        {
            modalPanel.ChoiceOne("新用户名最小8位，以小写字母开头，只能包含小写字母、数字和下划线", "确定", ModalClose);
            return;
        }
        if (iRegPhone.text.Trim() == "")
        {
            modalPanel.ChoiceOne("请输入您的手机号", "确定", ModalClose);
            return;
        }
        if (!new Regex("^[0-9]{11}$").IsMatch(iRegPhone.text.Trim()))
        {
            modalPanel.ChoiceOne("请输入正确的手机号", "确定", ModalClose);
            return;
        }
        if (iRegVcode.text.Trim() == "")
        {
            modalPanel.ChoiceOne("请输入验证码", "确定", ModalClose);
            return;
        }
        if (iRegPwd.text.Trim() == "")
        {
            modalPanel.ChoiceOne("请输入密码", "确定", ModalClose);
            return;
        }
        Regex pwdRule = new Regex(@"^(?=.*[A-Z])(?=.*[a-z])(?=.*\d)[A-Za-z\d]{8,}$");
        if (!pwdRule.IsMatch(iRegPwd.text.Trim()))
        {
            modalPanel.ChoiceOne("密码最小8位，需同时包含大小写字母和数字，不能包含其他字符", "确定", ModalClose);
            return;
        }
        if (iRegPwd.text.Trim() != iRegPwd2.text.Trim())
        {
            modalPanel.ChoiceOne("两次密码不一样", "确定", ModalClose);
            return;
        }
        StartCoroutine(UserRegister());
    }

    /// <summary>
    /// Registers the account with the URL-escaped name, the password as typed (trimmed), phone and
    /// code, tagged "soft". On success the panel closes; TinyUserList and PlayerPrefs are not
    /// changed, so the new account signs in through the new-user slot.
    /// </summary>
    IEnumerator UserRegister()
    {
        string url = Global.WebServer + "userreg.php";
        string username = UnityWebRequest.EscapeURL(iRegName.text.Trim());
        string pwd = iRegPwd.text.Trim();
        string phone = iRegPhone.text.Trim();
        string vcode = iRegVcode.text.Trim();

        JSONStr registerPar = new JSONStr();
        registerPar.Add("act", "reg");
        registerPar.Add("username", username);
        registerPar.Add("pwd", pwd);
        registerPar.Add("phone", phone);
        registerPar.Add("vcode", vcode);
        registerPar.Add("from", "soft");
        Global.Log("UserRegister reg:" + url);

        WWW www = AppData.POST(url, registerPar);
        // 等待，Unity会先执行下面的语句再回来
        yield return www;
        if (!String.IsNullOrEmpty(www.error))// 错误
        {
            Global.Log(www.error);
            modalPanel.ChoiceOne("网络连接失败(id:1060A)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }

        // 下载成功
        Global.Log("UserRegister reg return - " + www.text);
        if (www.text.Trim() == "" || www.text == null)
        {
            modalPanel.ChoiceOne("网络连接失败(id:1060B)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }
        JSONNode aNode = JSON.Parse(www.text.Trim());
        int error = aNode["error"].AsInt;
        if (error == 0)
        {
            modalPanel.ChoiceOne("注册成功！请登录", "确定", ModalClose);
            pReg.SetActive(false);
        }
        else
        {
            modalPanel.ChoiceOne("注册失败(error id:" + error + ")，" + aNode["info"].Value, "确定", ModalClose);
        }
        yield break;
    }

    void OnRegBackClick()
    {
        pReg.SetActive(false);
    }

    /// <summary>
    /// Opens the forgotten-password panel with blank fields and the code button enabled.
    /// </summary>
    void OnForgetClick()
    {
        Global.Log("OnForgetClick");
        iForgetName.text = "";
        iForgetReg.text = "";
        iForgetPwd.text = "";
        iForgetPwd2.text = "";
        bForgetReg.interactable = true;
        pForget.SetActive(true);
    }

    /// <summary>
    /// The checks run in order: password present, code present, name present, both entries equal,
    /// and the rule from OnChangeOkClick.
    /// </summary>
    void OnForgetOkClick()
    {
        if (iForgetPwd.text.Trim() == "")
        {
            modalPanel.ChoiceOne("请输入新密码！", "确定", ModalClose);
            return;
        }
        if (iForgetReg.text.Trim() == "")
        {
            modalPanel.ChoiceOne("请输入验证码！", "确定", ModalClose);
            return;
        }
        if (iForgetName.text.Trim() == "")
        {
            modalPanel.ChoiceOne("请输入要修改密码的用户名！", "确定", ModalClose);
            return;
        }


        if (iForgetPwd.text.Trim() != iForgetPwd2.text.Trim())
        {
            modalPanel.ChoiceOne("两次密码输入请保持一致！", "确定", ModalClose);
            return;
        }

        Regex pwdRule = new Regex(@"^(?=.*[A-Z])(?=.*[a-z])(?=.*\d)[A-Za-z\d]{8,}$");
        if (!pwdRule.IsMatch(iForgetPwd.text.Trim()))
        {
            modalPanel.ChoiceOne("密码最小8位，需同时包含大小写字母和数字，不能包含其他字符", "确定", ModalClose);
            return;
        }
        StartCoroutine(RestPwd());
    }

    /// <summary>
    /// Posts act "reset" to userinfo.php on Global.Server with the typed name, new password and
    /// code. On success the panel closes and the login screen is left as it was.
    /// </summary>
    IEnumerator RestPwd()
    {
        string url = Global.Server + "userinfo.php";

        string username = UnityWebRequest.EscapeURL(iForgetName.text.Trim());
        string pwd = iForgetPwd.text.Trim();
        string vcode = iForgetReg.text.Trim();

        JSONStr resetPar = new JSONStr();
        resetPar.Add("act", "reset");
        resetPar.Add("username", username);
        resetPar.Add("pwd", pwd);
        resetPar.Add("vcode", vcode);
        Global.Log("RestPwd reset:" + url);

        WWW www = AppData.POST(url, resetPar);
        // 等待，Unity会先执行下面的语句再回来
        yield return www;
        if (!String.IsNullOrEmpty(www.error))// 错误
        {
            Global.Log(www.error);
            modalPanel.ChoiceOne("网络连接失败(id:1070A)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }

        // 下载成功
        Global.Log("RestPwd reset return - " + www.text);
        if (www.text.Trim() == "" || www.text == null)
        {
            modalPanel.ChoiceOne("网络连接失败(id:1070B)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }
        JSONNode aNode = JSON.Parse(www.text.Trim());
        int error = aNode["error"].AsInt;
        if (error != 0)
        {
            modalPanel.ChoiceOne(aNode["info"].Value, "确定", ModalClose);
            yield break;
        }
        pForget.SetActive(false);
        modalPanel.ChoiceOne("重置密码成功！", "确定", ModalClose);
        yield break;
    }

    /// <summary>
    /// Closes the dialog only. Panel flows use it because they do not hide the login controls;
    /// login-path failures use ModalCloseFunction instead.
    /// </summary>
    void ModalClose()
    {
        modalPanel.ClosePanel();
    }

    /// <summary>
    /// The only check before the code is sent is that a name was typed.
    /// </summary>
    void OnForgetRegClick()
    {
        if (iForgetName.text.Trim() == "")
        {
            modalPanel.ChoiceOne("请输入您的用户名", "确定", ModalClose);
            return;
        }
        StartCoroutine(SendVcode());
    }

    /// <summary>
    /// Same request as ChangeVcode, but for the typed name and tagged with the platform plus
    /// "_forget"; only send_ret 1 starts the countdown.
    /// </summary>
    IEnumerator SendVcode()
    {
        string url = Global.WebServer + "userreg.php";
        string username = UnityWebRequest.EscapeURL(iForgetName.text.Trim());
        JSONStr usernamePar = new JSONStr();
        usernamePar.Add("act", "forget");
        usernamePar.Add("username", username);
        usernamePar.Add("from", Global.Platform + "_forget");
        Global.Log("SendVcode vcode:" + url);

        WWW www = AppData.POST(url, usernamePar);
        // 等待，Unity会先执行下面的语句再回来
        yield return www;
        if (!String.IsNullOrEmpty(www.error))// 错误
        {
            Global.Log(www.error);
            modalPanel.ChoiceOne("网络连接失败(id:1080A)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }

        // 下载成功
        Global.Log("SendVcode vcode return - " + www.text);
        if (www.text.Trim() == "" || www.text == null)
        {
            modalPanel.ChoiceOne("网络连接失败(id:1080B)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }
        JSONNode aNode = JSON.Parse(www.text.Trim());
        int error = aNode["error"].AsInt;
        if (error != 0)
        {
            modalPanel.ChoiceOne(aNode["info"].Value, "确定", ModalClose);
            yield break;
        }
        int send_ret = aNode["send_ret"].AsInt;
        if (send_ret != 1)
        {
            modalPanel.ChoiceOne("验证码发送失败(id:10801 - " + send_ret + ")，请重新尝试", "确定", ModalClose);
            yield break;
        }

        bForgetReg.interactable = false;
        StartCoroutine(bForgetRegCount());
        modalPanel.ChoiceOne("验证码发送成功！", "确定", ModalClose);

        yield break;
    }

    /// <summary>
    /// The same 61-second countdown as bChangeVcodeCount, on the forgotten-password code button.
    /// </summary>
    IEnumerator bForgetRegCount()
    {
        Text tCount = bForgetReg.GetComponentInChildren<Text>();
        for (int i = 60; i >= 0; i--)
        {
            tCount.text = i.ToString();
            yield return new WaitForSeconds(1);
        }
        tCount.text = "获取验证码";
        bForgetReg.interactable = true;
    }

    void OnForgetBackClick()
    {
        pForget.SetActive(false);
    }

    void OnTermClick()
    {
        pTerm.SetActive(true);
    }

    void OnTermOkClick()
    {
        pTerm.SetActive(false);
    }

    void OnTestClick()
    {

    }

    /// <summary>
    /// Sends the typed code with the id, name and phone held in Global.User, which ConnectCheck and
    /// ConnectLogin filled. On success the panel closes, and pressing OK on the dialog goes through
    /// ModalActiveOk into the next scene.
    /// </summary>
    IEnumerator UserActive()
    {
        string url = Global.WebServer + "userreg.php";
        string vcode = iCode.text.Trim();

        JSONStr registerPar = new JSONStr();
        registerPar.Add("act", "active");
        registerPar.Add("id", Global.User.UserId.ToString());
        registerPar.Add("username", Global.User.UserName);
        registerPar.Add("phone", Global.User.Phone);
        registerPar.Add("vcode", vcode);
        Global.Log("UserActive:" + url);

        WWW www = AppData.POST(url, registerPar);
        // 等待，Unity会先执行下面的语句再回来
        yield return www;
        if (!String.IsNullOrEmpty(www.error))// 错误
        {
            Global.Log(www.error);
            modalPanel.ChoiceOne("网络连接失败(id:1090A)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }

        // 下载成功
        Global.Log("UserActive return - " + www.text);
        if (www.text.Trim() == "" || www.text == null)
        {
            modalPanel.ChoiceOne("网络连接失败(id:1090B)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }
        JSONNode aNode = JSON.Parse(www.text.Trim());
        int error = aNode["error"].AsInt;
        if (error != 0)
        {
            modalPanel.ChoiceOne("激活失败(error id:" + error + "," + aNode["info"].Value + ")请重新尝试", "确定", ModalClose);
            yield break;
        }
        pActive.SetActive(false);
        modalPanel.ChoiceOne("激活成功!", "确定", ModalActiveOk);
        yield break;
    }

    /// <summary>
    /// Closes the success dialog, then picks the next scene the same way ConnectLogin does.
    /// </summary>
    void ModalActiveOk()
    {
        modalPanel.ClosePanel();
        StartCoroutine(ConnectEnterMain());
    }

    void OnActiveOkClick()
    {
        StartCoroutine(UserActive());
    }

    /// <summary>
    /// Skips activation and enters the app without sending the code.
    /// </summary>
    void OnActiveNextClick()
    {
        pActive.SetActive(false);
        StartCoroutine(ConnectEnterMain());
    }

    void OnActiveSendClick()
    {
        StartCoroutine(ActiveSendVcode());
    }

    /// <summary>
    /// Asks for an activation code by phone number alone (act "getvcode", tagged with the platform
    /// plus "_active"). Only send_ret 1 counts as sent; the resend button is then locked by its own
    /// countdown.
    /// </summary>
    IEnumerator ActiveSendVcode()
    {
        JSONStr vcodePar = new JSONStr();

        string url = Global.WebServer + "userreg.php";
        vcodePar = new JSONStr();
        vcodePar.Add("act", "getvcode");
        vcodePar.Add("phone", Global.User.Phone);
        vcodePar.Add("from", Global.Platform + "_active");
        Global.Log("RegVcode send:" + url);

        WWW www = AppData.POST(url, vcodePar);
        // 等待，Unity会先执行下面的语句再回来
        yield return www;
        if (!String.IsNullOrEmpty(www.error))// 错误
        {
            Global.Log(www.error);
            modalPanel.ChoiceOne("网络连接失败(id:1100A)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }

        // 下载成功
        Global.Log("RegVcode send return - " + www.text);
        if (www.text.Trim() == "" || www.text == null)
        {
            modalPanel.ChoiceOne("网络连接失败(id:1100B)，请检查网络再重新尝试", "确定", ModalClose);
            yield break;
        }
        JSONNode aNode = JSON.Parse(www.text.Trim());
        int error = aNode["error"].AsInt;
        if (error != 0)
        {
            modalPanel.ChoiceOne("发送验证码出错(error id:" + error + ", " + aNode["info"].Value + ")，请重新尝试", "确定", ModalClose);
            yield break;
        }
        int send_ret = aNode["send_ret"].AsInt;
        if (send_ret != 1)
        {
            modalPanel.ChoiceOne("验证码发送失败(id:11001 - " + send_ret + ")，请重新尝试", "确定", ModalClose);
            yield break;
        }

        modalPanel.ChoiceOne("验证码发送成功", "确定", ModalClose);

        bActiveSend.interactable = false;
        StartCoroutine(bActiveSendCount());
    }

    /// <summary>
    /// Same 61-second countdown, but ending with the resend label on the activation button.
    /// </summary>
    IEnumerator bActiveSendCount()
    {
        Text tCount = bActiveSend.GetComponentInChildren<Text>();
        for (int i = 60; i >= 0; i--)
        {
            tCount.text = i.ToString();
            yield return new WaitForSeconds(1);
        }
        tCount.text = "重新获取验证码";
        bActiveSend.interactable = true;
    }

    /// <summary>
    /// Login always starts with ConnectCheck, which fills the id, salt and password hash that
    /// ConnectLogin needs and then starts it.
    /// </summary>
    void OnLoginClick()
    {
        StartCoroutine(ConnectCheck());
    }

    /// <summary>
    /// Second login step. It sends the id and salted hash from ConnectCheck, copies the reply into
    /// Global.User, loads book and lesson data, rebuilds the lesson box state from lesson_list,
    /// saves the user, and then opens activation or the next scene.
    /// </summary>
    IEnumerator ConnectLogin()
    {
        ShowMsg("正在读取用户设置");

        string url = Global.Server + "userinfo.php";

        JSONStr loginPar = new JSONStr();
        loginPar.Add("act", "login");
        loginPar.Add("id", Global.User.UserId.ToString());
        loginPar.Add("pwd", Global.User.PassWord);
        loginPar.Add("major_ver", Global.MajorVer.ToString());
        loginPar.Add("minor_ver", Global.MinorVer.ToString());
        loginPar.Add("revision_ver", Global.RevisionVer.ToString());
        loginPar.Add("client_type", Global.ClinetType.ToString());
        // The device identifier is sent only as an MD5 digest.
        loginPar.Add("device", Global.Md5(SystemInfo.deviceUniqueIdentifier));

        // pwd_norm tells the server whether the typed password meets the registration rule: "1" if
        // it does, "0" if not.
        Regex pwdRule = new Regex(@"^(?=.*[A-Z])(?=.*[a-z])(?=.*\d)[A-Za-z\d]{8,}$");
        if (!pwdRule.IsMatch(iPassword.text.Trim()))
            loginPar.Add("pwd_norm", "0");
        else
            loginPar.Add("pwd_norm", "1");
        Global.Log("User Login:" + url);

        WWW www = AppData.POST(url, loginPar);
        yield return www;
        // A transport failure here offers only quitting, while an empty reply or a server error
        // closes the dialog and restores the login controls.
        if (!String.IsNullOrEmpty(www.error))
        {
            Global.Log(www.error);
            modalPanel.ChoiceOne("网络连接失败(id:1030A)，请检查网络再重新尝试", "确定", ModalQuitFunction);
            yield break;
        }

        Global.Log("User Login return - " + www.text);
        if (www.text.Trim() == "" || www.text == null)
        {
            modalPanel.ChoiceOne("网络连接失败(id:1030B)，请检查网络再重新尝试", "确定", ModalCloseFunction);
            yield break;
        }
        JSONNode LoginJson = JSON.Parse(www.text.Trim());
        int error = LoginJson["error"].AsInt;
        // error -44 opens the password-change panel instead of finishing the login. The phone is
        // masked to its first 3 and last 4 of 11 characters, so "12345678901" shows as
        // "123****8901"; a phone shorter than 11 characters makes Substring throw. The login
        // controls stay hidden until that panel's OK or Cancel calls ShowButton.
        if (error == -44)
        {
            tChangeName.text = "尊敬的用户 " + TmpUserName + " ，点击获取验证码按钮，我们将向您\r\n注册时使用的手机号" + TmpPhone.Substring(0, 3) + "****" + TmpPhone.Substring(7, 4) + "发送验证码以修改密码。";
            pChange.SetActive(true);
            yield break;
        }
        else if (error != 0)
        {
            modalPanel.ChoiceOne(LoginJson["info"].Value, "确定", ModalCloseFunction);
            yield break;
        }

        Global.User.NickName = LoginJson["nickname"].Value;
        // DateTime.Parse throws on a date it cannot read, which would end the login here with the
        // status text still showing.
        Global.User.Birthday = DateTime.Parse(LoginJson["birthday"].Value);
        Global.User.Company = LoginJson["company"].Value;
        Global.User.Intro = LoginJson["intro"].Value;
        Global.User.FirstLogin = DateTime.Parse(LoginJson["first_login"].Value);
        Global.User.MemoryTestTime = DateTime.Parse(LoginJson["memory_test_time"].Value);
        Global.User.AvatarStatus = LoginJson["avatarstatus"].AsInt;
        Global.User.Sex = LoginJson["sex"].AsInt;
        Global.User.UserGroup = LoginJson["user_group"].AsInt;
        Global.User.MemoryEngine = LoginJson["memory_engine"].AsInt;
        // Integer ceiling of MemoryEngine / 5 for non-negative values: 0 gives 0, 1 to 5 give 1, 6
        // gives 2 ((6 + 4) / 5 = 2).
        Global.User.TrueMemoryEngine = (int)Math.Floor((Global.User.MemoryEngine + 4) / 5f);
        Global.User.LogLevel = LoginJson["user_log_level"].AsInt;
        Global.User.ClassId = LoginJson["class_id"].AsInt;
        Global.User.SchoolId = LoginJson["school_id"].AsInt;
        Global.User.ContinuousLoginDays = LoginJson["continuous_logindays"].AsInt;
        Global.User.LoginPoint = LoginJson["login_point"].AsInt;
        Global.User.Phone = LoginJson["phone"].Value;
        Global.User.Remark = LoginJson["remark"].Value;
        // Stamp is sixteen characters starting at index 16 of MD5(MD5(id) + salt), built with
        // Global.Md5.
        Global.User.Stamp = Global.Md5(Global.Md5(Global.User.UserId.ToString()) + Global.User.DiscuzSalt).Substring(16, 16);

        // Every id in book_list is added to the permission list, and id / 10000 picks a family
        // flag: 40012 / 10000 = 4 sets EnableCet4. Quotients with no case, such as 3 for 30001,
        // set no flag. These lists and flags are appended to, not cleared here.
        if (LoginJson["book_list"].Count == 0)
            Global.User.BuySomething = false;
        else
        {
            Global.User.BuySomething = true;
            for (int i = 0; i < LoginJson["book_list"].Count; i++)
            {
                Global.User.BookPermissionList.Add(LoginJson["book_list"][i].AsInt);
                switch (LoginJson["book_list"][i].AsInt/10000)
                {
                    case 1:
                        Global.User.EnableJunior = 1;
                        break;
                    case 2:
                        Global.User.EnableSenior = 1;
                        break;
                    case 4:
                        Global.User.EnableCet4 = 1;
                        break;
                    case 5:
                        Global.User.EnablePrimary = 1;
                        break;
                    case 6:
                        Global.User.EnableCet6 = 1;
                        break;
                    case 7:
                        Global.User.EnablePost = 1;
                        break;
                    case 8:
                        Global.User.EnableIelts = 1;
                        break;
                    case 9:
                        Global.User.EnableToefl = 1;
                        break;
                }
            }
        }
        // RemainDay counts whole days from the server date's midnight to the expiry, plus one,
        // with the cast truncating. Example: expiry two days after today at 00:00 gives span 2.0
        // and 3 days left; an expiry of today gives 1. MemoryerNow is still the version.php time
        // at this point.
        if (LoginJson["per_list"].Count != 0)
            for (int i = 0; i < LoginJson["per_list"].Count; i++)
            {
                Global.BookPer tmpBP = new Global.BookPer();
                tmpBP.BookId = LoginJson["per_list"][i]["book"].AsInt;
                tmpBP.ExpireDate = DateTime.Parse(LoginJson["per_list"][i]["date"]);
                TimeSpan span = tmpBP.ExpireDate - AppData.MemoryerNow.Date;
                tmpBP.RemainDay = (int)span.TotalDays + 1;
                Debug.Log("===========##### MemoryerNow " + AppData.MemoryerNow + " - " + AppData.MemoryerNow.Date);
                Debug.Log("===========##### remain days " + tmpBP.BookId + " - " + tmpBP.ExpireDate + " - " + tmpBP.RemainDay + " day left!");
                Global.User.BookPerList.Add(tmpBP);
            }

        Global.CreateVoiceList();

        Global.User.EnableSound = LoginJson["is_enable_sound"].AsInt;
        Global.User.EnableAssistant = LoginJson["is_enable_assistant"].AsInt;
        Global.User.EnableAnima = LoginJson["is_enable_anima"].AsInt;
        Global.User.EnableMem = LoginJson["is_enable_mem"].AsInt;
        Global.User.EnableVoiceSlow = LoginJson["is_voice_slow"].AsInt;

        // A book id of 0 falls back to 30001 with lexicon 3. Otherwise the lexicon is the id /
        // 10000, so 20105 gives 2; ids below 10000 would give lexicon 0 and are logged and
        // replaced by the fallback.
        Global.User.CurrentBookId = LoginJson["book_id"].AsInt;
        if (Global.User.CurrentBookId == 0)
        {
            Global.User.CurrentBookId = 30001;
            Global.User.CurrentLexiconId = 3;
        }
        else
        {
            Global.User.CurrentLexiconId = Global.User.CurrentBookId / 10000;
            if (Global.User.CurrentBookId<10000)
            {
                Global.Warn("currentBookId" + Global.User.CurrentBookId);
                Global.User.CurrentBookId = 30001;
                Global.User.CurrentLexiconId = 3;
            }
        }

        Global.User.Ipa = LoginJson["ipa"].AsInt;
        Global.User.VoiceEngine = Sound.LoadCorrectVoice(LoginJson["voice"].Value);
        Global.User.Assistant = LoginJson["assistant"].Value;
        // A blank assistant name falls back to ASSISTANT_WANZI.
        if(Global.User.Assistant.Trim() == "")
            Global.User.Assistant = Global.ASSISTANT_WANZI;
        // A book the user holds no permission for is replaced by the fallback too; this relies on
        // BookPermissionList being filled above.
        if (!Global.UserPermission(Global.User.CurrentBookId))
        {
            Global.User.CurrentBookId = 30001;
            Global.User.CurrentLexiconId = 3;
        }
        // An empty statistic object resets the day counters. Otherwise both today's and the
        // overall figures are copied, so statistic_total is read only when statistic has content.
        if (LoginJson["statistic"].Count == 0)
            Global.UserStatisticReset();
        else
        {
            Global.User.TodayConvertWord = LoginJson["statistic"]["convert_word"].AsInt;
            Global.User.TodayControlWord = LoginJson["statistic"]["control_word"].AsInt;
            Global.User.TodayLearnWord = LoginJson["statistic"]["learn_word"].AsInt;
            Global.User.TodayShowWord = LoginJson["statistic"]["show_word"].AsInt;
            Global.User.TodayWrongWord = LoginJson["statistic"]["wrong_word"].AsInt;
            Global.User.TodayCompleteWord = LoginJson["statistic"]["complete_word"].AsInt;
            Global.User.TodayStudySec = LoginJson["statistic"]["study_sec"].AsInt;
            Global.User.TodayValidSec = LoginJson["statistic"]["valid_sec"].AsInt;
            Global.User.TodayExamSec = LoginJson["statistic"]["exam_sec"].AsInt;
            Global.User.TodayWhiteValidSec = LoginJson["statistic"]["white_valid_sec"].AsInt;
            Global.User.TodayYellowValidSec = LoginJson["statistic"]["yellow_valid_sec"].AsInt;
            Global.User.TodayGreenValidSec = LoginJson["statistic"]["green_valid_sec"].AsInt;
            Global.User.TodayBlueValidSec = LoginJson["statistic"]["blue_valid_sec"].AsInt;
            Global.User.TodayClickTimes = LoginJson["statistic"]["click_times"].AsInt;
            Global.User.TodayRightClick = LoginJson["statistic"]["right_click"].AsInt;
            Global.User.TodayWrongClick = LoginJson["statistic"]["wrong_click"].AsInt;
            Global.User.TodayYesClick = LoginJson["statistic"]["yes_click"].AsInt;
            Global.User.TodayNoClick = LoginJson["statistic"]["no_click"].AsInt;
            Global.User.TodayPassClick = LoginJson["statistic"]["pass_click"].AsInt;
            Global.User.TodayCantSpellClick = LoginJson["statistic"]["cantspell_click"].AsInt;

            Global.User.TotalConvertWord = LoginJson["statistic_total"]["convert_word"].AsInt;
            Global.User.TotalLearnWord = LoginJson["statistic_total"]["learn_word"].AsInt;
            Global.User.TotalShowWord = LoginJson["statistic_total"]["show_word"].AsInt;
            Global.User.TotalWrongWord = LoginJson["statistic_total"]["wrong_word"].AsInt;
            Global.User.TotalCompleteWord = LoginJson["statistic_total"]["complete_word"].AsInt;
            Global.User.TotalValidSec = LoginJson["statistic_total"]["valid_sec"].AsInt;
            Global.User.TotalExamSec = LoginJson["statistic_total"]["exam_sec"].AsInt;
            Global.User.TotalStudySec = LoginJson["statistic_total"]["study_sec"].AsInt;

        }

        // Book and lesson data load after login. They use the same cache rule as CheckVersion, and
        // NeedDown from that pass still forces downloads. A download failure here offers only
        // quitting.
        ShowMsg("正在配置个性化多核记忆引擎IMME");
        string path;
        String[] strUnzip;
        Global.Log("##Start Load Book & Lesson: " + DateTime.Now.Ticks.ToString().Insert(11, "."));

        string Md5Value;
        path = Application.persistentDataPath + "/w_book.dat";
        if (File.Exists(path))
        {
            Md5Value = BuildFileMd5(path);

            if (Md5Book != Md5Value)
            {
                NeedDownBook = 1;

            }
        }
        else
        {
            NeedDownBook = 1;

        }
        String str = "";
        if (NeedDown == 1 || NeedDownBook == 1)
        {
            if (NeedDown == 1)
                ShowMsg("正在初始化课本数据");
            else
                ShowMsg("检查到新版词库文件，正在更新课本");
            Downloading = true;
            downloadOperation = new WWW(Global.DataServer + "w_book.dat");
            yield return downloadOperation;
            if (!String.IsNullOrEmpty(downloadOperation.error))// 错误
            {
                modalPanel.ChoiceOne("网络连接失败(id:1030C)，请检查网络再重新尝试", "确定", ModalQuitFunction);
                yield break;
            }
            File.WriteAllText(Application.persistentDataPath + "/w_book.dat", downloadOperation.text);
            str = Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(downloadOperation.text)));
        }
        else
        {
            www = new WWW("file:///" + Application.persistentDataPath + "/w_book.dat");
            yield return www;
            str = Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(www.text)));
        }
        // Book lines are id#name#intro#lexicon#version#type. Lexicon 3 books are always permitted;
        // any other book is checked with Global.UserPermission, which depends on the permissions
        // filled from book_list above.
        strUnzip = str.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string str1 in strUnzip)
        {
            AppData.BookInfo tmpBook = new AppData.BookInfo();
            string[] str2 = str1.Split('#');
            tmpBook.BookId = Int32.Parse(str2[0]);
            tmpBook.BookName = str2[1];
            tmpBook.BookIntro = str2[2];
            tmpBook.LexiconId = Int32.Parse(str2[3]);
            tmpBook.BookVerId = Int32.Parse(str2[4]);
            tmpBook.BookType = Int32.Parse(str2[5]);
            if (tmpBook.LexiconId == 3)
                tmpBook.UserPermission = true;
            else {
                tmpBook.UserPermission = Global.UserPermission(tmpBook.BookId);
            }
            AppData.BookList.Add(tmpBook);
        }
        Global.Log("load book : " + AppData.BookList.Count);



        ShowMsg("正在配置人工智能教师和助记法");
        path = Application.persistentDataPath + "/w_lesson.dat";
        if (File.Exists(path))
        {
            Md5Value = BuildFileMd5(path);

            if (Md5Lesson != Md5Value)
            {
                NeedDownLesson = 1;
            }
        }
        else
        {
            NeedDownLesson = 1;
        }
        str = "";
        if (NeedDown == 1 || NeedDownLesson == 1)
        {
            if (NeedDown == 1)
                ShowMsg("正在初始化助记法");
            else
                ShowMsg("检查到新版词库文件，正在更新助记法");
            Downloading = true;
            downloadOperation = new WWW(Global.DataServer + "w_lesson.dat");
            yield return downloadOperation;
            if (!String.IsNullOrEmpty(downloadOperation.error))// 错误
            {
                modalPanel.ChoiceOne("网络连接失败(id:1030C)，请检查网络再重新尝试", "确定", ModalQuitFunction);
                yield break;
            }
            File.WriteAllText(Application.persistentDataPath + "/w_lesson.dat", downloadOperation.text);
            str = Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(downloadOperation.text)));
        }
        else
        {
            www = new WWW("file:///" + Application.persistentDataPath + "/w_lesson.dat");
            yield return www;
            str = Encoding.UTF8.GetString(ZlibStream.UncompressBuffer(Convert.FromBase64String(www.text)));
        }
        // Lesson lines are id#book#position#number#name#word ids. BookType is read from the book
        // list, so books must be loaded before lessons.
        strUnzip = str.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in strUnzip)
        {
            AppData.LessonInfo tmpLesson = new AppData.LessonInfo();
            string[] fields = line.Split('#');
            tmpLesson.LessonId = Int32.Parse(fields[0]);
            tmpLesson.BookId = Int32.Parse(fields[1]);
            tmpLesson.BookPosition = fields[2];
            tmpLesson.LessonNumber = Int32.Parse(fields[3]);
            tmpLesson.LessonName = fields[4];
            tmpLesson.BookType = AppData.GetBookById(tmpLesson.BookId).BookType;
            // Word ids are read in order until the first entry that is not an integer. For
            // "5,9,12," the split gives "5","9","12","" and parsing stops at the empty piece after
            // three ids.
            string[] wordIds = fields[5].Split(',');
            int wordId = 0;
            int i = 0;
            while (int.TryParse(wordIds[i], out wordId))
            {
                i = i + 1;
                AppData.LessonInfo.TinyWordInfo tmpWord = new AppData.LessonInfo.TinyWordInfo();
                tmpWord.WordId = wordId;
                tmpLesson.WordList.Add(tmpWord);
            }
            AppData.LessonList.Add(tmpLesson);
        }
        Global.Log("load lesson : " + AppData.LessonList.Count);
        Downloading = false;
        Global.Log("##End Load Book & Lesson: " + DateTime.Now.Ticks.ToString().Insert(11, "."));
        // The login reply's server_time replaces the version.php time and is also kept as this
        // session's login time.
        AppData.MemoryerNow = DateTime.Parse(LoginJson["server_time"]);
        AppData.CurrentUserLoginTime = AppData.MemoryerNow;

        // Box state from any earlier pass is cleared before lesson_list is applied, and both
        // lesson pointers start empty.
        AppData.LessonInBox.Clear();
        Global.User.CurrentLesson = null;
        Global.User.RecordLesson = null;
        // lesson_list may hold several entries for one book and lesson, and only one is kept. A
        // new entry is dropped if the kept one has a higher study_loop, or else a higher box_id;
        // otherwise the kept one is replaced. Example: kept (loop 2, box 1), new (loop 2, box 4)
        // means the new one replaces it; kept (loop 1, box 3), new (loop 2, box 1) means the new
        // one is dropped.
        if (LoginJson["lesson_list"].Count != 0)
        {
            List<JSONNode> tmpLessonList = new List<JSONNode>();
            for (int i = 0; i < LoginJson["lesson_list"].Count; i++)
            {
                int ifPass = 0;
                foreach (JSONNode one in tmpLessonList)
                {
                    if (one["book_id"].AsInt == LoginJson["lesson_list"][i]["book_id"].AsInt &&
                        one["lesson_id"].AsInt == LoginJson["lesson_list"][i]["lesson_id"].AsInt)
                    {
                        if (one["study_loop"].AsInt > LoginJson["lesson_list"][i]["study_loop"].AsInt)
                        {
                            ifPass = 1;
                            break;
                        }
                        else if (one["box_id"].AsInt > LoginJson["lesson_list"][i]["box_id"].AsInt)
                        {
                            ifPass = 1;
                            break;
                        }
                        else
                        {
                            // The break right after Remove ends the foreach before its enumerator
                            // moves again, which List does not allow once the list has changed.
                            tmpLessonList.Remove(one);
                            break;
                        }
                    }
                }
                if (ifPass == 0)
                {
                    tmpLessonList.Add(LoginJson["lesson_list"][i]);
                    // A kept entry with lesson_id 0 and no matching lesson gets a new lesson for
                    // that book, named after the book. Its words come from word_status entries
                    // written as "id,right,wrong,mem" and separated by ';', so "7,3,1,2;" gives
                    // word 7 with 3 right, 1 wrong and mem 2. An entry that fails is logged and
                    // skipped.
                    if (LoginJson["lesson_list"][i]["lesson_id"].AsInt == 0 && AppData.GetLessonById(LoginJson["lesson_list"][i]["lesson_id"].AsInt, LoginJson["lesson_list"][i]["book_id"].AsInt) == null)
                    {
                        AppData.LessonInfo tmpLesson = new AppData.LessonInfo();
                        tmpLesson.BookId = LoginJson["lesson_list"][i]["book_id"].AsInt;
                        tmpLesson.LessonId = LoginJson["lesson_list"][i]["lesson_id"].AsInt;
                        tmpLesson.LessonName = AppData.GetBookById(LoginJson["lesson_list"][i]["book_id"].AsInt).BookName + "难点单词汇总";

                        if (LoginJson["lesson_list"][i]["word_status"].Value != "" && LoginJson["lesson_list"][i]["word_status"].Value != null)
                        {
                            foreach (string wordData in LoginJson["lesson_list"][i]["word_status"].Value.Split(';'))
                            {
                                if (wordData != "")
                                {
                                    try
                                    {
                                        string[] wordStatus = wordData.Split(',');
                                        int tmpWordId = Int32.Parse(wordStatus[0]);

                                        AppData.LessonInfo.TinyWordInfo tmpWord = new AppData.LessonInfo.TinyWordInfo();
                                        tmpWord.WordId = tmpWordId;
                                        tmpWord.RightTimes = Int32.Parse(wordStatus[1]);
                                        tmpWord.WrongTimes = Int32.Parse(wordStatus[2]);
                                        tmpWord.MemId = Int32.Parse(wordStatus[3]);
                                        AppData.GetWordById(tmpWord.WordId).UseMemId = tmpWord.MemId;
                                        tmpLesson.WordList.Add(tmpWord);
                                    }
                                    catch (Exception)
                                    {
                                        Global.Error("lesson id " + LoginJson["lesson_list"][i]["lesson_id"].AsInt + " book_id " + LoginJson["lesson_list"][i]["book_id"].AsInt + " box_id " + LoginJson["lesson_list"][i]["box_id"].AsInt + " word_status:" + LoginJson["lesson_list"][i]["word_status"].Value + "    GetError!!!!");
                                    }

                                }

                            }
                        }
                        // The new lesson goes into LessonList so the second pass below can find it
                        // with GetLessonById.
                        AppData.LessonList.Add(tmpLesson);
                    }
                }
            }

            // Second pass: each kept entry writes its box, study time, loop and timer into the
            // matching lesson from LessonList, then merges its word lists.
            foreach (JSONNode one in tmpLessonList)
            {
                AppData.LessonInfo tmpCurrentLesson = AppData.GetLessonById(one["lesson_id"].AsInt, one["book_id"].AsInt);

                tmpCurrentLesson.BoxId = one["box_id"].AsInt;
                tmpCurrentLesson.StudyTime = DateTime.Parse(one["study_time"].Value);
                tmpCurrentLesson.StudyLoop = one["study_loop"].AsInt;
                tmpCurrentLesson.LessonTimer = one["lesson_timer"].AsInt; 
                Global.Log("Load Lesson_inbox Book id: " + tmpCurrentLesson.BookId + " - Lesson id :" + tmpCurrentLesson.LessonId + " - studyloop : " + tmpCurrentLesson.StudyLoop + " - BoxId : " + tmpCurrentLesson.BoxId);
                // complete_word is skipped when it is "none", "all", empty or null. Otherwise
                // comma pieces that are empty, not numeric, or 0 are ignored (TryParse leaves 0 on
                // failure), and so are ids already present. "4,,x,4,9" adds 4 and 9.
                if (one["complete_word"].Value != "none" && one["complete_word"].Value != "" && one["complete_word"].Value != null && one["complete_word"].Value != "all")
                {
                    foreach (String tmpStr in one["complete_word"].Value.Split(','))
                    {
                        int tmpInt = 0;
                        if (tmpStr == "")
                            continue;
                        Int32.TryParse(tmpStr, out tmpInt);
                        if (tmpInt == 0)
                            continue;
                        bool same = false;
                        foreach (int tmpSame in tmpCurrentLesson.CompleteWordList)
                        {
                            if (tmpSame == tmpInt)
                            {
                                same = true;
                                break;
                            }
                        }
                        if (!same)
                            tmpCurrentLesson.CompleteWordList.Add(tmpInt);
                    }
                }
                // word_array fills DifficultVocabulary under the same rules: blanks, non-numbers,
                // zeros and duplicates are left out.
                if (one["word_array"].Value != "" && one["word_array"].Value != null)
                {
                    foreach (String tmpStr in one["word_array"].Value.Split(','))
                    {
                        int tmpInt = 0;
                        if (tmpStr == "")
                            continue;

                        Int32.TryParse(tmpStr, out tmpInt);
                        if (tmpInt == 0)
                            continue;
                        bool same = false;
                        foreach (int tmpSame in tmpCurrentLesson.DifficultVocabulary)
                        {
                            if (tmpSame == tmpInt)
                            {
                                same = true;
                            }
                        }
                        if (!same)
                            tmpCurrentLesson.DifficultVocabulary.Add(tmpInt);
                    }
                }
                // word_mem fills FocusList under the same rules.
                if (one["word_mem"].Value != "" && one["word_mem"].Value != null)
                {
                    foreach (String tmpStr in one["word_mem"].Value.Split(','))
                    {
                        int tmpInt = 0;
                        if (tmpStr == "")
                            continue;
                        Int32.TryParse(tmpStr, out tmpInt);
                        if (tmpInt == 0)
                            continue;
                        bool same = false;
                        foreach (int tmpSame in tmpCurrentLesson.FocusList)
                        {
                            if (tmpSame == tmpInt)
                            {
                                same = true;
                            }
                        }
                        if (!same)
                            tmpCurrentLesson.FocusList.Add(tmpInt);
                    }
                }
                // Each word_status entry either updates the lesson word with the same id or is
                // appended as a new word. The mem id is also copied onto the global word entry. A
                // bad entry is logged and skipped.
                if (one["word_status"].Value != "" && one["word_status"].Value != null)
                {
                    foreach (string wordData in one["word_status"].Value.Split(';'))
                    {
                        if (wordData != "")
                        {
                            try
                            {
                                string[] wordStatus = wordData.Split(',');
                                int tmpWordId = Int32.Parse(wordStatus[0]);
                                bool isAdd = false;

                                foreach (AppData.LessonInfo.TinyWordInfo tmpWord in tmpCurrentLesson.WordList)
                                {
                                    if (tmpWord.WordId == tmpWordId)
                                    {
                                        tmpWord.RightTimes = Int32.Parse(wordStatus[1]);
                                        tmpWord.WrongTimes = Int32.Parse(wordStatus[2]);
                                        tmpWord.MemId = Int32.Parse(wordStatus[3]);
                                        AppData.GetWordById(tmpWord.WordId).UseMemId = tmpWord.MemId;
                                        isAdd = true;
                                        break;
                                    }
                                }

                                if (!isAdd)
                                {
                                    AppData.LessonInfo.TinyWordInfo tmpWord = new AppData.LessonInfo.TinyWordInfo();
                                    tmpWord.WordId = tmpWordId;
                                    tmpWord.RightTimes = Int32.Parse(wordStatus[1]);
                                    tmpWord.WrongTimes = Int32.Parse(wordStatus[2]);
                                    tmpWord.MemId = Int32.Parse(wordStatus[3]);
                                    AppData.GetWordById(tmpWord.WordId).UseMemId = tmpWord.MemId;
                                    tmpCurrentLesson.WordList.Add(tmpWord);
                                }
                            }
                            catch (Exception)
                            {
                                Global.Error("lesson id " + one["lesson_id"].AsInt + " book_id " + one["book_id"].AsInt + " box_id " + one["box_id"].AsInt);
                                Global.Error("word_status" + one["word_status"].Value);
                            }

                        }

                    }
                }
                // A lightweight copy of each kept lesson goes into LessonInBox, which is sorted
                // after the loop.
                AppData.TinyLessonInfo tmpTLI = new AppData.TinyLessonInfo();
                tmpTLI.box_id = tmpCurrentLesson.BoxId;
                tmpTLI.study_time = tmpCurrentLesson.StudyTime;
                tmpTLI.book_id = tmpCurrentLesson.BookId;
                tmpTLI.lesson_id = tmpCurrentLesson.LessonId;
                AppData.LessonInBox.Add(tmpTLI);
                Global.Log("LessonList- book_id:" + tmpCurrentLesson.BookId + " lesson_id:" + tmpCurrentLesson.LessonId + " box_id:" + tmpCurrentLesson.BoxId +"study_loop:"+tmpCurrentLesson.StudyLoop);
                // RecordLesson points at lessons whose complete_word is neither "all" nor empty,
                // including "none". When several qualify, the last one in list order wins.
                if (one["complete_word"].Value != "all" && one["complete_word"].Value != "")
                {
                    Global.Log("RecordLesson - book_id:" + tmpCurrentLesson.BookId + " lesson_id:" + tmpCurrentLesson.LessonId + " box_id:" + tmpCurrentLesson.BoxId + "study_loop:" + tmpCurrentLesson.StudyLoop);
                    Global.User.RecordLesson = AppData.GetLessonById(tmpCurrentLesson.LessonId, tmpCurrentLesson.BookId);
                }
            }
        }
        // Sorting the box, marking studyable lessons and saving the user run after all lessons are
        // rebuilt; SaveUser needs the hash and name set during this login.
        AppData.SortLessonInBox();
        AppData.SetLessonAbleStudy();
        SaveUser();

        if (Global.User.CurrentLesson == null)
            Global.Log("CurrentLessonId : null");
        else
            Global.Log("CurrentLessonId : " + Global.User.CurrentLesson.LessonId);
        Global.User.HasLogin = true;

        // An account that still needs activation gets the activation panel with a masked phone.
        // Entering the app is then left to OnActiveNextClick or ModalActiveOk.
        if (NeedActive == 1)
        {
            tPhone.text = "注册手机号: " + Global.User.Phone.Substring(0, 3) + "****" + Global.User.Phone.Substring(7, 4);
            pActive.SetActive(true);
            yield break;
        }

        // First-time users are sent to the exammem scene, everyone else to main.
        if (Global.User.IsFirstLogin)
            SceneManager.LoadScene("exammem");
        else
            SceneManager.LoadScene("main");
        yield break;
    }

    /// <summary>
    /// The same scene choice as the end of ConnectLogin, for the activation panel's paths.
    /// </summary>
    IEnumerator ConnectEnterMain()
    {
        if (Global.User.IsFirstLogin)
        {
            SceneManager.LoadScene("exammem");
        }
        else
            SceneManager.LoadScene("main");
        yield break;
    }

    /// <summary>
    /// First login step: looks the URL-escaped name up on userinfo.php. Failures close the dialog
    /// and restore the login controls, except error 2, which offers only quitting.
    /// </summary>
    IEnumerator ConnectCheck()
    {
        ShowMsg("正在加载用户记忆特征");

        string url = Global.Server + "userinfo.php";

        JSONStr loginPar = new JSONStr();
        loginPar.Add("act", "check");
        loginPar.Add("name", UnityWebRequest.EscapeURL(Global.User.UserName));
        Global.Log("ConnectCheck:" + url + "?" + loginPar.ToUrlPar());


        WWW www = AppData.POST(url, loginPar);
        // 等待，Unity会先执行下面的语句再回来
        yield return www;
        if (!String.IsNullOrEmpty(www.error))// 错误
        {
            Global.Log(www.error);
            modalPanel.ChoiceOne("网络连接失败(id:1020A)，请检查网络再重新尝试", "确定", ModalCloseFunction);
            yield break;
        }

        Global.Log("ConnectCheck return - " + www.text);
        if (www.text.Trim() == "" || www.text == null)
        {
            modalPanel.ChoiceOne("网络连接失败(id:1020B)，请检查网络再重新尝试", "确定", ModalCloseFunction);
            yield break;
        }

        JSONNode aNode = JSON.Parse(www.text.Trim());
        int error = aNode["error"].AsInt;
        if (error != 0)
        {
            // error 1 does not stop here. The user fields are still filled, and the check at 2006
            // then shows the info again with ModalContinueFunction, which carries on.
            if (error == 1)
            {
                modalPanel.ChoiceOne(aNode["info"].Value, "确定", ModalCloseFunction);
            }
            else if (error == 2)
            {
                modalPanel.ChoiceOne(aNode["info"].Value, "点击退出", ModalQuitFunction);
                yield break;
            }
            else
            {
                modalPanel.ChoiceOne(aNode["info"].Value, "确定", ModalCloseFunction);
                yield break;
            }

        }
        // Name, phone, id and salt are stored for the password-change panel, ConnectLogin and
        // activation. The id and salt must be set before the hash below is built.
        TmpUserName = Global.User.UserName;
        TmpPhone = aNode["phone"].Value;
        Global.User.UserId = aNode["id"].AsInt;
        Global.User.DiscuzSalt = aNode["salt"].Value;
        Global.User.Phone = aNode["phone"].Value;
        if (aNode["firstlogin"].AsInt == 1)
            Global.User.IsFirstLogin = true;
        else
            Global.User.IsFirstLogin = false;
        // An account reported as online stops the login with a dialog that restores the controls.
        if (aNode["online"].AsInt == 1)
        {
            modalPanel.ChoiceOne("用户在线(id:1020E)，请稍后尝试", "确定", ModalCloseFunction);
            yield break;
        }
        Global.User.ActiveTime = Convert.ToDateTime(aNode["active_time"].Value);
        // The password sent to the server is MD5(MD5(typed password) + salt), using this reply's
        // salt, so it cannot be built before this check. The typed text is hashed untrimmed.
        Global.User.PassWord = Global.Md5(Global.Md5(iPassword.text)+Global.User.DiscuzSalt);

        if (error == 1)
        {
            modalPanel.ChoiceOne(aNode["info"].Value, "确定", ModalContinueFunction);
            yield break;
        }
        // An ActiveTime equal to DateTime's default value (year 1, midnight) sets NeedActive,
        // which ConnectLogin acts on at its end.
        if (Global.User.ActiveTime == new DateTime(1, 1, 1, 0, 0, 0))
        {
            NeedActive = 1;
        }
        StartCoroutine(ConnectLogin());
    }

    /// <summary>
    /// Records a successful login in PlayerPrefs. A known name only gets a new login time in its
    /// own slot. A name typed in the new-user slot, or with no remembered users, is written to slot
    /// currentUserId, which then equals Count and is the next free index: with slots 0 and 1 in
    /// use, it writes slot 2. The stored password is the salted hash.
    /// </summary>
    void SaveUser()
    {
        for (int i = 0; i < TinyUserList.Count; i++)
        {
            // Matching goes by the name stored under each entry's slot number, so it still works
            // after the list was re-sorted.
            if (Global.User.UserName == PlayerPrefs.GetString("user" + TinyUserList[i].UserLoginId + "_name"))
            {
                PlayerPrefs.SetString("user" + TinyUserList[i].UserLoginId + "_logintime", DateTime.Now.ToString());
                return;
            }

        }
        if ((TinyUserList.Count == 0) || (currentUserId == TinyUserList.Count))
        {
            PlayerPrefs.SetString("user" + currentUserId + "_name", Global.User.UserName);
            PlayerPrefs.SetString("user" + currentUserId + "_password", Global.User.PassWord);
            PlayerPrefs.SetString("user" + currentUserId + "_logintime", DateTime.Now.ToString());
            return;
        }
        // A remembered user chosen with the arrows whose name no longer matched only gets its
        // login time updated.
        PlayerPrefs.SetString("user" + TinyUserList[currentUserId].UserLoginId + "_logintime", DateTime.Now.ToString());
    }

    void OnQuitClick()
    {
        Global.Log("======================Application Quit===================");
        Application.Quit();
    }

    void ModalQuitFunction()
    {
        OnQuitClick();
    }

    /// <summary>
    /// Runs after the error-1 notice from ConnectCheck: an account that still needs activation gets
    /// the activation panel with the full phone number; otherwise the login goes on to
    /// ConnectLogin.
    /// </summary>
    void ModalContinueFunction()
    {
        Global.Log("ModalContinueFunction");
        if (Global.User.ActiveTime == new DateTime(1, 1, 1, 0, 0, 0))
        {
            tPhone.text = "注册手机号:" + Global.User.Phone;
            pActive.SetActive(true);
            return;
        }
        StartCoroutine(ConnectLogin());
    }

    /// <summary>
    /// Returns the lowercase hex MD5 of the file's bytes, or null after logging any exception. A
    /// null compares unequal to every non-null checksum string, so a file that cannot be read is
    /// downloaded again.
    /// </summary>
    public static String BuildFileMd5(String filename)
    {
        string FileMd5 = null;
        try
        {
            using (var fs = File.OpenRead(filename))
            {
                FileMd5 = FormatMD5(MD5.Create().ComputeHash(fs));
            }
        }
        catch (Exception e)
        {

            Global.Error(e);
        }
        return FileMd5;
    }
    /// <summary>
    /// BitConverter gives "0A-1B-..."; removing the dashes and lowercasing gives "0a1b...", 32
    /// characters for a 16-byte digest.
    /// </summary>
    public static string FormatMD5(byte[] data)
    {
        return System.BitConverter.ToString(data).Replace("-", "").ToLower();
    }

    /// <summary>
    /// Closes the dialog and brings back the login controls hidden by ShowMsg, so the user can try
    /// again.
    /// </summary>
    void ModalCloseFunction()
    {
        Global.Log("click close!");
        modalPanel.ClosePanel();
        ShowButton();
    }

    /// <summary>
    /// Fade direction for iLight: 1 while alpha rises, 0 while it falls.
    /// </summary>
    int aUp = 1;

    /// <summary>
    /// One remembered login read from PlayerPrefs. UserLoginId is its slot number in the key names,
    /// not its place in the sorted list.
    /// </summary>
    public class TinyUserInfo
    {
        public int UserLoginId;
        public String UserName;
        public DateTime LoginTime;
        public string PassWord;
    }

    /// <summary>
    /// Filled once in Awake and sorted newest first. SaveUser writes to PlayerPrefs but does not
    /// change this list during the scene.
    /// </summary>
    List<TinyUserInfo> TinyUserList = new List<TinyUserInfo>();


    /// <summary>
    /// Base status text: ShowMsg sets it, and FixedUpdate appends the dots or the download
    /// percentage to it.
    /// </summary>
    string tmpMsg = "";
}
