// Written from its callers (SheetCDEDate.Loader.GetCdeDate_UTC, SheetsHelper): a sheet's CDE
// modified date, or the status saying why there is none.
using System;

namespace SheetCDEDate
{
    public enum OtherDateStatus
    {
        IS_LOADING,
        LOADING = IS_LOADING, // CdeModifiedDateFieldView's name
        OFFLINE,
        ERROR,
    }

    public struct Date
    {
        public NN<ICde> cde;
        public DateTime? dateCdeModified;
        public OtherDateStatus otherCdeStatus;
        public string errorString;
    }
}
