/*
 * Test that sets FeaturesController's current state to the given screen and ends at once, so the
 * base routine reports OK.
 */
using application.logic;
using System.Collections;
using System.Collections.Generic;
using application;
using aux;

public class TestGoToState : TestBase
{
    private ScreensEnum screen;
    public TestGoToState(ScreensEnum screen)
    {
        this.screen = screen;
    }

    protected override IEnumerator InnerRun()
    {
        Singleton<FeaturesController>.Instance.CurrentState = screen;
        yield break;
    }
}
