/*
 * Pages an Image through three intro pictures, showing Prev or Next only while a neighbouring page
 * exists. Other buttons open a help page and return to the main scene.
 */
using SimpleJSON;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class intro : MonoBehaviour
{
  /// <summary>
  /// Kept between 1 and 3 by hiding the buttons at the ends. Page 2 loads "intro/Intro002".
  /// </summary>
  private int currentId = 1;
  public Image image;
  public Button bPrev, bNext, bHelp, bBack;

  void Start()
  {
    bPrev.onClick.AddListener(OnPrevClick);
    bNext.onClick.AddListener(OnNextClick);
    bHelp.onClick.AddListener(OnHelpClick);
    bBack.onClick.AddListener(OnBackClick);

    bPrev.gameObject.SetActive(false);
  }

  void OnPrevClick()
  {
    currentId--;
    image.overrideSprite = Resources.Load<Sprite>("intro/Intro00" + currentId);

    bNext.gameObject.SetActive(true);
    if (currentId == 1)
      bPrev.gameObject.SetActive(false);
  }

  void OnNextClick()
  {
    currentId++;
    image.overrideSprite = Resources.Load<Sprite>("intro/Intro00" + currentId);

    bPrev.gameObject.SetActive(true);
    if (currentId == 3)
      bNext.gameObject.SetActive(false);
  }

  void OnHelpClick()
  {
    Application.OpenURL("http://www.help-site.example");
  }

  void OnBackClick()
  {
    // Loads the scene by its name, "main".
    Application.LoadLevel("main");
  }
}
