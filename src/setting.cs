/*
 * Runs the settings screen. Start copies the user's saved values from Global.User into private
 * flags and sets toggles and on/off sprites to match. Each later button or toggle change edits
 * only these flags and sprites. OnOkClick writes the flags back to Global.User, shows the waiting
 * panel and starts SaveConfig, which posts them to the server and returns to the main scene.
 * OnCancelClick returns without writing anything. Pausing stores the pause time, and resuming
 * starts an online check.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using SimpleJSON;

public class setting : MonoBehaviour {

    public Button bOk;
    public Button bCancel;
    public Button bAbout;
    public Button bAssistant;
    public Button bPlan;
    public Button bSound;
    public Button bAnima;
    public Button bMem;
    public Button bVoiceSlow;
    public Button bDivide;

    public Toggle toIpaUk;
    public Toggle toIpaUs;

    public Toggle to0;
    public Toggle to1;
    public Toggle to2;
    public Toggle to3;
    public Toggle to4;

    public Text tAboutSen1;
    public Text tWaitting;

    public GameObject pAbout;
    public GameObject pWaitting;

    public Button bAboutOk;
    
    //Ui 标志位
    private int iAssistant;
    private int iPlan;
    private int iSound;
    private int iAnima;
    private int iMem;
    private int iVoiceSlow;
    private int iIpa;
    private int iVoice;
    private int iDivide; //后台例句

    void Start () {

        //=============
        bOk.onClick.AddListener(OnOkClick);
        bCancel.onClick.AddListener(OnCancelClick);
        bAbout.onClick.AddListener(OnAboutClick);
        bAboutOk.onClick.AddListener(OnAboutOkClick);
        bAssistant.onClick.AddListener(OnAssistantClick);
        bPlan.onClick.AddListener(OnPlanClick);
        bSound.onClick.AddListener(OnSoundClick);
        bAnima.onClick.AddListener(OnAnimaClick);
        bMem.onClick.AddListener(OnMemClick);
        bVoiceSlow.onClick.AddListener(OnVoiceSlowClick);
        bDivide.onClick.AddListener(OnDivideClick);

        //=============
        pWaitting.SetActive(false);
        //Ipa
        iIpa = Global.User.Ipa;
        // Values other than 1 and 2 still show the US toggle, but iIpa keeps the raw value until a
        // toggle changes.
        if (iIpa == 1)
            toIpaUk.isOn = true;
        else if (iIpa == 2)
            toIpaUs.isOn = true;
        else
            toIpaUs.isOn = true;  //默认

        Global.Log("iIpa: " + iIpa.ToString());

        //Ipa
        toIpaUk.onValueChanged.AddListener(delegate(bool a) { OnIpaSwitch(); });
        toIpaUs.onValueChanged.AddListener(delegate(bool a) { OnIpaSwitch(); });

        //Voice
        if ( Global.User.VoiceEngine == Global.VoiceList[0].VoiceName)
        {
            iVoice = 0;
            to0.isOn = true;
        }else if (Global.User.VoiceEngine == Global.VoiceList[1].VoiceName)
        {
            iVoice = 1;
            to1.isOn = true;
        }
        else if (Global.User.VoiceEngine == Global.VoiceList[2].VoiceName)
        {
            iVoice = 2;
            to2.isOn = true;
        }
        else{
            iVoice = 0;
            to0.isOn = true;
        }

        Global.Log("iVoice: " + iVoice.ToString());

        //Voice
        to0.onValueChanged.AddListener(delegate(bool a) { if (to0.isOn) OnToVoiceSwitch(); });
        to1.onValueChanged.AddListener(delegate(bool a) { if (to1.isOn) OnToVoiceSwitch(); });
        to2.onValueChanged.AddListener(delegate(bool a) { if (to2.isOn) OnToVoiceSwitch(); });
        to3.onValueChanged.AddListener(delegate(bool a) { if (to3.isOn) OnToVoiceSwitch(); });
        to4.onValueChanged.AddListener(delegate(bool a) { if (to4.isOn) OnToVoiceSwitch(); });

        //Assistant
        iAssistant = Global.User.EnableAssistant;
        Global.Log("iAssistant: " + iAssistant.ToString());
        
        //开关Assistant
        if (Global.User.EnableAssistant == 1)
            bAssistant.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        else
            bAssistant.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");

        //开关Sound
        iSound = Global.User.EnableSound;
        Global.Log("iSound: " + iSound.ToString());

        if (Global.User.EnableSound == 1)
            bSound.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        else
            bSound.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");

        //开关Anima
        iAnima = Global.User.EnableAnima;
        Global.Log("iAnima: " + iAnima.ToString());
        
        if (Global.User.EnableAnima == 1)
            bAnima.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        else
            bAnima.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");

        //开关MemWord
        iMem = Global.User.EnableMem;
        Global.Log("iMem: " + iMem.ToString());

        if (Global.User.EnableMem == 1)
            bMem.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        else
            bMem.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");

        //开关例句
        iDivide = Global.User.EnableDivide;
        Global.Log("iDivide " + iDivide.ToString());

        if (Global.User.EnableDivide == 1)
            bDivide.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        else
            bDivide.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");
        
        //开关慢速发音
        iVoiceSlow = Global.User.EnableVoiceSlow;
        Global.Log("iVoiceSlow " + iVoiceSlow.ToString());

        if (Global.User.EnableVoiceSlow == 1)
            bVoiceSlow.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        else
            bVoiceSlow.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");
    }


    /// <summary>
    /// Only two outcomes: UK when its toggle is on, US otherwise.
    /// </summary>
    void OnIpaSwitch()
    {
        Global.Log("Switch Ipa");
        if (toIpaUk.isOn)
            iIpa = 1;
        else
            iIpa = 2;
    }

    void OnToVoiceSwitch()
    {
        // Checks the toggles in order and takes the first one that is on. If none is on, iVoice
        // keeps its previous value.
        if (to0.isOn)
            iVoice = 0;
        else if (to1.isOn)
            iVoice = 1;
        else if (to2.isOn)
            iVoice = 2;
        else if (to3.isOn)
            iVoice = 3;
        else if (to4.isOn)
            iVoice = 4;

        Global.Log("Switch Voice: " + iVoice);
    }

    void OnAssistantClick()
    {
        Global.Log("iAssistant: " + iAssistant.ToString());
        // Each switch handler flips between 1 and 0 and swaps the sprite to match. For example, 1
        // becomes 0 with sbOff, and any other value becomes 1 with sbOn.
        if (iAssistant == 1)
        {
            iAssistant = 0;
            bAssistant.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");
            
        }
        else {
            iAssistant = 1;
            bAssistant.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        }
    }

    void OnPlanClick()
    {
        Global.Log("iPlan: " + iPlan.ToString());
        if (iPlan == 1)
        {
            iPlan = 0;
            bPlan.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");
        }
        else
        {
            iPlan = 1;
            bPlan.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        }
    }

    void OnSoundClick()
    {
        Global.Log("iSound: " + iSound.ToString());
        if (iSound == 1)
        {
            iSound = 0;
            bSound.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");
        }
        else
        {
            iSound = 1;
            bSound.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        }
    }

    void OnDivideClick()
    {
        Global.Log("iDivide: " + iDivide.ToString());
        if (iDivide == 1)
        {
            iDivide = 0;
            bDivide.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");
        }
        else
        {
            iDivide = 1;
            bDivide.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        }
    }

    void OnAnimaClick()
    {
        Global.Log("iAnima: " + iAnima.ToString());
        if (iAnima == 1)
        {
            iAnima = 0;
            bAnima.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");
        }
        else
        {
            iAnima = 1;
            bAnima.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        }
    }

    void OnMemClick()
    {
        Global.Log("iMem: " + iMem.ToString());
        if (iMem == 1)
        {
            iMem = 0;
            bMem.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");
        }
        else
        {
            iMem = 1;
            bMem.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        }
    }

    void OnVoiceSlowClick()
    {
        Global.Log("iVoiceSlow: " + iVoiceSlow.ToString());
        if (iVoiceSlow == 1)
        {
            iVoiceSlow = 0;
            bVoiceSlow.image.overrideSprite = Resources.Load<Sprite>("setting/sbOff");
        }
        else
        {
            iVoiceSlow = 1;
            bVoiceSlow.image.overrideSprite = Resources.Load<Sprite>("setting/sbOn");
        }
    }


    //==========按钮事件====================
    void OnOkClick()
    {
        // The engine name is looked up by index, so choosing to3 or to4 needs VoiceList to hold at
        // least four or five entries.
        Global.User.VoiceEngine = Global.VoiceList[iVoice].VoiceName;
        Global.Log("Global.User.VoiceEngine : " + Global.User.VoiceEngine);

        // Global.User is updated here, before the save. If the save then fails, these values stay
        // in memory.
        Global.User.Ipa = iIpa;
        Global.User.EnableAssistant = iAssistant;
        Global.User.EnableSound = iSound;
        Global.User.EnableAnima = iAnima;
        Global.User.EnableMem = iMem;
        Global.User.EnableDivide = iDivide;
        Global.User.EnableVoiceSlow = iVoiceSlow;

        tWaitting.text = "正在保存用户设置...";
        pWaitting.SetActive(true);
        // Started by name, so StopCoroutine("SaveConfig") can stop it.
        StartCoroutine("SaveConfig");
    }

    IEnumerator SaveConfig()
    {
        // The request body holds the user id and password plus each saved setting; bookver_id is
        // always sent as "0".
        JSONStr json = new JSONStr();
        json.Add("act", "save");
        json.Add("id",Global.User.UserId.ToString());
        json.Add("pwd", Global.User.PassWord);
        json.Add("voice", Global.User.VoiceEngine);
        json.Add("assistant", Global.User.Assistant);
        json.Add("is_enable_sound", Global.User.EnableSound.ToString());
        json.Add("is_enable_assistant", Global.User.EnableAssistant.ToString());
        json.Add("is_enable_anima", Global.User.EnableAnima.ToString());
        json.Add("lexicon_id", Global.User.CurrentLexiconId.ToString());
        json.Add("book_id", Global.User.CurrentBookId.ToString());
        json.Add("bookver_id",  "0");
        json.Add("is_enable_mem", Global.User.EnableMem.ToString());
        json.Add("is_voice_slow", Global.User.EnableVoiceSlow.ToString());
        json.Add("ipa", Global.User.Ipa.ToString());

        
        string url = Global.Server + "userconfig.php";
        Global.Log("SaveConfig:" + url);

        WWW www = AppData.POST(url, json);
        yield return www;
        // On a network failure, a failure text shows for 2 seconds and the waiting panel then
        // hides. The screen stays open so the user can press OK again.
        if (!string.IsNullOrEmpty(www.error))
        {
            Global.Log(www.error);
            tWaitting.text = "保存失败，请重试";
            yield return new WaitForSeconds(2);
            pWaitting.SetActive(false);
            yield break;
        }
        // A server error is only logged and the scene still returns to main.
        if (!(www.text.Trim() == "" || www.text == null))
        {
            JSONNode N = JSON.Parse(www.text.Trim());
            int error = N["error"].AsInt;

            if (error != 0)
            {
                Global.Log("SaveConfig error - " + www.text.Trim());
            }
        }

        // Reached whenever the request itself succeeded, whatever the server's error field says.
        Application.LoadLevel("main");
    }

    void OnCancelClick()
    {
        // Leaves without copying the flags, so Global.User keeps its earlier values.
        Application.LoadLevel("main");
    }

    void OnAboutClick()
    {
        // Builds a version string such as 1.2.3 from the major, minor and revision numbers and
        // shows it under two labels. A debug suffix is added when DebugMode is 1.
        if ( Global.DebugMode == 1)
            tAboutSen1.text = "记忆者 v" + Global.MajorVer + "." + Global.MinorVer + "." + Global.RevisionVer + " / Memoryer v" + Global.MajorVer + "." + Global.MinorVer + "." + Global.RevisionVer + " DEBUG MODE";
        else
            tAboutSen1.text = "记忆者 v" + Global.MajorVer + "." + Global.MinorVer + "." + Global.RevisionVer + " / Memoryer v" + Global.MajorVer + "." + Global.MinorVer + "." + Global.RevisionVer ;

        pAbout.SetActive(true);
    }

    void OnAboutOkClick()
    {
        pAbout.SetActive(false);
    }

    public void OnApplicationPause(bool paused)
    {
        // On resume, Global.CheckOL runs as a coroutine on this component, so it stops if the
        // settings object is destroyed.
        if (paused)
        {   //缓存暂停时间
            Global.PauseTime = System.DateTime.Now;
        }
        else
        {   //返回检查在线状态
            StartCoroutine(Global.CheckOL());
        }
    }

}
