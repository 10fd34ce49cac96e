/*
 * Holds the app's shared in-memory state as static lists and fields: test scope and results, the
 * word index with IPA and syllable splits, sentences, books, lessons and the lessons placed in
 * review boxes. LoadBookTest turns a server reply into BookTestList. Lookups scan the lists
 * linearly and return either the first match or null, or a new filtered list. Lessons in boxes are
 * ordered by study time and marked due by comparing them with MemoryerNow, the server time that
 * BackTimer refreshes. Some nested types read back into the static lists lazily and cache only a
 * found result.
 */
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;
using System;

//一部分固定变量
public class AppData
{
    /// <summary>
    /// Test scope codes (TEST_BOOK, TEST_LESSON) and question mode codes (word, explanation,
    /// listening). TEST_LESSON and TEST_MODE_WORD share the value 1, so a value only has meaning
    /// next to the field that holds it.
    /// </summary>
    public const int TEST_BOOK = 0;
    public const int TEST_LESSON = 1;
    public const int TEST_MODE_WORD = 1;
    public const int TEST_MODE_EXPLAIN = 2;
    public const int TEST_MODE_LISTEN = 3;
    /// <summary>
    /// Date of the current login session. BackTimer compares its date with MemoryerNow and moves it
    /// forward only after the day's statistics have been saved on a date change.
    /// </summary>
    public static DateTime CurrentUserLoginTime;
    /// <summary>
    /// Server time taken from each successful online refresh. SetLessonAbleStudy measures whether a
    /// review is due against this date, not the device clock.
    /// </summary>
    public static DateTime MemoryerNow;

    //确定测验单词范围
    public static int TestLexiconId = 0;
    public static int TestBookId = 0;
    public static int TestLessonId = 0;
    public static int TestKind = 0;

    //确定wordtest数据已经拿到
    public static int BookTestDataHasLoad = 0;
    /// <summary>
    /// Filled only by LoadBookTest, which clears it first. GetBookList filters it by book.
    /// </summary>
    public static List<BookTestInfo> BookTestList = new List<BookTestInfo>();
    public class LessonTestInfo
    {
        public int lesson_id;
        public int book_id;
        /// <summary>
        /// Defaults to DateTime.MinValue, the earliest representable time, until a time is
        /// assigned.
        /// </summary>
        public DateTime test_time = DateTime.MinValue;
        public int test_id;
        public int word_num;
        public int word_right;
        public int explain_num;
        public int explain_right;
        public int listen_num;
        public int listen_right;
        public int total_exam_sec;
        public int valid_exam_sec;
    }
    public class BookTestInfo
    {
        /// <summary>
        /// Same result fields as LessonTestInfo, without a lesson id. LoadBookTest fills every
        /// field except total_exam_sec and valid_exam_sec, which stay 0.
        /// </summary>
        public int book_id;
        public DateTime test_time = DateTime.MinValue;
        public int test_id;
        public int word_num;
        public int word_right;
        public int explain_num;
        public int explain_right;
        public int listen_num;
        public int listen_right;
        public int total_exam_sec;
        public int valid_exam_sec;
    }
    public static int LessonTestDataHasLoad = 0;
    public static List<LessonTestInfo> LessonTestList = new List<LessonTestInfo>();

    /// <summary>
    /// Returns a new list, which is empty when nothing matches and never null. Its elements are the
    /// same objects held in BookTestList, so changes to them show in the shared list.
    /// </summary>
    public static List<BookTestInfo> GetBookList(int bookId)
    {
        List<BookTestInfo> retList = new List<BookTestInfo>();
        foreach (var tmpInfo in BookTestList)
        {
            if (tmpInfo.book_id == bookId)
            {
                retList.Add(tmpInfo);
            }
        }
        return retList;
    }

    /// <summary>
    /// Both the book id and the lesson id must match. As with GetBookList, the result is a fresh
    /// list that shares its elements with LessonTestList.
    /// </summary>
    public static List<LessonTestInfo> GetLessonList(int bookId,int lessonId)
    {
        List<LessonTestInfo> retList = new List<LessonTestInfo>();
        foreach (var tmpInfo in LessonTestList)
        {
            if (tmpInfo.book_id == bookId && tmpInfo.lesson_id == lessonId)
            {
                retList.Add(tmpInfo);
            }
        }
        return retList;
    }

