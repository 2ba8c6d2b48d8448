/*
 * Swaps the animator's controller to one picked by index from a serialized list; out-of-range
 * indices change nothing.
 */
using System.Collections.Generic;
using UnityEngine;

public class MultiStateAnimator : MonoBehaviour
{
    [SerializeField] private Animator animator;
    [SerializeField] private List<RuntimeAnimatorController> states;

    public void SetState(int i)
    {
        if (i < 0 || i >= states.Count)
        {
            return;
        }
        animator.runtimeAnimatorController = states[i];
    }
}
