/*
 * Shows a learning report in an embedded browser. Start raises a waiting panel and points the
 * browser at a report page built from the user's stamp and platform. Update closes the panel the
 * first time the browser reports it has loaded, and Back returns to the main scene.
 */
using UnityEngine;
using System;
using ZenFulcrum.EmbeddedBrowser;
using UnityEngine.UI;

public class data : MonoBehaviour {

    public Button bBack;
    public GameObject pMenu;
    public Browser browser;
    private ModalWaitting modalWaitting;
    /// <summary>
    /// Set to 1 while the waiting panel is up and 0 after Update closes it, so the close runs only
    /// once.
    /// </summary>
    private int isModalShow;
    // Use this for initialization
    void Start()
    {
        modalWaitting = ModalWaitting.Instance();
        modalWaitting.Show("正在生成学习报告...");
        isModalShow = 1;
        bBack.onClick.AddListener(OnBack);
        browser.Url = "http://info.wordstudy.example/word.php?stamp=" + Global.User.Stamp + "&mode=" + Global.Platform;
        Debug.Log("show url:http://info.wordstudy.example/word.php?stamp=" + Global.User.Stamp + "&mode=" + Global.Platform);
    }

    private void OnBack()
    {
        Application.LoadLevel("main");
    }

    private void Update()
    {
        if (isModalShow == 0)
            return;

        if (browser.IsLoaded)
        {
            modalWaitting.ClosePanel();
            isModalShow = 0;
        }
    }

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
