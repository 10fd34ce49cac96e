/*
 * Makes the object named LogButton write a fixed message through Global.Log on each click.
 */
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;

public class LogClick : MonoBehaviour
{
  void Start()
  {
    GameObject.Find("LogButton").GetComponent<Button>().onClick.AddListener(OnLogClick);
  }

  void OnLogClick()
  {
    Global.Log("Log Click!");
  }

  // Update is called once per frame
  void Update()
  {

  }
}
