/*
 * Shows a scene-wide modal dialog with a message and a single confirm button. Callers get the
 * component through Instance, which caches the first ModalPanel found in the scene, then call
 * ChoiceOne. Pressing the button runs the caller's action, and then ClosePanel hides the panel
 * object.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

//!!注意尽量不要修改ModalPanel脚本!!
public class ModalPanel : MonoBehaviour {
	// Message是面板的内置文本
    public Text Message;
    // 此按钮用于确定
    public Text yesButtonText;
    // 此按钮用于否定
    public Text noButtonText;
    // 此按钮用于取消
    public Text cancelButtonText;
    public Button yesButton;
    public Button noButton;
    public Button cancelButton;
	// ModalPanelObject是模态门板对象
    public GameObject modalPanelObject;
    /// <summary>
    /// Cached instance shared by every caller. Instance refills it whenever Unity reports it as
    /// missing or destroyed.
    /// </summary>
    private static ModalPanel modalPanel;

	// 单例模式
    public static ModalPanel Instance()
    {
        if (!modalPanel)
        {
            // FindObjectOfType only searches active objects. If none is found, the error is logged
            // and Instance returns null.
            modalPanel = FindObjectOfType(typeof(ModalPanel)) as ModalPanel;
            if (!modalPanel)
                Global.Error("There needs to be one active ModalPanel script on a GameObject in your scene.");
        }

        return modalPanel;
    }
    
    //只有一个确定按钮的对话框
    public void ChoiceOne( string msg, string yesText, UnityAction yesEvent)
    {
        // 激活面板对象
        modalPanelObject.SetActive(true);

        //设置文本
        Message.text = msg;
        yesButtonText.text = yesText;
        
        // 清除按钮添加过的侦听器 
        yesButton.onClick.RemoveAllListeners();              
        // yesButton添加yesEvent侦听器       
        yesButton.onClick.AddListener(yesEvent);
        // 按钮添加ClosePanel侦听器
        yesButton.onClick.AddListener(ClosePanel);

        // Only the confirm button stays visible; the no and cancel buttons are hidden.
        yesButton.gameObject.SetActive(true);
        noButton.gameObject.SetActive(false);
        cancelButton.gameObject.SetActive(false);               
    }

    // 关闭对话窗
    public void ClosePanel()
    {
        // 使面板对象未激活
        modalPanelObject.SetActive(false);
    }   
}
