/*
 * Scene container whose test switches to the screen chosen in the inspector.
 */
using UnityEngine;

public class TestGoToState_Container : TestMonoContainer
{
    [SerializeField]
    private application.logic.ScreensEnum screen;

    protected override ITest CreateTest()
    {
        return new TestGoToState(screen);
    }
}
