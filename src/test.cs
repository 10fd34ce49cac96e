/*
 * Test scene script: a button click downloads an audio clip from AudioServer and plays it through
 * Sound.Play, and a helper encodes text into QR code pixels.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;
using ZXing;
using Ionic.Zlib;

public class test : MonoBehaviour
{
	public Button bTest;
	public Text tTest;
	public AudioSource aWord;
	public GameObject sA;
	public Image iQcode;
	
	// The server of the test audio; a line AUDIOSERVER=http://host:port/ in config.txt replaces it (Init).
	public static string AudioServer = "http://audio.example/";
	
	private Texture2D encoded;
	private string Lastresult;
	private int sec = 0;
	private int Fixedsec;
	
	/// <summary>
	/// Returns pixel colors from ZXing's BarcodeWriter for a QR code sized width by height.
	/// </summary>
	private static Color32[] Encode(string textForEncoding, int width, int height)
		{
			var writer = new BarcodeWriter
			{
				Format = BarcodeFormat.QR_CODE,
				Options = new ZXing.QrCode.QrCodeEncodingOptions
				{
					Height = height,
					Width = width
				}
			};
			return writer.Write(textForEncoding);
		}
	
	int GetId()
	{
		return 100;
	}
	
	// Use this for initialization
	void Start ()
	{
		bTest.onClick.AddListener (OnTestClick);
	}

	void OnTestClick()
	{
		StartCoroutine ("Test");
	}

	IEnumerator Test()
	{
		Debug.Log ("1");
		Debug.Log ("2");
		WWW www = new WWW(AudioServer + "test/1_800.ogg");
		// Yielding the WWW waits for the download to finish before the clip is read.
		yield return www;
		aWord.clip = www.GetAudioClip();
		Sound.Play (aWord);
	}
	
	IEnumerator LoadAudioFromNet(string url)
	{
		// Plays a clip from Resources; the url argument is not read.
		aWord.clip = Resources.Load<AudioClip>("audio/bridget/char/a");
		aWord.Play ();
		yield break;
	}
	
	// Update is called once per frame
	void Update ()
	{
	}

	void FixedUpdate()
	{
	}
}
