// Written from their callers: what a stamp list shows and what creating an issue from a stamp needs.
using vim;
// Every stamp a list shows can also create an issue (StampType, StampCopy): the list takes its id,
// abbreviation and description from the creation data.
public interface IStampDataForList : IStampDataForCreation
{
    StampType TryGetStamp();
    int order { get; set; }
}

public interface IStampDataForCreation
{
    string id { get; }
    ColorTypeEnum colorEnum { get; }
    string ABR { get; }
    string desc { get; }
    StampMarkupsSaveData markups { get; }
    NN<IssueTemplateData> CreateIssueTemplate(float? lastSize = null);
}
