/*
 * Profile screen: Start copies Global.User fields into the labels, opens the sign panel and shows
 * a waiting modal while LoadUserData posts the user's id and password to data.php. The coroutine
 * closes the modal on a network error, an empty reply, a nonzero error field or after logging the
 * parsed JSON. The back button loads the main scene.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using SimpleJSON;

public class user : MonoBehaviour
{
	public Image iAvatar;
	
	public Text tTitle;
	public Text tName;
	public Text tNick;
	public Text tGrain;
	public Text tSex;
	public Text tBirthday;
	public Text tSchool;
	public Text tContact;
	public Text tIntro;
	public Text tTeacher;

	public Button bBack;
	public Button bChart1;
	public Button bChart2;

	public Button bSign;
	public Button bToday;
	public Button bTotal;
	
	public GameObject pSign;
	public GameObject pToday;
	public GameObject pTotal;
	
	public Image iStar1;
	public Image iStar2;
	public Image iStar3;
	public Image iStar4;
	public Image iStar5;
	public Text tTodayDays;
	public Text tLoginDaysTitle;
	public Text tTodayPoint;
	public Text tTodayEffi;
	public Text tTodayStudy;
	public Text tTodayStudyAve;
	public Text tTodayComplete;
	public Text tTodayCompleteAve;

	public Image iBarEffi;
	public UICircle cStudyWord;
	public UICircle cCompleteWord;
	public UICircle cStudyLesson;
	public UICircle cCompleteLesson;

	public Text tTotal1;
	public Text tTotal2;

	private ModalWaitting modalWaitting;

	// Use this for initialization
	void Start ()
	{
		// The modal stays up until LoadUserData closes it on every exit path.
		modalWaitting = ModalWaitting.Instance ();
		modalWaitting.Show ("");
		bBack.onClick.AddListener (OnBackClick);

		tTitle.text = Global.User.Level + " " + Global.User.Title;
		tName.text = Global.User.UserName;
		tNick.text = Global.User.NickName;
		tGrain.text = Global.User.Grains.ToString();
		// Sex code 1 shows 男 (male), 2 shows 女 (female), any other value leaves it blank.
		if (Global.User.Sex == 1) {
			tSex.text = "男";
		} else if (Global.User.Sex == 2) {
			tSex.text = "女";
		} else {
			tSex.text = "";
		}
		tBirthday.text = Global.User.Birthday.Date.ToString ("yyyy/MM/dd");
		tSchool.text = Global.User.Company;
		tContact.text = "";
		tIntro.text = Global.User.Intro;
		tTeacher.text = "";

		// The sign tab starts selected: its button is disabled and only pSign is visible.
		bSign.interactable = false;
		pSign.SetActive (true); pToday.SetActive (false); pTotal.SetActive (false);

		StartCoroutine ("LoadUserData");
	}

	IEnumerator LoadUserData()
	{
		JSONStr poststr = new JSONStr();
		poststr.Add ("act","get");
		poststr.Add ("id", Global.User.UserId.ToString());
		poststr.Add ("pwd", Global.User.PassWord);
		
		string posturl = Global.Server +  "data.php";
		
		Global.Log ("Load Today UserData:" + posturl);
		
		WWW www = AppData.POST(posturl, poststr);
		
		yield return www;
		// A network error closes the modal and stops with no message to the user.
		if ( !string.IsNullOrEmpty(www.error)) {
			modalWaitting.ClosePanel();
			yield break;
		}
		
		Global.Log("Load Today UserData return : " + www.text.Trim());
		
		// s为空返回
		if (www.text.Trim() == "" || www.text == null) {
			modalWaitting.ClosePanel();
			yield break;
		}
		
		var jsonRoot = JSON.Parse (www.text.Trim());
		
		// A nonzero error field in the reply is treated as failure.
		if (jsonRoot ["error"].AsInt != 0) {
			modalWaitting.ClosePanel();
			yield break;
		}

		// The try only guards logging of the parsed reply; no fields are read from it.
		try {
			Global.Log ("DataJson : " + jsonRoot);
		} catch (Exception e) {
			Global.Error ("Load Today UserData exception:" + e);
		}
		modalWaitting.ClosePanel ();
	}

	void OnBackClick()
	{
		Application.LoadLevel ("main");
	}
}
