/*
 * Drives the exam menu scene, with a main panel, a book-test panel and a lesson-test panel. From
 * the main panel the user starts a memory test, subject to a 180-day limit, or opens one of the
 * other two panels. Opening either panel first fetches the user's past test records from the
 * server in a coroutine, then fills a scrolling toggle list. Picking a row stores the chosen book
 * or lesson in AppData and shows the first and latest scores. The start buttons set
 * AppData.TestKind and load the "examword" scene, which reads the AppData ids set here.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using SimpleJSON;

/// <summary>
/// Unity component wired to scene objects through the public fields; all state it changes for later
/// scenes is written to AppData.
/// </summary>
public class exam : MonoBehaviour 
{
		public Button bMem,bBook,bLesson;
		public Button bBack,bBookStart,bBookBack,bLessonStart,bLessonBack;
        public Button bFree, bPrimary, bJunior, bSenior, bCet4, bCet6, bToefl, bPost, bIelts;
	    public Text tBook1, tBook2,tLesson1,tLesson2;
		public GameObject pMain, pBook, pLesson;
  		public GameObject vBook,vLesson; 
		public ToggleGroup tgBook, tgLesson;
        /// <summary>
        /// Books that passed the filter in FillListBoxBook, in row order, so a toggle's index is
        /// also its index in this list.
        /// </summary>
        private List<AppData.BookInfo> tmpBookList = new List<AppData.BookInfo>();
        /// <summary>
        /// Lessons of the user's current book, in row order, so a lesson toggle's index is its
        /// index here.
        /// </summary>
        private List<AppData.LessonInfo> tmpLessonList = new List<AppData.LessonInfo>();
        /// <summary>
        /// Test records for the selected book, replaced on each OnVBookClick; its Count decides
        /// whether the start button is enabled.
        /// </summary>
        public List<AppData.BookTestInfo> BookRecordList = new List<AppData.BookTestInfo>();
        private ModalWaitting modalWaitting;
        private ModalPanel modalPanel;
        // Use this for initialization
        void Start ()
		{
                // Both modal singletons are fetched before any listener is added, because every
                // handler and coroutine below may use them.
                modalWaitting = ModalWaitting.Instance();
                modalPanel = ModalPanel.Instance();
                
		    bMem.onClick.AddListener(OnMemClick);
		    bBook.onClick.AddListener(OnBookClick);
		    bLesson.onClick.AddListener(OnLessonClick);
		    bBack.onClick.AddListener(OnBackClick);
		    // All three back buttons leave the scene for "main", rather than switching panels
		    // inside this scene.
		    bLessonBack.onClick.AddListener(OnBackClick);
		    bBookBack.onClick.AddListener(OnBackClick);
		    bBookStart.onClick.AddListener(OnBookStartClick);
		    bLessonStart.onClick.AddListener(OnLessonStartClick);
		    // Only the main panel is visible at start; LoadBook and LoadLesson switch panels once
		    // their data has arrived.
		    pMain.SetActive(true);
		    pBook.SetActive(false);
		    pLesson.SetActive(false);

            bFree.onClick.AddListener(OnFreeClick);
            bPrimary.onClick.AddListener(OnPrimaryClick);
            bJunior.onClick.AddListener(OnJuniorClick);
            bSenior.onClick.AddListener(OnSeniorClick);
            bCet4.onClick.AddListener(OnCet4Click);
            bCet6.onClick.AddListener(OnCet6Click);
            bToefl.onClick.AddListener(OnToeflClick);
            bPost.onClick.AddListener(OnPostClick);
            bIelts.onClick.AddListener(OnIeltsClick);
		}
		 void OnMemClick()
		 {
            // A MinValue time means no memory test on record. Otherwise the test is blocked while
            // test date plus 180 days is still after today: a test 100 days ago gives a limit 80
            // days ahead, so the dialog shows the last test date instead of loading the scene.
            if (Global.User.MemoryTestTime != DateTime.MinValue && Global.User.MemoryTestTime.AddDays(180) > AppData.MemoryerNow.Date)
            {
                modalPanel.ChoiceOne("您上次测试时间为" + Global.User.MemoryTestTime.ToString("yyyy-MM-dd") + "，6个月内不能够再次测试。", "确定", ClosePanel);
            }
            else
            {
                Application.LoadLevel("exammem");
            }
		 }
        void ClosePanel()
        {
            modalPanel.ClosePanel();
        }
		 /// <summary>
		 /// Builds one row of the book list from the ListItem prefab and hooks it to OnVBookClick.
		 /// </summary>
		 void AddItem(int index, string name,string text)
		 {
			 var toggle = Instantiate(Resources.Load<Toggle>("ListItem"));
			 toggle.name = name;
			 toggle.GetComponentInChildren<Text>().text = text;
			 // Position is set before parenting. SetParent with worldPositionStays false keeps
			 // these values as local ones, so row i sits 42 units below row i-1, which matches the
			 // Count*42 content height in FillListBoxBook.
			 toggle.GetComponent<RectTransform>().position = new Vector3(0,-42*index,0);
			 toggle.GetComponent<RectTransform>().localScale = new Vector3(1,1,1);
			 toggle.GetComponent<RectTransform>().SetParent(vBook.transform.GetComponent<RectTransform>(),false);
			 // isOn is set before the listener and the group are attached, so turning row 0 on
			 // does not call OnVBookClick; callers call OnVBookClick(0) themselves.
			 if (index == 0) {
                 toggle.isOn = true;
			 } else {
                 toggle.isOn = false;
			 }
			 // The listener fires for both on and off changes. Only the row being switched on
			 // reacts, so the row the toggle group turns off does not reload its data. The lambda
			 // captures this call's index, so each row reports its own position.
			 toggle.onValueChanged.AddListener((bool a)=>{
				 if (toggle.isOn) {
                     OnVBookClick(index);
				 }
			 });
			 toggle.group = tgBook;
			 
		 }
		 /// <summary>
		 /// Rebuilds the book list for AppData.TestLexiconId, so SelectLexicon must run first.
		 /// </summary>
		 void FillListBoxBook()
		 {
            tmpBookList.Clear();
			// Destroys every GameObject tagged "item" in the scene, not only children of vBook.
			// Destroy takes effect at the end of the frame, so the old rows still exist while the
			// new ones are added.
			GameObject[] objects = GameObject.FindGameObjectsWithTag("item");
			Global.Log(objects.Length);
			foreach(GameObject obj in objects){
				Destroy(obj);
			}

            for (int i = 0; i < AppData.BookList.Count; i++)
            {
                if (AppData.BookList[i].LexiconId == AppData.TestLexiconId)
                {
                    // Subtracts lexicon*10000 from the book id and divides by 100 with integer
                    // division. With lexicon 3 and book id 30512: (30512-30000)/100 = 5. The three
                    // checks below drop listed positions for three lexicons; other lexicons keep
                    // all their books.
                    int lessonPosition = (AppData.BookList[i].BookId - AppData.TestLexiconId * 10000) / 100;
                    if (AppData.TestLexiconId == Global.LEXICON_JUNIOR && (lessonPosition == 0 || lessonPosition == 1 || lessonPosition == 2 || lessonPosition == 20))
                    {
                        continue;
                    }
                    if (AppData.TestLexiconId == Global.LEXICON_PRIMARY && (lessonPosition == 0 || lessonPosition == 1 || lessonPosition == 23 || lessonPosition == 17 || lessonPosition == 19))
                    {
                        continue;
                    }
                    if (AppData.TestLexiconId == Global.LEXICON_SENIOR && lessonPosition == 9)
                    {
                        continue;
                    }
                    tmpBookList.Add(AppData.BookList[i]);
                }
            }
            // Width is fixed at 276 and height grows 42 per row, so the scroll area covers exactly
            // the rows added below.
            vBook.GetComponent<RectTransform>().sizeDelta = new Vector2(276, tmpBookList.Count * 42);
            for (int i = 0; i < tmpBookList.Count; i++)
            {
                AddItem(i, "item" + i, tmpBookList[i].BookName);
            }
            // The first kept book becomes the default test book, matching the row AddItem turns on
            // at index 0.
            AppData.TestBookId = tmpBookList[0].BookId;
            Global.Log("lexicon: "+AppData.TestLexiconId+"  bookId:"+AppData.TestBookId);
		 }
        /// <summary>
        /// Puts the normal sprite back on all nine lexicon buttons, so only the one SelectLexicon
        /// marks afterwards looks selected.
        /// </summary>
        void UnSelectLexicon()
        {
            bFree.image.overrideSprite = Resources.Load<Sprite>("book/bookfree");
            bPrimary.image.overrideSprite = Resources.Load<Sprite>("book/bookprimary");
            bJunior.image.overrideSprite = Resources.Load<Sprite>("book/bookjunior");
            bSenior.image.overrideSprite = Resources.Load<Sprite>("book/booksenior");
            bCet4.image.overrideSprite = Resources.Load<Sprite>("book/bookcet4");
            bCet6.image.overrideSprite = Resources.Load<Sprite>("book/bookcet6");
            bToefl.image.overrideSprite = Resources.Load<Sprite>("book/booktoefl");
            bPost.image.overrideSprite = Resources.Load<Sprite>("book/bookpost");
            bIelts.image.overrideSprite = Resources.Load<Sprite>("book/bookielts");
        }


        /// <summary>
        /// Stores the lexicon for FillListBoxBook and OnBookStartClick, then swaps in the "_select"
        /// sprite for the button whose constant matches. An id matching no constant is still
        /// stored, but no button is highlighted.
        /// </summary>
        void SelectLexicon(int LexiconId)
        {
            AppData.TestLexiconId = LexiconId;
            if (LexiconId == Global.LEXICON_FREE)
            {
                bFree.image.overrideSprite = Resources.Load<Sprite>("book/bookfree_select");
            }
            if (LexiconId == Global.LEXICON_PRIMARY)
            {
                bPrimary.image.overrideSprite = Resources.Load<Sprite>("book/bookprimary_select");
            }
            if (LexiconId == Global.LEXICON_JUNIOR)
            {
                bJunior.image.overrideSprite = Resources.Load<Sprite>("book/bookjunior_select");
            }
            if (LexiconId == Global.LEXICON_SENIOR)
            {
                bSenior.image.overrideSprite = Resources.Load<Sprite>("book/booksenior_select");
            }
            if (LexiconId == Global.LEXICON_CET4)
            {
                bCet4.image.overrideSprite = Resources.Load<Sprite>("book/bookcet4_select");
            }
            if (LexiconId == Global.LEXICON_CET6)
            {
                bCet6.image.overrideSprite = Resources.Load<Sprite>("book/bookcet6_select");
            }
            if (LexiconId == Global.LEXICON_TOEFL)
            {
                bToefl.image.overrideSprite = Resources.Load<Sprite>("book/booktoefl_select");
            }
            if (LexiconId == Global.LEXICON_POST)
            {
                bPost.image.overrideSprite = Resources.Load<Sprite>("book/bookpost_select");
            }
            if (LexiconId == Global.LEXICON_IELTS)
            {
                bIelts.image.overrideSprite = Resources.Load<Sprite>("book/bookielts_select");
            }
        }

        /// <summary>
        /// Each lexicon handler uses the same order: clear highlights, select and store the
        /// lexicon, rebuild the list, then show row 0's records. The explicit OnVBookClick(0) is
        /// needed because AddItem's initial isOn does not fire the listener.
        /// </summary>
        void OnFreeClick()
        {
            UnSelectLexicon();
            SelectLexicon(Global.LEXICON_FREE);
            FillListBoxBook();
            OnVBookClick(0);
        }

        void OnPrimaryClick()
        {
            UnSelectLexicon();
            SelectLexicon(Global.LEXICON_PRIMARY);
            FillListBoxBook();
            OnVBookClick(0);
        }

        void OnJuniorClick()
        {
            UnSelectLexicon();
            SelectLexicon(Global.LEXICON_JUNIOR);
            FillListBoxBook();
            OnVBookClick(0);
        }

        void OnSeniorClick()
        {
            UnSelectLexicon();
            SelectLexicon(Global.LEXICON_SENIOR);
            FillListBoxBook();
            OnVBookClick(0);
        }

        void OnCet4Click()
        {
            UnSelectLexicon();
            SelectLexicon(Global.LEXICON_CET4);
            FillListBoxBook();
            OnVBookClick(0);
        }

        void OnCet6Click()
        {
            UnSelectLexicon();
            SelectLexicon(Global.LEXICON_CET6);
            FillListBoxBook();
            OnVBookClick(0);
        }

        void OnToeflClick()
        {
            UnSelectLexicon();
            SelectLexicon(Global.LEXICON_TOEFL);
            FillListBoxBook();
            OnVBookClick(0);
        }

        void OnPostClick()
        {
            UnSelectLexicon();
            SelectLexicon(Global.LEXICON_POST);
            FillListBoxBook();
            OnVBookClick(0);
        }

        void OnIeltsClick()
        {
            UnSelectLexicon();
            SelectLexicon(Global.LEXICON_IELTS);
            FillListBoxBook();
            OnVBookClick(0);
        }

        /// <summary>
        /// Sets the test book from the clicked row, then decides from the book's record count
        /// whether another test is allowed and fills the two score lines.
        /// </summary>
        void OnVBookClick(int index)
        {
            AppData.TestBookId = tmpBookList[index].BookId;
            Global.Log("OnVBookClick : " + tmpBookList[index].BookName + " - " + tmpBookList[index].BookId);
            BookRecordList.Clear();
            BookRecordList = AppData.GetBookList(AppData.TestBookId);
            tBook1.text = "";
            tBook2.text = "";
            // Starts disabled; only the branches below enable it. No records: allowed. One record:
            // allowed only with UserPermission. Two or more records: allowed with no permission
            // check.
            bBookStart.interactable = false;
            if (BookRecordList.Count == 0)
            {
                tBook1.text = "该课本还没有进行过测试，可以测试！";
                bBookStart.interactable = true;
                return;
            }
            if (BookRecordList.Count == 1)
            {
                // With one record, tBook2 holds the permission message. The loop below still fills
                // tBook1, because that record's test_id 0 takes the first branch even though it
                // also equals Count-1.
                if (tmpBookList[index].UserPermission)
                {
                    tBook2.text = "您开通了该课本的权限，可以测试";
                    bBookStart.interactable = true;
                }else
                {
                    tBook2.text = "您没有开通该课本权限，已经进行过一次测试，无法再次测试";
                    bBookStart.interactable = false;
                }
            }else
            {
                bBookStart.interactable = true;
            }
            foreach (AppData.BookTestInfo test in BookRecordList)
            {
                // test_id 0 fills the first line, and the record whose test_id equals Count-1
                // fills the latest line. With ids 0, 1, 2, record 2 is shown as latest and record
                // 1 is not shown.
                if (test.test_id == 0)
                {
                    // The cast to double before dividing avoids integer division. Right 8+6+4=18
                    // out of 10+10+10=30 gives 60.0, rounded to 60, shown as "60%".
                    double d = (double)(test.word_right + test.explain_right + test.listen_right) / (test.word_num + test.explain_num + test.listen_num) * 100;
                    d = Math.Round(d, 0);
                    tBook1.text = "第一次测试" + "   " + "时间:" + test.test_time.ToString("yyyy-MM-dd HH:mm") + "   " + "正确率:" + d.ToString()+"%";
                }
                else if (test.test_id == BookRecordList.Count-1)
                {
                    double d = (double)(test.word_right + test.explain_right + test.listen_right) / (test.word_num + test.explain_num + test.listen_num) * 100;
                    d = Math.Round(d, 0);
                    tBook2.text = "最新一次测试" + "   " + "时间:" + test.test_time.ToString("yyyy-MM-dd HH:mm") + "   " + "正确率:" + d.ToString()+"%";
                }
            }
        }
		 /// <summary>
		 /// Shows the waiting panel before the request; each exit path of LoadBook closes it.
		 /// </summary>
		 void OnBookClick()
		 {
			 modalWaitting.Show("正在加载数据，请稍候...");
			 StartCoroutine(LoadBook());
		 }
		 //加载课本测试记录
		 IEnumerator LoadBook()
		 {
			 // Posts act=loadbook with the user's id and password to userexam.php and waits for
			 // the WWW request to finish before reading it.
			 string serverurl = Global.Server + "userexam.php";
			 JSONStr postData = new JSONStr();
			 postData.Add("act","loadbook");
			 postData.Add("id",Global.User.UserId.ToString());
			 postData.Add("pwd",Global.User.PassWord);
			 Global.Log("LoadBook:"+serverurl);
			 WWW www = AppData.POST(serverurl,postData);
			 yield return www;
			 // Errors are checked in order: transport error, empty body, server codes -1, -2 and
			 // -3, then any other nonzero code. Each shows its own dialog id, closes the waiting
			 // panel and ends the coroutine without changing panels.
			 if(!string.IsNullOrEmpty(www.error)) {
				 modalPanel.ChoiceOne("网络连接失败(id:2020A)，请检查网络再重新尝试", "确定", ClosePanel);
				 modalWaitting.ClosePanel();
				 yield break;
			 }             
			 Global.Log("LoadBook return - " + www.text);
			 if (www.text.Trim() == "" || www.text == null) {
                modalPanel.ChoiceOne("网络连接失败(id:2020B)，请检查网络再重新尝试", "确定", ClosePanel);
				 modalWaitting.ClosePanel();
				 yield break;
			 }
			 JSONNode jsonNode = JSON.Parse(www.text.Trim());
			 int error = jsonNode["error"].AsInt;
			 if (error == -1) {
				 modalPanel.ChoiceOne("数据库连接失败(id:20201)，请检查网络再重新尝试", "确定", ClosePanel);
				 modalWaitting.ClosePanel();
				 yield break;
			 }
			 if (error == -2) {
				 modalPanel.ChoiceOne("参数传递错误(id:20202)，请检查网络再重新尝试", "确定", ClosePanel);
				 modalWaitting.ClosePanel();
				 yield break;
			 }
			 if (error == -3) {
				 modalPanel.ChoiceOne("用户不存在(id:20203)，请检查用户名并重新输入", "确定", ClosePanel);
				 modalWaitting.ClosePanel();
				 yield break;
			 }
			 if (error != 0) {
				 modalPanel.ChoiceOne("未知错误(id:2020X)，请重新尝试", "确定", ClosePanel);
				 modalWaitting.ClosePanel();
				 yield break;
			 }
			 // Only after error 0 is the shared AppData.BookTestList replaced, one entry per
			 // book_list element. test_time goes through DateTime.Parse, so each element needs a
			 // parsable time.
			 AppData.BookTestList.Clear();
			 for(int i=0;i<jsonNode["book_list"].Count;i++) {
				 AppData.BookTestInfo bookTest = new AppData.BookTestInfo();
				 bookTest.book_id = jsonNode["book_list"][i]["book_id"].AsInt;
				 bookTest.test_id = jsonNode["book_list"][i]["test_id"].AsInt;
				 bookTest.test_time = DateTime.Parse(jsonNode["book_list"][i]["test_time"].Value);
				 bookTest.word_num = jsonNode["book_list"][i]["word_num"].AsInt;
				 bookTest.word_right = jsonNode["book_list"][i]["word_right"].AsInt;
				 bookTest.explain_num = jsonNode["book_list"][i]["explain_num"].AsInt;
				 bookTest.explain_right = jsonNode["book_list"][i]["explain_right"].AsInt;
				 bookTest.listen_num = jsonNode["book_list"][i]["listen_num"].AsInt;
				 bookTest.listen_right = jsonNode["book_list"][i]["listen_right"].AsInt;
				 AppData.BookTestList.Add(bookTest);
			 }
			 AppData.BookTestDataHasLoad = 1;

            // The book panel opens only after the data is stored; it then starts on the free
            // lexicon with its first book selected.
            pLesson.SetActive(false);
            pBook.SetActive(true);
            pMain.SetActive(false);
            modalWaitting.ClosePanel();
            UnSelectLexicon();
            SelectLexicon(Global.LEXICON_FREE);
            FillListBoxBook();
            OnVBookClick(0);
		 }
        void OnBookStartClick()
        {
            // Starts the book test only when both a lexicon and a book id are set, and sets
            // TestKind before the scene load so "examword" runs a book test.
            if (AppData.TestLexiconId != 0 && AppData.TestBookId!= 0)
            {
                AppData.TestKind = AppData.TEST_BOOK;
                Application.LoadLevel("examword");
            }
        }
		 void OnLessonClick()
		 {
            modalWaitting.Show("正在加载数据，请稍候...");
                // The lesson panel always uses the user's current lexicon; there is no lexicon
                // picker for lessons.
                AppData.TestLexiconId = Global.User.CurrentLexiconId;
                StartCoroutine(LoadLesson());
		 }
		 IEnumerator LoadLesson()
		 {
			 string serverurl = Global.Server + "userexam.php";
			 JSONStr postData = new JSONStr();
			 postData.Add("act","loadlesson");
			 postData.Add("id",Global.User.UserId.ToString());
			 postData.Add("pwd",Global.User.PassWord);
			 // Same request as LoadBook with act=loadlesson, plus the user's current book id.
			 postData.Add("book",Global.User.CurrentBookId.ToString());
			 Global.Log("LoadLesson:"+serverurl);
			 WWW www = AppData.POST(serverurl,postData);
			 yield return www;
			 // Same error ladder as LoadBook, with 2010 dialog ids instead of 2020.
			 if(!string.IsNullOrEmpty(www.error)) {
                modalPanel.ChoiceOne("网络连接失败(id:2010A)，请检查网络再重新尝试", "确定", ClosePanel);
                
				 modalWaitting.ClosePanel();
				 yield break;
			 }             
			 Global.Log("LoadLessonTest return - " + www.text);
			 if (www.text.Trim() == "" || www.text == null) {
                modalPanel.ChoiceOne("网络连接失败(id:2010B)，请检查网络再重新尝试", "确定", ClosePanel);
				 modalWaitting.ClosePanel();
				 yield break;
			 }
			 JSONNode jsonNode = JSON.Parse(www.text.Trim());
			 int error = jsonNode["error"].AsInt;
			 if (error == -1) {
                 modalPanel.ChoiceOne("数据库连接失败(id:20101)，请检查网络再重新尝试", "确定", ClosePanel);
				 modalWaitting.ClosePanel();
				 yield break;
			 }
			 if (error == -2) {
                 modalPanel.ChoiceOne("参数传递错误(id:20102)，请检查网络再重新尝试", "确定", ClosePanel);

				 modalWaitting.ClosePanel();
				 yield break;
			 }
			 if (error == -3) {
                 modalPanel.ChoiceOne("用户不存在(id:20103)，请检查用户名并重新输入", "确定", ClosePanel);

				 modalWaitting.ClosePanel();
				 yield break;
			 }
			 if (error != 0) {
                 modalPanel.ChoiceOne("未知错误(id:2010X)，请重新尝试", "确定", ClosePanel);

				 modalWaitting.ClosePanel();
				 yield break;
			 }
			 // On success the shared AppData.LessonTestList is replaced, the flag is set, and the
			 // lesson panel opens with row 0 selected through an explicit OnVLessonClick(0).
			 AppData.LessonTestList.Clear();
			 for(int i=0;i<jsonNode["lesson_list"].Count;i++) {
				 AppData.LessonTestInfo lessonTest = new AppData.LessonTestInfo();
				 lessonTest.book_id = jsonNode["lesson_list"][i]["book_id"].AsInt;
                 lessonTest.lesson_id = jsonNode["lesson_list"][i]["lesson_id"].AsInt;
                 lessonTest.test_id = jsonNode["lesson_list"][i]["test_id"].AsInt;
				 lessonTest.test_time = DateTime.Parse(jsonNode["lesson_list"][i]["test_time"].Value);
				 lessonTest.word_num = jsonNode["lesson_list"][i]["word_num"].AsInt;
				 lessonTest.word_right = jsonNode["lesson_list"][i]["word_right"].AsInt;
				 lessonTest.explain_num = jsonNode["lesson_list"][i]["explain_num"].AsInt;
				 lessonTest.explain_right = jsonNode["lesson_list"][i]["explain_right"].AsInt;
				 lessonTest.listen_num = jsonNode["lesson_list"][i]["listen_num"].AsInt;
				 lessonTest.listen_right = jsonNode["lesson_list"][i]["listen_right"].AsInt;
				 AppData.LessonTestList.Add(lessonTest);
			 }
			 AppData.LessonTestDataHasLoad = 1;

            pLesson.SetActive(true);
			 pBook.SetActive(false);
			 pMain.SetActive(false);
             modalWaitting.ClosePanel();
            FillListBoxLesson();
            OnVLessonClick(0);
		 }
        /// <summary>
        /// Stores the lesson id and shows the first and latest scores for the user's current book
        /// and this lesson. Unlike the book view, nothing here changes whether bLessonStart is
        /// enabled.
        /// </summary>
        void OnVLessonClick(int index)
        {
            AppData.TestLessonId = tmpLessonList[index].LessonId;
            Global.Log("OnVLessonClick : " + Global.User.CurrentBookId + " - " + tmpLessonList[index].LessonId);
            var list = AppData.GetLessonList(Global.User.CurrentBookId, tmpLessonList[index].LessonId);
            tLesson2.text = "";
            tLesson1.text = "";
            if (list.Count == 0)
            {
                tLesson1.text = "本课你还没有进行过测试";
                return;
            }
            foreach (AppData.LessonTestInfo test in list)
            {
                // Same record selection and percentage rounding as in OnVBookClick, without the
                // spacing between parts of the text.
                if (test.test_id == 0)
                {
                    double d = (double)(test.word_right + test.explain_right + test.listen_right) / (test.word_num + test.explain_num + test.listen_num) * 100;
                    d = Math.Round(d, 0);
                    tLesson1.text = "第一次测试" + "时间:" + test.test_time.ToString("yyyy-MM-dd HH:mm") + "正确率:" + d.ToString()+"%";
                }
                else if (test.test_id == list.Count-1)
                {
                    double d = (double)(test.word_right + test.explain_right + test.listen_right) / (test.word_num + test.explain_num + test.listen_num) * 100;
                    d = Math.Round(d, 0);
                    tLesson2.text = "最新一次测试" + "时间:" + test.test_time.ToString("yyyy-MM-dd HH:mm") + "正确率:" + d.ToString()+"%";
                }
            }
        }
		 /// <summary>
		 /// Rebuilds the lesson list from AppData.LessonList, keeping only lessons of the user's
		 /// current book.
		 /// </summary>
		 void FillListBoxLesson()
		 {
            tmpLessonList.Clear();
			 // Uses the same tag sweep as FillListBoxBook, so rows from either list are removed.
			 GameObject[] objects = GameObject.FindGameObjectsWithTag("item");
			 Global.Log(objects.Length);
			 foreach(GameObject obj in objects){
				 Destroy(obj);
			 }
			 for (int i = 0; i < AppData.LessonList.Count; i++) {
				 if (AppData.LessonList[i].BookId == Global.User.CurrentBookId) {
                     tmpLessonList.Add(AppData.LessonList[i]);
				 }
			 }
             // Every row is prefixed with the current book's name, so GetBookById must find that
             // book.
             string BookName = AppData.GetBookById(Global.User.CurrentBookId).BookName + " - ";
            vLesson.GetComponent<RectTransform>().sizeDelta = new Vector2(278, tmpLessonList.Count*42);

            for (int i = 0; i < tmpLessonList.Count; i++)
            {
                string text = "";
                // A lesson with an empty name is labelled with its BookPosition instead.
                if (tmpLessonList[i].LessonName == "")
                {
                    text = BookName + tmpLessonList[i].BookPosition;
                }else
                {
                    text = BookName + tmpLessonList[i].LessonName;
                }
                
                AddLesson(i, "item" + i, text);
			 }
            // Defaults the test lesson to the first row, matching the toggle AddLesson turns on at
            // index 0.
            AppData.TestLessonId = tmpLessonList[0].LessonId;
            Global.Log("FillListBoxLesson - lexicon: " + Global.User.CurrentLexiconId + " - bookid : "+Global.User.CurrentBookId+" - LessonId:" + AppData.TestLessonId);

        }
        /// <summary>
        /// Same as AddItem, but sizes each row 481 by 42, parents it to vLesson and reports to
        /// OnVLessonClick through tgLesson.
        /// </summary>
        void AddLesson(int index, string name, string text)
        {
            var toggle = Instantiate(Resources.Load<Toggle>("ListItem"));
            toggle.name = name;
            toggle.GetComponentInChildren<Text>().text = text;
            toggle.GetComponent<RectTransform>().position = new Vector3(0, -42 * index, 0);
            toggle.GetComponent<RectTransform>().localScale = new Vector3(1, 1, 1);
            toggle.GetComponent<RectTransform>().sizeDelta = new Vector2(481, 42);
            toggle.GetComponent<RectTransform>().SetParent(vLesson.transform.GetComponent<RectTransform>(), false);
            if (index == 0)
            {
                toggle.isOn = true;
            }
            else
            {
                toggle.isOn = false;
            }
            toggle.onValueChanged.AddListener((bool a) => {
                if (toggle.isOn)
                {
                    OnVLessonClick(index);
                }
            });
            toggle.group = tgLesson;

        }
        void OnLessonStartClick()
        {
            // The book id is always set from the user's current book, even when no lesson id is
            // set and the scene does not change.
            AppData.TestBookId = Global.User.CurrentBookId;
            if (AppData.TestLessonId != 0)
            {
                AppData.TestKind = AppData.TEST_LESSON;
                Application.LoadLevel("examword");
            }
        }
        void OnBackClick()
        {
            Application.LoadLevel("main");
        }
        /// <summary>
        /// On pause, stores the time in Global.PauseTime. On resume, starts Global.CheckOL as a
        /// coroutine on this component.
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
    }
