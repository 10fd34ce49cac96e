/*
 * Drives the forced-exit screen. Start picks a notice based on Global.IfNeedQuit, shows the info
 * panel and wires the OK button. OK swaps to the quit panel, plays the EndAudio source and starts
 * WaitAndQuit. That coroutine clears the login flag first. With a nonzero IfNeedQuit it waits and
 * loads the login scene without contacting the server; otherwise it posts a logout request and
 * ignores the server's answer.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using SimpleJSON;

public class quit : MonoBehaviour {

    public GameObject pQuit;
    public GameObject pInfo;
    public Text tTip;
    public Button bOk;

    /// <summary>
    /// Seconds waited before WaitAndQuit leaves the scene or quits.
    /// </summary>
    private const float WAIT_BEFORE_QUIT = 2.5f;

    void Start () 
    {
        // A value of 2 gives the other-device login notice; any other value gives the
        // long-interruption notice.
        if ( Global.IfNeedQuit == 2)
            tTip.text = "您的账户在其他手机或电脑上登录了，程序将重启";
        else
            tTip.text = "您中断的时间过长，程序将重启，请重新登录";

        pInfo.SetActive(true);
        pQuit.SetActive(false);

        bOk.onClick.AddListener(OnOk);
    }

    void OnOk()
    {
        pInfo.SetActive(false);
        pQuit.SetActive(true);
        
        // GameObject.Find only finds active objects, so the scene needs an active object named
        // "EndAudio" that carries an AudioSource.
        GameObject.Find("EndAudio").GetComponent<AudioSource>().Play();
        StartCoroutine(WaitAndQuit());
    }


    
    IEnumerator WaitAndQuit()
    {

        // Cleared before any wait, so the user already counts as logged out while the delay runs.
        Global.User.HasLogin = false;

        if (Global.IfNeedQuit !=0)
        {
            yield return new WaitForSeconds(WAIT_BEFORE_QUIT);
            Global.Log("===============Application.ReLogin  -NO- Logout===================");
            Application.LoadLevel("login");
            yield break;
        }

        //也可能是用户主动退出，需要完成登出验证
        string url = Global.Server + "userinfo.php";
        JSONStr json = new JSONStr();
        json.Add("act", "logout");
        json.Add("id",Global.User.UserId.ToString());
        json.Add("pwd", Global.User.PassWord);
        json.Add("book_id", Global.User.CurrentBookId.ToString());
        json.Add("lexicon_id", Global.User.CurrentLexiconId.ToString());
        json.Add("major_ver", Global.MajorVer.ToString());
        json.Add("minor_ver",Global.MinorVer.ToString());
        json.Add("revision_ver", Global.RevisionVer.ToString());
        json.Add("client_type",Global.ClinetType.ToString());
        // The device id is sent as its MD5 hash, not in raw form.
        json.Add("device", Global.Md5(SystemInfo.deviceUniqueIdentifier));

        Global.Log("WaitAndQuit Logout:" + url);
        WWW www = AppData.POST(url, json);
        yield return www;
        // A transport error is only logged; the response text is still read below.
        if (!string.IsNullOrEmpty(www.error))
        {
            Global.Log(www.error);
        }
        Global.Log("User Logout return - " + www.text);

        if (www.text.Trim() == "" || www.text == null)
        {
            Global.Log("Logout error return null ");
        }
        else
        {
            JSONNode N = JSON.Parse(www.text.Trim());
            int error = N["error"].AsInt;

            if (error != 0)
            {
                Global.Log("Logout error - " + www.text.Trim());
                //无视服务端返送的状态，继续
            }
        }

        //1 用户中断过长，强制用户重启程序
        //2 账户在别的手机或电脑登录，强制本端用户退出
        if (Global.IfNeedQuit == 1)
        {
            yield return new WaitForSeconds(WAIT_BEFORE_QUIT);
            Global.Log("===============Application.Quit Logout===================");
            Application.Quit();
        }
        else if (Global.IfNeedQuit == 2)
        {
            Global.Log("===============Application.ReLogin  -NO- Logout===================");
            Application.LoadLevel("login");
        }

    }

}
