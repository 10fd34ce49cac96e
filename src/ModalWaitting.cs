/*
 * Shows a blocking wait panel with a message. Instance finds and caches the scene's ModalWaitting,
 * Show activates the panel, and ClosePanel hides it again.
 */
using UnityEngine;
using UnityEngine.UI;

public class ModalWaitting : MonoBehaviour {
	// Message是面板的内置文本
    public Text tMsg;
    // 模态门板对象
    public GameObject modalPanelObject;
    private static ModalWaitting instance;

    // 获取唯一实例 ，单例模式
    public static ModalWaitting Instance()
    {
        if (!instance)
        {
            instance = FindObjectOfType(typeof(ModalWaitting)) as ModalWaitting;
            if (!instance)
                Global.Error("There needs to be one active ModalPanel script on a GameObject in your scene.");
        }

        return instance;
    }

    //显示等待面板
    public void Show( string msg = "")
    {
        // An omitted or empty message falls back to the default loading text.
        if (msg == "")
            msg = "正在加载数据，请稍候...";

        // 激活面板对象
        modalPanelObject.SetActive(true);

        //设置文本
        tMsg.text = msg;
    }

    // 关闭对话窗
    public void ClosePanel()
    {
        // 使面板对象未激活
        modalPanelObject.SetActive(false);
    }
}