    /// <summary>
    /// Accepts either a bare integer status code or a JSON array of book test records. Returns 0 or
    /// -1 for a status code, 1 when the list was loaded and -2 when parsing the list failed.
    /// </summary>
    public static int LoadBookTest(string result)
    {
        try
        {
            // A reply that parses as an integer is a status code, not data. "0" returns 0 and any
            // other number, such as "5", returns -1, and BookTestList is left untouched. Anything
            // else falls through to the JSON branch.
            int retVal = int.Parse(result);
            Global.Log("LoadBookTest ret:" + retVal.ToString());
            if (retVal == 0)
            {
                return 0;
            }
            return -1;
        }
        catch (Exception)
        {
            //不是状态码，按列表解析
        }
        try
        {
            // The list is cleared before parsing. A reply that fails part-way therefore leaves
            // only the entries read so far, returns -2 and does not set BookTestDataHasLoad.
            BookTestList.Clear();
            JSONNode tmpNode = JSON.Parse(result);
            for (int i = 0; i < tmpNode.Count; i++)
            {
                BookTestInfo tmpInfo = new BookTestInfo();
                tmpInfo.book_id = tmpNode[i]["book_id"].AsInt;
                tmpInfo.test_id = tmpNode[i]["test_id"].AsInt;
                // DateTime.Parse follows the current culture. A test_time it cannot read throws,
                // which ends the load with -2.
                tmpInfo.test_time = DateTime.Parse(tmpNode[i]["test_time"].Value);
                tmpInfo.word_num = tmpNode[i]["word_num"].AsInt;
                tmpInfo.word_right = tmpNode[i]["word_right"].AsInt;
                tmpInfo.explain_num = tmpNode[i]["explain_num"].AsInt;
                tmpInfo.explain_right = tmpNode[i]["explain_right"].AsInt;
                tmpInfo.listen_num = tmpNode[i]["listen_num"].AsInt;
                tmpInfo.listen_right = tmpNode[i]["listen_right"].AsInt;
                BookTestList.Add(tmpInfo);
            }
            // Reached only after every array entry has been added.
            BookTestDataHasLoad = 1;
        }
        catch (Exception e)
        {
            Global.Log(e);
            return -2;
        }
        return 1;
    }

