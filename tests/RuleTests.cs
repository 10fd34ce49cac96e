/*
 * Calls the study rules directly, without scenes: the WordSort queue, Global.GetStudyDays, the
 * record loaders Global.LoadBookRecord and Global.EndBook, and the SpriteAct event queue. These
 * rules keep static state (AppData lists, Global.User, AppData.MemoryerNow, the WordSort queue and
 * the SpriteAct scripts), so each test first sets what it reads. The assembly attribute turns off
 * parallel runs for every test class, so no two tests touch that state at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The rules the study scene rests on, called as the scripts call them.</summary>
public class RuleTests
{
    /// <summary>
    /// Builds a lesson of book 30001, lesson 1, with one TinyWordInfo for each given id, in the
    /// given order.
    /// </summary>
    static AppData.LessonInfo Lesson(params int[] wordIds)
    {
        var lesson = new AppData.LessonInfo { BookId = 30001, LessonId = 1 };
        foreach (int id in wordIds)
            lesson.WordList.Add(new AppData.LessonInfo.TinyWordInfo { WordId = id });
        return lesson;
    }

    [Fact]
    public void WordSortRequeuesAWrongWordAndRemembersARightOne()
    {
        var lesson = Lesson(11, 12, 13, 14, 15);
        WordSort.InitWord(lesson, 0);
        // The queue's order isn't fixed by the input, so it is compared sorted.
        Assert.Equal(new[] { 11, 12, 13, 14, 15 }, WordSort.GetQueue().OrderBy(x => x));

        int first = WordSort.GetNextWord();
        WordSort.SetResult(first, false);
        // A first miss puts the word back within the next few places and once more at the end.
        Assert.Equal(2, WordSort.WordNumAfter(first));
        Assert.Equal(first, WordSort.GetQueue().Last());
        Assert.Contains(first, WordSort.GetQueue().Take(4));
        Assert.False(WordSort.IsWordRemember(first));
        // The first miss also records the word in the lesson's DifficultVocabulary.
        Assert.Equal(new List<int> { first }, lesson.DifficultVocabulary);

        int second = WordSort.GetNextWord();
        // The missed word was requeued within the next four places but not at the front, so the
        // next word differs from it.
        Assert.NotEqual(first, second);
        WordSort.SetResult(second, true);
        Assert.True(WordSort.IsWordRemember(second));
        Assert.Equal(1, lesson.FindTinyWordById(second).RightTimes);
    }

    [Fact]
    public void WordSortPutsDifficultAndFocusWordsOfAStudiedLessonFirst()
    {
        var lesson = Lesson(11, 12, 13, 14);
        lesson.CompleteWordList.Add(11);
        lesson.DifficultVocabulary.Add(13);
        lesson.FocusList.Add(14);
        // Word 11 is complete, yet the queue holds all four words plus an extra copy each of the
        // difficult 13 and the focus 14, which gives 6.
        WordSort.InitWord(lesson, 0);
        Assert.Equal(6, WordSort.GetQueue().Count);
        Assert.Equal(2, WordSort.WordNumAfter(13));
        Assert.Equal(2, WordSort.WordNumAfter(14));
    }

    [Fact]
    public void StudyDaysLeftDependOnBoxAndBookType()
    {
        // MemoryerNow is the current time these rules read, and the lesson was studied 11 hours
        // before it.
        AppData.MemoryerNow = new DateTime(2026, 12, 10, 9, 0, 0);
        var lesson = new AppData.LessonInfo { StudyTime = new DateTime(2026, 12, 9, 22, 0, 0) };
        // Only the box and the book type change on the same lesson, so each result depends on
        // those two alone.
        int Days(int box, int bookType) { lesson.BoxId = box; lesson.BookType = bookType; return Global.GetStudyDays(lesson); }
        Assert.Equal(0, Days(Global.WHITEBOX, 0));
        Assert.Equal(0, Days(Global.YELLOWBOX, 0));
        Assert.Equal(0, Days(Global.GREENBOX, 0));
        // At this time only the blue box of a type 0 book and the purple box of a type 1 book give
        // a nonzero count; the other cases return 0.
        Assert.Equal(1, Days(Global.BLUEBOX, 0));
        Assert.Equal(0, Days(Global.BLUEBOX, 1));
        Assert.Equal(5, Days(Global.PURPLEBOX, 1));
    }

    /// <summary>
    /// Replaces AppData.WordList with bare words of the given ids, so that GetWordById finds them
    /// while records load.
    /// </summary>
    static void Words(params int[] ids)
    {
        AppData.WordList.Clear();
        foreach (int id in ids) AppData.WordList.Add(new AppData.WordInfo { WordId = id, Word = "w" + id });
    }

    [Fact]
    public void LoadBookRecordKeepsTheFurthestRecordOfEachLesson()
    {
        Words(11, 12);
        Global.User.CurrentBookId = 30001;
        AppData.LessonList.Clear();
        AppData.LessonInBox.Clear();
        AppData.LessonList.Add(Lesson(11, 12));
        // Two records for the same lesson, a later one in box 4 and an earlier one in box 3. Each
        // word_status entry is id,right,wrong,mem, and entries are separated by semicolons.
        string reply = @"{""error"":0,""lesson_list"":[
            {""book_id"":30001,""lesson_id"":1,""box_id"":4,""study_loop"":0,""study_time"":""2026-12-01 10:00:00"",""lesson_timer"":30,
             ""complete_word"":""11,"",""word_array"":""12,"",""word_mem"":""12,"",""word_status"":""11,2,0,7;12,1,3,0;""},
            {""book_id"":30001,""lesson_id"":1,""box_id"":3,""study_loop"":0,""study_time"":""2026-11-30 10:00:00"",""lesson_timer"":10,
             ""complete_word"":""all"",""word_array"":"""",""word_mem"":"""",""word_status"":""""}]}";
        // LoadBookRecord returns 0 and keeps the box 4 record over the box 3 one.
        Assert.Equal(0, Global.LoadBookRecord(reply));
        AppData.LessonInfo lesson = AppData.GetLessonById(1, 30001);
        Assert.Equal(4, lesson.BoxId);
        Assert.Equal(new DateTime(2026, 12, 1, 10, 0, 0), lesson.StudyTime);
        Assert.Equal(new List<int> { 11 }, lesson.CompleteWordList);
        // word_array fills DifficultVocabulary and word_mem fills FocusList. Word 12's status
        // gives it 3 wrong answers, and word 11's status sets its word's mem id to 7.
        Assert.Equal(new List<int> { 12 }, lesson.DifficultVocabulary);
        Assert.Equal(new List<int> { 12 }, lesson.FocusList);
        Assert.Equal(3, lesson.FindTinyWordById(12).WrongTimes);
        Assert.Equal(7, AppData.GetWordById(11).UseMemId);
        // Exactly one lesson is placed in a box, and that lesson becomes the user's record lesson.
        Assert.Single(AppData.LessonInBox);
        Assert.Same(lesson, Global.User.RecordLesson);

        // An error reply and an empty string both return -1.
        Assert.Equal(-1, Global.LoadBookRecord(@"{""error"":1}"));
        Assert.Equal(-1, Global.LoadBookRecord(""));
    }

    [Fact]
    public void EndBookAddsTheReturnedLesson()
    {
        Words(11);
        AppData.LessonList.Clear();
        // EndBook adds the returned lesson 0 to LessonList and applies its word_status, giving
        // word 11 two wrong answers and mem 5.
        Assert.Equal(0, Global.EndBook(@"{""error"":0,""book_id"":30001,""lesson_id"":0,""box_id"":2,""study_loop"":1,""lesson_name"":""难点"",""word_status"":""11,1,2,5;""}"));
        AppData.LessonInfo lesson = AppData.LessonList.Single();
        Assert.Equal("难点", lesson.LessonName);
        Assert.Equal(2, lesson.FindTinyWordById(11).WrongTimes);
        Assert.Equal(5, AppData.GetWordById(11).UseMemId);
        Assert.Equal(-1, Global.EndBook(@"{""error"":-1}"));
    }

    [Fact]
    public void SpriteActSpeaksQueuedEventsInTheChosenAssistantsWords()
    {
        // GenScriptList builds the scripts before SetScript replaces Lily's Msg line.
        SpriteAct.GenScriptList();
        SpriteAct.SetScript("AssistantLily", "Msg", "Hello %nickname%");
        Global.User.Assistant = "AssistantLily";
        SpriteAct.AddEvent("Msg", 1);
        SpriteAct.AddEvent("Break1", 2);
        // The Msg event comes out first, with its template text unfilled.
        Assert.Equal("Hello %nickname%", SpriteAct.GetAct().Words);
        // Break1 yields a say action. The same event comes out a second time before the queue
        // returns null.
        SpriteAct.SpriteEvent brk = SpriteAct.GetAct();
        Assert.Equal("say", brk.ActionName);
        Assert.Same(brk, SpriteAct.GetAct());
        Assert.Null(SpriteAct.GetAct());

        // With an assistant that has no scripts, queued events produce nothing.
        Global.User.Assistant = "Nobody";
        SpriteAct.AddEvent("Welcome", 1);
        Assert.Null(SpriteAct.GetAct());
    }
}
