/*
 * Keeps a static study queue of word ids for one lesson and reorders it as answers arrive.
 * InitWord shuffles the lesson's words into the queue and, for a lesson with completed words,
 * pushes shuffled difficult and focus words ahead of them. Callers read the front with
 * GetNextWord, then report it with SetResult, which records the outcome, reinserts missed words a
 * few places back and removes the front.
 */
using System;
using System.Collections.Generic;


using static AppData;

public class WordSort
{
	private static LessonInfo CurrentLesson = new LessonInfo();
	private static List<int> WordQueue;
	
	private static System.Random rand = new System.Random();
	
	// 引擎 0 - 旧 1 - 新
	private static int MemoryEngine = 0;
	
	public class TmpWordInfo
	{
		public int WordId;
		public int TmpWrongTimes;
	}
	
	/// <summary>
	/// Per-session miss counts, one entry per distinct lesson word id, built by InitWord.
	/// </summary>
	private static List<TmpWordInfo> TmpWordList;

	public string Test(string input)
	{
		return "OK";
	}

	// 初始化
	public static int InitWord(LessonInfo lesson, int engine)
	{
		CurrentLesson = lesson;
		MemoryEngine = engine;
		
		WordQueue = new List<int> ();
		TmpWordList = new List<TmpWordInfo> ();
		
		if (CurrentLesson.CompleteWordList.Count == 0) {
			// 全新
			// 生成随机记忆序列
			int i;
			Random  rd  =  new  Random();
			
			List<int> queueTmp = new List<int> ();
			// 随机算法 - 记忆表
			int num = CurrentLesson.WordList.Count;
			// Draws random indices, redrawing any already taken, until every index 0..num-1
			// appears once, giving a random permutation of the word list.
			for (i = 0; i < num; i++) {
				int fr = rd.Next(num);
				while (queueTmp.IndexOf (fr) != -1) {
					fr = rd.Next(num);
				}
				queueTmp.Add( fr );
			}
			
			foreach (int fr in queueTmp) {
				TmpWordInfo tinyTmpWordInfo = new TmpWordInfo();
				tinyTmpWordInfo.WordId = CurrentLesson.WordList[fr].WordId;
				if (GetWordInfo(tinyTmpWordInfo.WordId) == null) {
					TmpWordList.Add( tinyTmpWordInfo );
				}
				WordQueue.Add(CurrentLesson.WordList[fr].WordId);
			}
		} else {
			// 存在以前单词
			
			// 1.随机记忆单词
			// 生成随机记忆序列
			int i;
			int num;
			Random  rd  =  new  Random();
			List<int> queueTmp = new List<int> ();
			// 随机算法 - 记忆表
			num = CurrentLesson.WordList.Count;
			for (i = 0; i < num; i++) {
				int fr = rd.Next(num);
				while (queueTmp.IndexOf (fr) != -1) {
					fr = rd.Next(num);
				}
				queueTmp.Add( fr );
			}
			
			foreach (int fr in queueTmp) {
				TmpWordInfo tinyTmpWordInfo = new TmpWordInfo();
				tinyTmpWordInfo.WordId = CurrentLesson.WordList[fr].WordId;
				if (GetWordInfo(tinyTmpWordInfo.WordId) == null) {
					TmpWordList.Add( tinyTmpWordInfo );
				}
				WordQueue.Add(CurrentLesson.WordList[fr].WordId);
			}
			
			// 2.复习重点单词
			rd = new Random ();
			// 构造重点和错误列表
			List<int> wordTmpQueue = new List<int> (); 
			foreach (int val in CurrentLesson.DifficultVocabulary)
			{
				wordTmpQueue.Add( val );
			}
			
			foreach (int val in CurrentLesson.FocusList)
			{
				wordTmpQueue.Add( val );
			}
			
			queueTmp = new List<int> ();
			num = wordTmpQueue.Count;
			for (i = 0; i < num; i++) {
				int fr = rd.Next(num);
				while (queueTmp.IndexOf (fr) != -1) {
					fr = rd.Next(num);
				}
				queueTmp.Add( fr );
			}
			
			// Each extra word goes to the front, unless the front already holds that same id, in
			// which case it goes to index 2 so the two copies are not back to back.
			foreach (int fr in queueTmp) {
				if (WordQueue.Count == 1) {
					WordQueue.Insert (0, wordTmpQueue [fr]);
				} else if (WordQueue [0] != wordTmpQueue[fr]) {
					WordQueue.Insert (0, wordTmpQueue[fr]);
				} else {
					WordQueue.Insert (2, wordTmpQueue[fr]);
				}
			}
		}
		
		return 0;
	}
	
