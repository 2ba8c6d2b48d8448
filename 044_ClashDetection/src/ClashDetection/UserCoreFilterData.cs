namespace ClashDetection
{
    /// <summary>
    /// To be used as DATA param in Core Filter.
    /// It's an Instance-version of auth.UserInfo class, where all properties
    /// are instanced, so they could be processed and modified on client easier.
    /// </summary>
    public class UserCoreFilterData
    {
        public string id;
        public string order;
        public string caption;
        public bool localizable;

        // Using pre-defined values of id to declare custom user selection
        public const string currentUserId = "_Current_User_Key_";
    	public const string notSetUserId = "_NotSet_User_Key_";
    }
}
