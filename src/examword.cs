/*
 * Runs a timed fill-in-the-blank vocabulary test in a Unity scene. Start picks the test words, and
 * LoadCoroutine waits for their audio to download. InitPage then builds a page list: an intro
 * page, a question page and a result page for each word, and an end page; PageId walks that list.
 * ShowPage draws the current page and starts the SecCount countdown, while Update turns keystrokes
 * into letters in the blanks and grades the answer once the last blank is filled. A timeout, a
 * graded answer or Enter moves PageId on and calls ShowPage again, and a key on the end page
 * starts SaveExam, which posts the score and returns to the main scene.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using SimpleJSON;

public class examword : MonoBehaviour
{
    public Text tSec;
    public Text tIntro;
    public Text tWord;
    public Text tExplain;
    public Text tCount;
    public GameObject pQuit;


    /// <summary>
    /// Seconds counted by FixedUpdate while StartCountExamSec is non-zero, from the first Space
    /// press on the intro page until SaveExam; saved as total_exam_sec.
    /// </summary>
    public int TotalExamSec;
    /// <summary>
    /// Countdown seconds spent on question pages, counted by SecCount; result-page seconds are not
    /// included. Saved as valid_exam_sec.
    /// </summary>
    public int ValidExamSec;
    /// <summary>
    /// Non-zero while the exam clock runs: set on leaving the intro page and cleared by SaveExam,
    /// which also keeps the end page from starting a second save.
    /// </summary>
    public int StartCountExamSec;
    
    //每次测试的单词数目
    public const int TEST_KIND_BOOK_WORD_NUM = 30;
    //允许听写的时间
    public const int TEST_WAIT_SEC = 15;
    //测试中允许出现的错误放音数目
    public const int TEST_WRONG_CHOICE_NUM = 3;
    //显示结果的停留时间
    public const int SHOW_RESULT_SEC = 3;

    /// <summary>
    /// Kinds of page in PageList; ShowPage, SecCount and Update all branch on PageInfo.PageMode.
    /// </summary>
    const int MODE_PRESS = 0;
    const int MODE_WORD = 1;
    const int MODE_RESULT = 2;
    const int MODE_END = 3;

    /// <summary>
    /// Outcomes passed to ShowPage right after PageId has moved onto a result page, where they pick
    /// the heading; 0, the default, just shows the page.
    /// </summary>
    const int RESULT_RIGHT = 1;
    const int RESULT_WRONG = 2;
    const int RESULT_OUTTIME = 3;

    /// <summary>
    /// 1 masks the word itself, 2 masks the bracketed parts of a sentence, 3 masks the word where
    /// it appears in a sentence; set for each word by GenPageInfo.
    /// </summary>
    int fillInMode = 1;
    /// <summary>
    /// Index into TestWordList of the current question. ShowPage moves it on when a result page is
    /// shown, so for word k (from 0) the question is page 2k+1 and its result is page 2k+2.
    /// </summary>
    public static int TestWordId;
    /// <summary>
    /// Static score counters, reset by GenerateTestWordList. In this file only ListenNum (set to
    /// the number of questions) and ListenRight (raised by AnswerRight) change afterwards; all six
    /// are summed on the end page and saved.
    /// </summary>
    public static int WordNum;
    public static int WordRight;
    public static int ExplainNum;
    public static int ExplainRight;
    public static int ListenNum;
    public static int ListenRight;
    /// <summary>
    /// Run of right answers in a row, which picks the praise clip in AnswerRight; AnswerWrong sets
    /// it back to 0.
    /// </summary>
    public static int ContinusRight;

    /// <summary>
    /// -1 while loading (Update ignores all input), 0 while running, 1 while the quit prompt is
    /// open.
    /// </summary>
    int IsPause;
    /// <summary>
    /// Seconds left in the SecCount countdown; ShowQuit leaves it as it is, so answering N resumes
    /// from the same value.
    /// </summary>
    int RemainSec;
    int RightAnswer;

    int PageId;
    public List<PageInfo> PageList = new List<PageInfo>();

    public AudioSource WordAudio;
    public AudioSource pageAudio;

    /// <summary>
    /// Distinct word ids of the book under test, built by GenerateAllWordList and read only for
    /// book tests.
    /// </summary>
    List<int> AllWordList = new List<int>();
    List<int> TestWordList = new List<int>();




    /// <summary>
    /// Character positions filled in by GenPageInfo: the '[' and ']' indexes in mode 2, or the
    /// first and last index of the word in mode 3.
    /// </summary>
    List<int> senStartIndex = new List<int>();
    List<int> senEndIndex = new List<int>();

    /// <summary>
    /// Scratch index shared by GenPageInfo and Update's key handling; each use sets it before
    /// reading it.
    /// </summary>
    int currentIndexOfSen;
    /// <summary>
    /// Milliseconds gathered toward the next counted second in FixedUpdate.
    /// </summary>
    int tmpMilliSec;


    public class PageInfo
    {
        public int PageMode;
        public int Sec;

        public int WordId;
        /// <summary>
        /// Text shown on the page: the intro text, or for a question page the masked word or
        /// sentence that the player fills in.
        /// </summary>
        public string Word = "";
        /// <summary>
        /// 0 plays the word's own clip, 1 the first example sentence's clip, 2 the second's;
        /// ShowPage reads it to pick pageAudio.clip.
        /// </summary>
        public int audioSource;
        public AppData.WordInfo WordInfo = new AppData.WordInfo();
        public string Explain = "";
        /// <summary>
        /// The full answer without brackets. Typed text is compared with it ignoring case, and it
        /// replaces the input before the result page shows it.
        /// </summary>
        public string originContent = "";
        /// <summary>
        /// Copy of the masked text as it first appeared. Backspace compares the live text with it,
        /// position by position, to find typed letters; replacing a blank keeps the length, so the
        /// positions line up.
        /// </summary>
        public string fillContent = "";
    }
    void Start()
    {
        Global.Log("StartTest mode:" + AppData.TestKind + ", testlexiconid - " + AppData.TestLexiconId + ", testbookid - " + AppData.TestBookId + ", testlessonid - " + AppData.TestLessonId);
        Init();
        //生成
        GenerateAllWordList();
        GenerateTestWordList();

        tIntro.gameObject.SetActive(true);
        tIntro.text = "正在加载数据，请稍候....";

        // Keeps Update from reading input until the first ShowPage, which sets it to 0 and also
        // starts a second DownNetAudio(false) call that is not waited on.
        IsPause = -1;
        StartCoroutine("LoadCoroutine");

    }
    /// <summary>
    /// Only resets the praise streak; the score counters are reset in GenerateTestWordList.
    /// </summary>
    public void Init()
    {

        ContinusRight = 0;
    }

    /// <summary>
    /// Resets both exam timers, downloads audio for the test words, then builds the pages and shows
    /// the intro page.
    /// </summary>
    public IEnumerator LoadCoroutine()
    {

        TotalExamSec = 0;
        ValidExamSec = 0;


        // Each test word id is queued once, so an id that appears twice in TestWordList is
        // downloaded once; duplicates are found by a linear scan of the queue.
        Sound.WordIdQueue.Clear();
        foreach (int s in TestWordList)
        {
            int queued = 0;
            foreach (int t in Sound.WordIdQueue)
            {
                if (t == s)
                {
                    queued = 1;
                    break;
                }
            }
            if (queued == 0)
                Sound.WordIdQueue.Add(s);
        }
        Sound.IsDownComplete = false;
        // Pages are built and shown only after this download coroutine has finished.
        yield return StartCoroutine(Sound.DownNetAudio(true));



        PageId = 0;
        TestWordId = 0;
        InitPage();
        ShowPage();
    }
    /// <summary>
    /// Every call stops pageAudio; only sid 1 then plays its current clip, so PlaySound(0) just
    /// silences the page.
    /// </summary>
    void PlaySound(int sid)
    {
        Global.Log("PlaySound " + sid);
        Sound.Stop(pageAudio);
        if (sid == 1)
        {
            Sound.Play(pageAudio);
        }
    }
    /// <summary>
    /// Counts one second for every 50 calls of 20 ms each, which equals a real second only when the
    /// fixed timestep is 0.02 s. At 1000 the counter resets, and both today's total and this test's
    /// total go up by one.
    /// </summary>
    void FixedUpdate()
    {
        if (StartCountExamSec == 0)
            return;
        tmpMilliSec = tmpMilliSec + 20;
        if (tmpMilliSec >= 1000)
        {
            tmpMilliSec = 0;
            Global.User.TodayExamSec++;
            TotalExamSec++;
        }

    }
    /// <summary>
    /// Builds the page sequence: intro, then question 1 and result 1 through question n and result
    /// n, then end. For n = 30 that is 62 pages. GenPageInfo runs once per word here, so every mask
    /// is fixed before the test starts.
    /// </summary>
    void InitPage()
    {
        PageList.Clear();

        PageInfo pi = new PageInfo();
        if (AppData.TestKind == AppData.TEST_BOOK)
        {
            pi.Word = "程序将对您进行一次测试，\n以判断您对本册书单词的掌握情况。\n" +
                      "题目全部为听写填空题，使用键盘填入正确答案\n"+
                      "按空格键重复播放声音\n"+
                      "测试过程中您可以随时按Esc键退出。\n"+
                      "按空格键开始测试";

        }
        else if (AppData.TestKind == AppData.TEST_LESSON)
        {
            pi.Word = "程序将对您进行一次测试，\n以判断您对本课程单词的掌握情况。\n" +
                      "题目全部为填空题，使用键盘填入正确答案\n" +
                      "测试过程中您可以随时按Esc键退出。\n" +
                      "按空格键开始测试";
        }
        pi.PageMode = MODE_PRESS;
        PageList.Add(pi);

        for (int i = 0; i < TestWordList.Count; i++)
        {
            pi = GenPageInfo(TestWordList[i]);
            pi.PageMode = MODE_WORD;
            PageList.Add(pi);

            pi = new PageInfo();
            pi.PageMode = MODE_RESULT;
            pi.Sec = SHOW_RESULT_SEC;
            PageList.Add(pi);
        }
        pi = new PageInfo();
        pi.PageMode = MODE_END;
        PageList.Add(pi);

    }
    void HideAll()
    {
        tSec.gameObject.SetActive(false);
        tIntro.gameObject.SetActive(false);
        tWord.gameObject.SetActive(false);
        tExplain.gameObject.SetActive(false);
        tCount.gameObject.SetActive(false);
        pQuit.SetActive(false);
    }
    /// <summary>
    /// Counts RemainSec down once per second and shows it in tSec. While the page clip plays, it
    /// first waits Sound.Length(clip, 10.0f) seconds, then takes off one second. At 0 on a question
    /// page, the answer is revealed and scored wrong. On any page it then advances PageId and calls
    /// ShowPage with RESULT_OUTTIME, which only a result page uses. ShowPage and ShowQuit stop it
    /// by name, so it must also be started by name.
    /// </summary>
    IEnumerator SecCount()
    {
        Global.Log("SecCount" + RemainSec);
        while (RemainSec != 0)
        {
            tSec.text = RemainSec.ToString();
            if (pageAudio.isPlaying)
                yield return new WaitForSeconds(Sound.Length(pageAudio.clip, 10.0f));
            RemainSec--;
            if (PageList[PageId].PageMode == MODE_WORD)
            {
                ValidExamSec++;
            }
            yield return new WaitForSeconds(1.0f);
        }
        // Timeout on a question: the answer replaces the partial input in tWord before the result
        // page shows it.
        if (PageList[PageId].PageMode == MODE_WORD)
        {
            tWord.text = PageList[PageId].originContent;
            AnswerWrong();
        }

        PageId++;
        ShowPage(RESULT_OUTTIME);
    }

    /// <summary>
    /// Chooses how to mask one word and returns its question page. Sentences are tried in order.
    /// The first one containing '[' is used as is (mode 2). Otherwise the first whose bracket-free,
    /// lower-cased English contains the lower-cased word is used (mode 3). With no match,
    /// unbalanced brackets or any exception, the word itself is masked (mode 1).
    /// </summary>
    PageInfo GenPageInfo(int wordId)
    {
        string defExplain = "";
        string senContent = "";
        int goodSenId = 0;
      
        PageInfo pi = new PageInfo();
        fillInMode = 1;

        //获得
        AppData.WordInfo wi = AppData.GetWordById(wordId);
        senStartIndex.Clear();
        senEndIndex.Clear();

        pi.WordId = wordId;
        pi.WordInfo = wi;
        try
        {
            for (int i = 0; i < wi.SenList.Count; i++)
            {
                // A sentence with bracketed parts wins: each '[' and ']' position is recorded, and
                // the letters between each pair become blanks (mode 2). Only this sentence's ']'
                // positions are kept.
                senEndIndex.Clear();
                GetIndexOfSen(senStartIndex, wi.SenList[i].Eng, '[');
                GetIndexOfSen(senEndIndex, wi.SenList[i].Eng, ']');
                if (senStartIndex.Count > 0)
                {
                    defExplain = wi.SenList[i].Chn;
                    senContent = wi.SenList[i].Eng;
                    goodSenId = i;
                    fillInMode = 2;
                    break;
                }
                // Example: for "hello" in "Say Hello world", pos is 4 and the blank spans indexes
                // 4 to 8. Positions refer to the bracket-free text, which is also what senContent
                // holds.
                int pos = wi.SenList[i].Eng.ToLower().Replace("[", "").Replace("]", "").IndexOf(wi.Word.ToLower());
                if (pos != -1)
                {
                    senStartIndex.Add(pos);
                    senEndIndex.Add(pos + wi.Word.Length - 1);
                    defExplain = wi.SenList[i].Chn.Replace("[", "").Replace("]", "");
                    senContent = wi.SenList[i].Eng.Replace("[", "").Replace("]", "");
                    goodSenId = i;
                    fillInMode = 3;
                    break;
                }
            }         
            // Mode 3 text has its brackets removed, and an unmatched search leaves senContent
            // empty, so only a mode 2 sentence can fail here. A nested '[', a stray ']' or an
            // unclosed '[' falls back to masking the word. Passing this check also means the '['
            // and ']' lists pair up in order below.
            if (CheckSenBracket(senContent) < 0)
            {
                fillInMode = 1;
            }


            if (fillInMode == 2)
            {
                currentIndexOfSen = 0;
                for (int i = 0; i < senStartIndex.Count; i++)
                {
                    while (currentIndexOfSen < senStartIndex[i])
                    {
                        pi.Word += senContent[currentIndexOfSen].ToString();
                        currentIndexOfSen++;
                    }
                    // Skips the '['.
                    currentIndexOfSen++;
                    while (currentIndexOfSen < senEndIndex[i])
                    {
                        if (IsLetter(senContent[currentIndexOfSen].ToString()))
                            pi.Word += "_";
                        else
                            pi.Word += senContent[currentIndexOfSen].ToString();
                        currentIndexOfSen++;
                    }
                    currentIndexOfSen++; //去掉一个]号
                }

                while (currentIndexOfSen < senContent.Length)
                {
                    pi.Word += senContent[currentIndexOfSen].ToString();
                    currentIndexOfSen++;
                }
                pi.Explain = defExplain;
                pi.originContent = senContent.Replace("[", "").Replace("]", "");
                pi.fillContent = pi.Word;
                currentIndexOfSen = 0;
            }
            else if (fillInMode == 3)
            {
                // Only letters within the found word become '_'; non-letters inside it stay
                // visible, and only its first occurrence is masked.
                for (int i = 0; i < senContent.Length; i++)
                {
                    if (IsLetter(senContent[i].ToString()))
                    {
                        if (i >= senStartIndex[0] && i <= senEndIndex[0])   //只要实现hello world 中的hello
                            pi.Word += "_";
                        else
                            pi.Word += senContent[i].ToString();
                    }
                    else
                        pi.Word += senContent[i].ToString();
                }

                pi.Explain = defExplain;
                pi.originContent = senContent;
                pi.fillContent = pi.Word;
                currentIndexOfSen = 0;
            }
        }
        catch (System.Exception error)
        {
            Global.Error("SetWord" + error);
            fillInMode = 1;
        }
        // Whole-word masking keeps the first character and blanks every later letter, while
        // non-letters stay visible. "apple" gives "a____" and "ice-cream" gives "i__-_____". A
        // one-letter word becomes just "_".
        if (fillInMode == 1)
        {
            pi.Word = "";
            if (wi.Word.Length == 1)
            {
                pi.Word = "_";
            }
            else
            {
                for (int i = 0; i < wi.Word.Length; i++)
                {
                    if (IsLetter(wi.Word[i].ToString()))
                    {
                        if (i == 0)
                            pi.Word += wi.Word[i].ToString();
                        else
                            pi.Word += "_";
                    }
                    else
                        pi.Word += wi.Word[i].ToString();
                }
            }


            pi.originContent = wi.Word;
            pi.Explain = wi.Explain;
            pi.fillContent = pi.Word;
            currentIndexOfSen = 0;
            // -1 so that no sentence clip is chosen below.
            goodSenId = -1;
        }

        // A sentence after the second leaves audioSource at its default of 0, so the word's own
        // clip plays for it.
        if (fillInMode == 1)
        {
            pi.audioSource = 0;
        }
        else if (goodSenId == 0)
        {
            pi.audioSource = 1;
        }
        else if (goodSenId == 1)
        {
            pi.audioSource = 2;
        }
        return pi;
    }

    /// <summary>
    /// Draws PageList[PageId] after stopping the countdown and hiding every text. Callers that have
    /// just moved onto a result page must pass the outcome, since that page shows the heading for
    /// it.
    /// </summary>
    void ShowPage(int result = 0)//0仅仅展示本页不需要修改进度，1表示做对了进度+1非正常往后按钮，2表示做错了进度+1非正常往后按钮
    {
        if (IsPause == -1)
        {
            Sound.IsDownComplete = false;
            StartCoroutine(Sound.DownNetAudio(false));
            IsPause = 0;
        }
        Global.Log("ShowPage PageId - " + PageId + "/" + PageList.Count + "  TestWordId - " + TestWordId + "/" + TestWordList.Count  + "  result - " + result);
        if (PageId >= PageList.Count)
        {
            Global.Log("ShowPage: " + PageId + "/" + PageList.Count);
            return;
        }
        StopCoroutine("SecCount");
        HideAll();

        if (PageList[PageId].PageMode == MODE_PRESS)
        {
            tIntro.gameObject.SetActive(true);
            tIntro.text = PageList[PageId].Word;
        }
        else if (PageList[PageId].PageMode == MODE_END)
        {
            tIntro.gameObject.SetActive(true);
            // The rate is right over total, shown as a percent with one decimal: with 30 questions
            // and 24 right it reads 80.0.
            int totalNum = WordNum + ExplainNum + ListenNum;
            int rightNum = WordRight + ExplainRight + ListenRight;
            float rate = (float)rightNum / totalNum;

            tIntro.text = "总计测试单词数量为：" + totalNum + "个\n" + "其中正确数量为：" + rightNum + "个\n" + "正确率为：" + rate.ToString("P1") + "\n" + "按ESC或空格键结束测试";

        }

        else if (PageList[PageId].PageMode == MODE_RESULT)
        {
            AppData.WordInfo wi = AppData.GetWordById(TestWordList[TestWordId]);
            // Only the heading depends on result; the answer itself is in tWord, which was set
            // before PageId moved here.
            if (result == RESULT_WRONG)
                tIntro.text = "错误！正确答案是：\n" +
                    "\n" +
                    "\n" +
                     "";
            else if (result == RESULT_OUTTIME)
                tIntro.text = "超时！正确答案是：\n" +
                     "\n" +
                    "\n" +
                    "";
            else if (result == RESULT_RIGHT)
                tIntro.text = "正确！\n" +
                    "\n" +
                    "\n" +
                    "";
            // Moves on to the next word; the following question page reads TestWordId for its
            // counter and its bounds check.
            TestWordId++;

            tIntro.gameObject.SetActive(true);
            tWord.gameObject.SetActive(true);
            tCount.gameObject.SetActive(true);
            // The result stays for SHOW_RESULT_SEC countdown seconds, after which SecCount
            // advances to the next question or to the end page.
            RemainSec = SHOW_RESULT_SEC;
            StartCoroutine("SecCount");
        }
        else if (PageList[PageId].PageMode == MODE_WORD)
        {
            PageInfo pi = PageList[PageId];

            if (TestWordId >= TestWordList.Count)
            {
                return;
            }
   

            // Longer texts get smaller fonts: over 90 characters 27, over 60 characters 40,
            // otherwise 60. A 75-character sentence therefore gets 40.
            if (pi.Word.Length > 90)
                tWord.fontSize = 27;
            else if (pi.Word.Length > 60)
                tWord.fontSize = 40;
            else
                tWord.fontSize = 60;

            if (pi.Explain.Length > 90)
                tExplain.fontSize = 27;
            else if (pi.Explain.Length > 60)
                tExplain.fontSize = 40;
            else
                tExplain.fontSize = 60;

            if (pi.audioSource == 0)
            {
                pageAudio.clip = pi.WordInfo.WordAudio;
            }
            else if (pi.audioSource == 1)
            {
                pageAudio.clip = pi.WordInfo.SenList[0].SenAudio;
            }
            else if (pi.audioSource == 2)
            {
                pageAudio.clip = pi.WordInfo.SenList[1].SenAudio;
            }

            PlaySound(1);
            tWord.text = pi.Word;
            tExplain.text = pi.Explain;
            PlaySound(1);

            // The answer must be finished within TEST_WAIT_SEC countdown seconds, or SecCount
            // scores it as a timeout.
            RemainSec = TEST_WAIT_SEC;

            tWord.gameObject.SetActive(true);
            tExplain.gameObject.SetActive(true);
            tSec.gameObject.SetActive(true);
            // Shows the 1-based question number, such as 1/30 for the first of 30 questions.
            tCount.text = "题目 - " + (TestWordId + 1).ToString() + "/" + TestWordList.Count.ToString();
            tCount.gameObject.SetActive(true);

            StartCoroutine("SecCount");
        }
    }

    /// <summary>
    /// Collects, in lesson order, each word id of every lesson in the test book once.
    /// FindWordInAllList makes this quadratic in the number of words.
    /// </summary>
    void GenerateAllWordList()
    {
        foreach (AppData.LessonInfo li in AppData.LessonList)
        {
            if (li.BookId != AppData.TestBookId)
                continue;
            foreach (AppData.LessonInfo.TinyWordInfo twi in li.WordList)
            {
                if (FindWordInAllList(twi.WordId) == false)
                    AllWordList.Add(twi.WordId);
            }
        }
    }
    /// <summary>
    /// Resets the score counters and fills TestWordList. A book test takes the first min(30, words
    /// in book) ids of the shuffled book list, so a 12-word book gives 12 questions. A lesson test
    /// takes every word of the lesson, shuffled. ListenNum is then set to the number of questions.
    /// </summary>
    void GenerateTestWordList()
    {
        TestWordId = 0;
        TestWordList.Clear();

        WordNum = 0;
        WordRight = 0;
        ExplainNum = 0;
        ExplainRight = 0;
        ListenNum = 0;
        ListenRight = 0;

        int testWord = 0;
        //生成测试的单词
        if (AppData.TestKind == AppData.TEST_BOOK)
        {
            if (TEST_KIND_BOOK_WORD_NUM > AllWordList.Count)
                testWord = AllWordList.Count;
            else
                testWord = TEST_KIND_BOOK_WORD_NUM;
            AllWordList = ReOrder(AllWordList);
            for (int i = 0; i < testWord; i++)
            {
                TestWordList.Add(AllWordList[i]);
            }
        }
        else if (AppData.TestKind == AppData.TEST_LESSON)
        {
            AppData.LessonInfo li = AppData.GetLessonById(AppData.TestLessonId, 0);
            foreach (AppData.LessonInfo.TinyWordInfo twi in li.WordList)
            {
                TestWordList.Add(twi.WordId);
            }
            TestWordList = ReOrder(TestWordList);
        }
        ListenNum = TestWordList.Count;
    }

    /// <summary>
    /// Shuffles by sorting on a random key for each element and returns a new list, leaving the
    /// argument in its order; a new Random is created on each call.
    /// </summary>
    List<int> ReOrder(List<int> list)
    {
        var rnd = new System.Random();
        return list.OrderBy(key => rnd.Next()).ToList();
    }
    bool FindWordInAllList(int wordId)
    {
        foreach (int i in AllWordList)
        {
            if (wordId == i)
                return true;
        }
        return false;
    }


    /// <summary>
    /// Stops the countdown so that no seconds pass while the prompt is open; Update's N branch
    /// restarts it with RemainSec unchanged.
    /// </summary>
    void ShowQuit()
    {
        Global.Log("ShowQuit");
        StopCoroutine("SecCount");
        IsPause = 1;
        pQuit.SetActive(true);
    }
    /// <summary>
    /// Handles input for the current page kind. Nothing is read while loading. While the quit
    /// prompt is open, only Y (leave for the main scene) and N (close the prompt) count.
    /// </summary>
    void Update()
    {
        if (IsPause == -1)
            return;

        if (IsPause == 1)
        {
            //退出提示状态下的键盘操作
            if (Input.GetKeyDown(KeyCode.Y))
            {
                Application.LoadLevel("main");
                return;
            }
            if (Input.GetKeyDown(KeyCode.N))
            {
                pQuit.SetActive(false);
                IsPause = 0;
                // Resuming restarts the countdown only on timed pages; the intro and end pages
                // have none.
                if (PageId >= PageList.Count)
                {
                    Application.LoadLevel("main");
                    return;
                }
                if (PageList[PageId].PageMode == MODE_RESULT || PageList[PageId].PageMode == MODE_WORD)
                    StartCoroutine("SecCount");
            }
            return;
        }

        if (PageList[PageId].PageMode == MODE_WORD)
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                PlaySound(0);
                ShowQuit();
                return;
            }

            PageInfo pi = PageList[PageId];
            // Typed characters come from Input.inputString, so only the first character typed this
            // frame is used; Escape is read separately with GetKeyDown.
            if (Input.inputString != "")
            {
                int keyCode = Input.inputString[0];
                // Upper-case A to Z (65 to 90) is shifted by 32 to lower case, so 'A' (65) becomes
                // 'a' (97). Then 97 to 122 are the letters that fill a blank.
                if (64 < keyCode && keyCode < 91)
                    keyCode = keyCode + 32;
                if (96 < keyCode && keyCode < 123)
                {
                    //第一个下划线用用户输入的字母来取代
                    int blankCount = 0;
                    currentIndexOfSen = 0;
                    while (currentIndexOfSen < tWord.text.Length)
                    {
                        if (tWord.text[currentIndexOfSen] == '_')
                        {
                            blankCount++;
                            if (blankCount == 1)
                            {
                                // Only the first '_' from the left is replaced, but the scan runs
                                // on so blankCount ends as the count of blanks before this keystroke.
                                tWord.text = tWord.text.Substring(0, currentIndexOfSen) + ((char)keyCode).ToString() + tWord.text.Substring(currentIndexOfSen + 1, tWord.text.Length - currentIndexOfSen - 1);
                            }
                        }
                        currentIndexOfSen++;
                    }
                    //检查是否填满，看结果
                    if (blankCount == 1)
                    {
                        // Grading happens only when this keystroke filled the last blank. Example:
                        // for "apple", "a____" has one blank left after typing p, p, l; typing e
                        // fills it, and the text is compared with the answer ignoring case.
                        PlaySound(0);
                        if (tWord.text.ToLower() == pi.originContent.ToLower())
                        {
                            // The answer's own casing replaces the typed text before the result
                            // page shows it.
                            tWord.text = pi.originContent;
                            AnswerRight();
                            PageId++;
                            ShowPage(RESULT_RIGHT);
                        }
                        else
                        {
                            tWord.text = pi.originContent;
                            AnswerWrong();
                            PageId++;
                            ShowPage(RESULT_WRONG);

                        }
                    }
                }
                else if (keyCode == 8)//退格
                {
                    // Backspace walks from the right to the last position that differs from the
                    // first masked text, which is the rightmost typed letter, and puts '_' back
                    // there. Letters shown from the start are never erased, and if nothing has
                    // been typed nothing changes.
                    Global.UserStatus.UseShortKey = 1;
                    currentIndexOfSen = tWord.text.Length - 1;
                    while (currentIndexOfSen > -1)
                    {
                        if (tWord.text[currentIndexOfSen].ToString().ToLower() != pi.fillContent[currentIndexOfSen].ToString().ToLower())
                        {
                            tWord.text = tWord.text.Substring(0, currentIndexOfSen) + "_" + tWord.text.Substring(currentIndexOfSen + 1, tWord.text.Length - currentIndexOfSen - 1);
                            break;
                        }
                        currentIndexOfSen--;
                    }
                }
                else if (keyCode == 32)//播放空素
                {
                    Global.Log("Update Studystate 6 - press space");
                    // Space replays the question clip without touching the countdown.
                    PlaySound(1);
                }

                else if (keyCode == 13)//回车自动写入
                {
                    // Enter reveals the answer and scores it wrong, except when Global.DebugMode
                    // is 1.
                    Global.Log("Update Studystate 7 - press return");
                    Global.UserStatus.UseShortKey = 1;
                    tWord.text = pi.originContent;
                    PlaySound(0);
                    if (Global.DebugMode == 1)
                    {
                        AnswerRight();
                        PageId++;
                        ShowPage(RESULT_RIGHT);
                    }
                    else
                    {
                        AnswerWrong();
                        PageId++;
                        ShowPage(RESULT_WRONG);
                    }

                }
            }
        }
        else if (PageList[PageId].PageMode == MODE_RESULT)
        {
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                ShowQuit();
                return;
            }
        }
        else if (PageList[PageId].PageMode == MODE_PRESS)
        {
            // Space leaves the intro page; PageId 0 is the only intro page, so this is where the
            // exam clock starts.
            if (Input.GetKeyDown(KeyCode.Space))
            {
                if (PageId == 0)
                {
                    StartCountExamSec = 1;
                }
                PageId++;
                ShowPage();
                return;
            }
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                ShowQuit();
                return;
            }

        }
        else if (PageList[PageId].PageMode == MODE_END)
        {
            // SaveExam stops the exam clock, so a key pressed while it saves starts no second save.
            if (StartCountExamSec != 0 && (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Space)))
            {
                StartCoroutine("SaveExam");
            }
        }
    }

    /// <summary>
    /// Stops the exam clock and appends a result record to the local list for the test kind. It
    /// then posts the record to the server and loads the main scene, whether the reply is a network
    /// error, an empty body or any error code. The local record is appended before the request, so
    /// it stays even if posting fails.
    /// </summary>
    IEnumerator SaveExam()
    {
        pQuit.SetActive(false);
        tIntro.gameObject.SetActive(true);
        tIntro.text = "正在保存数据，请稍候....";
        StartCountExamSec = 0;
        //测验结果
        if (AppData.TestKind == AppData.TEST_LESSON)
        {
            AppData.LessonTestInfo lti = new AppData.LessonTestInfo();
            //整理数据
            lti.book_id = AppData.TestBookId;
            lti.lesson_id = AppData.TestLessonId;
            // test_id is the number of tests already listed for this book and lesson, read before
            // the new record is appended; with 2 earlier tests it is 2.
            lti.test_id = AppData.GetLessonList(AppData.TestBookId, AppData.TestLessonId).Count;
            lti.test_time = System.DateTime.Now;

            lti.word_num = WordNum;
            lti.word_right = WordRight;
            lti.explain_num = ExplainNum;
            lti.explain_right = ExplainRight;
            lti.listen_num = ListenNum;
            lti.listen_right = ListenRight;

            lti.valid_exam_sec = ValidExamSec;
            lti.total_exam_sec = TotalExamSec;

            AppData.LessonTestList.Add(lti);


            string url = Global.Server + "userexam.php";
            SimpleJSON.JSONStr postData = new SimpleJSON.JSONStr();
            postData.Add("act", "savelesson");
            postData.Add("id", Global.User.UserId.ToString());
            postData.Add("pwd", Global.User.PassWord);
            postData.Add("book_id", lti.book_id.ToString());
            postData.Add("lesson_id", lti.lesson_id.ToString());


            postData.Add("test_id", lti.test_id.ToString());
            // Local time as "yyyy-MM-dd HH:mm:ss", URL-escaped because it holds a space and
            // colons.
            postData.Add("test_time", WWW.EscapeURL(lti.test_time.ToString("yyyy-MM-dd HH:mm:ss")));
            postData.Add("word_num", lti.word_num.ToString());
            postData.Add("word_right", lti.word_right.ToString());
            postData.Add("explain_num", lti.explain_num.ToString());
            postData.Add("explain_right", lti.explain_right.ToString());
            postData.Add("listen_num", lti.listen_num.ToString());
            postData.Add("listen_right", lti.listen_right.ToString());

            postData.Add("valid_exam_sec", lti.valid_exam_sec.ToString());
            postData.Add("total_exam_sec", lti.total_exam_sec.ToString());

            Global.Log("SaveExamLesson:" + url);

            WWW www = AppData.POST(url, postData);
            yield return www;
            if (!string.IsNullOrEmpty(www.error))
            {
                Global.Log(www.error);
                Application.LoadLevel("main");
                yield break;
            }

            Global.Log("SaveExamLesson return - " + www.text);
            if (www.text.Trim() == "" || www.text == null)
            {
                Application.LoadLevel("main");
                yield break;
            }
            JSONNode node = SimpleJSON.JSON.Parse(www.text.Trim());
            int error = node["error"].AsInt;
            // Error -1 and any other non-zero code are logged, and the scene returns to main.
            if (error == -1)//异地登录
            {
                Global.Log("SaveExamLesson error - " + www.text.Trim());
            }
            else if (error == 0)//成功
            {
            }
            else
            {
                Global.Log("SaveExamLesson error - " + www.text.Trim());
            }
        }
        else if (AppData.TestKind == AppData.TEST_BOOK)
        {
            AppData.BookTestInfo bti = new AppData.BookTestInfo();
            //整理数据
            bti.book_id = AppData.TestBookId;
            // As for lessons, test_id counts the earlier book tests before this one is appended.
            bti.test_id = AppData.GetBookList(AppData.TestBookId).Count;
            bti.test_time = System.DateTime.Now;

            bti.word_num = WordNum;
            bti.word_right = WordRight;
            bti.explain_num = ExplainNum;
            bti.explain_right = ExplainRight;
            bti.listen_num = ListenNum;
            bti.listen_right = ListenRight;

            bti.valid_exam_sec = ValidExamSec;
            bti.total_exam_sec = TotalExamSec;

            AppData.BookTestList.Add(bti);


            string url = Global.Server + "userexam.php";
            SimpleJSON.JSONStr postData = new SimpleJSON.JSONStr();
            postData.Add("act", "savebook");
            postData.Add("id", Global.User.UserId.ToString());
            postData.Add("pwd", Global.User.PassWord);
            postData.Add("book_id", bti.book_id.ToString());

            postData.Add("test_id", bti.test_id.ToString());
            postData.Add("test_time", WWW.EscapeURL(bti.test_time.ToString("yyyy-MM-dd HH:mm:ss")));
            postData.Add("word_num", bti.word_num.ToString());
            postData.Add("word_right", bti.word_right.ToString());
            postData.Add("explain_num", bti.explain_num.ToString());
            postData.Add("explain_right", bti.explain_right.ToString());
            postData.Add("listen_num", bti.listen_num.ToString());
            postData.Add("listen_right", bti.listen_right.ToString());

            postData.Add("valid_exam_sec", bti.valid_exam_sec.ToString());
            postData.Add("total_exam_sec", bti.total_exam_sec.ToString());

            Global.Log("SaveExamBook:" + url);

            WWW www = AppData.POST(url, postData);
            yield return www;
            if (!string.IsNullOrEmpty(www.error))
            {
                Global.Log(www.error);
                Application.LoadLevel("main");
                yield break;
            }

            Global.Log("SaveExamBook return - " + www.text);
            if (www.text.Trim() == "" || www.text == null)
            {
                Application.LoadLevel("main");
                yield break;
            }
            JSONNode node = SimpleJSON.JSON.Parse(www.text.Trim());
            int error = node["error"].AsInt;
            if (error == -1)//异地登录
            {
                Global.Log("SaveExamBook error - " + www.text.Trim());
            }
            else if (error == 0)//成功
            {
            }
            else
            {
                Global.Log("SaveExamBook error - " + www.text.Trim());
            }
        }
        // Reached after a successful reply, and also when TestKind is neither kind, in which case
        // nothing is saved.
        Application.LoadLevel("main");
    }

    /// <summary>
    /// Plays praise that grows with the streak: "yes" for the first right answer, "good" for the
    /// second, "excellent" for the third and "perfect" from the fourth on; then it counts one more
    /// right answer. After a wrong answer the streak is 0, so the next right answer plays "yes"
    /// again.
    /// </summary>
    void AnswerRight()
    {
        if (ContinusRight == 0)
        {
            Sound.LoadLocalAudio(WordAudio, "yes");
            Sound.Play(WordAudio);
            ContinusRight++;
        }
        else if (ContinusRight == 1)
        {
            Sound.LoadLocalAudio(WordAudio, "good");
            Sound.Play(WordAudio);
            ContinusRight++;
        }
        else if (ContinusRight == 2)
        {
            Sound.LoadLocalAudio(WordAudio, "excellent");
            Sound.Play(WordAudio);
            ContinusRight++;
        }
        else if (ContinusRight > 2)
        {
            Sound.LoadLocalAudio(WordAudio, "perfect");
            Sound.Play(WordAudio);
            ContinusRight++;
        }
        ListenRight++;
    }
    /// <summary>
    /// Only resets the streak and plays a clip; no counter goes up, so the number of wrong answers
    /// is ListenNum minus ListenRight.
    /// </summary>
    void AnswerWrong()
    {
        ContinusRight = 0;
        Sound.LoadLocalAudio(WordAudio, "oh");
        Sound.Play(WordAudio);
    }


    /// <summary>
    /// Appends the index of every occurrence of bracket. The list is not cleared here, so callers
    /// clear it first.
    /// </summary>
    void GetIndexOfSen(List<int> positions, string sentence, char bracket)
    {
        for (int i = 0; i < sentence.Length; i++)
        {
            if (sentence[i] == bracket)
                positions.Add(i);
        }
    }
    //检查[}括号是否完整对应。
    int CheckSenBracket(string sen)
    {
        // Returns 0 when brackets alternate '[' then ']' with no nesting. It returns -1 for a '['
        // inside an open pair, -2 for a ']' with no open '[', and -3 for a '[' never closed.
        // Examples: "a[b]c[d]" gives 0, "[a[b]]" gives -1, "a]b" gives -2.
        int openCount = 0;//左符号个数
        for (int i = 0; i < sen.Length; i++)
        {
            char sym = sen[i];
            if (sym == '[')
            {
                if (openCount == 0)
                    openCount = 1;
                else
                    return -1;
            }
            if (sym == ']')
            {
                if (openCount == 1)
                {
                    openCount = 0;
                }
                else
                    return -2;
            }

        }
        if (openCount == 1)
            return -3;

        return 0;
    }

    /// <summary>
    /// True only when the whole string is one or more ASCII letters, so digits, accented letters
    /// and punctuation stay visible in masks; a new Regex is built on every call.
    /// </summary>
    bool IsLetter(string input)
    {
        System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("^[A-Za-z]+$");
        return reg.IsMatch(input);
    }

    /// <summary>
    /// Stores the time of going to the background, and starts the Global.CheckOL coroutine on
    /// return.
    /// </summary>
    public void OnApplicationPause(bool paused)
    {
        if (paused == true)
        {
            Global.PauseTime = System.DateTime.Now;
        }
        else
        {
            StartCoroutine(Global.CheckOL());
        }
    }
}
