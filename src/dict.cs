/*
 * Looks words up in AppData.WordList and shows the first match's spelling, phonetics, explanation
 * and up to two example sentences, or a not-found tip. A case-sensitive pass over the whole list
 * runs before a case-insensitive one, so an exact spelling wins over a word that differs only in
 * case.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class dict : MonoBehaviour
{

    public Button bBack;
    public InputField iWord;
    public Button bSearch;
    public Text tTip;
    public GameObject pWord;
    public Text tWord;
    public Text tIpa;
    public Text tExplain;
    public Text tSen1;
    public Text tSen2;


    // Use this for initialization
    void Awake()
    {
        bBack.onClick.AddListener(OnBackClick);
        bSearch.onClick.AddListener(OnSearchClick);
        tTip.gameObject.SetActive(true);
        pWord.SetActive(false);
    }

    private void OnBackClick()
    {
        Application.LoadLevel("main");
    }

    private void OnSearchClick()
    {
        // Clearing first keeps sentences from an earlier word from showing when the new word has
        // fewer sentences.
        tWord.text = "";
        tIpa.text = "";
        tExplain.text = "";
        tSen1.text = "";
        tSen2.text = "";

        foreach (AppData.WordInfo w in AppData.WordList)
        {
            // Input is trimmed, so " cat " finds "cat".
            if (w.Word == iWord.text.Trim())
            {
                tWord.text = w.Word;
                // Shows whichever phonetics exist: UK "a" and US "b" give "[a] [b]", and only US
                // "b" gives "[b]".
                if (w.Ipauk == "" && w.Ipaus == "")
                    tIpa.text = "";
                else if (w.Ipauk == "")
                    tIpa.text = "[" + w.Ipaus + "]";
                else if (w.Ipaus == "")
                    tIpa.text = "[" + w.Ipauk + "]";
                else
                    tIpa.text = "[" + w.Ipauk + "] [" + w.Ipaus + "]";
                tExplain.text = w.Explain;
                if (w.SenList.Count > 0)
                    tSen1.text = w.SenList[0].Eng + "\n" + w.SenList[0].Chn;
                if (w.SenList.Count > 1)
                    tSen2.text = w.SenList[1].Eng + "\n" + w.SenList[1].Chn;
                pWord.SetActive(true);
                tTip.gameObject.SetActive(false);
                return;
            }
        }
        foreach (AppData.WordInfo w in AppData.WordList)
        {
            // Reached only when no exact match exists, so "Apple" then finds "apple".
            if (w.Word.ToLower() == iWord.text.Trim().ToLower())
            {
                tWord.text = w.Word;
                if (w.Ipauk == "" && w.Ipaus == "")
                    tIpa.text = "";
                else if (w.Ipauk == "")
                    tIpa.text = "[" + w.Ipaus + "]";
                else if (w.Ipaus == "")
                    tIpa.text = "[" + w.Ipauk + "]";
                else
                    tIpa.text = "[" + w.Ipauk + "] [" + w.Ipaus + "]";
                tExplain.text = w.Explain;
                if (w.SenList.Count > 0)
                    tSen1.text = w.SenList[0].Eng + "\n" + w.SenList[0].Chn;
                if (w.SenList.Count > 1)
                    tSen2.text = w.SenList[1].Eng + "\n" + w.SenList[1].Chn;
                pWord.SetActive(true);
                tTip.gameObject.SetActive(false);
                return;
            }
        }

        pWord.SetActive(false);
        tTip.gameObject.SetActive(true);
        tTip.text = "没有找到";
    }


    private void Update()
    {
        // Keys are polled every frame, so Return searches and Tab focuses the input box whether or
        // not the box already has focus.
        if (Input.GetKeyDown(KeyCode.Return))
            OnSearchClick();
        if (Input.GetKeyDown(KeyCode.Tab))
            iWord.Select();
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
