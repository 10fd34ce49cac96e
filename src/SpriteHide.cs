/*
 * Logs, then hides the animated GameObject by deactivating it whenever this animator state is
 * entered.
 */
using UnityEngine;

public class SpriteHide : StateMachineBehaviour
{

    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        Global.Log("OnStateEnter Name:" + animator.name + " Hide");
        animator.gameObject.SetActive(false);
    }
}
