namespace Evvirel.Clashes
{
    // flags that should go into issue
    [System.FlagsAttribute]
    public enum ItemFlags
    {
        CIF_None             = 0,      // not flags
        CIF_HasState         = 1,      // reserved
        CIF_Complex          = 2,      // complex clash
        CIF_AboveBelowFound  = 4,      // If group includes "may be" pair then this flag is ON
        AboveBelowSkip       = 1       // the viewer's narrow phase: the reserved bit marks an object later above/below tests skip
    };

    /// <summary>
    /// These are bit counts, not masks.
    /// </summary>
    public enum ObjectStateBitSizes 
    {
        // clash result storage
        OBJ_INDEX_NUM_BITS = 1,
        FLAGS_NUM_BITS = 3,
    }

    //  Clash violates the corresponding test rule during the hard clash issue reviewing within old system
    //  of clash detection (v.5.0.0 and older)
    [System.FlagsAttribute]
    public enum ClashStateBits
    {
        /// <summary>
        /// The two low bits hold a value from 0 to 3, which is the ClashReviewStatus range.
        /// </summary>
        ReviewStatus            = (1 << 0) | (1 << 1),

        IsNew                   =  1 << 2,
        IsClashing              =  1 << 3,
        IsApproved              =  1 << 4,
        IsUserDefinedView       =  1 << 5,
        IsCollideAsFirstObject  =  1 << 6,
        PrevIssuesStatusAuto    =  1 << 7,
        /// <summary>
        /// Shifting right by PrevIssuesStatusShift (8) and masking with PrevIssuesStatusShifted (3)
        /// extracts this field. For example, 0x200 &gt;&gt; 8 &amp; 3 = 2.
        /// </summary>
        PrevIssuesStatus        = (1 << 8) | (1 << 9),
        
        /// <summary>
        /// This has the same value as ReviewStatus (3), so ToString may print either name.
        /// </summary>
        PrevIssuesStatusShifted = 1 << 0  | (1 << 1),
        PrevIssuesStatusShift   = 8,
        /// <summary>
        /// This is IsClashing | IsApproved | IsCollideAsFirstObject, which is 8 + 16 + 64 = 88.
        /// </summary>
        StoredIssueMask         = (1 << 3) | (1 << 4) | (1 << 6),    // 0000 0000 0101 1000
    }
    
    public enum ClashStatus
    {
        Clashing = 0,
        Resolved = 1,
        Approved = 2,

        // the spellings 042's Excel export uses
        CLASHING = Clashing, RESOLVED = Resolved, APPROVED = Approved,
    }

    public enum ClashReviewStatus
    {
        NotReviewed = 0, // Please note that same values are used 
        Reviewed = 1,    // by ISSUE_REVIEW_STATUS class in C#
        Approved = 2,    // PrivivioRC/Issue/IssueData.h
        OnHold = 3,

        // the spellings 042's Excel export uses
        NOT_REVIEWED = NotReviewed, REVIEWED = Reviewed, APPROVED = Approved, ON_HOLD = OnHold,
    }

    public enum SLocationFilterOperation
    {
        OnlyCreateIfAny = 0,
        OnlyCreateIfAll = 1,
        DontCreateIfAny = 2,
        DontCreateIfAll = 3,
    }

    public enum SLogicalOPEnum
    {
        Or = 0,
        And,
    }

    public enum SAdvancedAutomationConditionEnum
    {
        AnyObject = 0,
        AnyObjectA,
        AnyObjectB,

        NoObjects,
        NoObjectsA,
        NoObjectsB,

        AllObjects,
        AllObjectsA,
        AllObjectsB,
    }

    public enum SAdvancedAutomationDefaultActionType
    {
        DontCreateIssue = 0,
        CreateIssue,
    }

    public enum IgnoreRuleType
    {
        ABSearchSet = 0,
        ASearchSet,
        BSearchSet,

        BothProperty,
        BothSearchSet,
        BothABSearchSet,
    };

    // Clash detection run result
    public enum ClashDetectionRunStatus
    {
        Failure = 0,
        Success,
        PartialFailure,
        Cancelled,
        Ok = Success, PartialError = PartialFailure, Cancel = Cancelled, // the scheduler's (020) names
    }

    public enum ClashDetectionOperation
    {
        ClashDetection = 0,
        Regroup,
        Sync,
        ClashDetectionAndSync,
        All = ClashDetectionAndSync, // the scheduler's (020) name: every step
        Detection = ClashDetection, AnalyzeClashes = ClashDetection, Both = ClashDetectionAndSync, AnalyzeSyncAndReport = ClashDetectionAndSync, // the task editor's (034) names
        ClashingDataSync = Sync, ClashDetectionAndClashingDataSync = ClashDetectionAndSync, // the scheduler app's (030) statistics names
    }
}
