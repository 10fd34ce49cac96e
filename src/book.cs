/*
 * Runs the book picker screen: a row of lexicon buttons filters the book list, and the chosen book
 * is loaded from the server before the main scene returns. Start copies the user's current lexicon
 * and book into pending fields. Every lexicon button then runs the same three steps: reset all
 * button sprites, highlight one button, and rebuild the list. Each rebuilt list puts the current
 * book first and preselects row 0, and a row click replaces the pending book by row index. Only OK
 * writes the pending values back to the user, posts a load request and, on success, switches
 * scenes; Cancel leaves without saving.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;

public class book : MonoBehaviour
{
    public GameObject ListBox;
    public Button bOk, bCancel;
    public Button bFree, bPrimary, bJunior, bSenior, bCet4, bCet6, bToefl, bPost, bIelts;
    public GameObject listView;
    /// <summary>
    /// Pending choice that changes as the user clicks; only LoadAndQuit copies it into Global.User.
    /// </summary>
    private int tmpLexiconId, tmpBookId;
    /// <summary>
    /// Books shown in the list, in row order; row "itemN" is entry N, which OnBookClick relies on.
    /// </summary>
    private List<AppData.BookInfo> tmpBookList = new List<AppData.BookInfo>();
    public ToggleGroup tgBook;
    private ModalWaitting modalWaitting;
    private ModalPanel modalPanel;

    // Use this for initialization
    void Start()
    {
        Global.Log("start");
        modalPanel = ModalPanel.Instance();
        modalWaitting = ModalWaitting.Instance();
        bIelts.enabled = false;

        // Starting from the saved choice makes the screen open with the current lexicon and book
        // selected.
        tmpBookId = Global.User.CurrentBookId;
        tmpLexiconId = Global.User.CurrentLexiconId;
        bOk.onClick.AddListener(OnOkClick);
        bCancel.onClick.AddListener(OnCancelClick);
        bFree.onClick.AddListener(OnFreeClick);
        bPrimary.onClick.AddListener(OnPrimaryClick);
        bJunior.onClick.AddListener(OnJuniorClick);
        bSenior.onClick.AddListener(OnSeniorClick);
        bCet4.onClick.AddListener(OnCet4Click);
        bCet6.onClick.AddListener(OnCet6Click);
        bToefl.onClick.AddListener(OnToeflClick);
        bPost.onClick.AddListener(OnPostClick);
        bIelts.onClick.AddListener(OnIeltsClick);

        // The reset must run before SelectLexicon, which changes the sprite of the one matching
        // button only.
        UnSelectLexicon();
        SelectLexicon(tmpLexiconId);
        FillListBoxBook();
    }

    /// <summary>
    /// Rebuilds the rows for tmpLexiconId and sets tmpBookId to the first row's book. The current
    /// book goes first when it belongs to this lexicon. Other books follow in AppData.BookList
    /// order, but only if UserPermission is set, and the loop skips the current book so it never
    /// appears twice. Example: current book 7 in lexicon 2, plus permitted books 3 and 9, gives
    /// rows item0=7, item1=3, item2=9 and tmpBookId 7.
    /// </summary>
    private void FillListBoxBook()
    {
        tmpBookList.Clear();
        //先把listview下面的所有项目删除
        GameObject[] g = GameObject.FindGameObjectsWithTag("item");
        Global.Log(g.Length);
        foreach (GameObject i in g)
        {
            // Destroy takes effect at the end of the frame, not at once.
            Destroy(i);
        }

        //把当前学习的单词书加到最开始
        if (Global.User.CurrentBookId != 0)
        {
            // The current book is added here without checking UserPermission.
            AppData.BookInfo bookInfo = AppData.GetBookById(Global.User.CurrentBookId);
            if (bookInfo.LexiconId == tmpLexiconId)
            {
                tmpBookList.Add(bookInfo);
            }
        }

        for (int i = 0; i < AppData.BookList.Count; i++)
        {
            if (AppData.BookList[i].BookId != Global.User.CurrentBookId && AppData.BookList[i].LexiconId == tmpLexiconId && AppData.BookList[i].UserPermission)
            {
                tmpBookList.Add(AppData.BookList[i]);
            }
        }

        //修改高度
        listView.GetComponent<RectTransform>().sizeDelta = new Vector2(339, tmpBookList.Count * 87f);

        for (int i = 0; i < tmpBookList.Count; i++)
        {
            AddItem(i, "item" + i, tmpBookList[i].BookName, tmpBookList[i].BookId);
        }
        // A lexicon with no permitted book lists no rows, and the choice goes back to the current
        // book.
        if (tmpBookList.Count == 0)
        {
            tmpLexiconId = Global.User.CurrentLexiconId;
            tmpBookId = Global.User.CurrentBookId;
            return;
        }
        // Row 0 is the row AddItem switches on, so the pending book matches the visible selection.
        AppData.BookInfo bookDefault = tmpBookList[0];
        tmpBookId = bookDefault.BookId;
        Global.Log("lexicon: " + tmpLexiconId + "  bookId:" + tmpBookId);
    }

    /// <summary>
    /// Creates one toggle row from the BookItem resource, with the book name in its first Text and
    /// a validity line in its second. The row is placed by its index and joined to the list's
    /// toggle group.
    /// </summary>
    private void AddItem(int index, string name, string text, int book_id)
    {
        Toggle item = Instantiate(Resources.Load<Toggle>("BookItem"));
        //设置名字
        item.name = name;
        //设置文本
        item.GetComponentsInChildren<Text>()[0].text = text;
        // With no permission record, group 1 users get an unlimited-term note in blue and other
        // users get an empty line.
        Global.BookPer bookper = Global.GetBookPer(book_id);
        if (bookper == null)
        {
            if (Global.User.UserGroup == 1)    //超级用户，直接显示
            {
                item.GetComponentsInChildren<Text>()[1].text = "您是超级用户，期限无限";
                item.GetComponentsInChildren<Text>()[1].color = Color.blue;
            }
            else
            {
                item.GetComponentsInChildren<Text>()[1].text = "";
            }
        }
        else
        {
            // More than ten days left shows the expiry date plainly; ten or fewer appends a
            // reminder and turns the line red, so RemainDay 11 is plain and 10 is red.
            if (bookper.RemainDay > 10)
            {
                item.GetComponentsInChildren<Text>()[1].text = "有效期: " + bookper.ExpireDate.ToLongDateString();
            }
            else
            {
                item.GetComponentsInChildren<Text>()[1].text = "有效期: " + bookper.ExpireDate.ToLongDateString() + "(小于10天红字提醒)";
                item.GetComponentsInChildren<Text>()[1].color = Color.red;
            }
        }

        //先设置位置，再设置为父物体
        item.GetComponent<RectTransform>().position = new Vector3(0, -87 * index, 0);
        item.GetComponent<RectTransform>().localScale = new Vector3(1, 1, 1);
        item.GetComponent<RectTransform>().sizeDelta = new Vector2(330, 87);
        item.GetComponent<RectTransform>().SetParent(listView.transform.GetComponent<RectTransform>(), false);
        // isOn is set before the listener is added, so preselecting row 0 does not call
        // OnBookClick.
        if (index == 0)
            item.isOn = true;
        else
            item.isOn = false;

        //设置响应事件,用 lambda 表达式，此时就无需再定义委托了
        item.onValueChanged.AddListener((bool a) =>
        {
            // The toggle group also fires this when a row turns off; the check acts only on the
            // row being turned on.
            if (item.isOn)
                OnBookClick(item.name);
        });

        item.group = tgBook;
    }

    /// <summary>
    /// Recovers the row index by dropping the four-character "item" prefix from the row name, e.g.
    /// "item3" gives 3 and tmpBookList[3].
    /// </summary>
    private void OnBookClick(string name)
    {
        Global.Log("OnBookClick: " + name);

        int index = Int32.Parse(name.Substring(4));

        AppData.BookInfo bookInfo = tmpBookList[index];
        tmpBookId = bookInfo.BookId;
        Global.Log("lexicon: " + tmpLexiconId + "  bookId:" + tmpBookId);
    }

    /// <summary>
    /// Each lexicon handler runs the same reset, highlight and rebuild steps, which also moves the
    /// pending book to the new list's first row.
    /// </summary>
    private void OnFreeClick()
    {
        UnSelectLexicon();
        SelectLexicon(Global.LEXICON_FREE);
        FillListBoxBook();
    }
    private void OnPrimaryClick()
    {
        UnSelectLexicon();
        SelectLexicon(Global.LEXICON_PRIMARY);
        FillListBoxBook();
    }
    private void OnJuniorClick()
    {
        UnSelectLexicon();
        SelectLexicon(Global.LEXICON_JUNIOR);
        FillListBoxBook();
    }
    private void OnSeniorClick()
    {
        UnSelectLexicon();
        SelectLexicon(Global.LEXICON_SENIOR);
        FillListBoxBook();
    }
    private void OnCet4Click()
    {
        UnSelectLexicon();
        SelectLexicon(Global.LEXICON_CET4);
        FillListBoxBook();
    }
    private void OnCet6Click()
    {
        UnSelectLexicon();
        SelectLexicon(Global.LEXICON_CET6);
        FillListBoxBook();
    }

    private void OnToeflClick()
    {
        UnSelectLexicon();
        SelectLexicon(Global.LEXICON_TOEFL);
        FillListBoxBook();
    }
    private void OnPostClick()
    {
        UnSelectLexicon();
        SelectLexicon(Global.LEXICON_POST);
        FillListBoxBook();
    }

    private void OnIeltsClick()
    {
        UnSelectLexicon();
        SelectLexicon(Global.LEXICON_IELTS);
        FillListBoxBook();
    }
    /// <summary>
    /// Gives every lexicon button its normal sprite. When the user's matching Enable flag is 0, the
    /// button gets the disabled sprite instead and its enabled flag is cleared. The free button has
    /// no flag and is always shown as normal.
    /// </summary>
    private void UnSelectLexicon()
    {
        bFree.image.overrideSprite = Resources.Load<Sprite>("book/bookfree");
        if (Global.User.EnablePrimary == 0)
        {
            bPrimary.image.overrideSprite = Resources.Load<Sprite>("book/bookdisable");
            bPrimary.enabled = false;
        }

        else
        {
            bPrimary.image.overrideSprite = Resources.Load<Sprite>("book/bookprimary");
            bPrimary.enabled = true;
        }

        if (Global.User.EnableJunior == 0)
        {
            bJunior.image.overrideSprite = Resources.Load<Sprite>("book/bookdisable");
            bJunior.enabled = false;
        }

        else
        {
            bJunior.image.overrideSprite = Resources.Load<Sprite>("book/bookjunior");
            bJunior.enabled = true;
        }
        if (Global.User.EnableSenior == 0)
        {
            bSenior.image.overrideSprite = Resources.Load<Sprite>("book/bookdisable");
            bSenior.enabled = false;
        }

        else
        {
            bSenior.image.overrideSprite = Resources.Load<Sprite>("book/booksenior");
            bSenior.enabled = true;
        }

        if (Global.User.EnableCet4 == 0)
        {
            bCet4.image.overrideSprite = Resources.Load<Sprite>("book/bookdisable");
            bCet4.enabled = false;
        }

        else
        {
            bCet4.image.overrideSprite = Resources.Load<Sprite>("book/bookcet4");
            bCet4.enabled = true;
        }
        if (Global.User.EnableCet6 == 0)
        {
            bCet6.image.overrideSprite = Resources.Load<Sprite>("book/bookdisable");
            bCet6.enabled = false;
        }

        else
        {
            bCet6.image.overrideSprite = Resources.Load<Sprite>("book/bookcet6");
            bCet6.enabled = true;
        }
        if (Global.User.EnableToefl == 0)
        {
            bToefl.image.overrideSprite = Resources.Load<Sprite>("book/bookdisable");
            bToefl.enabled = false;
        }

        else
        {
            bToefl.image.overrideSprite = Resources.Load<Sprite>("book/booktoefl");
            bToefl.enabled = true;
        }
        if (Global.User.EnablePost == 0)
        {
            bPost.image.overrideSprite = Resources.Load<Sprite>("book/bookdisable");
            bPost.enabled = false;
        }

        else
        {
            bPost.image.overrideSprite = Resources.Load<Sprite>("book/bookpost");
            bPost.enabled = true;
        }
        if (Global.User.EnableIelts == 0)
        {
            bIelts.image.overrideSprite = Resources.Load<Sprite>("book/bookdisable");
            bIelts.enabled = false;
        }

        else
        {
            bIelts.image.overrideSprite = Resources.Load<Sprite>("book/bookielts");
            bIelts.enabled = true;
        }
    }

    /// <summary>
    /// Stores the lexicon as pending and shows the select sprite on the matching button; an id that
    /// matches no constant changes only tmpLexiconId.
    /// </summary>
    private void SelectLexicon(int LexiconId)
    {
        tmpLexiconId = LexiconId;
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
    /// The waiting panel stays up until the scene changes or the failure dialog closes it.
    /// </summary>
    private void OnOkClick()
    {
        modalWaitting.Show("正在加载数据...");
        StartCoroutine(LoadAndQuit());
    }

    /// <summary>
    /// Commits the pending lexicon and book to Global.User, clears the lesson box, then asks the
    /// server for that book's study record, sending the user's id, password and client version. On
    /// success the record is parsed, the box is sorted and lessons are marked as able to study
    /// before the main scene loads.
    /// </summary>
    IEnumerator LoadAndQuit()
    {
        // These are written before the request, so they stay set even when the load fails and the
        // user stays on this screen.
        Global.User.CurrentLexiconId = tmpLexiconId;
        Global.User.CurrentBookId = tmpBookId;
        AppData.LessonInBox.Clear();

        string uri = Global.Server + "userstudy.php";
        JSONStr jstr = new JSONStr();
        jstr.Add("act", "load");
        jstr.Add("id", Global.User.UserId.ToString());
        jstr.Add("pwd", Global.User.PassWord);
        jstr.Add("book", Global.User.CurrentBookId.ToString());
        jstr.Add("major_ver", Global.MajorVer.ToString());
        jstr.Add("minor_ver", Global.MinorVer.ToString());
        jstr.Add("revision_ver", Global.RevisionVer.ToString());
        jstr.Add("client_type", Global.ClinetType.ToString());

        Global.Log("LoadAndQuit:" + uri + "  book:" + Global.User.CurrentBookId);
        WWW www = AppData.POST(uri, jstr);
        // Waits for the request to finish before reading error or text.
        yield return www;
        if (!String.IsNullOrEmpty(www.error))
        {
            modalPanel.ChoiceOne("加载数据失败，请重新尝试", "确定", ModalFailCloseFunction);
            yield break;
        }

        Global.Log("LoadAndQuit Return:" + www.text);

        // Cleared before parsing so no lesson from the previous book remains current.
        Global.User.CurrentLesson = null;

        // A return of -1 counts as a failed load and shows the same dialog as a network error.
        if (Global.LoadBookRecord(www.text) == -1)
        {
            modalPanel.ChoiceOne("加载数据失败，请重新尝试", "确定", ModalFailCloseFunction);
            yield break;
        }

        // Sorting runs first, so SetLessonAbleStudy sees the box in sorted order.
        AppData.SortLessonInBox();
        AppData.SetLessonAbleStudy();

        Application.LoadLevel("main");
    }
    private void OnCancelClick()
    {
        Application.LoadLevel("main");
    }

    /// <summary>
    /// Closes both the failure dialog and the waiting panel so the user can pick again.
    /// </summary>
    private void ModalFailCloseFunction()
    {
        Global.Log("click FailClose!");
        modalWaitting.ClosePanel();
        modalPanel.ClosePanel();
    }

    /// <summary>
    /// Records when the app was paused and, on resume, starts Global.CheckOL as a coroutine on this
    /// object.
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
