/*
 * Lets a UI element be dragged with the left mouse button, keeping the grabbed point under the
 * cursor.
 */
using System.Collections;
using UnityEngine;

public class MouseClickMove : MonoBehaviour
{
    private void Start()
    {
    }

    private void Update()
    {
    }

    // 对象相对于屏幕上鼠标点击位置偏移量
    private IEnumerator OnMouseDown()
    {
        // Example: anchored position (100,50) and cursor (120,60) give offset (-20,-10). Moving
        // the cursor to (200,100) then places the element at (180,90).
        Vector2 offset = GetComponent<RectTransform>().anchoredPosition - new Vector2(Input.mousePosition.x, Input.mousePosition.y);
        // 鼠标左键按下
        while (Input.GetMouseButton(0))
        {
            // 屏幕上鼠标的位置 + 鼠标与对象的偏移量
            var mPos = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
            GetComponent<RectTransform>().anchoredPosition = mPos + offset;
            //下一帧
            yield return new WaitForFixedUpdate();
        }
    }
}
