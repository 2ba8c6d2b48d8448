/*
 * Supplies a new stamp-attachment test each time the container creates one.
 */
using UnityEngine;

public class TestOpenStampAttachmentAndGoBack_Container : TestMonoContainer
{
	protected override ITest CreateTest()
	{
		return new TestOpenStampAttachmentAndGoBack();
	}
}
