/*
 * Drives a Unity word-study screen as a state machine. StatePoint fetches the next word from
 * WordSort, and AddWordAnima shows a light point, then routes by the current box to the show,
 * spell, guess or fill state. A no, a wrong answer, a timeout or any typing result ends in
 * StatePass, which waits for the learner; a confirmed known word goes straight back to StatePoint,
 * and StateEnd takes over once GetNextWord returns 0. Buttons and the physical keyboard both
 * funnel into OnClick, which first credits the seconds counted since its previous call to the
 * daily, per-box and lesson timers, then updates click statistics or dispatches the key.
 * FixedUpdate builds a one-second tick that feeds CheckTime, for assistant events and the idle
 * pause, and CheckRemain, for the per-word countdown. Results go to WordSort.SetResult, chosen
 * memory aids go to the server through AddMem or PostMem, and SaveLesson uploads statistics and
 * the lesson record, advances the box and reloads the book record.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using SimpleJSON;
using System;
using System.Text.RegularExpressions;

public class study : MonoBehaviour {
    public Button bYes;
    public Button bNo;
    public Button bBack;
    public Button bInfo;
    public Button bReview;
    public Button bInfoBack;
    public Button bRight;
    public Button bWrong;
    public Button bFocus;
    public Button bPass;
    public Button bSpeak1;
    public Button bSpeak2;
    public Button bEndBack;
    public Button bContinue;
    public Button bSpell;
    public Button bMem;
    public Button bBoard;
    public Button bMemH;
    public Button bMemM;
    public Button bMemA;
    public Button bMemN;
    public Button bMemC;
    public Button bMemU;
    public Button bNClose;
    public Button bNUse;
    public Button bUClose;
    public Button bUPost;
    public Button bUUse;
    /// <summary>
    /// Mirrors the IsShared flag of the learner's own aid. OnMemUClick sets it from the saved aid,
    /// or turns it on when there is none, and PostMem copies it back.
    /// </summary>
    public Toggle toMemU;

    public Text tExplain;
    public Text tSec;
    public Text tSen1;
    public Text tSen2;
    public Text tEndBack;
    public Text tContinue;
    public Text tMem;
    public Text tMemTitle;
    public Text tMemTip;
    public Text tIpa;
    public Text tEndTip;
    public Text tMemH;
    public Text tMemC;
    public Text tMemA;
    public Text tMemM;
    public Text tPass;
    public Text tSpell;
    /// <summary>
    /// Text of the learner's own memory aid. OnUPostClick and OnUUseClick do nothing when it is
    /// empty after trimming.
    /// </summary>
    public InputField iMemU;

    /// <summary>
    /// Light point shown alone for 1.1 seconds at the start of AddWordAnima, before any word
    /// content appears.
    /// </summary>
    public GameObject pPoint;
    public GameObject pAnima;
    public GameObject pShow;
    public GameObject pMain;
    public GameObject pExplain;
    public GameObject pPass;
    public GameObject pSpell;
    public GameObject pWord;
    public GameObject pEnd;
    public GameObject pInfo;
    public GameObject pReview;
    public GameObject pBoard;

    public GameObject pMem;
    public GameObject pMemShow;
    public GameObject pMemShowN;
    public GameObject pMemShowU;

    public GameObject sA;
    public Text tTalk;
    public Text tBoard;

    /// <summary>
    /// Letter buttons of the on-screen keyboard. Start routes each to OnClick with "k" plus its
    /// lowercase letter, the same path that typed characters take.
    /// </summary>
    public Button bA;
    public Button bB;
    public Button bC;
    public Button bD;
    public Button bE;
    public Button bF;
    public Button bG;
    public Button bH;
    public Button bI;
    public Button bJ;
    public Button bK;
    public Button bL;
    public Button bM;
    public Button bN;
    public Button bO;
    public Button bP;
    public Button bQ;
    public Button bR;
    public Button bS;
    public Button bT;
    public Button bU;
    public Button bV;
    public Button bW;
    public Button bX;
    public Button bY;
    public Button bZ;
    public Button bBackspace;
    public Button bKeySound;
    /// <summary>
    /// Parent under which OnMemNClick lays out one MemItem per shared or own net aid.
    /// </summary>
    public GameObject vMem;
    /// <summary>
    /// Group given to each MemItem toggle so that only one net aid is selected at a time.
    /// </summary>
    public ToggleGroup tgMem;
    /// <summary>
    /// Shows the word outside the white box, or the masked answer whose "_" blanks the key handlers
    /// fill in the spell, guess and fill states. In the white box the word is drawn as character
    /// objects in pWord instead.
    /// </summary>
    public Text tWord;

    //1 单词出现前状态
    //2 单词动画状态
    //3 选择认识状态
    //4 查看单词
    //5 查看结果
    //6 拼写匹配
    //7 默写
    //8 补全句子
    //9 学习结束
    private const int STATE_POINT = 1;
    private const int STATE_ANIMA = 2;
    private const int STATE_SHOW = 3;
    private const int STATE_EXPLAIN = 4;
    private const int STATE_PASS = 5;
    private const int STATE_SPELL = 6;
    private const int STATE_GUESS = 7;
    private const int STATE_FILL = 8;
    private const int STATE_END = 9;
    /// <summary>
    /// Current state: one of the constants above, or 0 until Start's first StatePoint. OnClick,
    /// OnKeyClick, Update and CheckRemain all branch on it.
    /// </summary>
    private int StudyState = 0;
    /// <summary>
    /// Only StateShow, StateSpell, StateGuess and StateFill assign it. The other states leave it
    /// alone, so a running countdown keeps ticking with its label hidden, and reaching zero acts
    /// only in the show and typing states.
    /// </summary>
    private int RemainSec = 0;
    /// <summary>
    /// 1 when the white-box word is laid out from the DivideList segments, 0 for one object per
    /// character. StatePoint resets it for every word.
    /// </summary>
    private int UseDivide = 0;
    /// <summary>
    /// Seconds since the last OnClick. CheckTime adds one per tick, and OnClick moves the total
    /// into the study timers and zeroes it, so seconds reach the timers only when the next OnClick
    /// happens.
    /// </summary>
    private int ValidCountSec = 0;
    /// <summary>
    /// Milliseconds toward the next one-second tick. FixedUpdate counts each call as 20 ms, which
    /// matches Unity's default fixed timestep of 0.02 s, so 50 calls make one tick.
    /// </summary>
    private int tmpMilliSec = 0;
    /// <summary>
    /// Toggled by OnKeySoundClick. When false, the letter and backspace keys make no click sound.
    /// </summary>
    private bool keySound = true;

    private const int KEY_ANY = 600;

    /// <summary>
    /// Wrong complete answers for the current exercise. SetWord zeroes it, and the third wrong
    /// answer ends the word through SpellWrong.
    /// </summary>
    private int fillErrorTimes = 0;
    /// <summary>
    /// Scratch cursor shared by SetWord, OnKeyClick and the backspace handler. Each one sets it
    /// before use, so no value carries over between them.
    /// </summary>
    private int currentIndexOfSen = 0;
    private bool UseMic;
    /// <summary>
    /// Nonzero once the learner picks a memory aid for the current word. The next StatePoint then
    /// starts AddMem and clears it.
    /// </summary>
    private int UserClickMemType = 0;
    /// <summary>
    /// Aid id that AddMem sends to the server. AddMem zeroes it after its request finishes, whether
    /// or not the request failed.
    /// </summary>
    private int SelectMemId = 0;
    /// <summary>
    /// Index of the example sentence used by the fill exercise, or -1 when the fill falls back to
    /// spelling the bare word. In the fill state the "soundword" and "space" handlers use it to
    /// pick which clip to play.
    /// </summary>
    private int selectEngId = 0;
    /// <summary>
    /// 1 while the net-aid or own-aid dialog is open. Update returns early then, so typing into the
    /// dialog doesn't drive the study screen.
    /// </summary>
    private int ShowMemWin = 0;

    /// <summary>
    /// Wires every button to its handler, loads the chosen assistant's animator and makes the
    /// lesson's box the current box. It then enables the study timer, starts the audio download and
    /// shows the first word. StatePoint comes last because it and AddWordAnima read the box set
    /// here.
    /// </summary>
    void Start()
    {
        Global.Log("Study Start func begin - Time : " + Time.time);
        modalPanel = ModalPanel.Instance();
        modalWaitting = ModalWaitting.Instance();
        bYes.onClick.AddListener(OnYesClick);
        bNo.onClick.AddListener(OnNoClick);
        bRight.onClick.AddListener(OnRightClick);
        bWrong.onClick.AddListener(OnWrongClick);
        bPass.onClick.AddListener(OnPassClick);
        bSpell.onClick.AddListener(OnSpellClick);
        bBack.onClick.AddListener(OnBackClick);
        bInfo.onClick.AddListener(OnInfoClick);
        bReview.onClick.AddListener(OnReviewClick);
        bInfoBack.onClick.AddListener(OnInfoBackClick);
        bEndBack.onClick.AddListener(OnEndBackClick);
        bContinue.onClick.AddListener(OnContinueClick);
        // Sentence buttons go through OnClick so they obey its state checks: a sentence plays only
        // in the show, explain and pass states, and only when its text is not empty.
        bSpeak1.onClick.AddListener(delegate { OnClick("soundsen1"); });
        bSpeak2.onClick.AddListener(delegate { OnClick("soundsen2"); });
        bFocus.onClick.AddListener(OnFocusClick);

        bMem.onClick.AddListener(OnMemClick);
        bMemA.onClick.AddListener(OnMemAClick);
        bMemC.onClick.AddListener(OnMemCClick);
        bMemH.onClick.AddListener(OnMemHClick);
        bMemM.onClick.AddListener(OnMemMClick);
        bMemN.onClick.AddListener(OnMemNClick);
        bMemU.onClick.AddListener(OnMemUClick);

        bNClose.onClick.AddListener(OnNCloseClick);
        bNUse.onClick.AddListener(OnNUseClick);

        bUClose.onClick.AddListener(OnUCloseClick);
        bUUse.onClick.AddListener(OnUUseClick);
        bUPost.onClick.AddListener(OnUPostClick);

        // The assistant's animator is swapped for the chosen character; an unknown Assistant value
        // keeps whatever controller the scene set. "Welcome" is only queued here and appears when
        // ShowAssistant next pulls an event.
        if (Global.User.EnableAssistant == 1)
        {
            if (Global.User.Assistant == Global.ASSISTANT_BOBO)
            {
                sA.GetComponent<Animator>().runtimeAnimatorController = Resources.Load("assistant/BoboAnima/bobo") as RuntimeAnimatorController;
            }
            else if (Global.User.Assistant == Global.ASSISTANT_WANZI)
            {
                sA.GetComponent<Animator>().runtimeAnimatorController = Resources.Load("assistant/WanziAnima/wanzi") as RuntimeAnimatorController;
            }
            else if (Global.User.Assistant == Global.ASSISTANT_LILY)
            {
                sA.GetComponent<Animator>().runtimeAnimatorController = Resources.Load("assistant/LilyAnima/lily") as RuntimeAnimatorController;
            }
            else if (Global.User.Assistant == Global.ASSISTANT_FUZI)
            {
                sA.GetComponent<Animator>().runtimeAnimatorController = Resources.Load("assistant/FuziAnima/fuzi") as RuntimeAnimatorController;
            }
            SpriteAct.AddEvent("Welcome", 1);
        }
        bA.onClick.AddListener(delegate { OnClick("ka"); });
        bB.onClick.AddListener(delegate { OnClick("kb"); });
        bC.onClick.AddListener(delegate { OnClick("kc"); });
        bD.onClick.AddListener(delegate { OnClick("kd"); });
        bE.onClick.AddListener(delegate { OnClick("ke"); });
        bF.onClick.AddListener(delegate { OnClick("kf"); });
        bG.onClick.AddListener(delegate { OnClick("kg"); });
        bH.onClick.AddListener(delegate { OnClick("kh"); });
        bI.onClick.AddListener(delegate { OnClick("ki"); });
        bJ.onClick.AddListener(delegate { OnClick("kj"); });
        bK.onClick.AddListener(delegate { OnClick("kk"); });
        bL.onClick.AddListener(delegate { OnClick("kl"); });
        bM.onClick.AddListener(delegate { OnClick("km"); });
        bN.onClick.AddListener(delegate { OnClick("kn"); });
        bO.onClick.AddListener(delegate { OnClick("ko"); });
        bP.onClick.AddListener(delegate { OnClick("kp"); });
        bQ.onClick.AddListener(delegate { OnClick("kq"); });
        bR.onClick.AddListener(delegate { OnClick("kr"); });
        bS.onClick.AddListener(delegate { OnClick("ks"); });
        bT.onClick.AddListener(delegate { OnClick("kt"); });
        bU.onClick.AddListener(delegate { OnClick("ku"); });
        bV.onClick.AddListener(delegate { OnClick("kv"); });
        bW.onClick.AddListener(delegate { OnClick("kw"); });
        bX.onClick.AddListener(delegate { OnClick("kx"); });
        bY.onClick.AddListener(delegate { OnClick("ky"); });
        bZ.onClick.AddListener(delegate { OnClick("kz"); });
        bBackspace.onClick.AddListener(delegate { OnClick("backspace"); });
        bKeySound.onClick.AddListener(OnKeySoundClick);
        bBoard.onClick.AddListener(OnBoardClick);

        //把声音绑定到图片上
        pWord.GetComponent<Button>().onClick.AddListener(() =>
        {
            OnClick("soundword");
        });
        // 把声音绑定到中间的单词上
        tWord.GetComponent<Button>().onClick.AddListener(() =>
        {
            OnClick("soundword");
        });

        Global.Log("CurrentBoxId " + Global.User.CurrentBoxId + " -> CurrentLesson.BoxId " + Global.User.CurrentLesson.BoxId);
        // From here on CurrentBoxId picks the exercise: AddWordAnima, ShowWord, SetWord and
        // SetIpaExplain all branch on it.
        Global.User.CurrentBoxId = Global.User.CurrentLesson.BoxId;
        // FixedUpdate ticks only while this status is valid. CheckTime sets it to pause after long
        // inactivity, and GoOnStudy sets it back.
        Global.UserStatus.BackTimerStatus = Global.UserStatus.BACK_TIMER_VALID;
        Global.Log("=================before Sound.LoadNetAudio() ");
        // The flag is cleared before the download coroutine starts. The download runs alongside
        // the first word rather than before it.
        Sound.IsDownComplete = false;
        StartCoroutine(Sound.DownNetAudio(false));
        // Starts the first word; every later word is started by the same call at the end of the
        // previous one.
        StatePoint();
    }

    /// <summary>
    /// Central handler for every button, shortcut and internal event name. Each call first moves
    /// ValidCountSec into the timers, so even names with no branch below, like "mem" or "info",
    /// count as activity. For example, 7 counted seconds in the yellow box add 7 to TodayValidSec,
    /// TodayYellowValidSec and LessonTimer, and ValidCountSec restarts from 0. A nested call, as
    /// from the debug Return path, adds 0 the second time.
    /// </summary>
    private void OnClick(string bName)
    {
        Global.User.TodayValidSec += ValidCountSec;
        if (Global.User.CurrentLesson.BoxId == Global.WHITEBOX)
        {
            Global.User.TodayWhiteValidSec += ValidCountSec;
        }
        else if (Global.User.CurrentLesson.BoxId == Global.YELLOWBOX)
        {
            Global.User.TodayYellowValidSec += ValidCountSec;
        }
        else if (Global.User.CurrentLesson.BoxId == Global.GREENBOX)
        {
            Global.User.TodayGreenValidSec += ValidCountSec;
        }
        else if (Global.User.CurrentLesson.BoxId == Global.BLUEBOX)
        {
            Global.User.TodayBlueValidSec += ValidCountSec;
        }
        Global.User.CurrentLesson.LessonTimer += ValidCountSec;
        ValidCountSec = 0;

        // Answer buttons start no new sound: PlaySound(-1) only stops the word and sentence
        // sources. Wrong, no and can't answers also count as errors for the per-loop and total
        // error checks in CheckTime.
        if (bName == Global.BUTTON_WRONG)
        {
            PlaySound(-1);
            Global.User.TodayClickTimes++;
            Global.User.TodayWrongClick++;

            Global.UserStatus.AssistantErrorTimesInLoop++;
            Global.UserStatus.AssistantYesNoTimesInLoop++;
            Global.UserStatus.AssistantTotalErrorTimes++;
        }
        else if (bName == Global.BUTTON_RIGHT)
        {
            PlaySound(-1);
            Global.User.TodayClickTimes++;
            Global.User.TodayRightClick++;
            Global.User.TodayShowWord++;

            Global.UserStatus.AssistantYesNoTimesInLoop++;
        }
        else if (bName == Global.BUTTON_YES)
        {
            PlaySound(-1);
            Global.User.TodayClickTimes++;
            Global.User.TodayYesClick++;

            Global.UserStatus.AssistantYesNoTimesInLoop++;

        }
        else if (bName == Global.BUTTON_NO)
        {
            PlaySound(-1);
            Global.User.TodayClickTimes++;
            Global.User.TodayNoClick++;

            Global.UserStatus.AssistantErrorTimesInLoop++;
            Global.UserStatus.AssistantYesNoTimesInLoop++;
            Global.UserStatus.AssistantTotalErrorTimes++;
        }
        else if (bName == Global.BUTTON_PASS)
        {
            PlaySound(-1);
            Global.User.TodayClickTimes++;
            Global.User.TodayPassClick++;
            Global.User.TodayShowWord++;
            Global.User.TodayWrongWord++;
        }
        else if (bName == Global.BUTTON_CANT)
        {
            // In guess mode this is where the hidden word is revealed, so its sound plays now. In
            // other states the sources are only stopped.
            if (StudyState == STATE_GUESS)
            {
                PlaySound(0);
                tPass.text = "请仔细记忆这个单词";
            }
            else
            {
                PlaySound(-1);
                tPass.text = "请仔细记忆这个单词";
            }

            Global.User.TodayClickTimes++;
            Global.User.TodayCantSpellClick++;

            Global.UserStatus.AssistantErrorTimesInLoop++;
            Global.UserStatus.AssistantYesNoTimesInLoop++;
            Global.UserStatus.AssistantTotalErrorTimes++;
        }
        else if (bName == Global.BUTTON_SPELLRIGHT || bName == Global.BUTTON_SPELLWRONG)
        {
            // Spell results only need the timer flush above. SpellRight and SpellWrong record the
            // result themselves through WordSort.SetResult.
            return;
        }
        else if (bName == "anykey")
        {
            // Update sends this for any key held during the letter animation. StateShow stops
            // AddWordAnima, so the rest of the animation is skipped.
            pAnima.SetActive(false);
            StateShow();
        }
        else if (bName == "alpha1")
        {
            // Digit shortcuts play a sentence only in the show, explain and pass states, and only
            // when tSen1 isn't empty. ShowWord leaves it empty when the word has no first
            // sentence.
            if (StudyState == STATE_SHOW || StudyState == STATE_EXPLAIN || StudyState == STATE_PASS)
            {
                Global.UserStatus.UseShortKey = 1;
                if (tSen1.text != "")
                {
                    PlaySound(1);
                }

            }
        }
        else if (bName == "alpha2")
        {
            if (StudyState == STATE_SHOW || StudyState == STATE_EXPLAIN || StudyState == STATE_PASS)
            {
                Global.UserStatus.UseShortKey = 1;
                if (tSen2.text != "")
                {
                    PlaySound(2);
                }
            }
        }
        else if (bName == "soundsen1")
        {
            if (StudyState == STATE_SHOW || StudyState == STATE_EXPLAIN || StudyState == STATE_PASS)
            {
                if (tSen1.text != "")
                {
                    PlaySound(1);
                }
            }
        }
        else if (bName == "soundsen2")
        {
            if (StudyState == STATE_SHOW || StudyState == STATE_EXPLAIN || StudyState == STATE_PASS)
            {
                if (tSen2.text != "")
                {
                    PlaySound(2);
                }
            }
        }
        else if (bName == "soundword")
        {
            // In the fill exercise the replayed clip is the sentence being filled, or the word
            // when selectEngId is -1. In guess mode nothing plays; in every other state the word
            // plays.
            if (StudyState == STATE_FILL)
            {
                if (selectEngId == -1)
                {
                    PlaySound(0);
                }
                else if (selectEngId == 0) //用pSen1来播放音频，
                {
                    PlaySound(selectEngId + 1);
                }
                else if (selectEngId == 1) //用pSen2来播放音频，
                {
                    PlaySound(selectEngId + 1);
                }
            }
            else if (StudyState != STATE_GUESS)
            {
                PlaySound(0);
            }

        }
        else if (bName == "backspace")
        {
            // Turns the last typed letter back into a blank. Starting from the end of tWord, it
            // looks for the last position that differs from the fillContent mask, ignoring case.
            // With mask "a__le" and text "ap_le", the scan passes e, l and the blank, then finds
            // "p" against "_" and gives "a__le" again. Letters shown in the mask always match it,
            // so they are never erased.
            if (StudyState == STATE_SPELL || StudyState == STATE_GUESS || StudyState == STATE_FILL)
            {
                Global.Log("tWord.text:" + tWord.text);
                if (keySound)
                {
                    KeyDownAudio.Play();
                }
                currentIndexOfSen = tWord.text.Length - 1;
                while (currentIndexOfSen > -1)
                {
                    if (tWord.text[currentIndexOfSen].ToString().ToLower() != fillContent[currentIndexOfSen].ToString().ToLower())
                    {
                        tWord.text = tWord.text.Substring(0, currentIndexOfSen) +
                                    "_" +
                                    tWord.text.Substring(currentIndexOfSen + 1, tWord.text.Length - currentIndexOfSen - 1);
                        break;
                    }
                    currentIndexOfSen--;
                }
            }
        }
        else if (bName.Length == 2 && bName[0] == 'k')
        {
            // A two-character name starting with "k" is a key, and its second character is taken
            // as the key code. This covers "ka" to "kz" from the on-screen keyboard and "k" plus
            // one typed character from Update.
            int keyCode = bName[1];
            Global.Log("OnClick Studystate " + StudyState + " press board key is not null" + keyCode);
            // Physical keys reach here as "k" plus the typed character, so an uppercase "A" (65)
            // becomes 97. Non-letters pass through and OnKeyClick ignores them. Several characters
            // typed in one frame make a longer name that no branch matches.
            if (keyCode > 64 && keyCode < 91) //a~z
            {
                keyCode = keyCode + 32; //把ASC码大写加上32变为小写
            }
            OnKeyClick(keyCode);
        }
        else if (bName == "up")
        {
            // Up replays the word, but only in the show, explain and pass states.
            if (StudyState == STATE_SHOW || StudyState == STATE_EXPLAIN || StudyState == STATE_PASS)
            {
                Global.UserStatus.UseShortKey = 1;
                PlaySound(0);
            }
        }
        else if (bName == "down")
        {
            // Down gives up on the exercise. It puts the full word in tWord and, outside debug
            // mode, records the word as not known through OnSpellClick.
            if (StudyState == STATE_SPELL || StudyState == STATE_GUESS)
            {
                Global.UserStatus.UseShortKey = 1;
                tWord.text = AppData.CurrentWord.Word;
                if (Global.DebugMode == 1)
                {
                    if (StudyState == STATE_GUESS)
                    {
                        PlaySound(0);
                    }
                    tPass.text = "拼写正确";
                    SpellRight();
                }
                else
                {
                    if (StudyState == STATE_GUESS)
                    {
                        PlaySound(0);
                    }
                    // OnSpellClick sets its own pass message through the BUTTON_CANT branch, so
                    // the reveal message must be assigned after it or it would be replaced.
                    OnSpellClick();
                    tPass.text = "<color=\'red\'>错三次，请看上面的正确答案</color>";
                }
            }
            else if (StudyState == STATE_FILL)
            {
                Global.UserStatus.UseShortKey = 1;
                tWord.text = fillContent;
                if (Global.DebugMode == 1)
                {
                    tPass.text = "拼写正确";
                    SpellRight();
                }
                else
                {
                    OnSpellClick();
                    tPass.text = "<color=\'red\'>错三次，请看左侧的正确例句</color>";
                }
            }
        }
        else if (bName == "return")
        {
            if (StudyState == STATE_PASS)
            {
                Global.UserStatus.UseShortKey = 1;
                OnPassClick();
            }
            else if (StudyState == STATE_SHOW)
            {
                // In the show state Return works only in debug mode. There it acts as "yes" and
                // opens the explanation.
                if (Global.DebugMode == 1)
                {
                    Global.Log("Debug Press Enter!");
                    OnClick(Global.BUTTON_YES);
                    StateExplain();
                }
            }
            else if (StudyState == STATE_SPELL || StudyState == STATE_GUESS)  //不会拼写，按回车
            {

                // Return in the spell or guess state means "can't spell". The word goes into tWord
                // and, outside debug mode, the word is recorded as not known.
                tWord.text = AppData.CurrentWord.Word;
                if (Global.DebugMode == 1)
                {
                    if (StudyState == STATE_GUESS)
                    {
                        PlaySound(0);
                    }
                    tPass.text = "拼写正确";
                    SpellRight();
                }
                else
                {
                    if (StudyState == STATE_GUESS)
                    {
                        PlaySound(0);
                    }
                    OnSpellClick();
                    tPass.text = "<color=\'red\'>不会？请看上面的正确答案</color>";
                }
            }
            else if (StudyState == STATE_FILL)
            {
                Global.UserStatus.UseShortKey = 1;

                tWord.text = fillContent;
                if (Global.DebugMode == 1)
                {
                    tPass.text = "拼写正确";
                    SpellRight();
                }
                else
                {
                    OnSpellClick();
                    tPass.text = "<color=\'red\'>错三次，请看左侧的正确例句</color>";
                }
            }
        }
        else if (bName == "space")
        {
            // Space replays the word in the show, explain and spell states, replays the fill clip
            // in the fill state, and leaves the pass screen. In guess mode it does nothing.
            if (StudyState == STATE_SHOW || StudyState == STATE_EXPLAIN)
            {
                Global.UserStatus.UseShortKey = 1;
                PlaySound(0);
            }
            else if (StudyState == STATE_FILL)
            {
                if (selectEngId == -1)
                {
                    PlaySound(0);
                }
                else if (selectEngId == 0) //用pSen1来播放音频，
                {
                    PlaySound(selectEngId + 1);
                }
                else if (selectEngId == 1) //用pSen2来播放音频，
                {
                    PlaySound(selectEngId + 1);
                }
            }

            else if (StudyState == STATE_SPELL)
            {
                Global.UserStatus.UseShortKey = 1;
                PlaySound(0);
            }
            else if (StudyState == STATE_PASS)
            {
                Global.UserStatus.UseShortKey = 1;
                OnPassClick();
            }
        }
        else if (bName == "right")
        {
            // Right arrow is the negative answer: "no" while the word is shown, "wrong" in the
            // explanation, and "next" on the pass screen.
            if (StudyState == STATE_PASS)
            {
                Global.UserStatus.UseShortKey = 1;
                OnPassClick();
            }
            else if (StudyState == STATE_SHOW)
            {
                Global.UserStatus.UseShortKey = 1;
                OnNoClick();
            }
            else if (StudyState == STATE_EXPLAIN)
            {
                Global.UserStatus.UseShortKey = 1;
                OnWrongClick();
            }
        }
        else if (bName == "left")
        {
            // Left arrow is the positive answer: "yes" while the word is shown, "right" in the
            // explanation, and "next" on the pass screen.
            if (StudyState == STATE_PASS)
            {
                Global.UserStatus.UseShortKey = 1;
                OnPassClick();
            }
            else if (StudyState == STATE_SHOW)
            {
                Global.UserStatus.UseShortKey = 1;
                OnYesClick();
            }
            else if (StudyState == STATE_EXPLAIN)
            {
                Global.UserStatus.UseShortKey = 1;
                OnRightClick();
            }
        }
    }

    /// <summary>
    /// Confirms in the explanation that the word was known, and WordSort records a success. Once
    /// WordSort reports the word remembered, it joins the lesson's completed list. The next word
    /// follows at once, without the pass screen.
    /// </summary>
    private void OnRightClick()
    {
        OnClick(Global.BUTTON_RIGHT);
        WordSort.SetResult(AppData.CurrentWord.WordId, true);

        if (WordSort.IsWordRemember(AppData.CurrentWord.WordId))
        {
            Global.User.CurrentLesson.CompleteWordList.Add(AppData.CurrentWord.WordId);
            Global.AddConverWord(AppData.CurrentWord.WordId);
        }
        StatePoint();
    }

    /// <summary>
    /// Records a failure for a word the learner had claimed to know, then shows the word again on
    /// the pass screen.
    /// </summary>
    private void OnWrongClick()
    {
        OnClick(Global.BUTTON_WRONG);
        tPass.text = "请仔细记忆这个单词";
        WordSort.SetResult(AppData.CurrentWord.WordId, false);
        StatePass();
    }

    /// <summary>
    /// Leaves the pass screen. The result was already recorded by whichever handler opened it.
    /// </summary>
    private void OnPassClick()
    {
        OnClick(Global.BUTTON_PASS);
        StatePoint();
    }

    /// <summary>
    /// Gives up on a typing exercise: the BUTTON_CANT branch sets the pass message and WordSort
    /// records a failure.
    /// </summary>
    private void OnSpellClick()
    {
        OnClick(Global.BUTTON_CANT);
        WordSort.SetResult(AppData.CurrentWord.WordId, false);
        StatePass();
    }

    /// <summary>
    /// Toggles the focus mark of the current word; as in StatePoint, the "focused" sprite marks a
    /// focused word. The sprite changes before the list call, so it changes even when WordDelFocus
    /// reports an error or WordFocus reports the word already marked.
    /// </summary>
    private void OnFocusClick()
    {
        OnClick("focus");
        if (Global.User.CurrentLesson.IsWordFocus(AppData.CurrentWord.WordId))
        {
            bFocus.GetComponent<Image>().overrideSprite = Resources.Load<Sprite>("study/focus");
            if (Global.User.CurrentLesson.WordDelFocus(AppData.CurrentWord.WordId) != 0)
            {
                Global.Error("WordDelFocus wordId" + AppData.CurrentWord.WordId + "Error!");
            }
        }
        else
        {
            bFocus.GetComponent<Image>().overrideSprite = Resources.Load<Sprite>("study/focused");
            if (Global.User.CurrentLesson.WordFocus(AppData.CurrentWord.WordId) == 1)
            {
                Global.Log("WordFocus wordId" + AppData.CurrentWord.WordId + " already Added!");
            }
        }
    }

    /// <summary>
    /// Like OnRightClick, but for the typing exercises, and it goes through the pass screen so the
    /// answer stays visible. Only in the blue box does a remembered word also raise
    /// TodayCompleteWord.
    /// </summary>
    private void SpellRight()
    {
        OnClick(Global.BUTTON_SPELLRIGHT);
        WordSort.SetResult(AppData.CurrentWord.WordId, true);
        if (WordSort.IsWordRemember(AppData.CurrentWord.WordId))
        {
            Global.User.CurrentLesson.CompleteWordList.Add(AppData.CurrentWord.WordId);
            Global.AddConverWord(AppData.CurrentWord.WordId);
            if (Global.User.CurrentBoxId == Global.BLUEBOX)
            {
                Global.User.TodayCompleteWord++;
            }
        }
        StatePass();
    }
    /// <summary>
    /// Records a failed typing exercise after three wrong answers. The caller has already put the
    /// word in tWord.
    /// </summary>
    private void SpellWrong()
    {
        OnClick(Global.BUTTON_SPELLWRONG);
        WordSort.SetResult(AppData.CurrentWord.WordId, false);
        StatePass();
    }

    /// <summary>
    /// Clears every study panel before a new word or the end screen. The assistant sprite and the
    /// info panel are left as they are.
    /// </summary>
    private void HideAll()
    {
        Global.Log("Func HideAll");
        pPoint.SetActive(false); //出现光点
        pAnima.SetActive(false); //单词出现动画
        tSec.gameObject.SetActive(false); //剩余倒计时的秒数
        pShow.SetActive(false);//底部播放一二句话的地方
        tExplain.gameObject.SetActive(false); //单词解释
        pExplain.SetActive(false); //单词显示之后，自动显示的解释
        pPass.SetActive(false); //总结 - 无此单词
        pSpell.SetActive(false); //拼写单词
        bBack.gameObject.SetActive(false);//返回按纽,左上角的返回钮

        // When aids are enabled, this also drops a raised aid panel back to its lowered position.
        ShowpMem(false); //记忆法显示
        bInfo.gameObject.SetActive(false); //词汇信息按钮
        pWord.SetActive(false);
        pMain.SetActive(false); //下面显示的那块地方，认识还是不认识的部分，也是单词解释部分 
        pEnd.SetActive(false);
        pReview.SetActive(false);  //复习背景之类的
        pBoard.SetActive(false);

        tWord.gameObject.SetActive(false); //要认识的单词
    }

    /// <summary>
    /// Ends the session once GetNextWord returns 0. In the white box on study loop 0, the lesson is
    /// saved as complete; SaveLesson then moves it into the yellow box and offers Continue. Every
    /// other case shows today's and the total statistics with only the back button.
    /// </summary>
    private void StateEnd()
    {
        Global.Log("Func StateEnd");
        StudyState = STATE_END;

        HideAll();

        if (Global.User.CurrentBoxId == Global.WHITEBOX &&  Global.User.CurrentLesson.StudyLoop == 0)
        {
            modalWaitting.Show("正在保存数据，请稍候...");
            // StopAllCoroutines halts every coroutine on this component before the save begins,
            // including the word animation, any aid request and the audio download started in
            // Start.
            StopAllCoroutines();
            StartCoroutine(SaveLesson(1));
        }
        else
        {
            pEnd.SetActive(true);
            // Minutes are seconds divided by 60, rounded to one decimal: 600 study seconds show as
            // 10.
            float StudyMin1 = (float)Global.User.TodayStudySec / 60;
            float ValidMin1 = (float)Global.User.TodayValidSec / 60;
            float ExamMin1 = (float)Global.User.TodayExamSec / 60;
            float StudyMin2 = ((float)Global.User.TotalStudySec + Global.User.TodayStudySec) / 60;
            float ValidMin2 = ((float)Global.User.TotalValidSec + Global.User.TodayValidSec) / 60;
            float ExamMin2 = ((float)Global.User.TotalExamSec + Global.User.TodayExamSec) / 60;
            int CompleteWord1 = Global.User.TodayCompleteWord;
            int CompleteWord2 = Global.User.TotalCompleteWord + Global.User.TodayCompleteWord;
            float ValidPercentage1 = 0;
            // Focus is valid time plus exam time over study time, in percent. For example, 420
            // valid and 60 exam seconds out of 600 give 80. With no study time it stays 0 instead
            // of dividing by zero.
            if (Global.User.TodayStudySec != 0)
                ValidPercentage1 = ((float)(100 * (Global.User.TodayValidSec + Global.User.TodayExamSec)) / Global.User.TodayStudySec);
            float ValidPercentage2 = 0;
            if (Global.User.TotalStudySec + Global.User.TodayStudySec != 0)
                ValidPercentage2 = ((float)(100 * (Global.User.TotalValidSec + Global.User.TotalExamSec + Global.User.TodayValidSec + Global.User.TodayExamSec)) / (Global.User.TotalStudySec + Global.User.TodayStudySec));

            tEndTip.text = "您今日使用时间为" + Math.Round(StudyMin1, 1).ToString() + "分" +
                "\n您今日有效学习时间为" + Math.Round(ValidMin1, 1).ToString() + "分" +
                "\n您今日测试时间为" + Math.Round(ExamMin1, 1).ToString() + "分" +
                "\n您今日掌握单词为" + CompleteWord1.ToString() + "个" +
                "\n您今日专注度为" + Math.Round(ValidPercentage1, 1).ToString() + "%" +
                "\n-----" +
                "\n您总计使用时间为" + Math.Round(StudyMin2, 1).ToString() + "分" +
                "\n您总计有效学习时间为" + Math.Round(ValidMin2, 1).ToString() + "分" +
                "\n您总计测试时间为" + Math.Round(ExamMin2, 1).ToString() + "分" +
                "\n您总计掌握单词为" + CompleteWord2.ToString() + "个" +
                "\n您总计专注度为" + Math.Round(ValidPercentage2, 1).ToString() + "%" +
                "\n";
            // The back button saves with isComplete 1 through OnEndBackClick; Continue stays
            // hidden on this screen.
            bEndBack.gameObject.SetActive(true);
            tEndBack.gameObject.SetActive(true);
            bContinue.gameObject.SetActive(false);
            tContinue.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Reports the aid chosen for the previous word with act "add". The request body is built from
    /// SelectMemId as soon as StatePoint starts the coroutine, and the reply only goes to the log.
    /// </summary>
    IEnumerator AddMem()
    {
        JSONStr js = new JSONStr();
        js.Add("act", "add");
        js.Add("id", Global.User.UserId.ToString());
        js.Add("pwd", Global.User.PassWord);
        js.Add("mem_id", SelectMemId.ToString());

        string purl = Global.Server + "wordmem.php";
        Global.Log("Wordmem:" + purl);
        WWW w = AppData.POST(purl, js);
        yield return w;
        if (!string.IsNullOrEmpty(w.error))
        {
            Global.Log(w.error);
        }
        else
        {
            Global.Log("Wordmem adduse ret: " + w.text.Trim());
            JSONNode result = JSON.Parse(w.text.Trim());
        }
        // Cleared whether or not the request failed, so a failed report is not sent again.
        SelectMemId = 0;
    }

    /// <summary>
    /// Saves and reloads in three awaited requests: the day statistics, the lesson record and the
    /// book record. An error in one request is logged and the next request still runs. isComplete 1
    /// advances the lesson's box before the record is posted. isBack 1 returns to the main scene
    /// afterwards; otherwise, which only StateEnd asks for, the lesson continues in the yellow box.
    /// </summary>
    IEnumerator SaveLesson(int isComplete,int isBack = 0)
    {
        Global.Log("SaveLesson: " + isComplete);
        //Save User Day Statistic
        WWW www = Global.SaveUserDayStatistic(1);
        yield return www;
        if (!string.IsNullOrEmpty(www.error))
        {
            Global.Log(www.error);
        }

        Global.Log("SaveUserDayStatistic return - " + www.text);
        // res stays null when the request failed, so the server's error field is only checked on a
        // reply that arrived.
        JSONNode res = string.IsNullOrEmpty(www.error) ? JSON.Parse(www.text.Trim()) : null;
        if (res != null && res["error"].AsInt != 0)
        {
            Global.Log("SaveUserDayStatistic error - " + www.text.Trim());
        }

        //Save Lesson Record
        if (isComplete == 1)
        {
            // Read before SetLessonComplete overwrites BoxId, so SaveLessonRecord still receives
            // the box the lesson had before the move.
            int OldBoxId = Global.User.CurrentLesson.BoxId; //记些当前宝箱号
            SetLessonComplete(Global.User.CurrentLesson);
            www = Global.SaveLessonRecord(1, OldBoxId);
        }
        else
        {
            www = Global.SaveLessonRecord(0, 0);
        }
        yield return www;
        if (!string.IsNullOrEmpty(www.error))
        {
            Global.Log(www.error);
        }
        Global.Log("SaveLessonRecord return - " + www.text);

        JSONNode res1 = string.IsNullOrEmpty(www.error) ? JSON.Parse(www.text.Trim()) : null;
        // Emptied before the book record is reloaded, sorted and marked below.
        AppData.LessonInBox.Clear();

        //获取Book Record
        string url = Global.Server + "userstudy.php";
        JSONStr js = new JSONStr();
        js.Add("act", "load");
        js.Add("id", Global.User.UserId.ToString());
        js.Add("pwd", Global.User.PassWord);
        js.Add("book", Global.User.CurrentBookId.ToString());
        js.Add("major_ver", Global.MajorVer.ToString());
        js.Add("minor_ver", Global.MinorVer.ToString());
        js.Add("revision_ver", Global.RevisionVer.ToString());
        js.Add("client_type", Global.ClinetType.ToString());

        Global.Log("LoadBookRecord:" + url);
        www = AppData.POST(url, js);
        yield return www;
        Global.Log("LoadBookRecord return" + www.text.Trim()); 
        Global.LoadBookRecord(www.text);
        AppData.SortLessonInBox();
        AppData.SetLessonAbleStudy();

        // When leaving the study screen after completing the lesson, the lesson is dropped as
        // current and the box is reset to INITBOX. After an unfinished save the lesson stays
        // current.
        if (isBack == 1)
        {
            if (isComplete == 1)
            {
                Global.User.CurrentLesson = null;
                Global.User.CurrentBoxId = Global.INITBOX;
            }
            // This loop only logs the reloaded lessons of the current book.
            foreach (AppData.LessonInfo li in AppData.LessonList)
            {
                if (li.BookId == Global.User.CurrentBookId)
                {

                    Global.Log("book_id:" + li.BookId.ToString() + " lesson_id:" + li.LessonId.ToString() + " box_id:" + li.BoxId.ToString() + " study_loop:" + li.StudyLoop.ToString());
                }
            }
            // LoadLevel replaces this scene, and yield break keeps the end-screen code below from
            // running.
            Application.LoadLevel("main");
            yield break;
        }
            // Continues after the white box's first loop: the remaining words are studied in the
            // yellow box now, whatever SetLessonComplete chose for the lesson's BoxId.
            Global.User.CurrentBoxId = Global.YELLOWBOX; //赋予下一个学习的宝箱为yellow
            AppData.StudyWordList.Clear();
            if (Global.User.CurrentLesson == null)
            {
                Global.Error("CurrentLesson is null!");
                yield break;
            }

            // The study list is rebuilt from the lesson's words that IsWordComplete doesn't report
            // as complete.
            foreach (AppData.LessonInfo.TinyWordInfo twi in Global.User.CurrentLesson.WordList)
            {
                if (!Global.User.CurrentLesson.IsWordComplete(twi.WordId))
                {
                    AppData.StudyWordList.Add(twi.WordId);
                }
            }
            Global.User.CurrentLesson.BoxId = Global.YELLOWBOX;
            // WordSort restarts from the rebuilt lesson, so OnContinueClick's StatePoint takes its
            // first word from here.
            WordSort.InitWord(Global.User.CurrentLesson, Global.User.TrueMemoryEngine);
            Global.Log("CurrentBoxId " + Global.User.CurrentBoxId + " -> Global.User.CurrentLesson.BoxId:" + Global.User.CurrentLesson.BoxId);

        pEnd.SetActive(true);
        float StudyMin1 = (float)Global.User.TodayStudySec / 60;
        float ValidMin1 = (float)Global.User.TodayValidSec / 60;
        float ExamMin1 = (float)Global.User.TodayExamSec / 60;
        float StudyMin2 = ((float)Global.User.TotalStudySec + Global.User.TodayStudySec) / 60;
        float ValidMin2 = ((float)Global.User.TotalValidSec + Global.User.TodayValidSec) / 60;
        float ExamMin2 = ((float)Global.User.TotalExamSec + Global.User.TodayExamSec) / 60;
        int CompleteWord1 = Global.User.TodayCompleteWord;
        int CompleteWord2 = Global.User.TotalCompleteWord + Global.User.TodayCompleteWord;

        float ValidPercentage1 = 0;
        if (Global.User.TodayStudySec != 0)
            ValidPercentage1 = ((float)(100 * (Global.User.TodayValidSec + Global.User.TodayExamSec)) / Global.User.TodayStudySec);
        float ValidPercentage2 = 0;
        if (Global.User.TotalStudySec + Global.User.TodayStudySec != 0)
            ValidPercentage2 = ((float)(100 * (Global.User.TotalValidSec + Global.User.TotalExamSec + Global.User.TodayValidSec + Global.User.TodayExamSec)) / (Global.User.TotalStudySec + Global.User.TodayStudySec));

        tEndTip.text = "您今日使用时间为" + Math.Round(StudyMin1, 1).ToString() + "分" +
            "\n您今日有效学习时间为" + Math.Round(ValidMin1, 1).ToString() + "分" +
            "\n您今日测试时间为" + Math.Round(ExamMin1, 1).ToString() + "分" +
            "\n您今日掌握单词为" + CompleteWord1.ToString() + "个" +
            "\n您今日专注度为" + Math.Round(ValidPercentage1, 1).ToString() + "%" +
            "\n-----" +
            "\n您总计使用时间为" + Math.Round(StudyMin2, 1).ToString() + "分" +
            "\n您总计有效学习时间为" + Math.Round(ValidMin2, 1).ToString() + "分" +
            "\n您总计测试时间为" + Math.Round(ExamMin2, 1).ToString() + "分" +
            "\n您总计掌握单词为" + CompleteWord2.ToString() + "个" +
            "\n您总计专注度为" + Math.Round(ValidPercentage2, 1).ToString() + "%" +
            "\n";
        // Unlike StateEnd's own screen, this one offers Continue and hides the back button.
        bEndBack.gameObject.SetActive(false);
        tEndBack.gameObject.SetActive(false);
        bContinue.gameObject.SetActive(true);
        tContinue.gameObject.SetActive(true);
        // Closes the wait panel that StateEnd opened before starting this save.
        modalWaitting.ClosePanel(); 

    }

    /// <summary>
    /// Moves a completed lesson to its next box. On loop 0 a follow book goes white, yellow, green,
    /// blue, purple, then back to yellow; INITBOX and ALLBOX count as white. A quick book, and a
    /// follow book on later loops, sends white and yellow to green, then green to purple when clean
    /// or blue otherwise, blue to purple and purple to yellow. The one exception is white in a
    /// follow book on a later loop, which goes to green when clean and yellow otherwise. Other
    /// boxes and book types keep their box.
    /// </summary>
    private void SetLessonComplete(AppData.LessonInfo lessonInfo)
    {
        if (lessonInfo.StudyLoop == 0)
        {
            if (lessonInfo.BookType == Global.BOOKTYPE_FOLLOW)
            {
                switch (lessonInfo.BoxId)
                {
                    case Global.INITBOX:
                    case Global.ALLBOX:
                    case Global.WHITEBOX:
                        {
                            lessonInfo.BoxId = Global.YELLOWBOX;
                            break;
                        }
                    case Global.YELLOWBOX:
                        {
                            lessonInfo.BoxId = Global.GREENBOX;
                            break;
                        }
                    case Global.GREENBOX:
                        {
                            lessonInfo.BoxId = Global.BLUEBOX;
                            break;
                        }
                    case Global.BLUEBOX:
                        {
                            lessonInfo.BoxId = Global.PURPLEBOX;
                            break;
                        }
                    case Global.PURPLEBOX:
                        {
                            lessonInfo.BoxId = Global.YELLOWBOX;
                            break;
                        }
                    default:
                        break;
                }
            }
            else if (lessonInfo.BookType == Global.BOOKTYPE_QUICK)
            {
                switch (lessonInfo.BoxId)
                {
                    case Global.INITBOX:
                    case Global.ALLBOX:
                    case Global.WHITEBOX:
                        {
                            lessonInfo.BoxId = Global.GREENBOX;
                            break;
                        }
                    case Global.YELLOWBOX:
                        {
                            lessonInfo.BoxId = Global.GREENBOX;
                            break;
                        }
                    case Global.GREENBOX:
                        {
                            // "Clean" means both DifficultVocabulary and FocusList are empty.
                            if (lessonInfo.DifficultVocabulary.Count == 0 && lessonInfo.FocusList.Count == 0)
                            {
                                lessonInfo.BoxId = Global.PURPLEBOX;
                            }
                            else
                            {
                                lessonInfo.BoxId = Global.BLUEBOX;
                            }
                            break;
                        }
                    case Global.BLUEBOX:
                        {
                            lessonInfo.BoxId = Global.PURPLEBOX;
                            break;
                        }
                    case Global.PURPLEBOX:
                        {
                            lessonInfo.BoxId = Global.YELLOWBOX;
                            break;
                        }
                    default:
                        break;
                }
            }
        }
        else
        {
            if (lessonInfo.BookType == Global.BOOKTYPE_FOLLOW)
            {
                switch (lessonInfo.BoxId)
                {
                    case Global.INITBOX:
                    case Global.ALLBOX:
                    case Global.WHITEBOX:
                        {
                            if (lessonInfo.DifficultVocabulary.Count == 0 && lessonInfo.FocusList.Count == 0)
                            {
                                lessonInfo.BoxId = Global.GREENBOX;
                            }
                            else
                            {
                                lessonInfo.BoxId = Global.YELLOWBOX;
                            }
                            break;
                        }
                    case Global.YELLOWBOX:
                        {
                            lessonInfo.BoxId = Global.GREENBOX;
                            break;
                        }
                    case Global.GREENBOX:
                        {
                            if (lessonInfo.DifficultVocabulary.Count == 0 && lessonInfo.FocusList.Count == 0)
                            {
                                lessonInfo.BoxId = Global.PURPLEBOX;
                            }
                            else
                            {
                                lessonInfo.BoxId = Global.BLUEBOX;
                            }
                            break;
                        }
                    case Global.BLUEBOX:
                        {
                            lessonInfo.BoxId = Global.PURPLEBOX;
                            break;
                        }
                    case Global.PURPLEBOX:
                        {
                            lessonInfo.BoxId = Global.YELLOWBOX;
                            break;
                        }
                    default:
                        break;
                }
            }
            else if (lessonInfo.BookType == Global.BOOKTYPE_QUICK)
            {
                switch (lessonInfo.BoxId)
                {
                    case Global.INITBOX:
                    case Global.ALLBOX:
                    case Global.WHITEBOX:
                        {
                            lessonInfo.BoxId = Global.GREENBOX;
                            break;
                        }
                    case Global.YELLOWBOX:
                        {
                            lessonInfo.BoxId = Global.GREENBOX;
                            break;
                        }
                    case Global.GREENBOX:
                        {
                            if (lessonInfo.DifficultVocabulary.Count == 0 && lessonInfo.FocusList.Count == 0)
                            {
                                lessonInfo.BoxId = Global.PURPLEBOX;
                            }
                            else
                            {
                                lessonInfo.BoxId = Global.BLUEBOX;
                            }
                            break;
                        }
                    case Global.BLUEBOX:
                        {
                            lessonInfo.BoxId = Global.PURPLEBOX;
                            break;
                        }
                    case Global.PURPLEBOX:
                        {
                            lessonInfo.BoxId = Global.YELLOWBOX;
                            break;
                        }
                    default:
                        break;
                }
            }
           
        }
        // Runs for every lesson, so the completed list is emptied even when the box didn't change.
        lessonInfo.CompleteWordList.Clear();
    }

    /// <summary>
    /// Loads the next word from WordSort into AppData.CurrentWord and returns 1. It returns 0 when
    /// WordSort has no word left or the id isn't in the word data; StatePoint ends the session on 0
    /// either way.
    /// </summary>
    private int GetNextWord()
    {
        int id = WordSort.GetNextWord();
        if (id == 0)
        {
            Global.Log("WordSort.GetNextWord - 0 ,process end!!!");
            return 0;
        }
        AppData.CurrentWord = AppData.GetWordById(id);
        // CurrentWord is null in this case, but StatePoint goes straight to StateEnd, which reads
        // no word fields.
        if (AppData.CurrentWord == null)
        {
            Global.Error("CurrentWordId Error!!!!  GetWordById()  can't find wordid " + id + " in lessonid " + Global.User.CurrentLesson.LessonId + " bookid " + Global.User.CurrentBookId);
            return 0;
        }
        Global.Log("GetNextWord - " + AppData.CurrentWord.Word);
        return 1;
    }

    /// <summary>
    /// Shows the word and waits for yes or no under a countdown of TIME_TO_SHOW seconds. When the
    /// countdown runs out, CheckRemain opens the pass screen with a timeout message but records no
    /// result.
    /// </summary>
    private void StateShow()
    {
        Global.Log("Func StateShow");
        StudyState = STATE_SHOW;
        // The word's sound plays as soon as it appears. AddWordAnima set its clip before either
        // path that leads here.
        PlaySound(0);
        tWord.gameObject.SetActive(false);

        if (AppData.CurrentWord.Word.Length > 12)
            tWord.fontSize = 47;
        else
        {
            tWord.fontSize = 60;

        }

        // The length rule is always overridden by the line-count rule below, which assigns a size
        // in every branch. Splitting on '\r' gives one more part than there are breaks: three
        // breaks give four parts and size 25, four or more give 17, and fewer give 32.
        if (AppData.CurrentWord.Explain.Length > 28)
            tExplain.fontSize = 25;
        else
        {
            tExplain.fontSize = 32;
        }
        if (AppData.CurrentWord.Explain.Split('\r').Length >= 5)
        {
            tExplain.fontSize = 17;
        }
        else if (AppData.CurrentWord.Explain.Split('\r').Length >= 4)
            tExplain.fontSize = 25;
        else
        {
            tExplain.fontSize = 32;
        }

        // Needed when a key during the animation reaches StateShow, so AddWordAnima doesn't go on
        // and call StateShow a second time.
        StopCoroutine("AddWordAnima");
        pWord.SetActive(true);
        pShow.SetActive(true); //最下面那块长方形的提示框
        RemainSec = Global.TIME_TO_SHOW;//倒计时
        tSec.text = RemainSec.ToString();
        tSec.gameObject.SetActive(true);
    }

    /// <summary>
    /// CheckTime calls this every ASSISTANT_ACTION_TIME seconds. It plays the next queued assistant
    /// event, if there is one, and fills its text with the nickname and the user's title; the user
    /// name stands in when the nickname is empty.
    /// </summary>
    private void ShowAssistant()
    {
        if (Global.User.EnableAssistant == 0)
            return;

        SpriteAct.SpriteEvent se = SpriteAct.GetAct();
        if (se != null)
        {
            sA.SetActive(true);
            sA.GetComponent<Animator>().Play(se.ActionName);
            string displayName = "";
            if (Global.User.NickName == "")
                displayName = Global.User.UserName;
            else
                displayName = Global.User.NickName;
            tTalk.text = se.Words.Replace("%nickname%", displayName).Replace("%title%", Global.User.Title);
        }
    }


    /// <summary>
    /// Runs once per one-second tick while the timer isn't paused. It pauses study after
    /// ASSISTANT_BREAK_TIME seconds without an OnClick, and judges each ASSISTANT_VALID_LOOP
    /// seconds of study for tiredness. It also shows an assistant event every ASSISTANT_ACTION_TIME
    /// seconds and queues milestone events for daily study time and total errors.
    /// </summary>
    private void CheckTime()
    {
        Global.UserStatus.BackTimerSec++;
        Global.UserStatus.BackTimerValidSec++;

        ValidCountSec++;
        // Pausing stops FixedUpdate's ticks, so neither this method nor the countdown runs again
        // until the dialog's callback GoOnStudy resumes them.
        if (ValidCountSec >= Global.UserStatus.ASSISTANT_BREAK_TIME)//超时了一分钟不操作
        {
            Global.UserStatus.BackTimerStatus = Global.UserStatus.BACK_TIMER_PAUSE;
            Global.UserStatus.AssistantTotalTimesInLoop = 0;
            Global.UserStatus.AssistantErrorTimesInLoop = 0;
            Global.UserStatus.AssistantYesNoTimesInLoop = 0;
            // The break events cycle from Break1 to Break4 and then start over, one step per
            // pause.
            if (Global.UserStatus.AssistantBreakTimes == 0)
            {
                SpriteAct.AddEvent("Break1", 1); Global.UserStatus.AssistantBreakTimes = 1;
            }
            else if (Global.UserStatus.AssistantBreakTimes == 1)
            {
                SpriteAct.AddEvent("Break2", 1); Global.UserStatus.AssistantBreakTimes = 2;
            }
            else if (Global.UserStatus.AssistantBreakTimes == 2)
            {
                SpriteAct.AddEvent("Break3", 1); Global.UserStatus.AssistantBreakTimes = 3;
            }
            else if (Global.UserStatus.AssistantBreakTimes == 3)
            {
                SpriteAct.AddEvent("Break4", 1); Global.UserStatus.AssistantBreakTimes = 0;
            }
            modalPanel.ChoiceOne("您长时间没有操作，计时暂停", "确定", GoOnStudy);
            return;
        }

        // Every ASSISTANT_VALID_LOOP seconds the loop counters are judged and then cleared. Too
        // few clicks queue a Tired event, cycling through four. Otherwise, an error share above
        // ASSISTANT_LOOP_ERROR_PERCENT queues a TiredShort event, cycling through three; for
        // example, 12 errors out of 40 give 0.3.
        if (Global.UserStatus.BackTimerValidSec >= Global.UserStatus.ASSISTANT_VALID_LOOP)//超过五分钟。
        {
            Global.UserStatus.BackTimerValidSec = 0;
            if (Global.UserStatus.AssistantTotalTimesInLoop < Global.UserStatus.ASSISTANT_LOOP_CLICK)
            {
                if (Global.UserStatus.AssistantTiredTimes == 0)
                {
                    SpriteAct.AddEvent("Tired1", 1);
                    Global.UserStatus.AssistantTiredTimes = 1;
                }
                else if (Global.UserStatus.AssistantTiredTimes == 1)
                {
                    SpriteAct.AddEvent("Tired2", 1);
                    Global.UserStatus.AssistantTiredTimes = 2;
                }
                else if (Global.UserStatus.AssistantTiredTimes == 2)
                {
                    SpriteAct.AddEvent("Tired3", 1);
                    Global.UserStatus.AssistantTiredTimes = 3;
                }
                else if (Global.UserStatus.AssistantTiredTimes == 3)
                {
                    SpriteAct.AddEvent("Tired4", 1);
                    Global.UserStatus.AssistantTiredTimes = 0;
                }
            }
            else
            {
                if (((double)Global.UserStatus.AssistantErrorTimesInLoop / Global.UserStatus.AssistantTotalTimesInLoop) > Global.UserStatus.ASSISTANT_LOOP_ERROR_PERCENT)
                {
                    if (Global.UserStatus.AssistantTiredShortTimes == 0)
                    {
                        SpriteAct.AddEvent("TiredShort1", 1);
                        Global.UserStatus.AssistantTiredShortTimes = 1;
                    }
                    else if (Global.UserStatus.AssistantTiredShortTimes == 1)
                    {
                        SpriteAct.AddEvent("TiredShort2", 1);
                        Global.UserStatus.AssistantTiredShortTimes = 2;
                    }
                    else if (Global.UserStatus.AssistantTiredShortTimes == 2)
                    {
                        SpriteAct.AddEvent("TiredShort3", 1);
                        Global.UserStatus.AssistantTiredShortTimes = 0;
                    }
                }
            }
            Global.UserStatus.AssistantTotalTimesInLoop = 0;
            Global.UserStatus.AssistantErrorTimesInLoop = 0;
            Global.UserStatus.AssistantYesNoTimesInLoop = 0;
        }

        // BackTimerSec grows by one each tick here, so this fires once every ASSISTANT_ACTION_TIME
        // ticks.
        if (Global.UserStatus.BackTimerSec % Global.UserStatus.ASSISTANT_ACTION_TIME == 0)
        {
            ShowAssistant();
        }

        // Milestones are checked one at a time, in order. Each queues its event once and moves
        // AssistantStudyHardMode on, and the early return leaves the error check for a later tick.
        if (Global.UserStatus.AssistantStudyHardMode == 0)
        {
            if (Global.User.TodayValidSec >= Global.UserStatus.ASSISTANT_FIRST_REST)
            {
                SpriteAct.AddEvent("StudyHard30", 1);
                Global.UserStatus.AssistantStudyHardMode++;
                return;
            }
        }
        else if (Global.UserStatus.AssistantStudyHardMode == 1)
        {
            if (Global.User.TodayValidSec >= Global.UserStatus.ASSISTANT_SECOND_REST)
            {
                SpriteAct.AddEvent("StudyHard60", 1);
                Global.UserStatus.AssistantStudyHardMode++;
                return;
            }
        }
        else if (Global.UserStatus.AssistantStudyHardMode == 2)
        {
            if (Global.User.TodayValidSec >= Global.UserStatus.ASSISTANT_THIRD_REST)
            {
                SpriteAct.AddEvent("StudyHard120", 1);
                Global.UserStatus.AssistantStudyHardMode++;
                return;
            }
        }
        // Once StudyHard500 is queued, the flag keeps it from being queued again here.
        if (Global.UserStatus.AssistantErrorToMany == 0)
        {
            if (Global.UserStatus.AssistantTotalErrorTimes >= Global.UserStatus.ASSISTANT_TOTAL_ERROR)
            {
                SpriteAct.AddEvent("StudyHard500", 1);
                Global.UserStatus.AssistantErrorToMany = 1;
            }
        }
    }

    /// <summary>
    /// Builds the one-second tick from fixed updates. While the back timer is paused, neither
    /// CheckTime nor the countdown advances.
    /// </summary>
    private void FixedUpdate()
    {
        if (Global.UserStatus.BackTimerStatus == Global.UserStatus.BACK_TIMER_PAUSE)
            return;

        tmpMilliSec += 20;
        if (tmpMilliSec >= 1000)
        {
            tmpMilliSec = 0;
            CheckTime();
            CheckRemain();
        }
    }

    /// <summary>
    /// RemainSec counts whole seconds, one per CheckTime tick, and 0 means no countdown is running.
    /// In states not listed below, reaching zero has no effect.
    /// </summary>
    private void CheckRemain()
    {
        if (RemainSec == 0)
            return;

        RemainSec--;
        tSec.text = RemainSec.ToString();
        if (RemainSec == 0)
        {
            // In a typing state a timeout counts as a failed answer. In the show state it only
            // opens the pass screen.
            if (StudyState == STATE_SPELL || StudyState == STATE_FILL || StudyState == STATE_GUESS)
            {
                OnClick(Global.BUTTON_OUTTIME);
                WordSort.SetResult(AppData.CurrentWord.WordId, false);
                tPass.text = "超时!";
                StatePass();
            }
            else if (StudyState == STATE_SHOW)
            {
                tPass.text = "超时!";
                StatePass();
            }
        }
    }

    /// <summary>
    /// Closes the inactivity dialog and restarts the timer. ValidCountSec is zeroed so that the
    /// idle seconds that caused the pause are not moved into the timers by the next OnClick.
    /// </summary>
    void GoOnStudy()
    {
        modalPanel.ClosePanel();
        Global.UserStatus.BackTimerStatus = Global.UserStatus.BACK_TIMER_VALID;
        ValidCountSec = 0;
    }

    /// <summary>
    /// Fills the pass and explanation views. Outside the white box it writes the word into tWord
    /// with the same font rules as StateShow; the white box keeps its character objects in pWord.
    /// Both sentence texts are cleared first, so a missing sentence leaves its text empty and its
    /// speak button hidden.
    /// </summary>
    void ShowWord()
    {
        if (Global.User.CurrentBoxId != Global.WHITEBOX)
        {
            tWord.text = AppData.CurrentWord.Word;
            tWord.gameObject.SetActive(true);
            if (AppData.CurrentWord.Word.Length > 12)
                tWord.fontSize = 47;
            else
            {
                tWord.fontSize = 60;
            }

            if (AppData.CurrentWord.Explain.Length > 28)
                tExplain.fontSize = 25;
            else
            {
                tExplain.fontSize = 32;
            }
            if (AppData.CurrentWord.Explain.Split('\r').Length >= 5)
            {
                tExplain.fontSize = 17;
            }
            else if (AppData.CurrentWord.Explain.Split('\r').Length >= 4)
                tExplain.fontSize = 25;
            else
            {
                tExplain.fontSize = 32;
            }
        }

        tSen1.text = "";
        tSen2.text = "";
        bSpeak1.gameObject.SetActive(false);
        bSpeak2.gameObject.SetActive(false);

        // Brackets that mark the fill gap are stripped for display, and a speak button shows only
        // for a sentence that exists.
        if (AppData.CurrentWord.SenList.Count >= 2)
        {
            tSen2.text = AppData.CurrentWord.SenList[1].Chn.Replace("[", "").Replace("]", "") + "\n" + AppData.CurrentWord.SenList[1].Eng.Replace("[", "").Replace("]", "");
            bSpeak2.gameObject.SetActive(true);
        }

        if (AppData.CurrentWord.SenList.Count >= 1)
        {
            tSen1.text = AppData.CurrentWord.SenList[0].Chn.Replace("[", "").Replace("]", "") + "\n" + AppData.CurrentWord.SenList[0].Eng.Replace("[", "").Replace("]", "");
            bSpeak1.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Places the phonetic label to the right of the word's center and shows the explanation. The
    /// width is the sum of WList in the white box and the text's preferred width otherwise, so a
    /// word 200 wide puts the label at x 330. The UK spelling wins over the US one, and with
    /// neither the label is empty.
    /// </summary>
    void SetIpaExplain()
    {
        float wordWidth = 0;
        if (Global.User.CurrentBoxId == Global.WHITEBOX)
        {
            foreach (float width in WList)
            {
                wordWidth += width;
            }
        }
        else
        {
            wordWidth = tWord.preferredWidth;
        }
        tIpa.GetComponent<RectTransform>().anchoredPosition = new Vector2(230 + wordWidth / 2, 100);

        tIpa.text = "";
        if (AppData.CurrentWord.Ipauk != "")
        {
            tIpa.text = "[" + AppData.CurrentWord.Ipauk + "]";
        }
        else if (AppData.CurrentWord.Ipaus != "")
        {
            tIpa.text = "[" + AppData.CurrentWord.Ipaus + "]";
        }

        tExplain.text = "";
        tExplain.text += AppData.CurrentWord.Explain;
        tExplain.gameObject.SetActive(true);
    }

    /// <summary>
    /// After the learner said "yes", shows the full word, explanation, sentences and aids, and
    /// waits for right or wrong.
    /// </summary>
    private void StateExplain()
    {
        Global.Log("Func StateExplain");
        StudyState = STATE_EXPLAIN;

        StopCoroutine("AddWordAnima");
        ShowWord();
        tSec.gameObject.SetActive(false);

        pShow.SetActive(false);
        bBack.gameObject.SetActive(true);
        ShowpMem(true);
        bInfo.gameObject.SetActive(true);
        pExplain.SetActive(true);
        pMain.SetActive(true);
        pBoard.SetActive(false);

        SetIpaExplain();
    }

    /// <summary>
    /// Common screen after a no, a wrong answer, a timeout or any typing result. It shows the full
    /// word, explanation and sentences and waits for OnPassClick. The message in tPass is set by
    /// the caller.
    /// </summary>
    private void StatePass()
    {
        Global.Log("Func StatePass");
        StudyState = STATE_PASS;
        tSec.gameObject.SetActive(false); 
        StopCoroutine("AddWordAnima");
        ShowWord();
        pSpell.SetActive(false);
        pShow.SetActive(false);
        pExplain.SetActive(false);
        pPass.SetActive(true);
        tSpell.gameObject.SetActive(false);

        bBack.gameObject.SetActive(true);
        ShowpMem(true);
        bInfo.gameObject.SetActive(true);
        pMain.SetActive(true);
        pBoard.SetActive(false);

        SetIpaExplain();
    }

    /// <summary>
    /// Yellow-box exercise: part of the word is masked and the word's sound plays. Words longer
    /// than seven characters get 50 seconds instead of TIME_TO_SPELL.
    /// </summary>
    private void StateSpell()
    {
        Global.Log("Func StateSpell");
        StudyState = STATE_SPELL;

        StopCoroutine("AddWordAnima");

        // SetWord branches on StudyState, so the state must be set before this call; the same
        // holds in StateGuess and StateFill.
        SetWord();
        PlaySound(0);

        pSpell.SetActive(true);
        RemainSec = Global.TIME_TO_SPELL;
        if (AppData.CurrentWord.Word.Length > 7)
            RemainSec = 50;
        tSec.text = RemainSec.ToString();
        tSec.gameObject.SetActive(true);
        tExplain.gameObject.SetActive(true);
        tWord.gameObject.SetActive(true);
        pBoard.SetActive(true);
    }
    /// <summary>
    /// Green-box exercise: every letter is masked, and unlike StateSpell no sound plays until the
    /// answer is revealed.
    /// </summary>
    private void StateGuess()
    {
        Global.Log("Func StateGuess");
        StudyState = STATE_GUESS;

        StopCoroutine("AddWordAnima");

        SetWord();

        pSpell.SetActive(true);
        RemainSec = Global.TIME_TO_GUESS;
        if (AppData.CurrentWord.Word.Length > 7)
            RemainSec = 50;
        tSec.text = RemainSec.ToString();
        tSec.gameObject.SetActive(true);
        tExplain.gameObject.SetActive(true);
        tWord.gameObject.SetActive(true);
        pBoard.SetActive(true);
    }
    /// <summary>
    /// Blue-box exercise: the learner fills the word's gap in an example sentence, or spells the
    /// word when no sentence fits.
    /// </summary>
    private void StateFill()
    {
        Global.Log("Func StateFill");
        StudyState = STATE_FILL;

        StopCoroutine("AddWordAnima");

        SetWord();
        // Runs after SetWord so the sound handler sees this word's selectEngId and plays the
        // sentence being filled.
        OnClick("soundword");

        pSpell.SetActive(true);
        RemainSec = Global.TIME_TO_FILL;
        if (AppData.CurrentWord.Word.Length > 7)
            RemainSec = 50;
        tSec.text = RemainSec.ToString();
        tSec.gameObject.SetActive(true);
        tExplain.gameObject.SetActive(true);
        tWord.gameObject.SetActive(true);
        pBoard.SetActive(true);
    }

    /// <summary>
    /// Expected answer, compared without case once the last blank is filled.
    /// </summary>
    private string originContent = "";
    /// <summary>
    /// Mask as first shown. It is restored after a wrong answer, and backspace uses it to tell
    /// typed letters from given ones.
    /// </summary>
    private string fillContent = "";
    
    /// <summary>
    /// 1 spells the bare word, 2 masks the bracketed parts of a sentence, and 3 masks the first
    /// place where a sentence contains the word.
    /// </summary>
    private int fillInMode = 1;
    /// <summary>
    /// In mode 2, the positions of '[' and ']' in the raw sentence, one pair per gap. In mode 3,
    /// the first and last index of the word in the sentence without brackets.
    /// </summary>
    List<int> senStartIndex = new List<int>();
    List<int> senEndIndex = new List<int>();
    /// <summary>
    /// Sentence chosen for the fill exercise. It keeps its value across words until SetWord picks a
    /// new one.
    /// </summary>
    private string selectEng = "";
    private string selectChn = "";

    /// <summary>
    /// Builds tWord's mask and the matching originContent and fillContent for the current state,
    /// and resets the error count.
    /// </summary>
    void SetWord()
    {
        if (StudyState == STATE_SPELL)
        {
            tWord.text = "";
            tSpell.text = "请正确拼写单词";
            tSpell.gameObject.SetActive(true);

            if (AppData.CurrentWord.Word.Length > 12)
                tWord.fontSize = 47;
            else
            {
                tWord.fontSize = 60;
            }
            // Long explanations get 17 here, and there is no line-count rule as in StateShow.
            if (AppData.CurrentWord.Explain.Length > 28)
                tExplain.fontSize = 17;
            else
            {
                tExplain.fontSize = 32;
            }

            // A one-letter word is fully masked.
            if (AppData.CurrentWord.Word.Length == 1)
            {
                tWord.text = "_";
            }
            else if (Global.User.CurrentBoxId == Global.YELLOWBOX) // yellow
            {
                // Yellow box: a run of letters is masked, starting at a random index. Words under
                // 4 characters hide 2 letters, 4 to 7 hide 3, and 8 or more hide 4.
                int fillNum = 0;
                int range = 0;

                if (AppData.CurrentWord.Word.Length < 4)
                {
                    fillNum = 2;
                    range = AppData.CurrentWord.Word.Length - 1;
                }
                else if (AppData.CurrentWord.Word.Length >= 4 && AppData.CurrentWord.Word.Length < 8)
                {    
                    fillNum = 3;
                    range = AppData.CurrentWord.Word.Length - 2;
                }
                else
                {
                    fillNum = 4;
                    range = AppData.CurrentWord.Word.Length - 3;
                }

                // Random.Range with ints excludes the upper bound, so for "apple" (range 3)
                // fillIndex is 0 to 2, and with 1 the mask becomes "a___e". A two-letter word gets
                // range 1, so the index is 0 and both letters are hidden.
                int fillIndex = UnityEngine.Random.Range(0, range);
                int hiddenCount = 0;

                // Non-letters such as spaces or hyphens stay visible and aren't counted, so the
                // hidden run skips over them.
                for (int i = 0; i < AppData.CurrentWord.Word.Length; i++)
                {
                    if (IsLetter(AppData.CurrentWord.Word[i].ToString()))
                    {
                        if ((i >= fillIndex) && hiddenCount < fillNum)
                        {
                            tWord.text = tWord.text + "_";
                            hiddenCount++;
                        }
                        else
                        {
                            tWord.text = tWord.text + AppData.CurrentWord.Word[i].ToString();
                        }
                    }
                    else
                    {
                        tWord.text = tWord.text + AppData.CurrentWord.Word[i].ToString();
                    }
                }
            }
            else
            {
                // Outside the yellow box only the first character stays and every later letter is
                // masked: "apple" becomes "a____".
                for (int i = 0; i < AppData.CurrentWord.Word.Length; i++)
                {
                    if (IsLetter(AppData.CurrentWord.Word[i].ToString()))
                    {
                        if (i == 0)
                        {
                            tWord.text = tWord.text + AppData.CurrentWord.Word[i].ToString();
                        }
                        else
                        {
                            tWord.text = tWord.text + "_";
                        }
                    }
                    else
                    {
                        tWord.text = tWord.text + AppData.CurrentWord.Word[i].ToString();
                    }
                }
            }
            
            // Called after the mask is in tWord, so the label is placed by the mask's width.
            SetIpaExplain();
            originContent = AppData.CurrentWord.Word;
            fillContent = tWord.text;
            currentIndexOfSen = 0;
            fillErrorTimes = 0;
        }
        //猜词义模式
        else if (StudyState == STATE_GUESS)
        {
            tWord.text = "";
            tSpell.text = "请正确拼写单词";
            tSpell.gameObject.SetActive(true);

            if (AppData.CurrentWord.Word.Length > 12)
                tWord.fontSize = 47;
            else
            {
                tWord.fontSize = 60;
            }
            if (AppData.CurrentWord.Explain.Length > 28)
                tExplain.fontSize = 17;
            else
            {
                tExplain.fontSize = 32;
            }

            if (AppData.CurrentWord.Word.Length == 1)
            {
                tWord.text = "_";
            }
            else
            {
                // Guess mode masks every letter, so "well-known" shows as "____-_____".
                for (int i = 0; i < AppData.CurrentWord.Word.Length; i++)
                {
                    if (IsLetter(AppData.CurrentWord.Word[i].ToString()))
                    {
                        tWord.text = tWord.text + "_";
                    }
                    else
                    {
                        tWord.text = tWord.text + AppData.CurrentWord.Word[i].ToString();
                    }
                }
            }

            SetIpaExplain();
            originContent = AppData.CurrentWord.Word;
            fillContent = tWord.text;
            currentIndexOfSen = 0;
            fillErrorTimes = 0; //拼写错误的次数

        }
        else if (StudyState == STATE_FILL)
        {
            // Fill setup: the first sentence that contains '[' gives mode 2. Otherwise, the first
            // sentence whose bracket-free text contains the word, ignoring case, gives mode 3.
            fillInMode = 1;
            tExplain.text = "";
            tWord.text = "";
            tSpell.text = "请正确补全句子里的空白.";
            tSpell.gameObject.SetActive(true);
            fillErrorTimes = 0;
            senStartIndex.Clear();
            senEndIndex.Clear();

            try
            {
                for (int i = 0; i < AppData.CurrentWord.SenList.Count; i++)
                {
                    GetIndexOfSen(senStartIndex, AppData.CurrentWord.SenList[i].Eng, '[');
                    GetIndexOfSen(senEndIndex, AppData.CurrentWord.SenList[i].Eng, ']');
                    if (senStartIndex.Count > 0)
                    {
                        selectChn = AppData.CurrentWord.SenList[i].Chn;
                        selectEng = AppData.CurrentWord.SenList[i].Eng;
                        selectEngId = i;
                        fillInMode = 2;
                        break;
                    }

                    int indexOfSen = AppData.CurrentWord.SenList[i].Eng.ToLower().Replace("[", "").Replace("]", "").IndexOf(AppData.CurrentWord.Word.ToLower());
                    if (indexOfSen != -1)
                    {
                        senStartIndex.Add(indexOfSen);
                        senEndIndex.Add(indexOfSen + AppData.CurrentWord.Word.Length - 1);
                        selectChn = AppData.CurrentWord.SenList[i].Chn.Replace("[", "").Replace("]", "");
                        selectEng = AppData.CurrentWord.SenList[i].Eng.Replace("[", "").Replace("]", "");
                        selectEngId = i;
                        fillInMode = 3;
                        break;
                    }
                }
                //sentence have wrong bracket
                if (CheckSenBracket(selectEng) < 0)
                {
                    fillInMode = 1;
                }

                if (fillInMode == 2)
                {
                    currentIndexOfSen = 0;
                   
                    for (int pairIndex = 0; pairIndex < senStartIndex.Count; pairIndex++)
                    {
                        while (currentIndexOfSen < senStartIndex[pairIndex])
                        {
                            tWord.text = tWord.text + selectEng[currentIndexOfSen].ToString();
                            currentIndexOfSen++;
                        }
                        currentIndexOfSen++;
                        while (currentIndexOfSen < senEndIndex[pairIndex])
                        {
                            if (IsLetter(selectEng[currentIndexOfSen].ToString()))
                            {
                                tWord.text += "_";
                            }
                            else
                            {
                                tWord.text += selectEng[currentIndexOfSen].ToString();
                            }
                            currentIndexOfSen++;
                        }
                        currentIndexOfSen++;
                    }
                    while (currentIndexOfSen < selectEng.Length)
                    {
                        tWord.text += selectEng[currentIndexOfSen].ToString();
                        currentIndexOfSen++;
                    }
                    tExplain.text = selectChn;
                    // Sentences of 120 characters or more use size 17 for both texts.
                    if (tWord.text.Length >= 120)
                    {
                        tWord.fontSize = 17;
                        tExplain.fontSize = 17;
                    }
                    else
                    {
                        tWord.fontSize = 32;
                        tExplain.fontSize = 32;
                    }
                    originContent = selectEng.Replace("[", "").Replace("]", "");
                    fillContent = tWord.text;
                    currentIndexOfSen = 0;
                }

                else if (fillInMode == 3)
                {
                    // Every letter from the start index to the end index, inclusive, is masked;
                    // spaces and punctuation in that range stay visible.
                    for (int i = 0; i < selectEng.Length; i++)
                    {
                        if (IsLetter(selectEng[i].ToString()))
                        {
                            if ((i >= senStartIndex[0]) && (i <= senEndIndex[0]))
                            {
                                tWord.text = tWord.text + "_";
                            }
                            else
                            {
                                tWord.text = tWord.text + selectEng[i].ToString();
                            }
                        }
                        else
                        {
                            tWord.text = tWord.text + selectEng[i].ToString();
                        }
                    }
                    tExplain.text = selectChn;
                    if (tWord.text.Length >= 120)
                    {
                        tWord.fontSize = 17;
                        tExplain.fontSize = 17;
                    }
                    else
                    {
                        tWord.fontSize = 32;
                        tExplain.fontSize = 32;
                    }
                    originContent = selectEng;
                    fillContent = tWord.text;
                    currentIndexOfSen = 0;
                }
            }
            catch (Exception e)
            {
                // Any exception while building the sentence mask falls back to spelling the word.
                Global.Error("SetWord" + e);
                fillInMode = 1;
            }
            // Same mask as the spell exercise outside the yellow box. selectEngId -1 makes the
            // sound keys play the word.
            if (fillInMode == 1)
            {
                tWord.text = "";

                if (AppData.CurrentWord.Word.Length > 12)
                    tWord.fontSize = 47;
                else
                    tWord.fontSize = 60;

                if (AppData.CurrentWord.Explain.Length > 28)
                    tExplain.fontSize = 17;
                else
                {
                    tExplain.fontSize = 32;
                }
                if (AppData.CurrentWord.Word.Length == 1)
                {
                    tWord.text = "_";
                }
                else
                {
                    for (int i = 0; i < AppData.CurrentWord.Word.Length; i++)
                    {
                        if (IsLetter(AppData.CurrentWord.Word[i].ToString()))
                        {
                            if (i == 0)
                            {
                                tWord.text = tWord.text + AppData.CurrentWord.Word[i].ToString();
                            }
                            else
                            {
                                tWord.text = tWord.text + "_";
                            }
                        }
                        else
                        {
                            tWord.text = tWord.text + AppData.CurrentWord.Word[i].ToString();
                        }
                    }
                }

                SetIpaExplain();
                originContent = AppData.CurrentWord.Word;
                fillContent = tWord.text;
                currentIndexOfSen = 0;
                fillErrorTimes = 0;
                selectEngId = -1;
            }
        }

    }

    /// <summary>
    /// Handles a letter code in the three typing states. It fills the leftmost blank; when that was
    /// the last blank, it compares tWord with originContent without case. Codes outside 97 to 122
    /// are ignored.
    /// </summary>
    void OnKeyClick(int keyCode)
    {
        if (StudyState == STATE_SPELL || StudyState == STATE_GUESS || StudyState == STATE_FILL)
        {
            if ((keyCode > 96) && (keyCode < 123)) //a--z
            {
                if (keySound)
                {
                    KeyDownAudio.Play();
                }
                // Only the first "_" is replaced, but the loop keeps counting blanks, so
                // blankCount ends as the number of blanks there were before this key. A value of 1
                // means this key filled the last blank, and only then is the answer checked. For
                // "a__le" the first "p" gives 2 and nothing is checked; the second gives 1 and
                // "apple" is compared.
                int blankCount = 0;
                currentIndexOfSen = 0;
                while (currentIndexOfSen < tWord.text.Length)
                {
                    if (tWord.text[currentIndexOfSen] == '_')
                    {
                        blankCount++;
                        if (blankCount == 1)
                        {
                            tWord.text = tWord.text.Substring(0, currentIndexOfSen) +
                                        ((char)keyCode).ToString() +
                                        tWord.text.Substring(currentIndexOfSen + 1, tWord.text.Length - currentIndexOfSen - 1);
                        }
                    }
                    currentIndexOfSen++;
                }
                // A key pressed when no blank is left gives a count of 0 and changes nothing.
                if (blankCount == 1)
                {
                    if (tWord.text.ToLower() == originContent.ToLower())//done
                    {
                        if (StudyState == STATE_GUESS)
                        {
                            PlaySound(0);
                        }

                        tPass.text = "拼写正确";
                        SpellRight();

                    }
                    else
                    {
                        // The first two wrong answers restore the mask and report the count. The
                        // third shows the word and records a failure through SpellWrong.
                        fillErrorTimes++;
                        if (fillErrorTimes == 1)
                        {
                            tWord.text = fillContent;
                            if (StudyState == STATE_FILL)
                            {
                                tSpell.text = "错误一次,请正确拼写";
                            }
                            else
                            {
                                tSpell.text = "错误一次,请正确拼写";
                            }
                        }
                        else if (fillErrorTimes == 2)
                        {
                            tWord.text = fillContent;
                            if (StudyState == STATE_FILL)
                            {
                                tSpell.text = "错误两次,请正确拼写";
                            }
                            else
                            {
                                tSpell.text = "错误两次,请正确拼写";
                            }
                        }
                        else if (fillErrorTimes == 3)
                        {
                            // tWord receives the word itself in every typing state, the fill
                            // exercise included.
                            tWord.text = AppData.CurrentWord.Word;
                            if (StudyState == STATE_GUESS)
                            {
                                PlaySound(0);
                            }
                            if (StudyState == STATE_FILL)
                            {
                                tPass.text = "<color=\'red\'>错三次，请看左侧的正确例句</color>";
                                SpellWrong();
                            }
                            else
                            {
                                tPass.text = "<color=\'red\'>错三次，请看上面的正确答案</color>";
                                SpellWrong();
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Turns at most one key per frame into an OnClick name, checked in the order below. Nothing is
    /// read while an aid dialog is open, and during the letter animation any key skips the
    /// animation.
    /// </summary>
    void Update()
    {
        if (ShowMemWin == 1)
            return;

        // Input.anyKey stays true while a key is held, but StateShow leaves STATE_ANIMA at once,
        // so the skip happens only once.
        if (StudyState == STATE_ANIMA)
        {
            if (Input.anyKey == true)
            {
                OnClick("anykey");
            }
        }
        else
        {
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                OnClick("up");
            }
            else if (Input.GetKeyDown(KeyCode.DownArrow))
            {
                OnClick("down");
            }
            else if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                OnClick("right");
            }
            else if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                OnClick("left");
            }
            else if (Input.GetKeyDown(KeyCode.Alpha1))
            {
                OnClick("alpha1");
            }
            else if (Input.GetKeyDown(KeyCode.Alpha2))
            {
                OnClick("alpha2");
            }
            else if (Input.GetKeyDown(KeyCode.Space))
            {
                OnClick("space");
            }
            else if (Input.GetKeyDown(KeyCode.Return))
            {
                OnClick("return");
            }
            else if (Input.GetKeyDown(KeyCode.Backspace))
            {
                OnClick("backspace");
            }
            else if (Input.inputString != "")
            {
                // Reached only when none of the named keys was pressed this frame, so Backspace
                // and Return never also arrive as typed characters.
                OnClick("k" + Input.inputString);
            }
        }
    }

    /// <summary>
    /// "Yes" records no result yet. The learner confirms in the explanation with right or wrong.
    /// </summary>
    void OnYesClick()
    {
        OnClick(Global.BUTTON_YES);
        StateExplain();
    }

    /// <summary>
    /// "No" records a failure at once and shows the word on the pass screen.
    /// </summary>
    void OnNoClick()
    {
        OnClick(Global.BUTTON_NO);
        WordSort.SetResult(AppData.CurrentWord.WordId, false);
        tPass.text = "请仔细记忆这个单词";
        StatePass();
    }
    #region Men
    /// <summary>
    /// Raises or lowers the aid panel by animation; isMemUp keeps the panel's position and the
    /// button label in step.
    /// </summary>
    private void OnMemClick()
    {
        OnClick("mem");
        if (isMemUp == 1)
        {
            aMem.Play("study_pmem_down");
            isMemUp = 0;
            tMem.text = "选择助记法";
        }
        else
        {
            aMem.Play("study_pmem_up");
            isMemUp = 1;
            tMem.text = "隐藏助记法";
        }
    }

    /// <summary>
    /// Same as OnMemClick, for the on-screen keyboard panel.
    /// </summary>
    private void OnBoardClick()
    {
        OnClick("board");
        if (isBoardUp == 1)
        {
            aBoard.Play("study_pboard_down");
            isBoardUp = 0;
            tBoard.text = "虚拟键盘";
        }
        else
        {
            aBoard.Play("study_pboard_up");
            isBoardUp = 1;
            tBoard.text = "隐藏键盘";
        }
    }

    /// <summary>
    /// Only flips the flag and the label. The letter and backspace handlers read the flag before
    /// playing the click.
    /// </summary>
    private void OnKeySoundClick()
    {
        if (keySound == false)
        {
            keySound = true;
            bKeySound.GetComponentInChildren<Text>().text = "按键音：开";
        }
        else
        {
            keySound = false;
            bKeySound.GetComponentInChildren<Text>().text = "按键音：关";
        }
    }

    public Animator aMem;
    /// <summary>
    /// 1 while the aid panel is raised. ShowpMem resets it to 0 whenever the panel is shown or
    /// hidden.
    /// </summary>
    int isMemUp = 0;

    public Animator aBoard;
    int isBoardUp = 0;

    /// <summary>
    /// Saves the unfinished lesson with isComplete 0 and returns to the main scene.
    /// </summary>
    private void OnBackClick()
    {
        modalWaitting.Show("正在保存数据，请稍候...");
        StopAllCoroutines();
        StartCoroutine(SaveLesson(0, 1));
    }

    /// <summary>
    /// Shows or hides the aid panel when aids are enabled. Either way, a raised panel is put back
    /// at its lowered position, y 27, without animation, so each word starts with the panel down.
    /// </summary>
    private void ShowpMem(bool show)
    {
        if (Global.User.EnableMem == 0)
            return;
        pMemShow.SetActive(show);
        if (show)
        {
            pMem.gameObject.SetActive(true);
            if (isMemUp == 1)
            {
                pMem.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 27);
                isMemUp = 0;
                tMem.text = "选择助记法";
            }
        }
        else
        {
            pMem.gameObject.SetActive(false);
            if (isMemUp == 1)
            {
                pMem.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, 27);
                isMemUp = 0;
                tMem.text = "选择助记法";
            }
        }
    }

    private void OnInfoClick()
    {
        OnClick("info");
        pInfo.SetActive(true);
    }

    private void OnReviewClick()
    {
        pReview.SetActive(false);
        Application.LoadLevel("main");
    }

    private void OnInfoBackClick()
    {
        OnClick("infoback");
        pInfo.SetActive(false);
    }

    /// <summary>
    /// Saves the lesson as complete, which moves it to its next box, and returns to the main scene.
    /// </summary>
    private void OnEndBackClick()
    {
        modalWaitting.Show("正在保存数据，请稍候...");
        StopAllCoroutines();
        StartCoroutine(SaveLesson(1, 1));
    }

    /// <summary>
    /// Takes the first word of the box that SaveLesson just set up.
    /// </summary>
    private void OnContinueClick()
    {
        StatePoint();
    }
    #endregion

    /// <summary>
    /// Starts each word. It first reports the aid picked for the previous word, then ends the
    /// session when no word is left. Otherwise it clears the screen, sets the focus icon and the
    /// aid panel, and in the white box builds the word's character objects before starting the
    /// animation.
    /// </summary>
    private void StatePoint()
    {
        Global.Log("Func StatePoint");
        StudyState = STATE_POINT;
        if (UserClickMemType != 0)
        {
            StartCoroutine(AddMem());
        }
        UserClickMemType = 0;

        if (GetNextWord() == 0)
        {
            StateEnd();
            return;
        }

        HideAll();

        //显示收藏按纽是红色还是灰色
        if (Global.User.CurrentLesson.IsWordFocus(AppData.CurrentWord.WordId))
        {
            bFocus.GetComponent<Image>().overrideSprite = Resources.Load<Sprite>("study/focused");
        }
        else
        {
            bFocus.GetComponent<Image>().overrideSprite = Resources.Load<Sprite>("study/focus");
        }

        SetMem();

        tExplain.text = "";
        string word = AppData.CurrentWord.Word;
        UseDivide = 0;

        // Only the white box draws the word from character objects; the other boxes show tWord and
        // skip this work.
        if (Global.User.CurrentBoxId == Global.WHITEBOX)
        {
            if (Global.User.EnableDivide == 0)
            {
                AddWord(word);
            }
            else
            {
                // Divided display is used only when a divide entry exists, its word has no space,
                // its divide string differs from the lowercase word and parses. Every other case
                // falls back to one object per letter.
                AppData.WordIdInfo wi = AppData.FindDivideInWordIdList(word);
                if (wi != null)
                {
                    if (wi.Word.IndexOf(" ") != -1)
                    {
                        AddWord(word);
                    }
                    else if (wi.Divide == word.ToLower())
                    {
                        AddWord(word);
                    }
                    else if (GenDivide(wi.Divide) == 0)
                    {
                        // UseDivide must be set before AddWord, which chooses between segments and
                        // letters by it.
                        UseDivide = 1;
                        AddWord(word);
                    }
                    else
                    {
                        AddWord(word);
                    }
                }
                else
                {
                    AddWord(word);
                }
            }
        }
        // Started by name so the StopCoroutine("AddWordAnima") calls in the state methods can stop
        // it; the string form of StopCoroutine doesn't stop a coroutine started from an
        // IEnumerator.
        StartCoroutine("AddWordAnima");
    }

    /// <summary>
    /// Picks which aid to show for a new word. UseMemId 0 lets SetMemByType choose by priority, and
    /// -1 means the learner's own aid. Any other value selects the saved aid with that id, along
    /// with its type.
    /// </summary>
    private void SetMem()
    {
        if (Global.User.EnableMem == 0)
            return;
        Global.Log("SetMem  useMemId - " + AppData.CurrentWord.UseMemId);
        if (AppData.CurrentWord.UseMemId == 0)//没有选择使用记忆法，使用记忆法的情况如下
        {
            SetMemByType(0);
        }
        else if (AppData.CurrentWord.UseMemId == -1) //使用个人记忆法
        {
            SetMemByType(Global.MEM_USER);
            ClickMemButton(Global.MEM_USER);
        }
        else//查找已有的记忆法
        {
            foreach (AppData.Mnemonic mi in AppData.CurrentWord.MemList)
            {
                if (mi.Id == AppData.CurrentWord.UseMemId)
                {
                    SetMemByType(mi.MemType);
                    ClickMemButton(mi.MemType);
                }
            }
        }
    }

    /// <summary>
    /// Refreshes the four typed aid buttons, showing only those whose aid has text, then puts the
    /// aid of memType in the title and tip. Type 0 takes the first of homophonic, morpheme, analogy
    /// and coding that exists and selects its button. When nothing matches, both texts fall back to
    /// the placeholder.
    /// </summary>
    void SetMemByType(int memType)
    {
        Global.Log("Mem nums :" + AppData.CurrentWord.MemList.Count);
        // GetMemByType returns the first aid of a type, so only one aid per type can be shown
        // here.
        AppData.Mnemonic mnemonic = GetMemByType(Global.MEM_HOMOPHONIC);
        if (mnemonic != null && mnemonic.Context != "")
        {
            tMemH.text = mnemonic.Context;
            bMemH.gameObject.SetActive(true);
        }
        else
        {
            tMemH.text = "";
            bMemH.gameObject.SetActive(false);
        }

        mnemonic = GetMemByType(Global.MEM_MORPHEME);
        if (mnemonic != null && mnemonic.Context != "")
        {
            tMemM.text = mnemonic.Context;
            bMemM.gameObject.SetActive(true);

        }
        else
        {
            tMemM.text = "";
            bMemM.gameObject.SetActive(false);
        }

        mnemonic = GetMemByType(Global.MEM_ANALOGY);
        if (mnemonic != null && mnemonic.Context != "")
        {
            tMemA.text = mnemonic.Context;
            bMemA.gameObject.SetActive(true);
        }
        else
        {
            tMemA.text = "";
            bMemA.gameObject.SetActive(false);
        }

        mnemonic = GetMemByType(Global.MEM_CODING);
        if (mnemonic != null && mnemonic.Context != "")
        {
            tMemC.text = mnemonic.Context;
            bMemC.gameObject.SetActive(true);
        }
        else
        {
            tMemC.text = "";
            bMemC.gameObject.SetActive(false);
        }

        if (memType == Global.MEM_MORPHEME)
        {
            AppData.Mnemonic mem = GetMemByType(Global.MEM_MORPHEME);
            if (mem != null)
            {
                tMemTitle.text = "词素法:";
                tMemTip.text = mem.Context;
                return;
            }
        }
        else if (memType == Global.MEM_HOMOPHONIC)
        {
            AppData.Mnemonic mem = GetMemByType(Global.MEM_HOMOPHONIC);
            if (mem != null)
            {
                tMemTitle.text = "谐音法:";
                tMemTip.text = mem.Context;
                return;
            }
        }
        else if (memType == Global.MEM_CODING)
        {
            AppData.Mnemonic mem = GetMemByType(Global.MEM_CODING);
            if (mem != null)
            {
                tMemTitle.text = "联想法:";
                tMemTip.text = mem.Context;
                return;
            }
        }
        else if (memType == Global.MEM_ANALOGY)
        {
            AppData.Mnemonic mem = GetMemByType(Global.MEM_ANALOGY);
            if (mem != null)
            {
                tMemTitle.text = "类比法:";
                tMemTip.text = mem.Context;
                return;
            }
        }
        else if (memType == Global.MEM_NET)
        {
            // A net aid is found by the word's UseMemId, since one word can have several net aids.
            if (AppData.CurrentWord.UseMemId != 0)
            {
                foreach (AppData.Mnemonic mem in AppData.CurrentWord.MemList)
                {
                    if (AppData.CurrentWord.UseMemId == mem.Id)
                    {
                        tMemTitle.text = "网友记忆法:";
                        tMemTip.text = mem.Context;
                        return;
                    }
                }
            }
        }
        else if (memType == Global.MEM_USER)
        {
            // The learner's own aid is the first aid whose UserId is the current user.
            foreach (AppData.Mnemonic mem in AppData.CurrentWord.MemList)
            {
                if (mem.UserId == Global.User.UserId)
                {
                    tMemTitle.text = "我的记忆法:";
                    tMemTip.text = mem.Context;
                    return;
                }
            }
        }
        else if (memType == 0)
        {
            // The priority checks only that an aid exists, so an aid with empty text can still be
            // chosen even though its button was hidden above.
            mnemonic = GetMemByType(Global.MEM_HOMOPHONIC);
            if (mnemonic != null)
            {
                tMemTitle.text = "谐音法:";
                tMemTip.text = mnemonic.Context;
                ClickMemButton(Global.MEM_HOMOPHONIC);
                return;
            }

            mnemonic = GetMemByType(Global.MEM_MORPHEME);
            if (mnemonic != null)
            {
                tMemTitle.text = "词素法:";
                tMemTip.text = mnemonic.Context;
                ClickMemButton(Global.MEM_MORPHEME);
                return;
            }

            mnemonic = GetMemByType(Global.MEM_ANALOGY);
            if (mnemonic != null)
            {
                tMemTitle.text = "类比法:";
                tMemTip.text = mnemonic.Context;
                ClickMemButton(Global.MEM_ANALOGY);
                return;
            }

            mnemonic = GetMemByType(Global.MEM_CODING);
            if (mnemonic != null)
            {
                tMemTitle.text = "联想法:";
                tMemTip.text = mnemonic.Context;
                ClickMemButton(Global.MEM_CODING);

                return;
            }
        }
        tMemTitle.text = "暂无:";
        tMemTip.text = "暂无";
    }

    /// <summary>
    /// Stores the chosen aid id on the current word and on the lesson's entry for that word, so the
    /// choice stays with the lesson.
    /// </summary>
    void SetMemToWord(int MemId)
    {
        AppData.CurrentWord.UseMemId = MemId;
        foreach (AppData.LessonInfo.TinyWordInfo twi in Global.User.CurrentLesson.WordList)
        {
            if (AppData.CurrentWord.WordId == twi.WordId)
            {
                twi.MemId = MemId;
            }
        }
    }
    /// <summary>
    /// Type whose button ClickMemButton last disabled; 0 before any selection.
    /// </summary>
    int CurrentMemButtonId = 0;

    /// <summary>
    /// Marks memType's button as selected by disabling it, after re-enabling the previous one.
    /// ClickMemButton disables only the four typed buttons; for MEM_NET and MEM_USER it only
    /// re-enables the previous one.
    /// </summary>
    void ClickMemButton(int memType)
    {
        NoClickMemButton(CurrentMemButtonId);
        CurrentMemButtonId = memType;
        if (memType == Global.MEM_ANALOGY)
            bMemA.interactable = false;
        else if (memType == Global.MEM_CODING)
            bMemC.interactable = false;
        else if (memType == Global.MEM_HOMOPHONIC)
            bMemH.interactable = false;
        else if (memType == Global.MEM_MORPHEME)
            bMemM.interactable = false;
    }

    /// <summary>
    /// Applies the analogy aid: stores it for the word, raises its local Used count, and selects
    /// its button and tip. It also sets UserClickMemType and SelectMemId so StatePoint reports the
    /// choice. Nothing happens when the word has no analogy aid.
    /// </summary>
    void OnMemAClick()
    {
        OnClick("mema");
        Global.Log("OnMemAClick");
        if (Global.FirstMem == 0)
        {
            Global.FirstMem = 1;

        }
        AppData.Mnemonic mem = GetMemByType(Global.MEM_ANALOGY);
        if (mem != null)
        {
            SetMemToWord(mem.Id);

            mem.Used++;

            ClickMemButton(Global.MEM_ANALOGY);
            SetMemByType(Global.MEM_ANALOGY);

            UserClickMemType = Global.MEM_ANALOGY;
            SelectMemId = mem.Id;
        }
    }

    /// <summary>
    /// Same as OnMemAClick, for the coding aid.
    /// </summary>
    void OnMemCClick()
    {
        OnClick("memc");
        Global.Log("OnMemCClick");
        if (Global.FirstMem == 0)
        {
            Global.FirstMem = 1;

        }
        AppData.Mnemonic mem = GetMemByType(Global.MEM_CODING);
        if (mem != null)
        {
            SetMemToWord(mem.Id);

            mem.Used++;

            ClickMemButton(Global.MEM_CODING);
            SetMemByType(Global.MEM_CODING);

            UserClickMemType = Global.MEM_CODING;
            SelectMemId = mem.Id;

        }
    }

    /// <summary>
    /// Same as OnMemAClick, for the homophonic aid.
    /// </summary>
    void OnMemHClick()
    {
        OnClick("memh");
        Global.Log("OnMemHClick");
        if (Global.FirstMem == 0)
        {
            Global.FirstMem = 1;

        }
        AppData.Mnemonic mem = GetMemByType(Global.MEM_HOMOPHONIC);
        if (mem != null)
        {
            SetMemToWord(mem.Id);

            mem.Used++;

            ClickMemButton(Global.MEM_HOMOPHONIC);
            SetMemByType(Global.MEM_HOMOPHONIC);

            UserClickMemType = Global.MEM_HOMOPHONIC;
            SelectMemId = mem.Id;
        }
    }

    /// <summary>
    /// Same as OnMemAClick, for the morpheme aid.
    /// </summary>
    void OnMemMClick()
    {
        OnClick("memm");
        Global.Log("OnMemMClick");
        if (Global.FirstMem == 0)
        {
            Global.FirstMem = 1;

        }
        AppData.Mnemonic mem = GetMemByType(Global.MEM_MORPHEME);
        if (mem != null)
        {
            SetMemToWord(mem.Id);

            mem.Used++;
            ClickMemButton(Global.MEM_MORPHEME);
            SetMemByType(Global.MEM_MORPHEME);

            UserClickMemType = Global.MEM_MORPHEME;
            SelectMemId = mem.Id;
        }
    }

    List<AppData.Mnemonic> NewMemList = new List<AppData.Mnemonic>();
    /// <summary>
    /// Net aids listed in the dialog; each entry's index matches the index of its toggle.
    /// </summary>
    List<AppData.Mnemonic> MemNList = new List<AppData.Mnemonic>();

    /// <summary>
    /// Opens the net-aid dialog. Old MemItem objects are destroyed by tag, and the list is rebuilt
    /// from net aids that are shared or the learner's own. The first item is applied to the word at
    /// once, and Use stays disabled when the list is empty.
    /// </summary>
    void OnMemNClick()
    {
        OnClick("memn");

        ShowMemWin = 1;
        pMemShowN.SetActive(true);
        Global.Log("OnMemNClick - " + AppData.CurrentWord.WordId + " - " + AppData.CurrentWord.Word);

        MemNList.Clear();
        GameObject[] DestroyItem = GameObject.FindGameObjectsWithTag("MemItem");
        Global.Log("OnMemNClick destroy : " + DestroyItem.Length);
        foreach (GameObject item in DestroyItem)
        {
            Destroy(item);
        }
        int j = 0;
        for (int i = 0; i < AppData.CurrentWord.MemList.Count; i++)
        {
            if (AppData.CurrentWord.MemList[i].IsShared == true ||
                AppData.CurrentWord.MemList[i].UserId == Global.User.UserId)
            {
                if (AppData.CurrentWord.MemList[i].MemType == Global.MEM_NET)
                {
                    MemNList.Add(AppData.CurrentWord.MemList[i]);
                    AddItemToMemN(j, AppData.CurrentWord.MemList[i]);
                    j++;
                }
            }
        }
        Global.Log("MemNList.Count" + MemNList.Count);
        if (MemNList.Count == 0)
        {
            bNUse.interactable = false;
        }
        else
        {
            bNUse.interactable = true;
            // OnMemItemClick(0) is called directly because the first item's isOn was set before
            // its listener was attached.
            OnMemItemClick(0);
            SelectMemIndexInList = 0;
        }
    }

    /// <summary>
    /// Builds one dialog entry from the MemItem prefab, filling its first three Text children in
    /// order with the contributor, the adoption count and the aid text.
    /// </summary>
    private void AddItemToMemN(int index, AppData.Mnemonic mem)
    {
        GameObject newItem = Instantiate(Resources.Load<GameObject>("MemItem"));
        Text[] texts = newItem.GetComponentsInChildren<Text>();
        texts[0].text = "贡献者: " + mem.UserName;
        texts[1].text = "采纳数: " + mem.Used.ToString();
        texts[2].text = mem.Context;

        // Set while the item has no parent; SetParent with worldPositionStays false then keeps it
        // as the local offset under vMem, so item 2 sits at y -180.
        newItem.GetComponent<RectTransform>().position = new Vector3(0, index * (-90), 0);
        newItem.GetComponent<RectTransform>().localScale = new Vector3(1f, 1f, 1f);
        newItem.GetComponent<RectTransform>().SetParent(vMem.transform.GetComponent<RectTransform>(), false);

        Toggle toItem = newItem.GetComponent<Toggle>();
        if (index == 0)
            toItem.isOn = true;
        else
            toItem.isOn = false;

        // The handler takes its index from this call's parameter, so each item keeps its own
        // index. Only a switch to on applies the aid; the other item switching off does nothing.
        toItem.onValueChanged.AddListener(delegate(bool a)
        {
            if (toItem.isOn)
            {
                OnMemItemClick(index);
            }
        });
        toItem.group = tgMem;
    }

    /// <summary>
    /// Applies the net aid at index to the word at once, before Use is pressed.
    /// </summary>
    void OnMemItemClick(int index)
    {
        OnClick("memn");
        SetMemToWord(MemNList[index].Id);
        SelectMemIndexInList = index;
    }

    int SelectMemIndexInList = 0;

    /// <summary>
    /// Confirms the selected net aid: raises its local Used count, shows it as the net tip and
    /// closes the dialog. It also sets UserClickMemType and SelectMemId for StatePoint to report.
    /// </summary>
    void OnNUseClick()
    {
        OnClick("memn");
        MemNList[SelectMemIndexInList].Used++;
        ClickMemButton(Global.MEM_NET);
        if (Global.FirstNetMem == 0)
        {
            Global.FirstNetMem = 1;

        }
        SetMemByType(Global.MEM_NET);
        ShowMemWin = 0;
        pMemShowN.SetActive(false);
        UserClickMemType = Global.MEM_NET;
        SelectMemId = MemNList[SelectMemIndexInList].Id;
    }

    /// <summary>
    /// Closes without Use. A choice already applied through OnMemItemClick stays on the word.
    /// </summary>
    void OnNCloseClick()
    {
        OnClick("memn");
        ShowMemWin = 0;
        pMemShowN.SetActive(false);
    }

    /// <summary>
    /// Opens the own-aid dialog with the learner's saved aid text and share flag. With several
    /// matches the last one wins; with none, the text is empty and sharing is on.
    /// </summary>
    void OnMemUClick()
    {
        OnClick("memu");
        int found = 0;
        foreach (AppData.Mnemonic mem in AppData.CurrentWord.MemList)
        {
            if (mem.UserId == Global.User.UserId)
            {
                if (mem.IsShared == true)
                {
                    toMemU.isOn = true;
                }
                else
                {
                    toMemU.isOn = false;
                }
                iMemU.text = mem.Context;
                found = 1;
            }
        }
        if (found == 0)
        {
            iMemU.text = "";
            toMemU.isOn = true;
        }
        ShowMemWin = 1;
        Global.Log("pMemShowU SetActive");
        pMemShowU.SetActive(true);
    }

    /// <summary>
    /// Ignores text that is empty after trimming. PostMem is started by name.
    /// </summary>
    void OnUPostClick()
    {
        if (iMemU.text.Trim() == "")
        {
            return;
        }
        StartCoroutine("PostMem");
    }

    /// <summary>
    /// Uses the learner's own aid without posting it. The tip comes from MemList through
    /// SetMemByType, so it shows the last posted text, not unsaved edits in iMemU.
    /// </summary>
    void OnUUseClick()
    {
        OnClick("memu");
        if (iMemU.text.Trim() == "")
        {
            return;
        }
        ClickMemButton(Global.MEM_USER);
        if (Global.FirstUserMem == 0)
        {
            Global.FirstUserMem = 1;

        }
        SetMemByType(Global.MEM_USER);
        ShowMemWin = 0;
        pMemShowU.SetActive(false);
        // StatePoint only checks this for nonzero to decide whether to send SelectMemId; the type
        // itself is not read there.
        UserClickMemType = Global.MEM_NET;

        // An aid not yet posted has no id to report.
        AppData.Mnemonic mem = AppData.FindMemPostByCurrentUser();
        SelectMemId = mem == null ? 0 : mem.Id;
    }

    /// <summary>
    /// Saves the learner's own aid. With none yet, a new net aid with Used 1 is added to MemList at
    /// once and posted. If the saved aid's text and share flag match the input, only its local Used
    /// count rises and nothing is sent; otherwise it is updated and posted. On a reply with error
    /// 0, the server's log_id becomes its Id.
    /// </summary>
    IEnumerator PostMem()
    {
        AppData.Mnemonic CurrentUserMem = AppData.FindMemPostByCurrentUser();
        int isChanged = 0;
        if (CurrentUserMem == null)
        {
            CurrentUserMem = new AppData.Mnemonic();
            CurrentUserMem.Word = AppData.CurrentWord.Word;
            CurrentUserMem.Context = iMemU.text;
            CurrentUserMem.IsShared = toMemU.isOn;
            CurrentUserMem.UserId = Global.User.UserId;
            CurrentUserMem.Used = 1;
            CurrentUserMem.OldUsed = 1;
            CurrentUserMem.MemType = Global.MEM_NET;
            CurrentUserMem.UserName = Global.User.UserName;
            CurrentUserMem.NickName = Global.User.NickName;
            // Added before the request, so the word's list already holds the aid even when posting
            // fails. Its Id is not set until a successful reply arrives.
            AppData.CurrentWord.MemList.Add(CurrentUserMem);


            isChanged = 1;
        }
        else
        {
            if (iMemU.text == CurrentUserMem.Context && toMemU.isOn == CurrentUserMem.IsShared)
            {
                CurrentUserMem.Used++;
            }
            else
            {
                CurrentUserMem.Context = iMemU.text;
                CurrentUserMem.IsShared = toMemU.isOn;
                CurrentUserMem.Used++;
                isChanged = 1;
            }
        }
        if (isChanged == 1)
        {
            int share = 0;
            if (CurrentUserMem.IsShared)
                share = 1;
            string purl = Global.Server + "wordmem.php";
            JSONStr js = new JSONStr();
            js.Add("act", "post");
            js.Add("id", Global.User.UserId.ToString());
            js.Add("pwd", Global.User.PassWord);
            // The word and the text are URL-escaped before they go into the request.
            js.Add("word", WWW.EscapeURL(CurrentUserMem.Word));
            js.Add("context", WWW.EscapeURL(CurrentUserMem.Context));
            js.Add("is_shared", share.ToString());
            Global.Log("PostMem :" + purl);
            WWW w = AppData.POST(purl, js);
            yield return w;
            // A network error closes the dialog; after a successful post the dialog stays open.
            if (!string.IsNullOrEmpty(w.error))
            {
                ShowMemWin = 0;
                pMemShowU.SetActive(false);
                yield break;
            }
            Global.Log("PostMem return: " + w.text.Trim());
            if (w.text.Trim() == "" || w.text == null)
            {
                yield break;
            }
            JSONNode result = JSON.Parse(w.text.Trim());
            int error = result["error"].AsInt;
            if (error == 0)
            {
                CurrentUserMem.Id = result["log_id"].AsInt;

            }
            else
            {
                yield break;
            }
        }
    }

    void OnUCloseClick()
    {
        OnClick("memu");
        ShowMemWin = 0;
        pMemShowU.SetActive(false);
    }

    /// <summary>
    /// Re-enables the button for memType; 0 or any other value changes nothing.
    /// </summary>
    void NoClickMemButton(int memType)
    {
        if (memType == Global.MEM_ANALOGY)
            bMemA.interactable = true;
        else if (memType == Global.MEM_CODING)
            bMemC.interactable = true;
        else if (memType == Global.MEM_HOMOPHONIC)
            bMemH.interactable = true;
        else if (memType == Global.MEM_MORPHEME)
            bMemM.interactable = true;
        else if (memType == Global.MEM_NET)
            bMemN.interactable = true;
        else if (memType == Global.MEM_USER)
            bMemU.interactable = true;
    }

    /// <summary>
    /// First aid of the given type in MemList order, or null when there is none.
    /// </summary>
    private AppData.Mnemonic GetMemByType(int memType)
    {
        foreach (AppData.Mnemonic mi in AppData.CurrentWord.MemList)
        {
            if (mi.MemType == memType)
            {
                return mi;
            }
        }
        return null;
    }

    /// <summary>
    /// One display segment of a divided word.
    /// </summary>
    public class DivideInfo
    {
        /// <summary>
        /// Segment text, with commas already removed by GenDivide.
        /// </summary>
        public string Divide;
        /// <summary>
        /// 1 for a segment written in brackets, which is drawn 60 units higher; 0 otherwise.
        /// </summary>
        public int IsUp;
        /// <summary>
        /// Character indices within Divide that carry a single or double line mark, set from the
        /// comma markers.
        /// </summary>
        public List<int> SingleLine = new List<int>();
        public List<int> DoubleLine = new List<int>();
        /// <summary>
        /// Range of characters covered by Ipa. Both ends are -1 when there is no phonetic part, so
        /// no index falls inside it.
        /// </summary>
        public int IpaStart = -1;
        public int IpaEnd = -1;
        public string Ipa = "";
    }

    /// <summary>
    /// Parses a divide string into DivideList and returns 0, or logs and returns -1 when parsing
    /// throws. Text in square brackets becomes a raised segment and the text around it plain
    /// segments, so "ab[cd]ef" gives "ab", raised "cd" and "ef".
    /// </summary>
    int GenDivide(string divide)
    {
        try
        {
            Global.Warn("GenDivide : " + divide);
            // '+' becomes '-', so both appear as a hyphen in the segment text; neither one splits
            // a segment.
            divide = divide.Replace("+", "-");
            DivideList.Clear();
            string segment = "";
            int isUp = 0;
            int i;
            char c;
            for (i = 0; i < divide.Length; i++)
            {
                c = divide[i];
                // A '[' after plain text closes that text as its own segment; a '[' with no
                // pending text just marks the next segment raised.
                if (c.ToString() == "[")
                {
                    if (segment == "")
                    {
                        isUp = 1;
                    }
                    else
                    {
                        DivideInfo d = new DivideInfo();
                        d.Divide = segment;
                        d.IsUp = isUp;
                        DivideList.Add(d);
                        segment = "";
                        isUp = 1;
                    }
                }
                else if (c.ToString() == "]")
                {
                    // ']' always closes a segment, even an empty one, and the text after it is
                    // plain.
                    DivideInfo d = new DivideInfo();
                    d.Divide = segment;
                    d.IsUp = isUp;
                    DivideList.Add(d);
                    segment = "";
                    isUp = 0;
                }
                else
                {
                    segment = segment + c.ToString();
                }
            }
            // Text after the last bracket becomes a final plain segment.
            if (segment != "")
            {
                DivideInfo d = new DivideInfo();
                d.Divide = segment;
                d.IsUp = isUp;
                DivideList.Add(d);
            }
            foreach (DivideInfo d in DivideList)
            {
                // A segment with slashes must have exactly three, as in "b/oo/u/k". The first,
                // second and fourth parts form the text "book", "oo" is marked from index 1 to 2,
                // and "u" becomes its phonetic label. Any other slash count throws and fails the
                // whole parse.
                int slashNum = Regex.Matches(d.Divide, "/").Count;
                string text = d.Divide;
                if (slashNum != 0)
                {
                    if (slashNum == 3)
                    {
                        // Start and end are measured without commas, which matches the comma-free
                        // Divide built below.
                        string[] parts = d.Divide.Replace(",", "").Split('/');
                        d.Ipa = parts[2];
                        d.IpaStart = parts[0].Length;
                        d.IpaEnd = parts[0].Length + parts[1].Length - 1;
                    }
                    else
                    {
                        throw new Exception("Slash num error!");
                    }
                }
                if (slashNum == 3)
                {
                    string[] parts = d.Divide.Split('/');
                    text = parts[0] + parts[1] + parts[3];
                }
                // charIndex is the index of the last non-comma character read, so a comma marks
                // the character before it. ",," adds that index to DoubleLine and a single ','
                // adds it to SingleLine. "ap,ple" gives SingleLine [1] and Divide "apple"; a comma
                // at the very start records -1.
                int charIndex = -1;
                for (int j = 0; j < text.Length; j++)
                {
                    if (text[j] == ',')
                    {
                        if ((j + 1) < text.Length)
                        {
                            if (text[j + 1] == ',')
                            {
                                Global.Log("Add doubleline " + charIndex.ToString());
                                d.DoubleLine.Add(charIndex);
                                j++;
                            }
                            else
                            {
                                Global.Log("Add SingleLine " + charIndex.ToString());
                                d.SingleLine.Add(charIndex);
                            }
                        }
                        else
                        {
                            // A comma at the very end of the text counts as a single mark.
                            Global.Log("Add doubleline " + charIndex.ToString());
                            d.SingleLine.Add(charIndex);
                        }
                    }
                    else
                    {

                        charIndex++;
                    }
                }
                d.Divide = text.Replace(",", "");
            }
            string summary = DivideList.Count.ToString() + ": ";
            foreach (DivideInfo d in DivideList)
            {
                summary += d.Divide;
                summary = summary + " - " + d.IsUp + ";";
            }
            Global.Warn(summary);
        }
        catch (Exception e)
        {
            Global.Error("GenDivide Error" + e);
            return -1;
        }
        return 0;
    }
    /// <summary>
    /// Width of each laid-out item, a letter or a segment, in layout order. SetIpaExplain and
    /// AddWordAnima reuse these widths.
    /// </summary>
    private List<float> WList = new List<float>();

    /// <summary>
    /// Segments from the last successful GenDivide. AddWord and AddWordAnima read them only when
    /// UseDivide is 1.
    /// </summary>
    List<DivideInfo> DivideList = new List<DivideInfo>();

    /// <summary>
    /// Rebuilds the white-box word in pWord. Old "Char" objects are destroyed, one object per
    /// letter or segment is made and measured into WList, and the objects are centered side by
    /// side, with raised segments 60 units up. Any exception is logged and ends the layout.
    /// </summary>
    void AddWord(string word)
    {
        try
        {
            WList.Clear();
            List<GameObject> goList = new List<GameObject>();
            // pWord is activated for the search because FindGameObjectsWithTag returns only active
            // objects; it is hidden again right after, until a state shows it.
            pWord.SetActive(true);
            GameObject[] DestroyItem = GameObject.FindGameObjectsWithTag("Char");
            Global.Log("Char items before destroy:" + DestroyItem.Length);
            foreach (GameObject item in DestroyItem)
            {
                Destroy(item);
            }
            pWord.SetActive(false);

            float totalWidth = 0;

            if (UseDivide == 0)
            {
                for (int i = 0; i < word.Length; i++)
                {
                    DivideInfo d = new DivideInfo();
                    d.Divide = word[i].ToString();
                    d.IsUp = 0;
                    goList.Add(AddCharacter(i, "Word" + i, d));
                    // A space is not measured; it takes BLANK_WIDTH.
                    float itemWidth = BLANK_WIDTH;
                    if (word[i].ToString() != " ")
                    {
                        itemWidth = goList[i].GetComponent<RectTransform>().sizeDelta.x;
                    }
                    totalWidth += itemWidth;
                    WList.Add(itemWidth);
                }
            }
            else if (UseDivide == 1)
            {
                for (int i = 0; i < DivideList.Count; i++)
                {
                    goList.Add(AddCharacter(i, "Word" + i, DivideList[i]));
                    float itemWidth = goList[i].GetComponent<RectTransform>().sizeDelta.x;
                    totalWidth += itemWidth;
                    WList.Add(itemWidth);
                }
            }

            Global.Log("word.Length:" + word.Length);
            Global.Log("w:" + totalWidth);


            // Items are centered on 0: widths 40, 30 and 50 give a start of -60 and centers at
            // -40, -5 and 35.
            float beginX = -(totalWidth / 2);

            for (int i = 0; i < goList.Count; i++)
            {

                // A space only advances the position; its object is never positioned or parented.
                if (word[i].ToString() == " ")
                {
                    beginX += BLANK_WIDTH;
                }
                else
                {
                    beginX += WList[i] / 2;
                    if (UseDivide == 0)
                        goList[i].GetComponent<RectTransform>().anchoredPosition = new Vector3(beginX, 0, 0);
                    else if (DivideList[i].IsUp == 0)
                        goList[i].GetComponent<RectTransform>().anchoredPosition = new Vector3(beginX, 0, 0);
                    else
                        goList[i].GetComponent<RectTransform>().anchoredPosition = new Vector3(beginX, 60, 0);
                    goList[i].GetComponent<RectTransform>().localScale = new Vector3(1f, 1f, 1f);
                    goList[i].GetComponent<RectTransform>().sizeDelta = new Vector2(WList[i], 100);
                    // Parented with worldPositionStays false, so the anchored position and size
                    // set above are kept under pWord.
                    goList[i].GetComponent<RectTransform>().SetParent(pWord.transform.GetComponent<RectTransform>(), false);

                    beginX += WList[i] / 2;
                }
            }
        }
        catch (Exception e)
        {
            Global.Error(e);
        }
    }

    /// <summary>
    /// Builds one word item with a child Text per character, laid left to right at its preferred
    /// width plus 2. The indices pick the line-marked or phonetic prefab variants, and a phonetic
    /// label goes 30 units up at the first covered character. The item's width is the sum of its
    /// characters.
    /// </summary>
    GameObject AddCharacter(int index, string name, DivideInfo di)
    {
        //单音节还有双音节，现在音标也要显示
        GameObject newGameObject = Instantiate(Resources.Load<GameObject>("Char"));
        newGameObject.name = name;
        float x = 0;
        float ipaX = 0;
        for (int i = 0; i < di.Divide.Length; i++)
        {
            int isSingle = 0;
            int isDouble = 0;
            Text newText;
            foreach (int idx in di.SingleLine)
            {
                if (idx == i)
                    isSingle = 1;
            }
            foreach (int idx in di.DoubleLine)
            {
                if (idx == i)
                    isDouble = 1;
            }
            // Characters in the IPA range use the phonetic prefab variants, with the same line
            // marks.
            if (i >= di.IpaStart && i <= di.IpaEnd)
            {
                if (isSingle == 1)
                    newText = Instantiate(Resources.Load<Text>("StudyIpaCharSingleLine"));
                else if (isDouble == 1)
                    newText = Instantiate(Resources.Load<Text>("StudyIpaCharDoubleLine"));
                else
                    newText = Instantiate(Resources.Load<Text>("StudyIpaChar"));
            }
            else if (isSingle == 1)
                newText = Instantiate(Resources.Load<Text>("StudyCharSingleLine"));
            else if (isDouble == 1)
                newText = Instantiate(Resources.Load<Text>("StudyCharDoubleLine"));
            else
                newText = Instantiate(Resources.Load<Text>("StudyChar"));

            newText.text = di.Divide[i].ToString();
            float charWidth = newText.GetComponent<Text>().preferredWidth + 2;
            newText.GetComponent<RectTransform>().sizeDelta = new Vector2(charWidth, 100);
            newText.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, 0);
            newText.GetComponent<RectTransform>().SetParent(newGameObject.transform.GetComponent<RectTransform>(), false);

            if (i == di.IpaStart)
            {
                ipaX = x;
            }
            x += charWidth;
        }
        if (di.Ipa != "")
        {
            Text newText = Instantiate(Resources.Load<Text>("StudyIpa"));
            newText.text = "/" + di.Ipa + "/";
            float charWidth = newText.GetComponent<Text>().preferredWidth + 2;
            newText.GetComponent<RectTransform>().sizeDelta = new Vector2(charWidth, 100);
            newText.GetComponent<RectTransform>().anchoredPosition = new Vector2(ipaX, 30);
            newText.GetComponent<RectTransform>().SetParent(newGameObject.transform.GetComponent<RectTransform>(), false);
        }
        // This width is what AddWord stores in WList and lays the items out by.
        newGameObject.GetComponent<RectTransform>().sizeDelta = new Vector2(x, 0);

        return newGameObject;
    }

    /// <summary>
    /// Stops all three sources and plays one of them: 0 the word, 1 and 2 the sentences. Any other
    /// value, such as -1, only stops them.
    /// </summary>
    void PlaySound(int sid)
    {
        Sound.Stop(WordSource);
        Sound.Stop(Sen1Source);
        Sound.Stop(Sen2Source);
        if (sid == 0) //单词
            Sound.Play(WordSource);
        else if (sid == 1)
            Sound.Play(Sen1Source);
        else if (sid == 2) //第二句话
            Sound.Play(Sen2Source);
    }

    public AudioSource KeyDownAudio;
    public AudioSource WordSource;
    public AudioSource Sen1Source;
    public AudioSource Sen2Source;
    public AudioSource CharacterSource;

    /// <summary>
    /// Starts a word: the light point shows for 1.1 seconds, the audio clips are set, and the box
    /// decides what follows. Yellow, green and blue go to spelling, guessing and filling. The white
    /// box goes to the show state, with a per-segment animation first when animation is enabled and
    /// the word is divided.
    /// </summary>
    IEnumerator AddWordAnima()
    {
        //按照记音法展示
        string word = AppData.CurrentWord.Word;
        pPoint.SetActive(true);
        yield return new WaitForSeconds(1.1f);
        pPoint.SetActive(false);
        // Clips are assigned after the 1.1-second wait, and all later playback uses them. Sentence
        // clips are assigned only for sentences the word has.
        WordSource.clip = AppData.CurrentWord.WordAudio;
        if (AppData.CurrentWord.SenList.Count > 0)
        {
            Sen1Source.clip = AppData.CurrentWord.SenList[0].SenAudio;
        }
        if (AppData.CurrentWord.SenList.Count > 1)
        {
            Sen2Source.clip = AppData.CurrentWord.SenList[1].SenAudio;
        }
        if (Global.User.CurrentBoxId == Global.WHITEBOX)
        {
            if (Global.User.EnableAnima == 0)
            {
                StateShow();
                yield break;
            }
            if (UseDivide == 0)
            {
                StateShow();
                yield break;
            }
        }
        else if (Global.User.CurrentBoxId == Global.YELLOWBOX)
        {
            StateSpell();
            yield break;
        }
        else if (Global.User.CurrentBoxId == Global.GREENBOX)
        {
            StateGuess();
            yield break;
        }
        else if (Global.User.CurrentBoxId == Global.BLUEBOX)
        {
            StateFill();
            yield break;
        }
        // Without measured items there is nothing to animate.
        if (WList.Count == 0)
        {
            yield break;
        }
        pAnima.SetActive(true);
        // Entering STATE_ANIMA lets Update turn any key into a skip to StateShow.
        StudyState = STATE_ANIMA;
        // Animation objects left from the previous word are removed by tag.
        GameObject[] DestroyItem = GameObject.FindGameObjectsWithTag("CAnima");
        Global.Log("CAnima items before destroy:" + DestroyItem.Length);
        foreach (GameObject item in DestroyItem)
        {
            Destroy(item);
        }
        float totalWidth = 0;
        foreach (float f in WList)
        {
            totalWidth += f;
        }
        // Uses the same centering as AddWord, so each animated segment lands where its static copy
        // sits.
        float beginX = -(totalWidth / 2);
        if (UseDivide == 0)
        {
            for (int i = 0; i < word.Length; i++)
            {
                if (word[i].ToString() == " ")
                {
                    beginX += BLANK_WIDTH;
                }
                else
                {
                    beginX += WList[i] / 2;
                    DivideInfo d = new DivideInfo();
                    d.Divide = word[i].ToString();
                    d.IsUp = 0;
                    AddCharacterAnima(i, "Anima" + i, d, beginX, WList[i]);
                    try
                    {
                        Sound.LoadChar(CharacterSource, word[i].ToString().ToLower());
                        Sound.Play(CharacterSource);
                    }
                    catch (Exception e)
                    {
                        Global.Error("AddWordAnima Audio " + e);
                    }
                    beginX += WList[i] / 2;
                    yield return new WaitForSeconds(0.6f);
                }
            }
        }
        else if (UseDivide == 1)
        {
            for (int i = 0; i < DivideList.Count; i++)
            {
                beginX += WList[i] / 2;
                AddCharacterAnima(i, "Anima" + i, DivideList[i], beginX, WList[i]);
                beginX += WList[i] / 2;
                // Each segment appears 0.6 seconds after the one before it.
                yield return new WaitForSeconds(0.6f);
            }
        }
        // After the last segment the animation panel hides and the word is shown.
        pAnima.SetActive(false);

        StateShow();
    }

    /// <summary>
    /// Animated twin of AddCharacter. It picks the CAnima or CAnimaUp prefab by IsUp, places it at
    /// pos (60 units up when raised) and fills it with character Texts; no phonetic label is drawn
    /// here.
    /// </summary>
    GameObject AddCharacterAnima(int index, string name, DivideInfo di, float pos, float width)
    {
        GameObject ret = null;
        if (di.IsUp == 0)
        {
            ret = Instantiate(Resources.Load<GameObject>("CAnima"));
            ret.GetComponent<RectTransform>().anchoredPosition = new Vector3(pos, 0, 0);
        }
        else if (di.IsUp == 1)
        {
            ret = Instantiate(Resources.Load<GameObject>("CAnimaUp"));
            ret.GetComponent<RectTransform>().anchoredPosition = new Vector3(pos, 60, 0);
        }
        ret.name = name;
        float x = 0;
        for (int i = 0; i < di.Divide.Length; i++)
        {

            int isSingle = 0;
            int isDouble = 0;
            foreach (int idx in di.SingleLine)
            {
                if (idx == i)
                    isSingle = 1;
            }
            foreach (int idx in di.DoubleLine)
            {
                if (idx == i)
                    isDouble = 1;
            }
            Text newText;
            if (i >= di.IpaStart && i <= di.IpaEnd)
            {
                if (isSingle == 1)
                    newText = Instantiate(Resources.Load<Text>("StudyIpaCharSingleLine"));
                else if (isDouble == 1)
                    newText = Instantiate(Resources.Load<Text>("StudyIpaCharDoubleLine"));
                else
                    newText = Instantiate(Resources.Load<Text>("StudyIpaChar"));
            }
            else if (isSingle == 1)
                newText = Instantiate(Resources.Load<Text>("StudyCharSingleLine"));
            else if (isDouble == 1)
                newText = Instantiate(Resources.Load<Text>("StudyCharDoubleLine"));
            else
                newText = Instantiate(Resources.Load<Text>("StudyChar"));

            newText.text = di.Divide[i].ToString();
            float charWidth = newText.GetComponent<Text>().preferredWidth + 2;
            newText.GetComponent<RectTransform>().sizeDelta = new Vector2(charWidth, 100);
            newText.GetComponent<RectTransform>().anchoredPosition = new Vector2(x, 0);
            newText.GetComponent<RectTransform>().SetParent(ret.transform.GetComponent<RectTransform>(), false);
            x += charWidth;
        }
        ret.GetComponent<RectTransform>().localScale = new Vector3(1f, 1f, 1f);
        // Sized from the WList width plus 5.
        ret.GetComponent<RectTransform>().sizeDelta = new Vector2(width + 5, 100);
        ret.GetComponent<RectTransform>().SetParent(pAnima.transform.GetComponent<RectTransform>(), false);
        return ret;
    }

    /// <summary>
    /// Width given to a space in the layout, in place of a measured glyph.
    /// </summary>
    private const float BLANK_WIDTH = 30;

    private ModalWaitting modalWaitting;
    private ModalPanel modalPanel;
    /// <summary>
    /// Records the time when the app is paused and starts Global.CheckOL when it resumes.
    /// </summary>
    public void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            Global.PauseTime = DateTime.Now;
        }
        else
        {
            StartCoroutine(Global.CheckOL());
        }
    }

    /// <summary>
    /// Checks that brackets pair up without nesting. It returns 0 when they do, -1 for a '[' inside
    /// an open pair, -2 for a ']' with none open, and -3 when the sentence ends with one still
    /// open; "a [b] [c" gives -3.
    /// </summary>
    int CheckSenBracket(string sen)
    {
        int status = 0;// 0 -nothing 1--left bracket
        for (int i = 0; i < sen.Length; i++)
        {
            char tmp = sen[i];
            if (tmp == '[')
            {
                if (status == 0)
                {
                    status = 1;
                }
                else
                {
                    return -1;
                }
            }
            else if (tmp == ']')
            {
                if (status == 1)
                {
                    status = 0;
                }
                else
                {
                    return -2;
                }
            }

        }
        if (status == 1)
            return -3;
        return 0;
    }

    /// <summary>
    /// True only for a non-empty string of ASCII letters, so accented letters, digits and
    /// punctuation stay visible in masks and are never blanks.
    /// </summary>
    bool IsLetter(string input)
    {
        Regex regex = new Regex("^[A-Za-z]+$");
        return regex.IsMatch(input);
    }

    /// <summary>
    /// Appends every index of bracket in sentence without clearing positions first; SetWord clears
    /// both lists once, before its sentence loop.
    /// </summary>
    void GetIndexOfSen(List<int> positions, string sentence, char bracket)
    {
        for (int i = 0; i < sentence.Length; i++)
        {
            if (sentence[i] == bracket)
            {
                positions.Add(i);
            }
        }
    }
}
