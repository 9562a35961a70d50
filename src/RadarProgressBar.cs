/*
 * When the animator enters this state, calls OnClickCapture on the animator's
 * OnCanvasButtonClick_fd component.
 */
using UnityEngine;

public class RadarProgressBar : StateMachineBehaviour
{
    OnCanvasButtonClick_fd button;
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        button = animator.GetComponent<OnCanvasButtonClick_fd>();
        button.OnClickCapture();
    }
}
