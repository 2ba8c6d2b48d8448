/*
 * Blinks a toggle on and off with a coroutine while a tree node asks for animation. StartIt
 * restarts the blink, StopIt cancels it and leaves the toggle off, and IsRunning reflects whether
 * a coroutine is held.
 */
using System.Collections;
using UnityEngine;

using ui5;

namespace V50 {

  public class NodeAnimation : MonoBehaviour {

    [SerializeField]
    Toggle5  animateToggle;

    private Coroutine    animateCoroutine;
    public  bool         IsRunning  => (animateCoroutine != null);

    /// <summary>
    /// With the values from StartIt, step = 0.26 and count = round(0.47 / 0.26) = round(1.81) = 2.
    /// The toggle therefore goes on, off, on, off, on, off, with 0.13 s between changes, about 0.65
    /// s in all.
    /// </summary>
    private IEnumerator Animate(float duration, float delta) {
      float step          = delta * 2;
      int   animateCount  = Mathf.RoundToInt((duration - delta) / step);

      this.animateToggle.SetState(true);
      for (int iAnim = 0; iAnim < animateCount; iAnim++) {
        yield return new WaitForSeconds(delta);
        this.animateToggle.SetState(false);
        yield return new WaitForSeconds(delta);
        this.animateToggle.SetState(true);
      }
      yield return new WaitForSeconds(delta);
      this.animateToggle.SetState(false);

      // Cleared at the end so IsRunning turns false once the blink finishes by itself.
      this.animateCoroutine = null;
    }
    
    public void StartIt() {
      this.StopIt();
      this.animateCoroutine = this.StartCoroutine(this.Animate(0.6f, 0.13f));
    }

    public void StopIt() {
      if (this.animateCoroutine != null) {
        this.StopCoroutine(this.animateCoroutine);
        this.animateCoroutine = null;
      }

      this.animateToggle.SetState(false);
    }



    public static void RefreshAnimation(ObjectsTreeNode node, NodeAnimation animation) {

      bool shouldRun = node.ShouldBeAnimating();
      // Acts only when the wanted and actual states differ, so a running blink is not restarted on
      // every refresh.
      if (shouldRun == animation.IsRunning) {
        //do nothing
      }
      else {
        if (shouldRun) animation.StartIt();
        else           animation.StopIt();
      }
    }

  }
}
