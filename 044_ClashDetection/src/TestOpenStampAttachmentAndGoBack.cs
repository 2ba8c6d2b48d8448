/*
 * Test whose coroutine ends on its first step.
 */
using System.Collections;
using UnityEngine;

public class TestOpenStampAttachmentAndGoBack : TestBase
{
	protected override IEnumerator InnerRun()
	{
		yield break;
	}
}
