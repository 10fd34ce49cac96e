/*
 * Keeps one object alive across scenes that counts study time in FixedUpdate while a user is
 * logged in and, at set second intervals, starts one of two server jobs. The save job uploads the
 * day's statistics and the current lesson record. The online job refreshes the online status,
 * copies the server time into AppData.MemoryerNow and passes any server message to all four
 * assistants. On a date change the online job also saves and resets the day's statistics. Both
 * jobs are coroutines that wait on WWW requests and log failures rather than raising them.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;

public class BackTimer : MonoBehaviour
{
    /// <summary>
    /// Static, so it is shared by every instance. The first instance to initialize sets it and
    /// survives scene loads through DontDestroyOnLoad. Any later copy, such as one created by a
    /// scene reload, destroys itself before it is marked initialized.
    /// </summary>
    private static bool created = false;
    public bool Initialized = false;
    /// <summary>
    /// Milliseconds counted while logged in, 20 per fixed step; this class never resets it.
    /// </summary>
    private int mSec = 0;
    private int Sec = 0;
    // Use this for initialization
    void Awake()
    {
        if (!this.Initialized)
        {
            this.Initialize();
        }
    }
    public void Initialize()
    {
        if (!created)
        {
            Global.Log("Try to create BackTimer.");
            // this is the first instance - make it persist
            DontDestroyOnLoad(this.gameObject);
            created = true;
        }
        else
        {
            // this must be a duplicate from a scene reload - DESTROY!
            Global.Warn("two BackTimer is exists delete the second");
            DestroyImmediate(this.gameObject,true);
            return;
        }
        this.Initialized = true;
        
    }

    void FixedUpdate()
    {
        if (!Global.User.HasLogin) {
            return;
        }
        // Each call counts as 20 ms, so after 50 logged-in calls mSec reaches 1000 and
        // TodayStudySec gains one second. Calls made while logged out are not counted.
        mSec += 20;
        
        if ((mSec % 1000) == 0)
        {
            Global.User.TodayStudySec++;
        }
        // mSec / 1000f is a whole number only on full seconds, so both checks can fire only then.
        // The save check comes first: on a second that is a multiple of both intervals, only
        // SaveUserStatus starts.
        if ((mSec / 1000f) % Global.UserStatus.CHECK_SAVE_USERINFO_LOOP == 0)
        {
            Global.Log("====It's time to SaveUserStatus - msec is " + mSec.ToString());
            StartCoroutine(SaveUserStatus());
        }
        else if ((mSec / 1000f) % Global.UserStatus.CHECK_ONLINE_LOOP == 0)
        {
            Global.Log("====It's time to CheckOnlineStatus - msec is " + mSec.ToString());
            StartCoroutine(CheckOnlineStatus());
        }
    }


    IEnumerator CheckOnlineStatus()
    {
        string url = Global.Server+ "useronline.php";
        JSONStr jsonStr = new JSONStr();
        jsonStr.Add("act", "refresh");
        jsonStr.Add("id", Global.User.UserId.ToString());
        jsonStr.Add("device", Global.Md5(SystemInfo.deviceUniqueIdentifier));
        Global.Log("RefreshOnlineStatus:" + url + "?" + jsonStr.ToUrlPar());
        WWW www = AppData.POST(url, jsonStr);
        yield return www;
        Global.Log("RefreshOnlineStatus return - " + www.text);
        // Only a reply with error 0 updates MemoryerNow. After an empty or failed reply, the
        // previous time is kept and the date comparison below uses it.
        if ((www.text.Trim() != "") && (www.text != null)) //WWW取回数据成功
        {
            JSONNode tmpNode = JSON.Parse(www.text.Trim());
            int retError = tmpNode["error"].AsInt;
            if (retError == 0)
            {
                AppData.MemoryerNow = System.DateTime.Parse(tmpNode["time"].Value);
                string bubbleMsg = tmpNode["msg"].Value;
                // A non-blank msg is set as the "Msg" script of all four assistants before the
                // event is queued, so the message is available to each of them.
                if (bubbleMsg.Trim() != "")
                {
                    SpriteAct.SetScript(Global.ASSISTANT_FUZI, "Msg", bubbleMsg);
                    SpriteAct.SetScript(Global.ASSISTANT_BOBO, "Msg", bubbleMsg);
                    SpriteAct.SetScript(Global.ASSISTANT_LILY, "Msg", bubbleMsg);
                    SpriteAct.SetScript(Global.ASSISTANT_WANZI, "Msg", bubbleMsg);
                    SpriteAct.AddEvent("Msg", 1);
                }

            }
        }
        //Start check online, write days study sec
        if (AppData.CurrentUserLoginTime.Date != AppData.MemoryerNow.Date)
        {
            Global.Log("====It's second day!"+ AppData.CurrentUserLoginTime.Date.ToString()+" goto " + AppData.MemoryerNow.Date.ToString());
            // Runs whether or not the refresh succeeded. The day's statistics are saved with flag
            // 0. CurrentUserLoginTime moves to the new day and the counters reset only after the
            // server accepts the save, so a failed save is tried again on the next online check.
            www = Global.SaveUserDayStatistic(0);
            yield return www;
            if (!string.IsNullOrEmpty(www.error))
            {
                Global.Log(www.error);
                yield break;
            }

            if (JSON.Parse(www.text.Trim())["error"].AsInt != 0)
            {
                Global.Log("SaveUserDayStatistic error - " + www.text.Trim());
                yield break;
            }
            AppData.CurrentUserLoginTime = AppData.MemoryerNow;
            Global.UserStatisticReset();
        }
  
}

    IEnumerator SaveUserStatus()
    {
        // An error in the statistics save is only logged, and the lesson save still runs.
        WWW www = Global.SaveUserDayStatistic(1);
        yield return www;
        if (!string.IsNullOrEmpty(www.error))
        {
            Global.Log(www.error);
        }
        else if (JSON.Parse(www.text.Trim())["error"].AsInt != 0)
        {
            Global.Log("SaveUserDayStatistic error - " + www.text.Trim());
        }
        //save lesson
        www = Global.SaveLessonRecord(0,0);
        // A null result, which is logged as having no current lesson, ends the coroutine without a
        // second request.
        if (www==null)
        {
            Global.Log("CurrentLesson is null");
            yield break;
        }
        yield return www;
        if (!string.IsNullOrEmpty(www.error))
        {
            Global.Log(www.error);
        }
        Global.Log("SaveUserStatus return: " + www.text);
    }
}
