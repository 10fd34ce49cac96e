/*
 * Runs the assistant selection screen. Four buttons each preview one assistant by setting
 * assistantName, the large sprite, the name label and the description. Start shows the user's
 * stored choice and falls back to Global.ASSISTANT_WANZI when the stored value matches none of the
 * four. OK copies the previewed choice into Global.User.Assistant, shows the waiting panel and
 * posts the choice to userconfig.php before loading the "main" scene. Cancel loads "main" at once
 * without saving.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using SimpleJSON;
using UnityEngine.Assertions;

public class assistant : MonoBehaviour
{

    public Button bOK;
    public Button bCancel;
    public Button b1;
    public Button b2;
    public Button b3;
    public Button b4;
    public Image iMain;
    public Image iTalk;
    public Text tWaitting;
    public GameObject pWaitting;
    public Text tMsg;
    public Text tAssistantName;
    private string assistantName;
    // Use this for initialization
    void Start()
    {
        bOK.onClick.AddListener(OnOkClick);
        bCancel.onClick.AddListener(OnCancelClick);
        b1.onClick.AddListener(OnB1Click);
        b2.onClick.AddListener(OnB2Click);
        b3.onClick.AddListener(OnB3Click);
        b4.onClick.AddListener(OnB4Click);
        if (Global.User.Assistant == Global.ASSISTANT_BOBO)
        {
            SetBobo();
        } else if (Global.User.Assistant == Global.ASSISTANT_FUZI)
        {
            SetFuzi();
        } else if(Global.User.Assistant == Global.ASSISTANT_LILY)
        {
            SetLily();
        } else if (Global.User.Assistant == Global.ASSISTANT_WANZI)
        {
            SetWanzi();
        }
        else
        {
            // An unknown stored value is replaced locally with Global.ASSISTANT_WANZI; this method
            // does not send it to the server.
            Global.User.Assistant = Global.ASSISTANT_WANZI;
            SetWanzi();
        }
    }
    void OnOkClick()
    {
        // The choice is stored in Global.User before the request, so it stays in effect for this
        // session even if the server save fails.
        Global.User.Assistant = assistantName;
        tWaitting.text = "正在保存用户设置...";
        pWaitting.SetActive(true);
        StartCoroutine("SaveAssistant");
        return;
    }



    IEnumerator SaveAssistant()
    {

        JSONStr jsonStr = new JSONStr();
        jsonStr.Add("act", "assistant");
        jsonStr.Add("id", Global.User.UserId.ToString());
        jsonStr.Add("pwd", Global.User.PassWord);
        jsonStr.Add("assistant", Global.User.Assistant);
        string url = Global.Server + "userconfig.php";
        Global.Log("SaveConfig:" + url);
        WWW www = AppData.POST(url, jsonStr);
        yield return www;
        // On a network error, the panel shows a retry message for two seconds and then closes,
        // leaving the user on this screen to press OK again.
        if (!string.IsNullOrEmpty(www.error))
        {
            Global.Log(www.error);
            this.tWaitting.text = "保存失败，请重试";
            yield return new WaitForSeconds(2);
            this.pWaitting.SetActive(false);
            yield break;
        }

        // A reply with a non-zero error code is only logged, and the scene still changes to main
        // as it would after success.
        if ((www.text.Trim() != "") && (www.text != null)) //WWW取回数据成功
        {
            JSONNode tmpNode = JSON.Parse(www.text.Trim());
            int retError = tmpNode["error"].AsInt;
            if (retError != 0)
            {
                Global.Log("SaveConfig error - " + www.text.Trim());
            }
        }

        Application.LoadLevel("main");
    }
    void OnCancelClick()
    {
        Application.LoadLevel("main");
    }
    void OnB1Click()
    {
        SetBobo();
    }
    void OnB2Click()
    {
        SetFuzi();
    }
    void OnB3Click()
    {
        SetLily();
    }
    void OnB4Click()
    {
        SetWanzi();
    }

    /// <summary>
    /// Each Set method loads its picture by path from a Resources folder. Resources.Load returns
    /// null when no sprite exists under that name.
    /// </summary>
    void SetBobo()
    {
        this.assistantName = Global.ASSISTANT_BOBO;
        this.iMain.overrideSprite = Resources.Load<Sprite>("assistant/BoboBig");
        this.tAssistantName.text = "Bobo";
        this.tMsg.text = "自小患有严重口吃但克服重重困难，成为一名优秀的高中班主任，受到学生们的普遍信赖。";
    }

    void SetFuzi()
    {
        this.assistantName = Global.ASSISTANT_FUZI;
        this.iMain.overrideSprite = Resources.Load<Sprite>("assistant/FuziBig");
        this.tAssistantName.text = "夫子";
        this.tMsg.text = "自称是孔子的后代，狼爸的暴脾气，喜羊羊的内心。";
    }

    void SetLily()
    {
        this.assistantName = Global.ASSISTANT_LILY;
        this.iMain.overrideSprite = Resources.Load<Sprite>("assistant/LilyBig");
        this.tAssistantName.text = "Lily";
        this.tMsg.text = "毕业于卫斯理女子学院，倡导开明、自由又严格的教学方法。";
    }
    void SetWanzi()
    {
        this.assistantName = Global.ASSISTANT_WANZI;
        this.iMain.overrideSprite = Resources.Load<Sprite>("assistant/WanziBig");
        this.tAssistantName.text = "丸子";
        this.tMsg.text = "自幼接受过专业训练的天才美少女，具有照相机般的短时记忆力。";
    }

    /// <summary>
    /// Stores the pause moment in Global.PauseTime, and on resume starts the Global.CheckOL
    /// coroutine.
    /// </summary>
    public void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            Global.PauseTime = System.DateTime.Now;
        }
        else
        {
            StartCoroutine(Global.CheckOL());
        }
    }
}