	public static List<int> GetQueue()
	{
		return WordQueue;
	}

	public static int GetNextWord()
	{
		// Returns the front id without removing it, or 0 when the queue is empty.
		while (WordQueue.Count != 0) {
			int tmpResult = _GetNextWord();
			if (tmpResult != 0) {
				return tmpResult;
			}
		}
		return 0;
	}
	
	public static int _GetNextWord()
	{
		// 取出最前面的
		return WordQueue [0];
	}
	
	/// <summary>
	/// Counts every copy of the id anywhere in the queue, including the front.
	/// </summary>
	public static int WordNumAfter(int wordId)
	{
		int num = 0;
		for (int i = 0; i < WordQueue.Count; i++) {
			if (WordQueue[i] == wordId) {
				num++;
			}
		}
		return num;
	}
	
	public static TmpWordInfo GetWordInfo(int wordId)
	{
		for (int i = 0; i < TmpWordList.Count; i++) {
			if (TmpWordList[i].WordId == wordId) {
				return TmpWordList[i];
			}
		}
		return null;
	}
	
	public static int SetResult(int inputwordid, bool wordRight)
	{
		if (WordQueue.Count == 0) {
			return -1;
		}
		if (wordRight)
		{
			foreach( LessonInfo.TinyWordInfo tinyWordInfo in CurrentLesson.WordList )
			{
				if (tinyWordInfo.WordId == inputwordid)
				{
					tinyWordInfo.RightTimes++;
				}
			}
		}
		else
		{
			foreach( LessonInfo.TinyWordInfo tinyWordInfo in CurrentLesson.WordList )
			{
				if (tinyWordInfo.WordId == inputwordid)
				{
					tinyWordInfo.WrongTimes++;
					
					TmpWordInfo tinyTmpWordInfo = GetWordInfo(inputwordid);
					tinyTmpWordInfo.TmpWrongTimes++;
					
					// Next(2, 5) excludes 5, so the missed word comes back at index 2, 3 or 4.
					int posWeight = rand.Next(2, 5);
					
					// On the first miss this session, a word with only one copy in the queue also
					// gets a second copy at the end.
					if (tinyTmpWordInfo.TmpWrongTimes == 1) {
						// 吸血鬼仓库 0 - 1词 ，1 - 2词
						if (WordNumAfter(tinyWordInfo.WordId) == 1) {
							// 前面没队列
							InsertTheWord(inputwordid, posWeight);
							WordQueue.Add(inputwordid);
						} else {
							InsertTheWord(inputwordid, posWeight);
						}
					} else {
						InsertTheWord(inputwordid, posWeight);
					}
					
					// The first-ever miss adds the word to DifficultVocabulary once, which
					// InitWord later puts at the front of the queue.
					if (tinyWordInfo.WrongTimes == 1)
					{
						// 放入难词单词
						int alreadyListed = 0;
						foreach (int tinyWordId in CurrentLesson.DifficultVocabulary)
						{
							if (tinyWordId == inputwordid)
							{
								alreadyListed = 1;
							}
						}
						
						if (alreadyListed == 0)
						{
							CurrentLesson.DifficultVocabulary.Add(inputwordid);
						}
					}
				}
			}
		}
		// Reinsertion happens before removing the front: for a repeat miss on 7 in [7,8,9,10] with
		// position 3, the queue becomes [7,8,9,7,10] and then [8,9,7,10].
		WordQueue.RemoveAt (0);
		return 0;
	}
	
	private static int InsertTheWord(int wordId, int pos)
	{
		// Positions past the end append instead of inserting.
		if (pos >= WordQueue.Count) {
			WordQueue.Add(wordId);
		} else {
			WordQueue.Insert (pos, wordId);
		}
		return 0;
	}
	
	/// <summary>
	/// A word counts as remembered once no copy of it is left in the queue.
	/// </summary>
	public static bool IsWordRemember(int wordId)
	{
		for (int i = 0; i < WordQueue.Count; i++) {
			if (WordQueue[i] == wordId)
			{
				return false;
			}
		}
		return true;
	}
}
