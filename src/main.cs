/*
 * Runs the main menu scene. Awake wires the buttons, and Start fills the login panel with
 * book-expiry and sign-in details and disables any coloured box button whose box holds no lesson
 * of the current book. Choosing a box calls ShowBox, which rebuilds the lesson list through
 * FillLesson and SortLesson and then lists the first lesson's words through FillWord and
 * CheckLesson; clicking a lesson rebuilds only the word list. Starting study updates
 * Global.User.CurrentLesson and AppData.StudyWordList, then LoadWordMemAndAudio fetches mnemonics,
 * builds Sound.WordIdQueue and loads the study scene once audio is downloaded. Quitting shows
 * statistics and a QR code, then WaitAndQuit sends three server requests in sequence before
 * Application.Quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

public class main : MonoBehaviour
{
  /// <summary>
  /// Seconds WaitAndQuit pauses after its last server reply before calling Application.Quit.
  /// </summary>
  private const float WAIT_BEFORE_QUIT = 2.5f;
  public Button bLogo;
  public Button bExam;
  public Button bBook;
  public Button bAssistant;
  public Button bUser;
  public Button bDict;
  public Button bSetting;
  public Button bQuit;
  public Button bMenu;
  public Button bHelp;
  public Button bCloseHelp;
  public Button bCloseTip;
  public Button bTip;
  public Button bTipOk;
  public Button bContinueYes;
  public Button bContinueNo;
  public Button bWhite;
  public Button bYellow;
  public Button bGreen;
  public Button bBlue;
  public Button bPurple;
  public Button bStart;
  public Button bLink;
  public Button bQuitYes;
  public Button bQuitNo;
  public Button bMainClose;
  public Button bShowDataIntro;
  public Button bDataIntroClose;
  public GameObject pTip;
  public GameObject PanelLogin;
  public GameObject pBox;
  public GameObject pMain;
  public GameObject pHelp;
  public GameObject pContinue;
  public GameObject pDataIntro;
  public Image iQcode;
  public Image iBanner;
  public GameObject pQuit;
  public GameObject vLesson;
  public GameObject vWord;
  public ToggleGroup tgLesson;
  public ToggleGroup tgWord;
  public GameObject pWord;
  public Button bWordOk;
  public Text tWordWord;
  public Text tWordIpa;
  public Text tWordExplain;
  public Text tWordSen1;
  public Text tWordSen2;
  public Text tDataIntro;
  public Text tQuitDay;
  public Text tQuit1;
  public Text tQuit2;
  public Text tVer;
  public Text tVerMenu;
  public Text tLoginTip;
  public Text tLoginTipDay;
  public Text tHelp;
  public Text tScore;
  public Text tRemainDay;
  public Image iLogo;
  public GameObject sA;
  public Text tTalk;
  public Text tLesson;
  public AudioSource LoginAudio;
  public AudioSource MenuAudio;
  public Animator aMenu;
  /// <summary>
  /// True while the side menu is folded; OnMenuButtonClick reads it to choose the fold or unfold
  /// animation and then flips it.
  /// </summary>
  public bool MenuFold = true;

  private ModalWaitting modalWaitting;
  /// <summary>
  /// Box currently shown by ShowBox; FillLesson filters by it, and the white box value makes it
  /// gather lessons from every box.
  /// </summary>
  private int tmpCurrentBoxId;
  /// <summary>
  /// Lesson whose words are listed, set by ShowBox to the first list entry or by OnLessonClick, and
  /// read by OnStartClick and StartStudy.
  /// </summary>
  private int tmpCurrentLessonId;
  /// <summary>
  /// Set by FillLesson when it moved at least one due lesson to the front; CheckLesson then changes
  /// its prompt for lessons outside the coloured boxes.
  /// </summary>
  private bool forceLearn;
  /// <summary>
  /// Lesson counts per coloured box for the current book, filled once in Start; a zero count keeps
  /// that button non-interactable whenever ShowBox, OnMainCloseClick or OnMenuButtonClick re-enable
  /// buttons.
  /// </summary>
  private int YellowLesson;
  private int GreenLesson;
  private int BlueLesson;
  private int PurpleLesson;
  /// <summary>
  /// Word ids of the selected lesson in display order; each word toggle passes its index into this
  /// list to OnWordClick.
  /// </summary>
  private List<int> tmpWordList = new List<int>();
  /// <summary>
  /// Lessons in display order; each lesson toggle is named "lesson" plus its index here, which
  /// OnLessonClick parses back.
  /// </summary>
  private List<AppData.LessonInfo> tmpLessonList = new List<AppData.LessonInfo>();

  /// <summary>
  /// Registers the click handlers and writes the version string into both version labels, with a
  /// debug prefix when Global.DebugMode is 1.
  /// </summary>
  private void Awake()
  {
    bLogo.onClick.AddListener(OnLogoClick);
    bExam.onClick.AddListener(OnExamClick);
    bBook.onClick.AddListener(OnBookClick);
    bAssistant.onClick.AddListener(OnAssistantClick);
    bUser.onClick.AddListener(OnDataClick);
    bDict.onClick.AddListener(OnDictClick);
    bSetting.onClick.AddListener(OnSettingClick);
    bQuit.onClick.AddListener(OnQuitClick);
    bQuitYes.onClick.AddListener(OnQuitYesClick);
    bQuitNo.onClick.AddListener(OnQuitNoClick);
    bHelp.onClick.AddListener(OnHelpClick);
    bCloseHelp.onClick.AddListener(OnCloseHelpClick);
    bLink.onClick.AddListener(OnLinkClick);
    bMenu.onClick.AddListener(OnMenuButtonClick);
    bTip.onClick.AddListener(OnTipClick);
    bTipOk.onClick.AddListener(OnTipOkClick);
    bMainClose.onClick.AddListener(OnMainCloseClick);
    bShowDataIntro.onClick.AddListener(OnShowDataIntroClick);
    bDataIntroClose.onClick.AddListener(OnDataIntroCloseClick);
    bContinueYes.onClick.AddListener(OnContinueYesClick);
    bContinueNo.onClick.AddListener(OnContinueNoClick);
    bWordOk.onClick.AddListener(OnWordOkClick);
    bWhite.onClick.AddListener(OnWhiteClick);
    bYellow.onClick.AddListener(OnYellowClick);
    bGreen.onClick.AddListener(OnGreenClick);
    bBlue.onClick.AddListener(OnBlueClick);
    bPurple.onClick.AddListener(OnPurpleClick);
    bCloseTip.onClick.AddListener(OnCloseTipClick);
    bStart.onClick.AddListener(OnStartClick);
    if (Global.DebugMode == 1)
    {
      tVer.text = "DEBUG MODE - v" + Global.MajorVer + "." + Global.MinorVer + "." + Global.RevisionVer;
      tVerMenu.text = "DEBUG MODE - v" + Global.MajorVer + "." + Global.MinorVer + "." + Global.RevisionVer;
    }
    else
    {
      tVer.text = "v" + Global.MajorVer + "." + Global.MinorVer + "." + Global.RevisionVer;
      tVerMenu.text = "v" + Global.MajorVer + "." + Global.MinorVer + "." + Global.RevisionVer;
    }
  }

  private void Start()
  {
    this.modalWaitting = ModalWaitting.Instance();
    // Global.StartIn is set to 1 inside this block, so the login panel, its audio and its texts
    // appear only on the first entry into this scene; later loads skip them.
    if (Global.StartIn == 0)
    {
      this.LoginAudio.Play();
      Global.StartIn = 1;
      this.PanelLogin.gameObject.SetActive(true);
      this.pBox.gameObject.SetActive(false);
      Global.BookPer bookPer = Global.GetBookPer(Global.User.CurrentBookId);
      if (bookPer != null)
      {
        // Fewer than 11 remaining days turns the expiry text red, so a book with 10 days left is
        // red and one with 11 is not.
        if (bookPer.RemainDay < 11)
        {
          this.tRemainDay.text = "当前课本" + bookPer.ExpireDate.ToLongDateString() + "到期，剩余" + bookPer.RemainDay.ToString() + "天（小于10天时红字提醒）";
          this.tRemainDay.color = Color.red;
        }
        else
          this.tRemainDay.text = "当前课本" + bookPer.ExpireDate.ToLongDateString() + "到期，剩余" + bookPer.RemainDay.ToString() + "天";
      }
      else if (Global.User.UserGroup == 1)
      {
        this.tRemainDay.text = "您是超级用户，当前课本使用期限无限";
        this.tRemainDay.color = Color.blue;
      }
      else
        this.tRemainDay.text = "";
      // A negative ContinuousLoginDays marks a broken streak and its absolute value is shown, so
      // -3 displays 3 under the interrupted message.
      if (Global.User.ContinuousLoginDays < 0)
      {
        int continuousLoginDays = -Global.User.ContinuousLoginDays;
        this.tLoginTip.text = "尊敬的用户,您已中断签到";
        this.tScore.text = Global.User.LoginPoint.ToString();
        this.tLoginTipDay.text = continuousLoginDays.ToString();
      }
      else
      {
        this.tLoginTipDay.text = Global.User.ContinuousLoginDays.ToString();
        this.tScore.text = Global.User.LoginPoint.ToString();
      }
    }
    // Replaces the banner with the Global.Welcome texture, cropped to the rectangle of the sprite
    // already on the banner.
    if (Global.Welcome != null)
      this.iBanner.overrideSprite = Sprite.Create(Global.Welcome, this.iBanner.sprite.textureRect, new Vector2(0.5f, 0.5f));
    // Counts only this book's yellow, green, blue and purple lessons; the white button is never
    // disabled here.
    foreach (AppData.LessonInfo lesson in AppData.LessonList)
    {
      if (lesson.BookId == Global.User.CurrentBookId)
      {
        if (lesson.BoxId == Global.YELLOWBOX)
          ++this.YellowLesson;
        else if (lesson.BoxId == Global.GREENBOX)
          ++this.GreenLesson;
        else if (lesson.BoxId == Global.BLUEBOX)
          ++this.BlueLesson;
        else if (lesson.BoxId == Global.PURPLEBOX)
          ++this.PurpleLesson;
      }
    }
    // A box with zero lessons gets its colour's disabled sprite and is made non-interactable, so
    // it can't be chosen.
    SpriteState spriteState = new SpriteState();
    if (this.YellowLesson == 0)
    {
      spriteState.disabledSprite = Resources.Load<Sprite>("main/buttonYellow_disable");
      this.bYellow.spriteState = spriteState;
      this.bYellow.interactable = false;
    }
    if (this.GreenLesson == 0)
    {
      spriteState.disabledSprite = Resources.Load<Sprite>("main/buttonGreen_disable");
      this.bGreen.spriteState = spriteState;
      this.bGreen.interactable = false;
    }
    if (this.BlueLesson == 0)
    {
      spriteState.disabledSprite = Resources.Load<Sprite>("main/buttonBlue_disable");
      this.bBlue.spriteState = spriteState;
      this.bBlue.interactable = false;
    }
    if (this.PurpleLesson == 0)
    {
      spriteState.disabledSprite = Resources.Load<Sprite>("main/buttonPurple_disable");
      this.bPurple.spriteState = spriteState;
      this.bPurple.interactable = false;
    }
    // The lesson panel stays hidden until a box is chosen.
    this.pMain.gameObject.SetActive(false);
  }

  /// <summary>
  /// Re-enables white and each coloured button that has lessons, then disables only the chosen
  /// box's button so it reads as selected; with GreenLesson 0, choosing yellow leaves both yellow
  /// and green disabled.
  /// </summary>
  private void ShowBox(int boxId)
  {
    this.tLesson.gameObject.SetActive(true);
    this.bStart.gameObject.SetActive(true);
    this.bHelp.gameObject.SetActive(false);
    this.tmpCurrentBoxId = boxId;
    Global.Log("Show box ： " + boxId);
    this.pMain.gameObject.SetActive(true);
    this.bWhite.interactable = true;
    if (this.YellowLesson != 0)
      this.bYellow.interactable = true;
    if (this.GreenLesson != 0)
      this.bGreen.interactable = true;
    if (this.BlueLesson != 0)
      this.bBlue.interactable = true;
    if (this.PurpleLesson != 0)
      this.bPurple.interactable = true;
    switch (boxId)
    {
      case Global.WHITEBOX:
        this.bWhite.interactable = false;
        break;
      case Global.YELLOWBOX:
        this.bYellow.interactable = false;
        break;
      case Global.GREENBOX:
        this.bGreen.interactable = false;
        break;
      case Global.BLUEBOX:
        this.bBlue.interactable = false;
        break;
      case Global.PURPLEBOX:
        this.bPurple.interactable = false;
        break;
    }
    this.FillLesson();
    // With no lessons, FillWord(null) only clears the word items, and the prompt, start and help
    // controls are hidden.
    if (this.tmpLessonList.Count == 0)
    {
      this.FillWord(null);
      this.tLesson.gameObject.SetActive(false);
      this.bStart.gameObject.SetActive(false);
      this.bHelp.gameObject.SetActive(false);
    }
    else
    {
      // The first entry is the interrupted lesson or a due lesson whenever one exists, because
      // FillLesson puts those at the front.
      AppData.LessonInfo lessonInfo = this.tmpLessonList[0];
      this.tmpCurrentLessonId = lessonInfo.LessonId;
      this.FillWord(lessonInfo);
    }
  }

  /// <summary>
  /// Rebuilds tmpLessonList and its toggles for tmpCurrentBoxId, resetting forceLearn, and destroys
  /// the existing items tagged "lesson" first.
  /// </summary>
  private void FillLesson()
  {
    Global.Log("fillleeson - " + this.tmpCurrentBoxId + " bookId:" + Global.User.CurrentBookId);
    this.tmpLessonList.Clear();
    this.forceLearn = false;
    GameObject[] gameObjectsWithTag = GameObject.FindGameObjectsWithTag("lesson");
    Global.Log("FillLesson destroy : " + gameObjectsWithTag.Length);
    foreach (GameObject item in gameObjectsWithTag)
      UnityEngine.Object.Destroy(item);
    List<AppData.LessonInfo> lessonInfoList = new List<AppData.LessonInfo>();
    foreach (AppData.LessonInfo lesson in AppData.LessonList)
    {
      int addLesson = 0;
      // The interrupted RecordLesson is skipped here and inserted once at the top later, so it is
      // not listed twice.
      if (lesson.BookId == Global.User.CurrentBookId && (Global.User.RecordLesson == null || lesson.LessonId != Global.User.RecordLesson.LessonId))
      {
        // The white box lists all lessons of the book; a lesson in yellow, green or blue (any box
        // except white, initial or purple) whose GetStudyDays is zero or less is due and goes to
        // lessonInfoList instead, setting forceLearn.
        if (this.tmpCurrentBoxId == Global.WHITEBOX)
        {
          addLesson = 1;
          if (lesson.BoxId != Global.WHITEBOX && lesson.BoxId != Global.INITBOX && (Global.GetStudyDays(lesson) <= 0 && lesson.BoxId != Global.PURPLEBOX))
          {
            this.forceLearn = true;
            lessonInfoList.Add(lesson);
            addLesson = 0;
          }
        }
        else
        {
          // Another box lists only its own lessons, again diverting due lessons other than purple
          // ones.
          if (lesson.BoxId != this.tmpCurrentBoxId)
            continue;
          addLesson = 1;
          if (Global.GetStudyDays(lesson) <= 0 && lesson.BoxId != Global.PURPLEBOX)
          {
            this.forceLearn = true;
            lessonInfoList.Add(lesson);
            addLesson = 0;
          }
        }
        if (addLesson == 1)
          this.tmpLessonList.Add(lesson);
      }
    }
    // Only the regular lessons are sorted; due lessons are then inserted one by one at index 0,
    // which reverses their order, so due A then B ends as B, A, followed by the sorted rest.
    this.SortLesson();
    foreach (AppData.LessonInfo lessonInfo in lessonInfoList)
      this.tmpLessonList.Insert(0, lessonInfo);
    // RecordLesson is inserted last so it heads the list ahead of the due lessons.
    if (Global.User.RecordLesson != null)
      this.tmpLessonList.Insert(0, Global.User.RecordLesson);
    Global.Log("tmpLessonList : " + this.tmpLessonList.Count);
    // Content height is 62 per item, matching the -62 step in AddItemToLesson; 5 lessons give 310.
    this.vLesson.GetComponent<RectTransform>().sizeDelta = new Vector2(295f, this.tmpLessonList.Count * 62);
    for (int index = 0; index < this.tmpLessonList.Count; ++index)
    {
      this.AddItemToLesson(index, "lesson" + index, this.tmpLessonList[index], this.tmpLessonList[index].BoxId);
    }
  }

  /// <summary>
  /// Bubble sort ascending by LessonNumber, moving the smallest remaining item down each pass and
  /// swapping only on strict less-than, so equal numbers keep their order. For 3, 1, 2: pass one
  /// swaps 1 and 3 giving 1, 3, 2; pass two swaps 2 and 3 giving 1, 2, 3.
  /// </summary>
  private void SortLesson()
  {
    for (int index1 = 1; index1 < this.tmpLessonList.Count; ++index1)
    {
      for (int index2 = this.tmpLessonList.Count - 1; index2 >= index1; --index2)
      {
        if (this.tmpLessonList[index2].LessonNumber < this.tmpLessonList[index2 - 1].LessonNumber)
        {
          AppData.LessonInfo lessonInfo = this.tmpLessonList[index2];
          this.tmpLessonList[index2] = this.tmpLessonList[index2 - 1];
          this.tmpLessonList[index2 - 1] = lessonInfo;
        }
      }
    }
  }

  private void OnWhiteClick()
  {
    this.ShowBox(Global.WHITEBOX);
  }

  private void OnYellowClick()
  {
    this.ShowBox(Global.YELLOWBOX);
  }

  private void OnGreenClick()
  {
    this.ShowBox(Global.GREENBOX);
  }

  private void OnBlueClick()
  {
    this.ShowBox(Global.BLUEBOX);
  }

  private void OnPurpleClick()
  {
    this.ShowBox(Global.PURPLEBOX);
  }

  private void OnContinueYesClick()
  {
    this.pContinue.SetActive(false);
    this.StartStudy();
  }

  private void OnContinueNoClick()
  {
    this.pContinue.SetActive(false);
  }

  /// <summary>
  /// An id not found does nothing; a purple lesson asks for confirmation through pContinue, whose
  /// yes button calls StartStudy.
  /// </summary>
  private void OnStartClick()
  {
    AppData.LessonInfo lessonById = AppData.GetLessonById(this.tmpCurrentLessonId, 0);
    if (lessonById == null)
      return;
    if (lessonById.BoxId == Global.PURPLEBOX)
    {
      this.pContinue.SetActive(true);
    }
    else
    {
      this.StartStudy();
    }
  }
  
  /// <summary>
  /// Starting a purple lesson moves it back to the white box and adds one StudyLoop, so a purple
  /// lesson at loop 2 restarts in white at loop 3.
  /// </summary>
  private void StartStudy()
  {
    Global.User.CurrentLesson = AppData.GetLessonById(this.tmpCurrentLessonId, 0);
    Global.User.CurrentBoxId = Global.User.CurrentLesson.BoxId;
    if (Global.User.CurrentBoxId == Global.PURPLEBOX)
    {
      Global.User.CurrentLesson.BoxId = Global.WHITEBOX;
      ++Global.User.CurrentLesson.StudyLoop;
      Global.User.CurrentBoxId = Global.WHITEBOX;
    }
    Global.Log("OnStartClick bookId" + Global.User.CurrentBookId + "LessonId - " + Global.User.CurrentLesson.LessonId + " boxid - " + Global.User.CurrentBoxId);
    this.modalWaitting.Show("正在加载数据...");
    Global.Log("====Generating word queue and load audio from net....");
    // StudyWordList is rebuilt from scratch with the lesson's words that IsWordComplete reports as
    // unfinished.
    AppData.StudyWordList.Clear();
    if (Global.User.CurrentLesson == null)
      return;
    // Lessons still in the initial or all box are also studied as white.
    if (Global.User.CurrentLesson.BoxId == Global.INITBOX || Global.User.CurrentLesson.BoxId == Global.ALLBOX || Global.User.CurrentLesson.BoxId == Global.PURPLEBOX)
    {
      if (Global.User.CurrentLesson.BoxId == Global.PURPLEBOX)
        ++Global.User.CurrentLesson.StudyLoop;
      Global.User.CurrentLesson.BoxId = Global.WHITEBOX;
    }
    foreach (AppData.LessonInfo.TinyWordInfo word in Global.User.CurrentLesson.WordList)
    {
      if (!Global.User.CurrentLesson.IsWordComplete(word.WordId))
        AppData.StudyWordList.Add(word.WordId);
    }
    if (Global.User.CurrentLesson.StudyLoop > 0 && Global.User.CurrentBoxId == Global.WHITEBOX)
      Global.User.CurrentLesson.BoxId = Global.WHITEBOX;
    // InitWord sets up the order that LoadWordMemAndAudio later reads through WordSort.GetQueue,
    // so it has to run before that coroutine starts.
    WordSort.InitWord(Global.User.CurrentLesson, Global.User.TrueMemoryEngine);
    if (Global.User.CurrentLesson == null)
      return;
    this.StartCoroutine("LoadWordMemAndAudio");
  }
  
  /// <summary>
  /// Checks Sound.IsDownComplete once a second and loads the study scene after the audio download
  /// started by LoadWordMemAndAudio sets it.
  /// </summary>
  private IEnumerator CheckDownComplete()
  {
    while (!Sound.IsDownComplete)
      yield return new WaitForSeconds(1f);
    Application.LoadLevel("study");
    yield break;
  }

  /// <summary>
  /// When EnableMem is 1, posts the lesson's words and replaces each word's MemList with matching
  /// mnemonics; a request error, empty reply or nonzero "error" closes the wait dialog and ends
  /// here without starting study.
  /// </summary>
  private IEnumerator LoadWordMemAndAudio()
  {
    string wordList = "";
    string url = "";

    if (Global.User.EnableMem == 1)
    {
      // Each word is URL-escaped and quoted, and the trailing comma is cut, so words cat and dog
      // give ["cat","dog"].
      wordList = "[";
      foreach (AppData.LessonInfo.TinyWordInfo tinyWordInfo in Global.User.CurrentLesson.WordList)
        wordList = wordList + "\"" + WWW.EscapeURL(AppData.GetWordById(tinyWordInfo.WordId).Word) + "\",";
      wordList = wordList.Substring(0, wordList.Length - 1);
      wordList += "]";
      url = Global.Server + "wordmem.php";
      SimpleJSON.JSONStr jsonStr = new SimpleJSON.JSONStr();
      jsonStr.Add("act", "getlist");
      jsonStr.Add("id", Global.User.UserId.ToString());
      jsonStr.Add("pwd", Global.User.PassWord);
      jsonStr.Add("word_list", wordList);
      Global.Log("LoadWordMem:" + url);
      WWW result = AppData.POST(url, jsonStr);
      yield return result;
      if (!string.IsNullOrEmpty(result.error))
      {
        Global.Log(result.error);
        this.modalWaitting.ClosePanel();
        yield break;
      }
      Global.Log("LoadWordMem return - " + result.text);
      if (result.text.Trim() == "" || result.text == null)
      {
        this.modalWaitting.ClosePanel();
        yield break;
      }

      SimpleJSON.JSONNode node = SimpleJSON.JSON.Parse(result.text.Trim());
      if (node["error"].AsInt != 0)
      {
        this.modalWaitting.ClosePanel();
        yield break;
      }
      if (node["word_list"].Count == 0)
      {
        Global.Warn("LoadWordMem AND Empty reply from server!");
      }
      else
      {
        foreach (AppData.LessonInfo.TinyWordInfo tinyWordInfo in Global.User.CurrentLesson.WordList)
        {
          AppData.WordInfo wordById = AppData.GetWordById(tinyWordInfo.WordId);
          // MemList is cleared for each lesson word even when the reply has nothing for it, so
          // earlier mnemonics don't linger.
          wordById.MemList.Clear();
          for (int index = 0; index < node["word_list"].Count; ++index)
          {
            // Entries are matched by exact word text, and the whole reply is scanned for each
            // word, so several mnemonics for one word are all added.
            if (node["word_list"][index]["word"].Value == wordById.Word)
            {
              SimpleJSON.JSONNode memNode = node["word_list"][index];
              AppData.Mnemonic mnemonic = new AppData.Mnemonic();
              mnemonic.Id = memNode["id"].AsInt;
              mnemonic.Word = wordById.Word;
              mnemonic.Context = memNode["context"].Value;
              mnemonic.MemType = memNode["mnemonic_type"].AsInt;
              mnemonic.UserId = memNode["user_id"].AsInt;
              mnemonic.DateCreate = DateTime.Parse(memNode["datecreated"].Value);
              mnemonic.UserName = memNode["user_name"].Value;
              mnemonic.NickName = memNode["nick_name"].Value;
              mnemonic.IsShared = memNode["is_shared"].AsInt == 1;
              // Used and OldUsed both start at the server count.
              mnemonic.Used = mnemonic.OldUsed = memNode["used"].AsInt;
              wordById.MemList.Add(mnemonic);
            }
          }
        }
      }
    }
    // The queue follows the order WordSort.InitWord set up in StartStudy.
    List<int> queue = WordSort.GetQueue();
    // assign it to a different List
    Sound.WordIdQueue = new List<int>();

    // remove duplicate word
    foreach (int queuedId in queue)
    {
      // The first occurrence of an id wins, so a queue of 4, 7, 4, 9 becomes 4, 7, 9.
      bool containeWord = false;
      foreach (int wordId in Sound.WordIdQueue)
      {
        if (wordId == queuedId)
        {
          containeWord = true;
          break;
        }
      }
      // not contain, append this word to the queue
      if (!containeWord)
        Sound.WordIdQueue.Add(queuedId);
    }


    // In white-box study, lesson words missing from the queue are appended, including completed
    // words left out of StudyWordList, so their audio is requested too.
    if (Global.User.CurrentBoxId == Global.WHITEBOX)
    {
      foreach (AppData.LessonInfo.TinyWordInfo tinyWordInfo in Global.User.CurrentLesson.WordList)
      {
        bool queued = false;
        foreach (int wordId in Sound.WordIdQueue)
        {
          if (wordId == tinyWordInfo.WordId)
          {
            queued = true;
            break;
          }
        }
        if (!queued)
          Sound.WordIdQueue.Add(tinyWordInfo.WordId);
      }
    }
    // The flag is cleared before the download starts so CheckDownComplete waits for this download.
    Sound.IsDownComplete = false;
    this.StartCoroutine(Sound.DownNetAudio(true));
    this.StartCoroutine("CheckDownComplete");
  }

  /// <summary>
  /// Swaps the login panel for the box panel.
  /// </summary>
  private void OnCloseTipClick()
  {
    this.PanelLogin.gameObject.SetActive(false);
    this.pBox.gameObject.SetActive(true);
    // The animator controller is chosen by Global.User.Assistant; an unmatched value keeps the
    // current controller.
    if (Global.User.Assistant == Global.ASSISTANT_BOBO)
      this.sA.GetComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("assistant/BoboAnima/bobo");
    else if (Global.User.Assistant == Global.ASSISTANT_WANZI)
      this.sA.GetComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("assistant/WanziAnima/wanzi");
    else if (Global.User.Assistant == Global.ASSISTANT_LILY)
      this.sA.GetComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("assistant/LilyAnima/lily");
    else if (Global.User.Assistant == Global.ASSISTANT_FUZI)
      this.sA.GetComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>("assistant/FuziAnima/fuzi");
    // An empty Remark deactivates the object; the say animation and Remark text are set in both
    // cases.
    if (Global.User.Remark == "")
      this.sA.SetActive(false);
    else
      this.sA.SetActive(true);
    this.sA.GetComponent<Animator>().Play("say");
    this.tTalk.text = Global.User.Remark;
  }

  private void OnLogoClick()
  {
    Global.Log("click logo");
    Application.OpenURL("http://www.wordbox.example");
  }

  /// <summary>
  /// Opens a points page with the user id as query parameter.
  /// </summary>
  private void OnLinkClick()
  {
    Global.Log("click link");
    Application.OpenURL("http://www.wordbox.example/point.php?id=" + Global.User.UserId.ToString());
  }

  private void OnExamClick()
  {
    Global.Log("click exam");
    Application.LoadLevel("exam");
  }

  private void OnBookClick()
  {
    Global.Log("click book");
    Application.LoadLevel("book");
  }

  private void OnAssistantClick()
  {
    Global.Log("click assistant");
    Application.LoadLevel("assistant");
  }

  private void OnDataClick()
  {
    Global.Log("click data");
    // The wait dialog is shown before the scene switch to the report.
    this.modalWaitting.Show("正在生成学习报告...");
    Application.LoadLevel("data");
  }

  private void OnDictClick()
  {
    Global.Log("click dict");
    Application.LoadLevel("dict");
  }

  private void OnSettingClick()
  {
    Global.Log("click setting");
    Application.LoadLevel("setting");
  }

  /// <summary>
  /// Shows the quit panel with the same expiry rules as Start, today and total statistics, and a QR
  /// code.
  /// </summary>
  private void OnQuitClick()
  {
    Global.Log("click quit");
    this.pQuit.SetActive(true);
    Global.BookPer bookPer = Global.GetBookPer(Global.User.CurrentBookId);
    if (bookPer != null)
    {
      if (bookPer.RemainDay < 11)
      {
        this.tQuitDay.text = "当前课本" + bookPer.ExpireDate.ToLongDateString() + "到期，剩余" + bookPer.RemainDay.ToString() + "天（小于10天时红字提醒）";
        this.tQuitDay.color = Color.red;
      }
      else
        this.tQuitDay.text = "当前课本" + bookPer.ExpireDate.ToLongDateString() + "到期，剩余" + bookPer.RemainDay.ToString() + "天";
    }
    else if (Global.User.UserGroup == 1)
    {
      this.tQuitDay.text = "您是超级用户，当前课本使用期限无限";
      this.tQuitDay.color = Color.blue;
    }
    else
      this.tQuitDay.text = "";
    // Seconds become minutes, and totals add today's values to the stored totals, so TotalStudySec
    // 3000 plus TodayStudySec 600 gives 60 minutes.
    float todayMinutes = (float) (Global.User.TodayStudySec / 60.0);
    float todayValidMinutes = (float) (Global.User.TodayValidSec / 60.0);
    float todayExamMinutes = (float) (Global.User.TodayExamSec / 60.0);
    float totalMinutes = (float) ((Global.User.TotalStudySec + Global.User.TodayStudySec) / 60.0);
    float totalValidMinutes = (float) ((Global.User.TotalValidSec + Global.User.TodayValidSec) / 60.0);
    float totalExamMinutes = (float) ((Global.User.TotalExamSec + Global.User.TodayExamSec) / 60.0);
    // Focus is valid plus exam time as a percentage of study time, left at 0 when the divisor is
    // 0; 1200 valid and 300 exam over 3000 study gives 50.
    float todayFocus = 0.0f;
    if (Global.User.TodayStudySec != 0)
      todayFocus = (float) (100.0 * (Global.User.TodayValidSec + Global.User.TodayExamSec) / Global.User.TodayStudySec);
    float totalFocus = 0.0f;
    if (Global.User.TotalStudySec + Global.User.TodayStudySec != 0)
      totalFocus = (float) (100.0 * (Global.User.TotalValidSec + Global.User.TotalExamSec + Global.User.TodayValidSec + Global.User.TodayExamSec) / (Global.User.TotalStudySec + Global.User.TodayStudySec));
    this.tQuit1.text = "您今日使用时间为<Color=#20a1e1ff>" + Math.Round(todayMinutes, 1).ToString() + "</Color>分\n\n您今日有效学习时间为<Color=#20a1e1ff>" + Math.Round(todayValidMinutes, 1).ToString() + "</Color>分\n\n您今日测试时间为<Color=#20a1e1ff>" + Math.Round(todayExamMinutes, 1).ToString() + "</Color>分\n\n您今日掌握单词为<Color=#20a1e1ff>" + Global.User.TodayCompleteWord.ToString() + "</Color>个\n\n您今日专注度为<Color=#20a1e1ff>" + Math.Round(todayFocus, 1).ToString() + "%</Color>\n\n";
    this.tQuit2.text = "您总计使用时间为<Color=#20a1e1ff>" + Math.Round(totalMinutes, 1).ToString() + "</Color>分\n\n您总计有效学习时间为<Color=#20a1e1ff>" + Math.Round(totalValidMinutes, 1).ToString() + "</Color>分\n\n您总计测试时间为<Color=#20a1e1ff>" + Math.Round(totalExamMinutes, 1).ToString() + "</Color>分\n\n您总计掌握单词为<Color=#20a1e1ff>" + (Global.User.TotalCompleteWord + Global.User.TodayCompleteWord).ToString() + "</Color>个\n\n您总计专注度为<Color=#20a1e1ff>" + Math.Round(totalFocus, 1).ToString() + "%</Color>\n\n";
    // A zero valid time adds an orange notice to the data intro text.
    if (todayValidMinutes == 0)
      this.tDataIntro.text = "<Color=#ff6600ff>有效时间为0</Color>，请点击左侧图标查看各项数据说明";
    else
      this.tDataIntro.text = "请点击左侧图标查看各项数据说明";
    // Encodes a link carrying the user's Stamp as a 150 by 150 QR code, in UTF-8 with no margin
    // and high error correction, painting set modules black and others white.
    Texture2D texture2D = new Texture2D(150, 150, TextureFormat.RGBA32, false);
    string contents = "http://info.wordbox.example/word.php?stamp=" + Global.User.Stamp;
    Dictionary<EncodeHintType, object> hints = new Dictionary<EncodeHintType, object>();
    hints.Add(EncodeHintType.CHARACTER_SET, "UTF-8");
    hints.Add(EncodeHintType.MARGIN, (object) 0);
    hints.Add(EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.H);
    BitMatrix matrix = new MultiFormatWriter().encode(contents, BarcodeFormat.QR_CODE, 150, 150, hints);
    for (int y = 0; y < matrix.Width; ++y)
    {
      for (int x = 0; x < matrix.Width; ++x)
      {
        if (matrix[y, x])
          texture2D.SetPixel(x, y, Color.black);
        else
          texture2D.SetPixel(x, y, Color.white);
      }
    }
    texture2D.Apply();
    // The new sprite uses the rectangle of the sprite already on the image.
    this.iQcode.overrideSprite = Sprite.Create(texture2D, this.iQcode.sprite.textureRect, new Vector2(0.5f, 0.5f));
  }

  /// <summary>
  /// Hides the quit panel, shows a saving message, plays the sound of the object named "EndAudio"
  /// and starts WaitAndQuit.
  /// </summary>
  private void OnQuitYesClick()
  {
    this.pQuit.SetActive(false);
    this.modalWaitting.Show("正在保存数据.....");
    GameObject.Find("EndAudio").GetComponent<AudioSource>().Play();
    this.StartCoroutine(this.WaitAndQuit());
  }

  private void OnQuitNoClick()
  {
    this.pQuit.SetActive(false);
  }

  private void OnHelpClick()
  {
    Global.Log("click help");
    this.pHelp.gameObject.SetActive(true);
  }

  private void OnCloseHelpClick()
  {
    Global.Log("click help");
    this.pHelp.gameObject.SetActive(false);
  }

  private void OnTipClick()
  {
    this.pTip.SetActive(true);
  }

  private void OnTipOkClick()
  {
    this.pTip.SetActive(false);
  }

  private void OnShowDataIntroClick()
  {
    this.pDataIntro.SetActive(true);
  }

  private void OnDataIntroCloseClick()
  {
    this.pDataIntro.SetActive(false);
  }

  /// <summary>
  /// Closes the lesson panel and re-enables white and each coloured button that has lessons,
  /// undoing the selection state set by ShowBox.
  /// </summary>
  private void OnMainCloseClick()
  {
    this.pMain.SetActive(false);
    this.bWhite.interactable = true;
    if (this.YellowLesson != 0)
      this.bYellow.interactable = true;
    if (this.GreenLesson != 0)
      this.bGreen.interactable = true;
    if (this.BlueLesson != 0)
      this.bBlue.interactable = true;
    if (this.PurpleLesson == 0)
      return;
    this.bPurple.interactable = true;
  }

  private void OnWordOkClick()
  {
    this.pWord.SetActive(false);
  }

  /// <summary>
  /// Unfolding hides both the box and lesson panels; folding shows the box panel again and
  /// re-enables coloured buttons that have lessons, leaving white as it was.
  /// </summary>
  private void OnMenuButtonClick()
  {
    Global.Log("click menue");
    this.MenuAudio.Play();
    if (this.MenuFold)
    {
      this.aMenu.Play("main_menu_unfold");
      this.pMain.gameObject.SetActive(false);
      this.pBox.gameObject.SetActive(false);
      this.MenuFold = false;
    }
    else
    {
      this.aMenu.Play("main_menu_fold");
      this.pBox.gameObject.SetActive(true);
      this.pMain.gameObject.SetActive(false);
      if (this.YellowLesson != 0)
        this.bYellow.interactable = true;
      if (this.GreenLesson != 0)
        this.bGreen.interactable = true;
      if (this.BlueLesson != 0)
        this.bBlue.interactable = true;
      if (this.PurpleLesson != 0)
        this.bPurple.interactable = true;
      this.MenuFold = true;
    }
  }

  /// <summary>
  /// Sets the prompt and the start and help buttons for a lesson, in priority order: an interrupted
  /// lesson (only it may start), the free lexicon (always startable), coloured boxes by
  /// GetStudyDays, otherwise a plain start.
  /// </summary>
  private void CheckLesson(AppData.LessonInfo tmpLesson)
  {
    int studyDays = Global.GetStudyDays(tmpLesson);
    if (Global.User.RecordLesson != null)
    {
      if (tmpLesson.LessonId == Global.User.RecordLesson.LessonId)
      {
        this.tLesson.text = "您中断了本课的学习，点击开始继续学习";
        this.bStart.gameObject.SetActive(true);
        this.bHelp.gameObject.SetActive(false);
      }
      else
      {
        this.tLesson.text = "您中断了其他课程的学习，请选择列表之中排在第一的课程继续学习";
        this.bStart.gameObject.SetActive(false);
        this.bHelp.gameObject.SetActive(true);
      }
    }
    else if (Global.User.CurrentLexiconId == Global.LEXICON_FREE)
    {
      // The shown pass is StudyLoop + 1, and purple shows one more because starting it begins a
      // new loop, so StudyLoop 1 in purple shows pass 3.
      int loop = tmpLesson.StudyLoop + 1;
      if (tmpLesson.BoxId == Global.YELLOWBOX)
        this.tLesson.text = "第" + loop.ToString() + "遍黄盒子，点击开始随机拼写\n当前为免费课本，为方便用户体验，学完一课当天即可复习，正式课本需按照课程安排进行学习";
      else if (tmpLesson.BoxId == Global.GREENBOX)
        this.tLesson.text = "第" + loop.ToString() + "遍绿盒子，点击开始练习拼写\n当前为免费课本，为方便用户体验，学完一课当天即可复习，正式课本需按照课程安排进行学习";
      else if (tmpLesson.BoxId == Global.BLUEBOX)
        this.tLesson.text = "第" + loop.ToString() + "遍蓝盒子，点击开始句子填空\n当前为免费课本，为方便用户体验，学完一课当天即可复习，正式课本需按照课程安排进行学习";
      else if (tmpLesson.BoxId == Global.PURPLEBOX)
        this.tLesson.text = "该课已进入紫盒子，点击开始学习第" + (loop + 1).ToString() + "遍\n当前为免费课本，为方便用户体验，学完一课当天即可复习，正式课本需按照课程安排进行学习";
      else
        this.tLesson.text = "点击开始学习";
      this.bStart.gameObject.SetActive(true);
      this.bHelp.gameObject.SetActive(false);
    }
    else if (tmpLesson.BoxId == Global.YELLOWBOX || tmpLesson.BoxId == Global.GREENBOX || (tmpLesson.BoxId == Global.BLUEBOX || tmpLesson.BoxId == Global.PURPLEBOX))
    {
      // Zero or fewer days means due now; 1 to 10 shows the wait in days; above 10 shows only that
      // it can't be studied, and start is hidden whenever the lesson isn't due.
      if (studyDays <= 0)
      {
        int loop = tmpLesson.StudyLoop + 1;
        if (tmpLesson.BoxId == Global.YELLOWBOX)
        {
          this.tLesson.text = "第" + loop.ToString() + "遍黄盒子，点击开始随机拼写";
          this.bStart.gameObject.SetActive(true);
          this.bHelp.gameObject.SetActive(false);
        }
        else if (tmpLesson.BoxId == Global.GREENBOX)
        {
          // Green and blue use the plain wording only on the first pass of a follow-type book;
          // otherwise the prompt refers to hard words.
          if (tmpLesson.StudyLoop == 0 && tmpLesson.BookType == Global.BOOKTYPE_FOLLOW)
            this.tLesson.text = "第" + loop.ToString() + "遍绿盒子，点击开始练习拼写";
          else
            this.tLesson.text = "第" + loop.ToString() + "遍绿盒子，点击开始练习难词拼写";
          this.bStart.gameObject.SetActive(true);
          this.bHelp.gameObject.SetActive(false);
        }
        else if (tmpLesson.BoxId == Global.BLUEBOX)
        {
          if (tmpLesson.StudyLoop == 0 && tmpLesson.BookType == Global.BOOKTYPE_FOLLOW)
            this.tLesson.text = "第" + loop.ToString() + "遍蓝盒子，点击开始句子填空";
          else
            this.tLesson.text = "第" + loop.ToString() + "遍蓝盒子，点击开始练习难词填空";
          this.bStart.gameObject.SetActive(true);
          this.bHelp.gameObject.SetActive(false);
        }
        else
        {
          if (tmpLesson.BoxId != Global.PURPLEBOX)
            return;
          ++loop;
          this.tLesson.text = "该课已进入紫盒子，点击开始学习第" + loop.ToString() + "遍";
          this.bStart.gameObject.SetActive(true);
          this.bHelp.gameObject.SetActive(false);
        }
      }
      else if (studyDays <= 10)
      {
        int loop = tmpLesson.StudyLoop + 1;
        if (tmpLesson.BoxId == Global.YELLOWBOX)
        {
          this.tLesson.text = "该课在第" + loop.ToString() + "遍黄盒子，还有" + studyDays.ToString() + "天才可以学习";
          this.bStart.gameObject.SetActive(false);
          this.bHelp.gameObject.SetActive(true);
        }
        else if (tmpLesson.BoxId == Global.GREENBOX)
        {
          this.tLesson.text = "该课在第" + loop.ToString() + "遍绿盒子，还有" + studyDays.ToString() + "天才可以学习";
          this.bStart.gameObject.SetActive(false);
          this.bHelp.gameObject.SetActive(true);
        }
        else if (tmpLesson.BoxId == Global.BLUEBOX)
        {
          this.tLesson.text = "该课在第" + loop.ToString() + "遍蓝盒子，还有" + studyDays.ToString() + "天才可以学习";
          this.bStart.gameObject.SetActive(false);
          this.bHelp.gameObject.SetActive(true);
        }
        else
        {
          if (tmpLesson.BoxId != Global.PURPLEBOX)
            return;
          ++loop;
          this.tLesson.text = "该课已进入紫盒子，还有" + studyDays.ToString() + "天才可以学习第" + loop.ToString() + "轮";
          this.bStart.gameObject.SetActive(false);
          this.bHelp.gameObject.SetActive(true);
        }
      }
      else
      {
        this.tLesson.text = "不可以学习";
        this.bStart.gameObject.SetActive(false);
        this.bHelp.gameObject.SetActive(true);
      }
    }
    else
    {
      // Lessons outside the coloured boxes can always start; with forceLearn set the prompt
      // suggests the first lesson in the list instead.
      if (this.forceLearn)
        this.tLesson.text = "建议继续学习列表之中第一个课程";
      else
        this.tLesson.text = "点击开始学习";
      this.bStart.gameObject.SetActive(true);
      this.bHelp.gameObject.SetActive(false);
    }
  }

  /// <summary>
  /// Destroys existing items tagged "word"; with null it stops there. Otherwise it lists words
  /// flagged IsWordDv or IsWordFocus first and then the rest, each group keeping lesson order.
  /// </summary>
  private void FillWord(AppData.LessonInfo tmpLesson)
  {
    this.tmpWordList.Clear();
    GameObject[] gameObjectsWithTag = GameObject.FindGameObjectsWithTag("word");
    Global.Log("word items before destroy:" + gameObjectsWithTag.Length);
    foreach (GameObject item in gameObjectsWithTag)
      UnityEngine.Object.Destroy(item);
    if (tmpLesson == null)
      return;
    this.CheckLesson(tmpLesson);
    foreach (AppData.LessonInfo.TinyWordInfo word in tmpLesson.WordList)
    {
      if (tmpLesson.IsWordDv(word.WordId) || tmpLesson.IsWordFocus(word.WordId))
        this.tmpWordList.Add(word.WordId);
    }
    foreach (AppData.LessonInfo.TinyWordInfo word in tmpLesson.WordList)
    {
      if (!tmpLesson.IsWordDv(word.WordId) && !tmpLesson.IsWordFocus(word.WordId))
        this.tmpWordList.Add(word.WordId);
    }
    Global.Log("tmpWordList : " + this.tmpWordList.Count + " isForceLearn " + this.forceLearn.ToString());
    // Content height is 45 per item, matching the -45 step in AddItemToWord.
    this.vWord.GetComponent<RectTransform>().sizeDelta = new Vector2(210f, this.tmpWordList.Count * 45);
    for (int index = 0; index < this.tmpWordList.Count; ++index)
    {
      AppData.WordInfo wordById = AppData.GetWordById(this.tmpWordList[index]);
      this.AddItemToWord(index, "word" + index, wordById.Word);
    }
  }

  private void OnLessonClick(string name)
  {
    Global.Log("OnLessonClick: " + name);
    // Toggle names are "lesson" plus index, so Substring(6) skips the six-letter prefix and
    // "lesson12" gives 12.
    int index = int.Parse(name.Substring(6));
    AppData.LessonInfo tmpLesson = this.tmpLessonList[index];
    this.tmpCurrentLessonId = tmpLesson.LessonId;
    Global.Log("OnLessonClick bookid - " + tmpLesson.BookId + " lessonid - " + this.tmpCurrentLessonId + " lessonname:" + tmpLesson.BookPosition);
    this.FillWord(tmpLesson);
  }

  /// <summary>
  /// An out-of-range index or unknown id does nothing; UK pronunciation is preferred, then US, else
  /// blank, and up to two sentences are shown with English above Chinese.
  /// </summary>
  private void OnWordClick(int wordIndex)
  {
    Global.Log("OnWordClick: " + wordIndex);
    if (wordIndex < 0 || wordIndex >= this.tmpWordList.Count)
      return;
    AppData.WordInfo wordById = AppData.GetWordById(this.tmpWordList[wordIndex]);
    if (wordById == null)
      return;
    this.tWordWord.text = wordById.Word;
    if (wordById.Ipauk == "")
    {
      if (wordById.Ipaus == "")
        this.tWordIpa.text = "";
      else
        this.tWordIpa.text = "[" + wordById.Ipaus + "]";
    }
    else
      this.tWordIpa.text = "[" + wordById.Ipauk + "]";
    this.tWordExplain.text = wordById.Explain;
    this.tWordSen1.text = "";
    this.tWordSen2.text = "";
    if (wordById.SenList.Count > 0)
      this.tWordSen1.text = wordById.SenList[0].Eng + "\n" + wordById.SenList[0].Chn;
    if (wordById.SenList.Count > 1)
      this.tWordSen2.text = wordById.SenList[1].Eng + "\n" + wordById.SenList[1].Chn;
    this.pWord.SetActive(true);
  }

  /// <summary>
  /// Child Text 0 holds LessonName, or BookPosition when the name is empty; Text 1 the word count;
  /// Text 2 the pass number. Image 3 is tinted by box.
  /// </summary>
  private void AddItemToLesson(int index, string name, AppData.LessonInfo tmpLesson, int boxId)
  {
    Toggle toggle = UnityEngine.Object.Instantiate<Toggle>(Resources.Load<Toggle>("LessonItem"));
    toggle.name = name;
    if (tmpLesson.LessonName == "")
      toggle.GetComponentsInChildren<Text>()[0].text = tmpLesson.BookPosition;
    else
      toggle.GetComponentsInChildren<Text>()[0].text = tmpLesson.LessonName;
    toggle.GetComponentsInChildren<Text>()[1].text = "本课单词数： " + tmpLesson.WordList.Count + "      本课当前盒子颜色";
    toggle.GetComponentsInChildren<Text>()[2].text = "第 " + (tmpLesson.StudyLoop + 1).ToString() + " 轮";
    // Position is set before SetParent with worldPositionStays false, so item n keeps local y of
    // -62 times n inside the list.
    toggle.GetComponent<RectTransform>().position = new Vector3(0.0f, index * -62, 0.0f);
    toggle.GetComponent<RectTransform>().localScale = new Vector3(1f, 1f, 1f);
    toggle.GetComponent<RectTransform>().SetParent(this.vLesson.transform.GetComponent<RectTransform>(), false);
    Image[] componentsInChildren = toggle.GetComponentsInChildren<Image>();
    if (boxId == Global.YELLOWBOX)
      componentsInChildren[3].color = Color.yellow;
    else if (boxId == Global.GREENBOX)
      componentsInChildren[3].color = Color.green;
    else if (boxId == Global.BLUEBOX)
      componentsInChildren[3].color = Color.blue;
    else if (boxId == Global.PURPLEBOX)
      componentsInChildren[3].color = new Color(0.6f, 0.27f, 0.6f, 1f);
    else
      componentsInChildren[3].color = Color.white;
    // Only index 0 starts on; this happens before the listener is added, so it does not call
    // OnLessonClick, and ShowBox fills its words directly.
    if (index == 0)
      toggle.isOn = true;
    else
      toggle.isOn = false;
    toggle.onValueChanged.AddListener(a =>
    {
      // The handler runs only when a toggle turns on, so the group switching the previous item off
      // does not reload words.
      if (!toggle.isOn)
        return;
      this.OnLessonClick(toggle.name);
    });
    toggle.group = this.tgLesson;
  }

  private void AddItemToWord(int index, string name, string text)
  {
    Toggle toggle = UnityEngine.Object.Instantiate<Toggle>(Resources.Load<Toggle>("WordItem"));
    toggle.name = name;
    toggle.GetComponentInChildren<Text>().text = text;
    toggle.GetComponent<RectTransform>().position = new Vector3(0.0f, index * -45, 0.0f);
    toggle.GetComponent<RectTransform>().localScale = new Vector3(1f, 1f, 1f);
    toggle.GetComponent<RectTransform>().SetParent(this.vWord.transform.GetComponent<RectTransform>(), false);
    // Clicks go through the child Button with the captured index, not through the toggle's value.
    toggle.GetComponentInChildren<Button>().onClick.AddListener(() => this.OnWordClick(index));
    if (index == 0)
      toggle.isOn = true;
    else
      toggle.isOn = false;
    toggle.group = this.tgWord;
  }

  /// <summary>
  /// Sends day statistics, the total save and logout in that order, each waiting for the previous
  /// reply; errors are only logged, and the app quits after WAIT_BEFORE_QUIT seconds either way.
  /// </summary>
  private IEnumerator WaitAndQuit()
  {
    WWW result = Global.SaveUserDayStatistic(1);
    yield return result;
    if (!string.IsNullOrEmpty(result.error))
      Global.Log(result.error);
    else if (result.text.Trim() != "" && result.text != null && SimpleJSON.JSON.Parse(result.text.Trim())["error"].AsInt != 0)
      Global.Log("SaveUserDayStatistic error - " + result.text.Trim());

    SimpleJSON.JSONStr jsonStr = new SimpleJSON.JSONStr();
    jsonStr.Add("act", "save_total");
    jsonStr.Add("id", Global.User.UserId.ToString());
    jsonStr.Add("pwd", Global.User.PassWord);
    string url = Global.Server + "userstatistic.php";

    Global.Log("WaitAndQuit Save Total:" + url);

    result = AppData.POST(url, jsonStr);

    yield return result;
    if (!string.IsNullOrEmpty(result.error))
      Global.Log(result.error);

    Global.Log("User Save Total return - " + result.text);
    // HasLogin is cleared before the logout request is sent, whatever its result.
    Global.User.HasLogin = false;
    url = Global.Server + "userinfo.php";
    jsonStr = new SimpleJSON.JSONStr();
    jsonStr.Add("act", "logout");
    jsonStr.Add("id", Global.User.UserId.ToString());
    jsonStr.Add("pwd", Global.User.PassWord);
    jsonStr.Add("book_id", Global.User.CurrentBookId.ToString());
    jsonStr.Add("lexicon_id", Global.User.CurrentLexiconId.ToString());
    jsonStr.Add("major_ver", Global.MajorVer.ToString());
    jsonStr.Add("minor_ver", Global.MinorVer.ToString());
    jsonStr.Add("revision_ver", Global.RevisionVer.ToString());
    jsonStr.Add("client_type", Global.ClinetType.ToString());
    // The device is sent as the MD5 hash of SystemInfo.deviceUniqueIdentifier.
    jsonStr.Add("device", Global.Md5(SystemInfo.deviceUniqueIdentifier));


    Global.Log("WaitAndQuit Logout:" + url);

    result = AppData.POST(url, jsonStr);

    yield return result;
    if (!string.IsNullOrEmpty(result.error))
      Global.Log(result.error);

    Global.Log("User Logout return - " + result.text);

    if (result.text.Trim() == "" || result.text == null)
    {
      Global.Log("Logout error return null ");
    }
    else if (string.IsNullOrEmpty(result.error) && SimpleJSON.JSON.Parse(result.text.Trim())["error"].AsInt != 0)
        Global.Log("Logout error - " + result.text.Trim());

    yield return new WaitForSeconds(WAIT_BEFORE_QUIT);

    Global.Log("======================Application.Quit===================");
    Application.Quit();
  }

  public void OnApplicationPause(bool paused)
  {
    // Pausing stores the time in Global.PauseTime; resuming starts the Global.CheckOL coroutine.
    if (paused)
    {
      Global.PauseTime = DateTime.Now;
    }
    else
    {
      this.StartCoroutine(Global.CheckOL());
    }
  }

  /// <summary>
  /// CopyTo moves data in 8192-byte chunks until Read returns 0; ReadFully collects a whole stream
  /// into a byte array this way, and neither closes the input stream.
  /// </summary>
  public static class StreamUtil
  {
    private const int BufferSize = 8192;

    public static void CopyTo(Stream input, Stream output)
    {
      byte[] buffer = new byte[BufferSize];
      int count;
      while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
        output.Write(buffer, 0, count);
    }

    public static byte[] ReadFully(Stream input)
    {
      using (MemoryStream memoryStream = new MemoryStream())
      {
        main.StreamUtil.CopyTo(input, memoryStream);
        return memoryStream.ToArray();
      }
    }
  }
}
