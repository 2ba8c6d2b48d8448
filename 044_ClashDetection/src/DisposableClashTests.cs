/*
 * Defers clash-test change notifications to the end of a using block. Callers record changes with
 * NotifyClashTestChanged while the block runs. Dispose closes the current test through ClashesAPI,
 * then sends one Local notification for each test passed to the constructor.
 */
using System;
using System.Collections.Generic;
using ClashDetection;
using Evvirel.Clashes;

public class DisposableClashTests : IDisposable
{
    private static ClashesAPI api => ClashesAPI.Instance;

    public struct ClashTestChanges
    {
        public Guid ClashTestGUID;
        public ClashTestsManager.eClashTestChangedField Fields;

        public ClashTestChanges(Guid guid, ClashTestsManager.eClashTestChangedField fields)
        {
            ClashTestGUID = guid;
            Fields = fields;
        }
    }

    /// <summary>
    /// Recorded changes in arrival order. Dispose looks up only the first entry for each test GUID,
    /// so later entries for the same test are never sent, and neither are entries for GUIDs outside
    /// clashTests.
    /// </summary>
    private readonly List<ClashTestChanges> clashTestsChanges = new();

    private IEnumerable<ClashesAPI.IClashesTest> clashTests;

    public DisposableClashTests(IEnumerable<ClashesAPI.IClashesTest> clashTests)
    {
        this.clashTests = clashTests;
    }

    public void NotifyClashTestChanged(Guid clashTestGuid, ClashTestsManager.eClashTestChangedField fields)
    {
        clashTestsChanges.Add(new ClashTestChanges(clashTestGuid, fields));
    }

    public void Dispose()
    {
        api.CloseTest();

        foreach (var test in clashTests)
        {
            var clashTestChangedFieldIndex = clashTestsChanges.FindIndex(ch => ch.ClashTestGUID == test.GUID);
            if (clashTestChangedFieldIndex >= 0)
            {
                var clashTestChangedField = clashTestsChanges[clashTestChangedFieldIndex];
                ClashTestsManager.Instance.NotifyListenersOfClashTestChange(
                    clashTestChangedField.ClashTestGUID, clashTestChangedField.Fields, ClashTestsManager.eChangeFieldSource.Local);
            }
            else
            {
                // A test with no recorded change still gets a notification, which defaults to the
                // ResultState field.
                ClashTestsManager.Instance.NotifyListenersOfClashTestChange(
                    test.GUID, ClashTestsManager.eClashTestChangedField.ResultState, ClashTestsManager.eChangeFieldSource.Local);
            }
        }
    }
}