    /// <summary>
    /// Compares the trimmed, lower-cased argument with the stored Word exactly, so a stored word
    /// must already be lower-case and unpadded to match. Entries with a blank Divide are skipped,
    /// so a later duplicate that has a split wins. A null word throws NullReferenceException.
    /// </summary>
    public static WordIdInfo FindDivideInWordIdList(string word)
    {
        foreach (WordIdInfo tmpInfo in WordIdList)
        {
            if (tmpInfo.Word == word.Trim().ToLower() && tmpInfo.Divide.Trim() != "")
            {
                return tmpInfo;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the first sentence with this id, or null.
    /// </summary>
    public static SenInfo FindSenInList(int SenId)
    {
        foreach (SenInfo tmpInfo in SenList)
        {
            if (tmpInfo.SenId == SenId)
            {
                return tmpInfo;
            }
        }
        return null;
    }

    //按学习时间排序
    public static int SortLessonInBox()
    {
        // An empty box list returns -1 and is left as it is. Otherwise the sort below runs and 0
        // is returned.
        if (LessonInBox.Count == 0)
        {
            return -1;
        }
        // Bubble sort by ascending study_time. Each pass i carries the earliest remaining time
        // backwards from the end to index i-1. Only strictly earlier times swap, so lessons with
        // equal times keep their order. Example with times 3,1,2: pass 1 swaps 1 and 3, giving
        // 1,3,2; pass 2 swaps 2 and 3, giving 1,2,3.
        for (int i = 1; i < LessonInBox.Count; i++)
        {
            for (int j = LessonInBox.Count - 1; j >= i; j--)
            {
                if (LessonInBox[j].study_time.CompareTo(LessonInBox[j - 1].study_time) < 0)
                {
                    TinyLessonInfo tmpInfo = LessonInBox[j];
                    LessonInBox[j] = LessonInBox[j - 1];
                    LessonInBox[j - 1] = tmpInfo;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Rewrites be_able_study only for lessons in the yellow, green, blue or purple boxes. Lessons
    /// in any other box keep their previous value. Returns 0 in every case.
    /// </summary>
    public static int SetLessonAbleStudy()
    {
        foreach (TinyLessonInfo tmpInfo in LessonInBox)
        {
            if (tmpInfo.box_id == Global.YELLOWBOX || tmpInfo.box_id == Global.GREENBOX || tmpInfo.box_id == Global.BLUEBOX || tmpInfo.box_id == Global.PURPLEBOX)
            {
                // Global.DebugDayNum shifts "today" by whole days. A lesson is due once today is
                // at least the day after its study date, whatever the hour. Studied at 23:00 on
                // the 10th, it is due at 00:05 on the 11th but not at 22:00 on the 10th.
                DateTime today = MemoryerNow.Date.AddDays(Global.DebugDayNum);
                if (today.CompareTo(tmpInfo.study_time.Date.AddDays(1)) >= 0)
                {
                    tmpInfo.be_able_study = 1;
                }
                else
                {
                    tmpInfo.be_able_study = 0;
                }
            }
        }
        return 0;
    }

    public static BookInfo GetBookById(int bookId)
    {
        foreach (BookInfo tmpInfo in BookList)
        {
            if (tmpInfo.BookId == bookId)
            {
                return tmpInfo;
            }
        }
        return null;
    }

    /// <summary>
    /// Passing 0, which is the default, searches the logged-in user's current book instead. A
    /// lesson matches only when both its book id and its lesson id are equal to the ones searched
    /// for.
    /// </summary>
    public static LessonInfo GetLessonById(int lessonId, int bookId = 0)
    {
        if (bookId == 0)
        {
            bookId = Global.User.CurrentBookId;
        }
        foreach (LessonInfo tmpInfo in LessonList)
        {
            if (tmpInfo.BookId == bookId && tmpInfo.LessonId == lessonId)
            {
                return tmpInfo;
            }
        }
        return null;
    }

    public static WordInfo GetWordById(int wordId)
    {
        foreach (WordInfo tmpInfo in WordList)
        {
            if (tmpInfo.WordId == wordId)
            {
                return tmpInfo;
            }
        }
        return null;
    }

    /// <summary>
    /// Copies every key/value pair of the JSONStr into a form, so the request goes out as a form
    /// POST. The returned WWW is already under way, and callers yield on it before reading text or
    /// error.
    /// </summary>
    public static WWW POST(string url, JSONStr json)
    {
        WWWForm form = new WWWForm();
        foreach (KeyValuePair<string, string> tmpPair in json)
        {
            form.AddField(tmpPair.Key, tmpPair.Value);
        }
        return new WWW(url, form);
    }

    /// <summary>
    /// Looks only in CurrentWord.MemList and returns the first mnemonic written by the logged-in
    /// user, or null when that user has none for this word.
    /// </summary>
    public static Mnemonic FindMemPostByCurrentUser()
    {
        foreach (Mnemonic tmpMem in CurrentWord.MemList)
        {
            if (tmpMem.UserId == Global.User.UserId)
            {
                return tmpMem;
            }
        }
        return null;
    }

    //当前单词信息
    public static WordInfo CurrentWord = new WordInfo();

    //单词列表
    public static List<WordIdInfo> WordIdList = new List<WordIdInfo>();
    /// <summary>
    /// One entry of the word index. Word is compared exactly as stored, both by
    /// FindDivideInWordIdList and by the IPA getters of WordInfo.
    /// </summary>
    public class WordIdInfo
    {
        public int WordId;
        public string Word;
        public string IpaUk;
        public string IpaUs;
        public string Divide;
    }

    /// <summary>
    /// Sentence pool that WordInfo.SenList resolves its ids against through FindSenInList.
    /// </summary>
    public static List<SenInfo> SenList = new List<SenInfo>();
    public class SenInfo
    {
        public int SenId;
        public string Chn;
        public string Eng;
        public string Mp3 = "";
        public AudioClip SenAudio;
    }

    //词书和课程情况
    public static List<BookInfo> BookList = new List<BookInfo>();
    public class BookInfo
    {
        public int BookId;
        public int LexiconId;
        public int BookVerId;
        public bool UserPermission;
        public string BookName;
        public string BookIntro;
        public string BookTag;
        public int BookType;
    }
    /// <summary>
    /// Lessons placed in review boxes. SortLessonInBox reorders this list in place, and
    /// SetLessonAbleStudy writes be_able_study on its entries.
    /// </summary>
    public static List<TinyLessonInfo> LessonInBox = new List<TinyLessonInfo>();
    public class TinyLessonInfo
    {
        public int lesson_id;
        public int book_id;
        public int box_id;
        public DateTime study_time;
        /// <summary>
        /// Set to 1 when SetLessonAbleStudy finds the lesson due and 0 when it does not.
        /// </summary>
        public int be_able_study;
    }
    public static List<int> StudyWordList = new List<int>();
    public static List<LessonInfo> LessonList = new List<LessonInfo>();
    /// <summary>
    /// One lesson with its words. FocusList, CompleteWordList and DifficultVocabulary hold word ids
    /// and are checked by linear scans.
    /// </summary>
    public class LessonInfo {
        public string BookPosition = "";
        public string LessonName = "";
        public int LessonId;
        public int BoxId;
        public int BookId;
        public int LessonNumber;
        public DateTime StudyTime;
        public int StudyLoop;
        public List<int> FocusList = new List<int>();
        public List<TinyWordInfo> WordList = new List<TinyWordInfo>();
        public List<int> CompleteWordList = new List<int>();
        public int BookType;
        public List<int> DifficultVocabulary = new List<int>();
        public int LessonTimer;

        /// <summary>
        /// Encodes each word as "id,right,wrong;". For example, word 5 with 2 right and 1 wrong,
        /// followed by word 9 with none, gives "5,2,1;9,0,0;". An empty WordList gives "".
        /// </summary>
        public string GetWordStatus()
        {
            string retStr = "";
            foreach (var tmpInfo in WordList) {
                retStr+= tmpInfo.WordId.ToString() + "," + tmpInfo.RightTimes.ToString() + "," + tmpInfo.WrongTimes.ToString() + ";";
            }
            return retStr;
        }

        public TinyWordInfo FindTinyWordById(int wordId)
        {
            // List.Find returns null when no word has this id.
            return WordList.Find(tmpWord => tmpWord.WordId == wordId);
        }
        public bool IsWordComplete(int wordId)
        {
            // Scans the whole list even after a match, which gives the same result as stopping at
            // the first hit.
            bool retVal = false;
            foreach (int tmpId in CompleteWordList)
            {
                if (tmpId == wordId)
                {
                    retVal = true;
                }

            }
            return retVal;
        }
        public bool IsWordFocus(int wordId)
        {
            foreach (int tmpId in FocusList)
            {
                if (tmpId == wordId)
                {
                    return true;
                }

            }
            return false;
        }

        public bool IsWordDv(int wordId)
        {
            foreach (int tmpId in DifficultVocabulary)
            {
                if (tmpId == wordId)
                {
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Adds the id only when it is absent, so this method never adds a duplicate. Returns 1 if
        /// the id was already present and 0 after adding it.
        /// </summary>
        public int WordFocus(int wordId)
        {
            foreach (int tmpId in FocusList)
            {
                if (tmpId == wordId)
                {
                    return 1; //已经在focus集合中了
                }

            }
            FocusList.Add(wordId);
            return 0;
        }
        public int WordDelFocus(int wordId)
        {
            foreach (int tmpId in FocusList)
            {
                if (tmpId == wordId)
                {
                    // Removes the first occurrence and returns at once. Continuing the foreach
                    // over a list that was just modified would throw InvalidOperationException.
                    // Returns -1 when the id is absent.
                    FocusList.Remove(tmpId);
                    return 0;
                }

            }
            return -1;
        }


        public class TinyWordInfo
        {
            public int WordId;
            public int MemId;
            public int RightTimes;
            public int WrongTimes;
        }

    }
    public static List<LessonInfo> CompleteLessonList = new List<LessonInfo>();
    public static List<WordInfo> WordList = new List<WordInfo>();
    public class WordInfo
    {
        public int WordId;
        public string Word = "";
        public string WordMp3 = "";
        /// <summary>
        /// The word's audio folder, ending in '/', e.g. "normal/paul/word/013/": the same relative
        /// name under Global.Server + "voices/" and under persistentDataPath, where GetWordPath
        /// creates it. Empty when the word has no id.
        /// </summary>
        public string Path
        {
            get
            {
                string wordPath = Sound.GetWordPath(Word);
                // Drops the first four characters (the length of "mp3/") and everything after the
                // last '/'. For example, a word path of "mp3/a/b/x.mp3" gives "a/b/".
                return wordPath == "" ? "" : wordPath.Substring("mp3/".Length, wordPath.LastIndexOf('/') + 1 - "mp3/".Length);
            }
        }
        public string Explain = "";
        private string _Ipauk = "";
        private string _Ipaus = "";
        private bool _ipaRead = false;
        public string Ipauk
        {
            get
            {
                // Looks the word up in AppData.WordIdList on first read and caches both accents.
                // If no entry matches, nothing is cached: the next read scans again, and "" is
                // returned meanwhile.
                if (_ipaRead)
                {
                    return _Ipauk;
                }
                foreach(WordIdInfo tmpInfo in AppData.WordIdList)
                {
                    if (tmpInfo.Word == this.Word)
                    {
                        _Ipauk = tmpInfo.IpaUk;
                        _Ipaus = tmpInfo.IpaUs;
                        _ipaRead = true;
                        break;
                    }
                }
                return _Ipauk;
            }
        }
        public string Ipaus
        {
            get
            {
                // Returns the cached value once a lookup that set _ipaRead has run. Otherwise it
                // scans WordIdList itself and refreshes both cached fields.
                if (_ipaRead)
                {
                    return _Ipaus;
                }
                foreach (WordIdInfo tmpInfo in AppData.WordIdList)
                {
                    if (tmpInfo.Word == this.Word)
                    {
                        _Ipauk = tmpInfo.IpaUk;
                        _Ipaus = tmpInfo.IpaUs;
                        break;
                    }
                }
                return _Ipaus;
            }
        }
        public AudioClip WordAudio;
        public string SenText = "";
        private List<SenInfo> _SenList = new List<SenInfo>();
        public List<SenInfo> SenList {
            get
            {
                // Built on first read from SenText, a ';'-separated list of sentence ids such as
                // "12;7;", where the blank piece after the last ';' is skipped. Ids missing from
                // AppData.SenList are dropped, and a non-numeric piece makes int.Parse throw. The
                // list is rebuilt only while it is empty, so a word whose ids all fail to resolve
                // rescans on every read.
                if (this._SenList.Count == 0 && this.SenText.Trim() != "")
                {
                    string[] tmpSenList = this.SenText.Split(';');
                    foreach (string tmpSenId in tmpSenList)
                    {
                        if (tmpSenId.Trim() == "")
                        {
                            continue;
                        }
                        SenInfo tmpSenObj = AppData.FindSenInList(int.Parse(tmpSenId));
                        if (tmpSenObj != null)
                        {
                            this._SenList.Add(tmpSenObj);
                        }
                    }
                }
                return this._SenList;
            }
        }
        public int UseMemId;
        public List<Mnemonic> MemList = new List<Mnemonic>();
        public Mnemonic GetMemById(int memId)
        {
            foreach(var tmpMem in MemList)
            {
                if (tmpMem.Id == memId)
                    return tmpMem;
            }
            return null;
        }
        /// <summary>
        /// Counts only mnemonics whose MemType equals Global.MEM_NET, and gives 0 for an empty
        /// list.
        /// </summary>
        public int GetNetMemCount()
        {
            int retVal = 0;
            foreach (var tmpMem in MemList)
            {
                if (tmpMem.MemType == Global.MEM_NET)
                    retVal++;
            }
            return retVal;
        }
    }

    public class Mnemonic
    {
        public int Id;
        public string Word;
        public string Context;
        public int MemType;
        public int UserId;
        public DateTime DateCreate;
        public bool IsShared;
        public int Used;
        public int OldUsed;
        public string UserName;
        public string NickName;
    }
}
