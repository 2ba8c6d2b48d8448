namespace Evvirel.Clashes
{
    /// <summary>
    /// Numbering is implicit, so inserting a member shifts every later value. Add new tests at the
    /// end.
    /// </summary>
    public enum TestTypeEnum
    {
        Hard = 0,
        Clearance,
        TT_Tolerance,

        ClearanceSplit,
        ToleranceSplit,

        DirectAbove,		// BA - Direct above
        DirectBelow,		// AB - Direct Below

        Inside,	          // BA - Opposite of clearance test, 
        FindDublicates,	  // BA - Find and group duplicated clashes

        RequiredObjectProximity,
        RequiredObjectProximityVH,
        RequiredObjectProximityAbove,
        RequiredObjectProximityBelow,
        RequiredObjectProximityInside,
        RequiredObjectDistOrProx,
        RequiredObjectProximityIgnZ,
        RequiredObjectProximitySplit,

        // the viewer's narrow-phase test types (SceneBuilder's pair rules)
        TP_FIND_BELOW = 17,
        TP_HARD_BELOW = 18,
        TP_CLASH = 19,
        TP_CLASH_RULESET = 20,
        TP_CLASH_IGNORE = 21,
        TP_CLASH_IGNORE_HARD_SOFT = 22,
        TP_CLASH_RULESET_HARD_SOFT = 23,

        // area tests (ClashTestsManager's default surface: floor, or top surface except rooms)
        ClashWithArea,
        ClashWithAreaExceptRooms,
        RequireAreaChecked,
        RequireAreaExceptRoomsChecked,
    };

    public enum TestRuleFlags
    {
        DontCheck = 0,	    // Never check clash violation
        Similar = 1, 	  // Check for similar shapes. If flag is not set bounding box touching will be taken as clash
        Strict = 2,       // Check accurate for triangle hits. If flag is not set clash is taken as it is.
        /// <summary>
        /// The mask 7 covers bits 0 to 2, which include Similar and Strict.
        /// </summary>
        DuplicatesOptMask = 7,

        // Used in clearance only, will be FindDublicates with the same numeric value for code generator
        TopToBottom = 8,  // Input A is upper; B is bottom
        BottomToTop = 16,
        /// <summary>
        /// TopToTop equals TopToBottom | BottomToTop. These four are values within one field, not
        /// independent flags, so compare them only after masking with TopBottomMask (56).
        /// </summary>
        TopToTop = 24,
        BottomToBottom = 32,

        // This value is only set when use special value is used
        TopBottomMask = TopToBottom | BottomToTop | TopToTop | BottomToBottom,

        // FindDublicates reads the surface bits as where duplicates are looked for, TP_HARD_BELOW as the side
        DublicateInA = TopToBottom, DublicateInB = BottomToTop, DublicateInBoth = TopToTop,
        HardAbove = TopToBottom, HardBelow = BottomToTop,

        // the viewer's pair rules keep these two in the flags (SClashesTestRule holds them as bools)
        CollideInFirstObject = 64,
        CollideAsFirstObject = 32768,

        NotCollideInSameModel = 128,

        // Same spatial element won't be checked as clash
        NotCollideRooms = 256,
        NotCollideAreas = 512,
        NotCollideSpaces = 1024,
        NotCollideZones = 2048,

        // Touch should NOT be considered as Clash. Valid for clearance and tolerance tests 
        TouchIsNotClash = 4096,

        // Used by 'DirectAbove' test - similar to TouchIsNotClash
        // Test 'Direct above' returns false if object A is inside B or reverted
        NotCheckInside = 8192,

        // Ignore vertical position if 1 - DirectAbove and tolerance tests are concern - the logic is different. If
        // elements are at distance more than Tolerance(test rule) apart - then no clash at all
        // Jira 991
        DontUseVerticalDistance = 16384,

        // !NOTE! This ugly value is used in projects
        MaxValue = 65535,  // for proper checking in FromRuleCode()
    };

    /// <summary>
    /// This order differs from the surface values in TestRuleFlags, so do not cast between the two.
    /// </summary>
    public enum SurfaceType
    {
        TopToTop = 0,
        TopToBottom,
        BottomToTop,
        BottomToBottom,
        Floor,
        TopSurface
    }
}
