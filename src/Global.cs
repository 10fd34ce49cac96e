/*
 * Holds the client's shared process-wide state and the logic that moves study progress between
 * that state and a web service. Static fields and the nested static User and UserStatus classes
 * carry the logged-in account, today's counters and assistant timers, and AppData holds the
 * lesson, book and word lists. EndBook and LoadBookRecord parse JSON replies into AppData lessons.
 * SaveLessonRecord and SaveUserDayStatistic serialise the same data back into POST requests
 * through AppData.POST. CheckOL is a coroutine that compares the server's view of the session with
 * this device and loads the "quit" scene on a mismatch. LoginReset clears all of this state so a
 * later login starts empty.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using System.Security.Cryptography;
using System;
using System.Text;

public class Global
{
	public static int MajorVer = 0;
	public static int MinorVer = 0;
	public static int RevisionVer = 0;
	/// <summary>
	/// Incremented once per LoginReset call and never reset here.
	/// </summary>
	public static int IfContinueRun = 0;
	public static string SoftName = "word";
	/// <summary>
	/// Warn and Error write output only when this is 1; Log ignores it.
	/// </summary>
	public static int DebugMode = 0;



	public static readonly string DebugFile = "config.txt";
	public static int DebugDayNum = 0;
	public static Texture2D Welcome = null;

	public static string WebServer = "https://www.vocabsite.example/api/";
   public static string Server = "https://api.vocabsite.example/word/";

	public static string DataServer = "http://www.vocabsite.example/api/word/";

	public static string VoiceServer = "http://vocabsite.oss-cn-qingdao.aliyuncs.com/";
   public static string ScoreServer = "http://203.0.113.10/api/tencent/wordscore.php";

	/// <summary>
	/// Initialised from a constant declared further down, which C# allows for const fields.
	/// </summary>
	public static string Platform = PLATFORM_WIN;
	/// <summary>
	/// Sent as "client_type" by SaveUserDayStatistic.
	/// </summary>
	public static int ClinetType = 0;
	
	public const int TIME_SCALE = 20;
	
	/// <summary>
	/// Box ids are matched by GetStudyDays: INITBOX through YELLOWBOX give 0 days, and GREENBOX,
	/// BLUEBOX and PURPLEBOX give a countdown.
	/// </summary>
	public const int INITBOX = 0;
	public const int ALLBOX  = 1;
	public const int WHITEBOX = 2;
	public const int YELLOWBOX = 3;
	public const int GREENBOX  = 4;
	public const int BLUEBOX   = 5;
	public const int PURPLEBOX = 6;
	
	
	public static System.DateTime PauseTime;
	public static int IfNeedQuit = 0;
	public static int DifSec = 0;
	
	/// <summary>
	/// The ENGINE_ values run from 0 to 20 without gaps and serve as indexes into ENGINE_LIST.
	/// </summary>
	public const int ENGINE_NORMAL = 0;
	public const int ENGINE_ONE_1 = 1; public const int ENGINE_ONE_2 = 2;
	public const int ENGINE_ONE_3 = 3; public const int ENGINE_ONE_4 = 4;
	public const int ENGINE_ONE_5 = 5;
	public const int ENGINE_TWO_1 = 6; public const int ENGINE_TWO_2 = 7; public const int ENGINE_TWO_3 = 8; public const int ENGINE_TWO_4 = 9;
	public const int ENGINE_TWO_5 = 10;
	public const int ENGINE_THREE_1 = 11; public const int ENGINE_THREE_2 = 12;public const int ENGINE_THREE_3 = 13; public const int ENGINE_THREE_4 = 14;
	public const int ENGINE_THREE_5 = 15;
	public const int ENGINE_FOUR_1 = 16; public const int ENGINE_FOUR_2 = 17;public const int ENGINE_FOUR_3 = 18; public const int ENGINE_FOUR_4 = 19;
	public const int ENGINE_FOUR_5 = 20;
	
	/// <summary>
	/// Holds 21 entries, one for each ENGINE_ constant, at the index equal to its value.
	/// </summary>
	public static string[] ENGINE_LIST = new string[] {"NORMAL", "A01", "B03", "C04", "D05", "EV06", "F12", "GT6", "HU05", "I98", "JK8", "LM", "MK800", "N21", "OE9", "PIK3", "Q18", "R12", "SK2", "TO6", "U911"};
	
	public const int LEXICON_FREE = 3;
	public const int LEXICON_PRIMARY = 5;
	public const int LEXICON_JUNIOR  = 1;
	public const int LEXICON_SENIOR  = 2;
	public const int LEXICON_CET4    = 4;
	public const int LEXICON_CET6    = 6;
	public const int LEXICON_POST    = 7;
   public const int LEXICON_IELTS   = 8;
	public const int LEXICON_TOEFL   = 9;
	
	/// <summary>
	/// Indexed by lexicon id, so each name sits at the position of its LEXICON_ constant, for
	/// example LEXICON_FREE = 3 maps to "free". Index 0 is a placeholder with no constant.
	/// </summary>
	public static readonly string[] LEXICON_LIST = new string[] {"null", "junior", "senior", "free", "cet4", "primary", "cet6", "post", "ielts", "toefl"};

	public const int FREE_BOOK_ID = 30001;
	
	public const int MEM_HOMOPHONIC = 1;
	public const int MEM_CODING = 2;
	public const int MEM_MORPHEME = 3;
	public const int MEM_ANALOGY = 4;
	public const int MEM_NET = 5;
	public const int MEM_USER = 6;
	
	public static int FirstNetMem = 0;
	public static int FirstUserMem = 0;
	public static int FirstMem = 0;
	
	
	public static int FirstChangeAssistant = 0;
	
	public const int BOOKTYPE_FOLLOW = 0;
	public const int BOOKTYPE_QUICK = 1;

	/// <summary>
	/// Single-letter answer codes, kept distinct from one another so a code compares equal to only
	/// one button.
	/// </summary>
	public const string BUTTON_WRONG = "w";
	public const string BUTTON_RIGHT = "r";
	public const string BUTTON_YES = "y";
	public const string BUTTON_NO = "n";
	public const string BUTTON_PASS = "p";
	public const string BUTTON_CANT = "c";
	public const string BUTTON_OUTTIME = "o";
	public const string BUTTON_SPELLRIGHT = "s";
	public const string BUTTON_SPELLWRONG = "e";
	
	//once study time
	public const int TIME_TO_SHOW = 5;
	public const int TIME_TO_FILL = 30;
	public const int TIME_TO_SPELL = 30;
	public const int TIME_TO_GUESS = 30;
	
	/// <summary>
	/// Account profile, entitlements and study counters for the single logged-in user. They are
	/// shared by every caller and cleared only in part by LoginReset.
	/// </summary>
	public static class User
	{
		public static bool HasLogin = false;
		public static int UserId = 0;
		public static string UserName = "";
		public static int AvatarStatus;
		public static string NickName = "";
		public static string PassWord;
		public static int Sex;
		public static DateTime Birthday;
		public static string Company = "";
		public static string Intro = "";
		public static string Phone = "";
		public static string DiscuzSalt = "";
		public static DateTime ActiveTime = new DateTime(1, 1, 1);
		public static string RealName = "";
		public static int SchoolId = 0;
		public static int ClassId = 0;
		public static string Stamp = "";
		public static int UserGroup;
		public static int MemoryEngine;
		public static int TrueMemoryEngine;
		public static DateTime MemoryTestTime;
		public static DateTime FirstLogin;
		public static int LogLevel = 4;
		public static int Exp;
		public static string Title;
		public static string Level;
		public static int ExpMin;
		public static int ExpMax;
		public static int Grains;
		public static int ContinuousLoginDays;
		public static int LoginPoint;
		public static bool BuySomething = false;
		public static string Remark = "";
		public static bool IsFirstLogin = false;
		
		/// <summary>
		/// Both lists are cleared by LoginReset. UserPermission searches BookPermissionList, and
		/// GetBookPer searches BookPerList.
		/// </summary>
		public static List<BookPer> BookPerList = new List<BookPer>();
		public static List<int> BookPermissionList = new List<int>();
		public static int EnablePrimary;
		public static int EnableJunior;
		public static int EnableSenior;
		public static int EnableCet4;
		public static int EnableCet6;
		public static int EnableToefl;
		public static int EnableIelts;
		public static int EnablePost;
		public static int EnableSound;
		public static int EnableAssistant;
		public static int EnableAnima;
		public static int Ipa = 0;
		public static string VoiceEngine;
		public static string Assistant;

		public static int EnableVoiceSlow;

		public static int EnableFree = 1;
		
		/// <summary>
		/// The default selection is the free lexicon, the free book and the initial box.
		/// </summary>
		public static int CurrentLexiconId = LEXICON_FREE;
		public static int CurrentBookId = FREE_BOOK_ID;
		public static int CurrentBoxId = INITBOX;
		/// <summary>
		/// SaveLessonRecord returns null while CurrentLesson is null. LoadBookRecord resets
		/// RecordLesson and then may set it again.
		/// </summary>
		public static AppData.LessonInfo CurrentLesson = null;
		public static AppData.LessonInfo RecordLesson = null;
		
		
		/// <summary>
		/// The Today counters are sent by SaveUserDayStatistic and zeroed by UserStatisticReset.
		/// The Total counters below are reset by neither.
		/// </summary>
		public static int TodayConvertWord = 0;
		public static int TodayControlWord = 0;
		public static int TodayLearnWord = 0;
		public static int TodayShowWord = 0;
		public static int TodayWrongWord = 0;
		public static int TodayCompleteWord = 0;
		public static int TodayValidSec = 0;
		public static int TodayStudySec = 0;
		public static int TodayExamSec = 0;
		public static int TodayWhiteValidSec = 0;
		public static int TodayYellowValidSec = 0;
		public static int TodayGreenValidSec = 0;
		public static int TodayBlueValidSec = 0;
		public static int TodayClickTimes = 0;
		public static int TodayRightClick = 0;
		public static int TodayWrongClick = 0;
		public static int TodayYesClick = 0;
		public static int TodayNoClick = 0;
		public static int TodayPassClick = 0;
		public static int TodayCantSpellClick = 0;
		public static int TodayStudyDays = 0;
		
		public static int TotalConvertWord = 0;
		public static int TotalLearnWord = 0;
		public static int TotalShowWord = 0;
		public static int TotalWrongWord = 0;
		public static int TotalCompleteWord = 0;
		public static int TotalValidSec = 0;
		public static int TotalExamSec = 0;
		public static int TotalStudySec = 0;
		
		public static int EnableMem = 1;
		public static int EnableDivide = 1;
		/// <summary>
		/// Filled by AddConverWord, which uses it to count each word id at most once until
		/// LoginReset clears it.
		/// </summary>
		public static List<int> ConvertWordList = new List<int>();
	}
	
	/// <summary>
	/// Per-book entitlement record, looked up by GetBookPer.
	/// </summary>
	public class BookPer
	{
		public int BookId;
		public DateTime ExpireDate;
		public int RemainDay;
	}
	
	/// <summary>
	/// Zeroes every UserStatus counter. BackTimerStatus becomes 0, which equals BACK_TIMER_PAUSE.
	/// </summary>
	public static void UserStatusReset()
	{
		UserStatus.BackTimerStatus = 0;
		UserStatus.BackTimerSec = 0;
		UserStatus.BackTimerValidSec = 0;
		UserStatus.AssistantBreakTimes = 0;
		UserStatus.AssistantTiredTimes = 0;
		UserStatus.AssistantTiredShortTimes = 0;
		UserStatus.AssistantTotalErrorTimes = 0;
		UserStatus.AssistantValidLoopSec = 0;
		UserStatus.AssistantErrorTimesInLoop = 0;
		UserStatus.AssistantYesNoTimesInLoop = 0;
		UserStatus.AssistantTotalTimesInLoop = 0;
		UserStatus.AssistantStudyHardMode = 0;
		UserStatus.AssistantErrorToMany = 0;
		UserStatus.UseShortKey = 0;
	}

	/// <summary>
	/// Zeroes only the Today counters, leaving the Total counters and ConvertWordList as they are.
	/// </summary>
	public static void UserStatisticReset()
	{
		User.TodayConvertWord = 0;
		User.TodayControlWord = 0;
		User.TodayLearnWord = 0;
		User.TodayShowWord = 0;
		User.TodayWrongWord = 0;
		User.TodayCompleteWord = 0;
		User.TodayValidSec = 0;
		User.TodayStudySec = 0;
		User.TodayExamSec = 0;
		User.TodayWhiteValidSec = 0;
		User.TodayYellowValidSec = 0;
		User.TodayGreenValidSec = 0;
		User.TodayBlueValidSec = 0;
		User.TodayClickTimes = 0;
		User.TodayRightClick = 0;
		User.TodayWrongClick = 0;
		User.TodayYesClick = 0;
		User.TodayNoClick = 0;
		User.TodayPassClick = 0;
		User.TodayCantSpellClick = 0;
		User.TodayStudyDays = 0;
	}
	
	/// <summary>
	/// Counters for the back timer and the assistant, zeroed by UserStatusReset, plus fixed
	/// thresholds.
	/// </summary>
	public static class UserStatus
	{
		public static int BackTimerStatus;
		public static int BackTimerSec;
		public static int BackTimerValidSec;
		public static int AssistantBreakTimes;
		public static int AssistantTiredTimes;
		public static int AssistantTiredShortTimes;
		public static int AssistantTotalErrorTimes;
		public static int AssistantValidLoopSec;
		public static int AssistantErrorTimesInLoop;
		public static int AssistantYesNoTimesInLoop;
		public static int AssistantTotalTimesInLoop;
		public static int AssistantStudyHardMode;
		public static int AssistantErrorToMany;
		public static int UseShortKey;
		public const int BACK_TIMER_PAUSE = 0;
		public const int BACK_TIMER_VALID = 1;
		
		public const int CHECK_ONLINE_LOOP = 20;
		public const int CHECK_SAVE_USERINFO_LOOP = 300;
		public const int ASSISTANT_BREAK_TIME = 60;
		public const int ASSISTANT_FIRST_REST = 1800;
		public const int ASSISTANT_SECOND_REST = 3600;
		public const int ASSISTANT_THIRD_REST = 7200;
		public const int ASSISTANT_TOTAL_ERROR = 500;
		public const int ASSISTANT_VALID_LOOP = 300;
		public const double ASSISTANT_LOOP_ERROR_PERCENT = 0.6;
		public const int ASSISTANT_LOOP_CLICK = 15;
		public const int ASSISTANT_ACTION_TIME = 20;
	}
	
	public static List<VoiceInfo> VoiceList = new List<VoiceInfo>();
	/// <summary>
	/// Appends three entries on each call without clearing first. Calling it twice gives duplicates
	/// unless LoginReset has emptied VoiceList in between.
	/// </summary>
	public static void CreateVoiceList()
	{
		VoiceInfo tmpVoiceInfo = new VoiceInfo();
		tmpVoiceInfo.VoiceName = "bridget";
		tmpVoiceInfo.VoiceIntro = "Bridget(英式女音)";
		VoiceList.Add(tmpVoiceInfo);
		tmpVoiceInfo = new VoiceInfo();
		tmpVoiceInfo.VoiceName = "kate";
		tmpVoiceInfo.VoiceIntro = "Kate(美式女音)";
		VoiceList.Add(tmpVoiceInfo);
		tmpVoiceInfo = new VoiceInfo();
		tmpVoiceInfo.VoiceName = "paul";
		tmpVoiceInfo.VoiceIntro = "Paul(美式男音)";
		VoiceList.Add(tmpVoiceInfo);
	}
	public class VoiceInfo
	{
		public string VoiceName;
		public string VoiceIntro;
	}
	
	public const string PLATFORM_WIN     = "win";
	public const string PLATFORM_ANDROID = "android";
	public const string PLATFORM_IPHONE  = "iphone";
	public const string PLATFORM_IPAD    = "ipad";
	public const string PLATFORM_EDITOR  = "editor";

	public const int CLIENT_TYPE_WIN     = 1;
	public const int CLIENT_TYPE_ANDROID = 2;
	public const int CLIENT_TYPE_IPHONE  = 3;
	public const int CLIENT_TYPE_IPAD    = 4;
	public const int CLIENT_TYPE_EDITOR  = 99;
	
	public const string ASSISTANT_WANZI = "AssistantWanzi";
	public const string ASSISTANT_FUZI  = "AssistantFuzi";
	public const string ASSISTANT_LILY  = "AssistantLily";
	public const string ASSISTANT_BOBO  = "AssistantBobo";
	
	public static int StartIn = 0;
	
	/// <summary>
	/// Counts a word as converted only when WordSort reports it remembered and it is not already in
	/// ConvertWordList. Repeated calls for the same id therefore raise TodayConvertWord once.
	/// </summary>
	public static void AddConverWord(int wordId)
	{
		if (WordSort.IsWordRemember(wordId))
		{
			bool ifInConvertWordList = false;
			foreach (int convertWordId in User.ConvertWordList)
			{
				if (convertWordId == wordId)
				{
					ifInConvertWordList = true;
					break;
				}
			}
			if (ifInConvertWordList == false)
			{
				User.ConvertWordList.Add(wordId);
				User.TodayConvertWord += 1;
			}
		}
	}
	
	
	/// <summary>
	/// Returns the UTF-8 MD5 digest as 32 lowercase hex characters, two per byte through the "x2"
	/// format. Any failure is rethrown as a plain Exception that carries the original message.
	/// </summary>
	public static string Md5(string input)
	{
		try
		{
			MD5 md5 = MD5.Create();
			byte[] returnBytes = Encoding.UTF8.GetBytes(input);
			byte[] returnHash = md5.ComputeHash(returnBytes);
			StringBuilder returnSb = new StringBuilder();
			for (int i = 0; i < returnHash.Length; i++)
			{
				returnSb.Append(returnHash[i].ToString("x2"));
			}
			return returnSb.ToString();
		}
		catch(Exception ex)
		{
			throw new Exception("Md5() fail,error:" + ex.Message);
		}
	}
	
	/// <summary>
	/// Turns one lesson reply into a new AppData lesson and returns 0, or returns -1 when the text
	/// is blank or "error" is nonzero. The lesson is appended without checking whether it already
	/// exists.
	/// </summary>
	public static int EndBook (string result)
	{
		if (result == null || result.Trim() == "")
		{
			return -1;
		}
		JSONNode jsonNode = JSON.Parse(result.Trim());
		if (jsonNode["error"].AsInt != 0)
		{
			return -1;
		}
		
		AppData.LessonInfo newLesson = new AppData.LessonInfo();
		newLesson.BookId = jsonNode["book_id"].AsInt;
		newLesson.LessonId = jsonNode["lesson_id"].AsInt;
		newLesson.BoxId = jsonNode["box_id"].AsInt;
		newLesson.StudyLoop = jsonNode["study_loop"].AsInt;
		newLesson.BookPosition = "";
		newLesson.LessonNumber = 0;
		newLesson.LessonName = jsonNode["lesson_name"].Value;
		// word_status is a ";"-separated list of "wordId,right,wrong,memId" entries. For example,
		// "12,3,1,2;" gives WordId 12, RightTimes 3, WrongTimes 1 and MemId 2. The MemId is also
		// copied onto the word's UseMemId.
		if (jsonNode["word_status"].Value != "" && jsonNode["word_status"].Value != null)
		{
			foreach (string tmpWordStatus in jsonNode["word_status"].Value.Split(';'))
			{
				if (tmpWordStatus != "")
				{
					try
					{
						string[] handleStr = tmpWordStatus.Split(',');
						
						int wordId = int.Parse(handleStr[0]);
						AppData.LessonInfo.TinyWordInfo tinyWordInfo = new AppData.LessonInfo.TinyWordInfo();
						tinyWordInfo.WordId = wordId;
						tinyWordInfo.RightTimes = int.Parse(handleStr[1]);
						tinyWordInfo.WrongTimes = int.Parse(handleStr[2]);
						tinyWordInfo.MemId = int.Parse(handleStr[3]);
						AppData.GetWordById(tinyWordInfo.WordId).UseMemId = tinyWordInfo.MemId;
						newLesson.WordList.Add(tinyWordInfo);
					}
					catch(System.Exception)
					{
						Error("lesson id " + jsonNode["lesson_id"].AsInt.ToString() + " book_id " + jsonNode["book_id"].AsInt.ToString() + " box_id " + jsonNode["box_id"].AsInt.ToString() + " word_status:" + jsonNode["word_status"].Value + "    GetError!!!!");
					}
				}
			}
		}
		AppData.LessonList.Add(newLesson);
		
		return 0;
	}
	
	/// <summary>
	/// Loads the user's saved lesson records and returns 0. It returns -1 when the reply is blank
	/// or "error" is nonzero. RecordLesson is cleared first, so an empty lesson_list leaves no
	/// lesson to resume.
	/// </summary>
	public static int LoadBookRecord (string result)
	{
		{
			if (result == null || result.Trim() == "")
			{
				return -1;
			}
			JSONNode jsonNode = JSON.Parse(result.Trim());
			if (jsonNode["error"].AsInt != 0)
			{
				return -1;
			}
			
			User.RecordLesson = null;
			if (jsonNode["lesson_list"].Count == 0)
			{
				return 0;
			}
			
			
			// Reduces the records to one per (book_id, lesson_id). An incoming record is dropped
			// when the kept one has a greater study_loop, or else a greater box_id. Otherwise it
			// replaces the kept one. For example, with a kept record at loop 1, box 4, an incoming
			// loop 1, box 3 is dropped, while loop 1, box 5 replaces it.
			List<JSONNode> handleLessonList = new List<JSONNode>();
			for (int i = 0; i < jsonNode["lesson_list"].Count; i ++)
			{
				int ifPass = 0;
				foreach (JSONNode tmpLessonInfo in handleLessonList)
				{
					if (tmpLessonInfo["book_id"].AsInt == jsonNode["lesson_list"][i]["book_id"].AsInt && tmpLessonInfo["lesson_id"].AsInt == jsonNode["lesson_list"][i]["lesson_id"].AsInt)
					{
						if (tmpLessonInfo["study_loop"].AsInt > jsonNode["lesson_list"][i]["study_loop"].AsInt)
						{
							ifPass = 1;
							break;
						}
						else if (tmpLessonInfo["box_id"].AsInt > jsonNode["lesson_list"][i]["box_id"].AsInt)
						{
							ifPass = 1;
							break;
						}
						else
						{
							// Removing during the foreach is followed at once by break, so the
							// enumeration is not continued afterwards.
							handleLessonList.Remove(tmpLessonInfo);
							break;
						}
					}
				}
				if (ifPass == 0)
				{
					handleLessonList.Add(jsonNode["lesson_list"][i]);
					// A record with lesson_id 0 has no regular lesson, so one is created the first
					// time. Its name is the book's name followed by a fixed suffix, and its words
					// are parsed in the same "id,right,wrong,mem;" format as EndBook.
					if (jsonNode["lesson_list"][i]["lesson_id"].AsInt == 0  && AppData.GetLessonById(jsonNode["lesson_list"][i]["lesson_id"].AsInt, jsonNode["lesson_list"][i]["book_id"].AsInt) == null)
					{
						AppData.LessonInfo newLessonInfo = new AppData.LessonInfo();
						newLessonInfo.BookId = jsonNode["lesson_list"][i]["book_id"].AsInt;
						newLessonInfo.LessonId = jsonNode["lesson_list"][i]["lesson_id"].AsInt;
						newLessonInfo.LessonName = AppData.GetBookById(jsonNode["lesson_list"][i]["book_id"].AsInt).BookName + "难点单词汇总";
						if (jsonNode["lesson_list"][i]["word_status"].Value != "" && jsonNode["lesson_list"][i]["word_status"].Value != null)
						{
							foreach (string tmpWordStatus in jsonNode["lesson_list"][i]["word_status"].Value.Split(';'))
							{
								if (tmpWordStatus != "")
								{
									try
									{
										string[] handleStr = tmpWordStatus.Split(',');
										
										int wordId = int.Parse(handleStr[0]);
										AppData.LessonInfo.TinyWordInfo tinyWordInfo = new AppData.LessonInfo.TinyWordInfo();
										tinyWordInfo.WordId = wordId;
										tinyWordInfo.RightTimes = int.Parse(handleStr[1]);
										tinyWordInfo.WrongTimes = int.Parse(handleStr[2]);
										tinyWordInfo.MemId = int.Parse(handleStr[3]);
										AppData.GetWordById(tinyWordInfo.WordId).UseMemId = tinyWordInfo.MemId;
										newLessonInfo.WordList.Add(tinyWordInfo);
									}
									catch(System.Exception)
									{
										Error("lesson id " + jsonNode["lesson_list"][i]["lesson_id"].AsInt.ToString() + " book_id " + jsonNode["lesson_list"][i]["book_id"].AsInt.ToString() + " box_id " + jsonNode["lesson_list"][i]["box_id"].AsInt.ToString() + " word_status:" + jsonNode["lesson_list"][i]["word_status"].Value + "    GetError!!!!");
									}
								}
							}
						}
						AppData.LessonList.Add(newLessonInfo);
					}
				}
			}
			
			// Each kept record is applied to a lesson that must already be in AppData's lesson
			// list, because doneLesson is dereferenced without a null check.
			foreach (JSONNode tmpLessonInfo in handleLessonList)
			{
				AppData.LessonInfo doneLesson = AppData.GetLessonById (tmpLessonInfo["lesson_id"].AsInt, tmpLessonInfo["book_id"].AsInt);
				doneLesson.BoxId = tmpLessonInfo["box_id"].AsInt;
				doneLesson.StudyTime = DateTime.Parse(tmpLessonInfo["study_time"].Value);
				doneLesson.StudyLoop = tmpLessonInfo["study_loop"].AsInt;
				doneLesson.LessonTimer = tmpLessonInfo["lesson_timer"].AsInt;
				
				
				// "all" and "none" are markers rather than id lists, so only other non-empty
				// values are parsed. Each list merges into the lesson without duplicates, and
				// TryParse leaves 0 for bad entries, which are then skipped.
				if (tmpLessonInfo["complete_word"].Value != "none" && tmpLessonInfo["complete_word"].Value != "" && tmpLessonInfo["complete_word"].Value != null && tmpLessonInfo["complete_word"].Value != "all")
				{
					foreach (string tmpCompleteWord in tmpLessonInfo["complete_word"].Value.Split(','))
					{
						if (tmpCompleteWord != "")
						{
							int wordId = 0;
							int.TryParse(tmpCompleteWord, out wordId);
							if (wordId != 0)
							{
								bool ItExist = false;
								foreach (int tmpCompleteWordId in doneLesson.CompleteWordList)
								{
									if (tmpCompleteWordId == wordId)
									{
										ItExist = true;
										break;
									}
								}
								if (ItExist == false)
								{
									doneLesson.CompleteWordList.Add(wordId);
								}
							}
						}
					}
				}
				// word_array fills DifficultVocabulary and word_mem fills FocusList, using the
				// same comma-list merge as complete_word.
				if (tmpLessonInfo["word_array"].Value != "" && tmpLessonInfo["word_array"].Value != null)
				{
					foreach (string tmpWordArr in tmpLessonInfo["word_array"].Value.Split(','))
					{
						if (tmpWordArr != "")
						{
							int wordId = 0;
							int.TryParse(tmpWordArr, out wordId);
							if (wordId != 0)
							{
								bool ItExist = false;
								foreach (int tmpWordArrId in doneLesson.DifficultVocabulary)
								{
									if (tmpWordArrId == wordId)
									{
										ItExist = true;
										break;
									}
								}
								if (ItExist == false)
								{
									doneLesson.DifficultVocabulary.Add(wordId);
								}
							}
						}
					}
				}
				if (tmpLessonInfo["word_mem"].Value != "" && tmpLessonInfo["word_mem"].Value != null)
				{
					foreach (string tmpWordMem in tmpLessonInfo["word_mem"].Value.Split(','))
					{
						if (tmpWordMem != "")
						{
							int wordId = 0;
							int.TryParse(tmpWordMem, out wordId);
							if (wordId != 0)
							{
								bool ItExist = false;
								foreach (int tmpMemId in doneLesson.FocusList)
								{
									if (tmpMemId == wordId)
									{
										ItExist = true;
										break;
									}
								}
								if (ItExist == false)
								{
									doneLesson.FocusList.Add(wordId);
								}
							}
						}
					}
				}
				// Entries for words already in WordList overwrite their counts and MemId. New
				// words are appended, so reloading the same reply does not duplicate words.
				if (tmpLessonInfo["word_status"].Value != "" && tmpLessonInfo["word_status"].Value != null)
				{
					foreach (string tmpWordStatus in tmpLessonInfo["word_status"].Value.Split(';'))
					{
						if (tmpWordStatus != "")
						{
							try{
								string[] handleStr = tmpWordStatus.Split(',');
								
								int wordId = int.Parse(handleStr[0]);
								int ifFind = 0;
								foreach (AppData.LessonInfo.TinyWordInfo tmpWordInfo in doneLesson.WordList)
								{
									if (tmpWordInfo.WordId == wordId)
									{
										tmpWordInfo.RightTimes = int.Parse(handleStr[1]);
										tmpWordInfo.WrongTimes = int.Parse(handleStr[2]);
										tmpWordInfo.MemId = int.Parse(handleStr[3]);
										AppData.GetWordById(tmpWordInfo.WordId).UseMemId = tmpWordInfo.MemId;
										ifFind = 1;
										break;
									}
								}
								if (ifFind == 0)
								{
									AppData.LessonInfo.TinyWordInfo tinyWordInfo = new AppData.LessonInfo.TinyWordInfo();
									tinyWordInfo.WordId = wordId;
									tinyWordInfo.RightTimes = int.Parse(handleStr[1]);
									tinyWordInfo.WrongTimes = int.Parse(handleStr[2]);
									tinyWordInfo.MemId = int.Parse(handleStr[3]);
									AppData.GetWordById(tinyWordInfo.WordId).UseMemId = tinyWordInfo.MemId;
									doneLesson.WordList.Add(tinyWordInfo);
								}
							}
							catch(System.Exception)
							{
								Error("lesson id " + tmpLessonInfo["lesson_id"].AsInt.ToString() + " book_id " + tmpLessonInfo["book_id"].AsInt.ToString() + " box_id " + tmpLessonInfo["box_id"].AsInt.ToString());
								Error("word_status" + tmpLessonInfo["word_status"].Value);
							}
						}
					}
				}
				
				
				{
					// Every kept record adds an entry to LessonInBox, whatever its complete_word
					// value.
					AppData.TinyLessonInfo tinyLessonInfo = new AppData.TinyLessonInfo();
					tinyLessonInfo.box_id = doneLesson.BoxId;
					tinyLessonInfo.study_time = doneLesson.StudyTime;
					tinyLessonInfo.book_id = doneLesson.BookId;
					tinyLessonInfo.lesson_id = doneLesson.LessonId;
					AppData.LessonInBox.Add(tinyLessonInfo);
					
					// A record saved as partly done, with "none" or an id list, becomes the lesson
					// to resume. When several qualify, the last one processed wins.
					if (tmpLessonInfo["complete_word"].Value != "all" && tmpLessonInfo["complete_word"].Value != "")
					{
						Log ("RecordLesson - book_id:" + doneLesson.BookId + " lesson_id:" + doneLesson.LessonId + " box_id:" + doneLesson.BoxId + "study_loop:" + doneLesson.StudyLoop);
						User.RecordLesson = AppData.GetLessonById(doneLesson.LessonId, doneLesson.BookId);
					}
				}
			}
			
			return 0;
		}
	}
	
	/// <summary>
	/// Returns how many days remain before a lesson in GREENBOX, BLUEBOX or PURPLEBOX is due,
	/// counted from its StudyTime date to MemoryerNow's date. Overdue lessons give a negative
	/// value. The earlier boxes and unknown values give 0.
	/// </summary>
	public static int GetStudyDays(AppData.LessonInfo lessonInfo)
	{
		TimeSpan da = AppData.MemoryerNow.Date - lessonInfo.StudyTime.Date;
		if (lessonInfo.StudyLoop == 0)
		{
			switch (lessonInfo.BookType)
			{
			case BOOKTYPE_FOLLOW:
				switch (lessonInfo.BoxId)
				{
				case INITBOX:
				case ALLBOX:
				case WHITEBOX:
				case YELLOWBOX:
					return 0;
				case GREENBOX:
					// Worked example: a follow-type lesson in GREENBOX studied yesterday gives da
					// = 1, so 1 - 1 = 0.
					return 1 - (int)da.TotalDays;
				case BLUEBOX:
					return 2 - (int)da.TotalDays;
				case PURPLEBOX:
					return 6 - (int)da.TotalDays;
				}
				break;
			case BOOKTYPE_QUICK:
				switch (lessonInfo.BoxId)
				{
				case INITBOX:
				case ALLBOX:
				case WHITEBOX:
				case YELLOWBOX:
					return 0;
				case GREENBOX:
					return 1 - (int)da.TotalDays;
				case BLUEBOX:
					// Quick books use a one-day wait for BLUEBOX, where follow books use two.
					return 1 - (int)da.TotalDays;
				case PURPLEBOX:
					return 6 - (int)da.TotalDays;
				}
				break;
			}

		}
		else
		{
			switch (lessonInfo.BookType)
			{
			case BOOKTYPE_FOLLOW:
				switch (lessonInfo.BoxId)
				{
				case INITBOX:
				case ALLBOX:
				case WHITEBOX:
				case YELLOWBOX:
					return 0;
				case GREENBOX:
					return 1 - (int)da.TotalDays;
				case BLUEBOX:
					return 2 - (int)da.TotalDays;
				case PURPLEBOX:
					return 6 - (int)da.TotalDays;
				}
				break;
			case BOOKTYPE_QUICK:
				switch (lessonInfo.BoxId)
				{
				case INITBOX:
				case ALLBOX:
				case WHITEBOX:
				case YELLOWBOX:
					return 0;
				case GREENBOX:
					return 1 - (int)da.TotalDays;
				case BLUEBOX:
					return 1 - (int)da.TotalDays;
				case PURPLEBOX:
					return 6 - (int)da.TotalDays;
				}
				break;
			}
		}
		
		
		return 0;
	}

	/// <summary>
	/// Builds the daily statistics POST and returns the pending WWW request without waiting for it.
	/// Passing isToday = 1 sends "today". Any other value sends the login date as yyyy-MM-dd.
	/// </summary>
	public static WWW SaveUserDayStatistic(int isToday)
	{
		string day = "";
		if (isToday == 1)
		{
			day = "today";
		}
		else
		{
			day = AppData.CurrentUserLoginTime.Date.ToString("yyyy-MM-dd");
		}
		
		JSONStr jstr = new JSONStr();
		jstr.Add("act", "save");
		jstr.Add("day", day);
		jstr.Add("id", User.UserId.ToString());
		jstr.Add("pwd", User.PassWord);
		jstr.Add("convert_word", User.TodayConvertWord.ToString());
		jstr.Add("control_word", User.TodayControlWord.ToString());
		jstr.Add("learn_word", User.TodayLearnWord.ToString());
		jstr.Add("show_word", User.TodayShowWord.ToString());
		jstr.Add("wrong_word", User.TodayWrongWord.ToString());
		jstr.Add("complete_word", User.TodayCompleteWord.ToString());
		jstr.Add("study_sec", User.TodayStudySec.ToString());
		jstr.Add("valid_sec", User.TodayValidSec.ToString());
		jstr.Add("exam_sec", User.TodayExamSec.ToString());
		
		jstr.Add("white_valid_sec", User.TodayWhiteValidSec.ToString());
		jstr.Add("yellow_valid_sec", User.TodayYellowValidSec.ToString());
		jstr.Add("green_valid_sec", User.TodayGreenValidSec.ToString());
		jstr.Add("blue_valid_sec", User.TodayBlueValidSec.ToString());
		
		jstr.Add("click_times", User.TodayClickTimes.ToString());
		jstr.Add("right_click", User.TodayRightClick.ToString());
		jstr.Add("wrong_click", User.TodayWrongClick.ToString());
		jstr.Add("yes_click", User.TodayYesClick.ToString());
		jstr.Add("no_click", User.TodayNoClick.ToString());
		jstr.Add("pass_click", User.TodayPassClick.ToString());
		jstr.Add("cantspell_click", User.TodayCantSpellClick.ToString());
		
		
		jstr.Add("major_ver", MajorVer.ToString());
		jstr.Add("minor_ver", MinorVer.ToString());
		jstr.Add("revision_ver", RevisionVer.ToString());
		jstr.Add("client_type", ClinetType.ToString());
		// The device id is hashed the same way CheckOL hashes it, so the two values can be
		// compared against each other.
		jstr.Add("device", Md5(SystemInfo.deviceUniqueIdentifier));
		
		string postUrl = Server + "userstatistic.php";
		
		Log ("SaveUserDayStatistic:" + postUrl);
		
		return AppData.POST(postUrl, jstr);
	}
	/// <summary>
	/// Serialises CurrentLesson into the "userstudy.php" POST and returns the pending request, or
	/// null when no lesson is current. The word_status, word_array and word_mem strings use the
	/// formats LoadBookRecord parses back.
	/// </summary>
	public static WWW SaveLessonRecord(int isComplete, int OldBoxId = 0)
	{
		if (User.CurrentLesson == null)
		{
			return null;
		}
		string completeWord = "";
		string wordStatus = "";
		string wordArray = "";
		string wordMem = "";
		// isComplete 1 sends "all". A value of 0 sends "none" or the distinct completed ids with a
		// trailing comma, so [5, 7, 5] becomes "5,7,". Any other value sends an empty string.
		if (isComplete == 1)
		{
			completeWord = "all";
		}
		else
		{
			if (isComplete == 0)
			{
				if (User.CurrentLesson.CompleteWordList.Count == 0)
				{
					completeWord = "none";
				}
				else
				{
					List<int> list = new List<int>();
					foreach (int tmpWordId in User.CurrentLesson.CompleteWordList)
					{
						int found = 0;
						foreach (int tmpWordId2 in list)
						{
							if (tmpWordId2 == tmpWordId)
							{
								found = 1;
								break;
							}
						}
						if (found == 0)
						{
							list.Add(tmpWordId);
						}
					}
					for (int i = 0; i < list.Count; i++)
					{
						completeWord = completeWord + list[i].ToString() + ",";
					}
				}
			}
		}
		// Only the first entry per WordId is sent. For example, two entries for word 12 produce a
		// single "12,r,w,m;" segment.
		List<AppData.LessonInfo.TinyWordInfo> lessonWordList = new List<AppData.LessonInfo.TinyWordInfo>();
		foreach (AppData.LessonInfo.TinyWordInfo tmpWordInfo in User.CurrentLesson.WordList)
		{
			int found = 0;
			foreach (AppData.LessonInfo.TinyWordInfo handleWordInfo in lessonWordList)
			{
				if (tmpWordInfo.WordId == handleWordInfo.WordId)
				{
					found = 1;
					break;
				}
			}
			if (found == 0)
			{
				lessonWordList.Add(tmpWordInfo);
			}
		}
		foreach (AppData.LessonInfo.TinyWordInfo tmpWordInfo in lessonWordList)
		{
			wordStatus = wordStatus + tmpWordInfo.WordId.ToString() + "," + tmpWordInfo.RightTimes.ToString() + "," + tmpWordInfo.WrongTimes.ToString() + "," + tmpWordInfo.MemId.ToString() + ";";
		}
		foreach (int tmpWordId in User.CurrentLesson.DifficultVocabulary)
		{
			wordArray = wordArray + tmpWordId.ToString() + ",";
		}
		foreach (int tmpMemId in User.CurrentLesson.FocusList)
		{
			wordMem = wordMem + tmpMemId.ToString() + ",";
		}
		// For an incomplete save, old_box_id is forced to the current box, and the argument is
		// used only for the other cases.
		if (isComplete == 0)
		{
			OldBoxId = User.CurrentLesson.BoxId;
		}
		
		string lessonName = "";
		// An empty LessonName falls back to BookPosition.
		if (User.CurrentLesson.LessonName == "")
		{
			lessonName = User.CurrentLesson.BookPosition;
		}
		else
		{
			lessonName = User.CurrentLesson.LessonName;
		}
		
		JSONStr jstr = new JSONStr();
		jstr.Add("act", "save");
		jstr.Add("id", User.UserId.ToString());
		jstr.Add("pwd", User.PassWord);
		jstr.Add("book_id", User.CurrentLesson.BookId.ToString());
		jstr.Add("lesson_id", User.CurrentLesson.LessonId.ToString());
		jstr.Add("box_id", User.CurrentLesson.BoxId.ToString());
		jstr.Add("old_box_id", OldBoxId.ToString());
		jstr.Add("complete_word", completeWord);
		jstr.Add("word_array", wordArray);
		jstr.Add("study_loop", User.CurrentLesson.StudyLoop.ToString());
		jstr.Add("word_mem", wordMem);
		jstr.Add("word_status", wordStatus);
		jstr.Add("word_queue", "");
		jstr.Add("lesson_timer", User.CurrentLesson.LessonTimer.ToString());
		jstr.Add("book_name", AppData.GetBookById(User.CurrentLesson.BookId).BookName);
		jstr.Add("lesson_name", lessonName);
		// word_num counts every WordList entry, including duplicates left out of word_status.
		jstr.Add("word_num", User.CurrentLesson.WordList.Count.ToString());
		
		string postUrl = Server + "userstudy.php";
		
		Log ("SaveLessonRecord :" + postUrl);
		
		return AppData.POST(postUrl, jstr); 
	}

	
	/// <summary>
	/// Parses the reply as an integer. 0 returns 0. A positive value is stored as the Id of the
	/// current user's memory post and returns 0. A negative value returns -1. Text that does not
	/// parse, or any exception in storing, returns -2.
	/// </summary>
	public static int PostMem(string result)
	{
		try{
			int ret = int.Parse(result);
			Log("PostMem ret:" + ret);
			if (ret == 0)
			{
				return 0;
			}
			else if(ret > 0 )
			{
				AppData.FindMemPostByCurrentUser().Id = ret;
				return 0;
			}
			else
			{
				return -1;
			}
		}
		catch(System.Exception)
		{}	
		return -2;
	}
	
	/// <summary>
	/// Linear search of BookPermissionList for an exact id match.
	/// </summary>
	public static bool UserPermission(int bookId)
	{
		foreach(int tmpBookId in User.BookPermissionList)
		{
			if (tmpBookId == bookId)
			{
				return true;
			}	
		}
		return false;
	}
	/// <summary>
	/// Returns the first entry with a matching BookId, or null when there is none.
	/// </summary>
	public static BookPer GetBookPer(int BookId)
	{
		foreach (BookPer handleBookPer in User.BookPerList)
		{
			if(BookId == handleBookPer.BookId)
			{
				return handleBookPer;
			}
		}
		return null;
	}

	/// <summary>
	/// Treats the replies "0" and "1" alike as success (0). Anything else, including null, gives
	/// -1.
	/// </summary>
	public static int Login(string result)
	{
		if (result == "0")
		{
			return 0;
		}
		else if (result == "1")
		{
			return 0;
		}
		else
		{
			return -1;
		}
	}
	
	/// <summary>
	/// Coroutine that stops at once when no user is logged in. It sets IfNeedQuit to 2 when the
	/// server's last_device is not this device's hash or its last_time differs from MemoryerNow by
	/// more than two seconds. It sets 1 when more than 300 seconds have passed since PauseTime. Any
	/// nonzero value loads the "quit" scene.
	/// </summary>
	public static IEnumerator CheckOL()
    {
		if (User.HasLogin == false)
		{
			yield break;
		}
		// Reset before each check so an earlier result does not force a quit. An empty reply or
		// nonzero "error" leaves it at 0.
		IfNeedQuit = 0;
		TimeSpan ts = DateTime.Now - PauseTime;
		// DifSec is measured from PauseTime, which this class never sets itself.
		DifSec = (int)ts.TotalSeconds;
		
		string postUrl = Server + "useronline.php";
		JSONStr jstr = new JSONStr();
		jstr.Add("act", "check");
		jstr.Add("id", User.UserId.ToString());
		Log ("CheckOnlineStatus:" + postUrl + "?" + jstr.ToUrlPar());
		WWW posting = AppData.POST(postUrl, jstr);
		// Yields until the POST finishes, so posting.text is read only after the response arrives.
		yield return posting;
		Log ("CheckOnlineStatus return - " + posting.text);
		if (posting.text != null && posting.text.Trim() != "")
		{
			JSONNode jsonNode = JSON.Parse(posting.text.Trim());
			if (jsonNode["error"].AsInt == 0)
			{
				string mydevice = Md5(SystemInfo.deviceUniqueIdentifier);
				if(jsonNode["last_device"].Value != mydevice)
				{
					IfNeedQuit = 2;
				}
				else if(DifSec > 300)
				{
					IfNeedQuit = 1;
				}
				else
				{
					// The last refresh is this client's own when it is within two seconds of the time that refresh returned.
					if (Math.Abs((System.DateTime.Parse(jsonNode["last_time"].Value) - AppData.MemoryerNow).TotalSeconds) > 2)
					{
						IfNeedQuit = 2;
					}
				}
			}
		}
		if (IfNeedQuit != 0)
		{
			Application.LoadLevel("quit");
		}
    }


	/// <summary>
	/// Clears per-login state before a new login. Entitlement lists, AppData lists and times are
	/// emptied, and VoiceList is cleared, so CreateVoiceList has to run again. Total counters and
	/// profile fields in User are left as they are.
	/// </summary>
	public static void LoginReset()
	{
		IfContinueRun += 1;
		UserStatisticReset();
		UserStatusReset();
		FirstChangeAssistant = 0;
		FirstNetMem = 0;
		FirstUserMem = 0;
		FirstMem = 0;

		StartIn = 0;
		
		User.ConvertWordList.Clear();
		VoiceList.Clear();
		User.BookPermissionList.Clear();
		User.BookPerList.Clear();
		
		AppData.TestLexiconId = 0;
		AppData.TestBookId = 0;
		AppData.TestLessonId = 0;
		AppData.TestKind = 0;
		AppData.BookTestDataHasLoad = 0;
		AppData.LessonTestDataHasLoad = 0;
		AppData.BookTestList.Clear();
		AppData.LessonTestList.Clear();
		
		// Both times become DateTime's default value until the next login sets them.
		AppData.CurrentUserLoginTime = new DateTime();
		AppData.MemoryerNow = new DateTime();
		
		
		AppData.CurrentWord = new AppData.WordInfo();
		AppData.WordIdList.Clear();
		AppData.SenList.Clear();
		AppData.BookList.Clear();
		AppData.LessonList.Clear();
		AppData.WordList.Clear();
		AppData.LessonInBox.Clear();
		AppData.StudyWordList.Clear();
		
	}
	
	public static void Log(System.Object log)
	{
		Debug.Log(log);
	}

	public static void Warn(System.Object log)
	{
		if (DebugMode == 1)
		{
			Debug.LogWarning(log);
		}
	}
	/// <summary>
	/// Parse failures in EndBook and LoadBookRecord are reported only through this, so they are
	/// silent unless DebugMode is 1.
	/// </summary>
	public static void Error(System.Object log)
	{
		if (DebugMode == 1)
		{
			Debug.LogError(log);
		}
	}
}
