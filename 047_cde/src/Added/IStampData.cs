// Written from their callers: what a stamp list shows and what creating an issue from a stamp needs.
using vim;
public interface IStampDataForList
{
    StampType TryGetStamp();
    string ABR { get; }
    string desc { get; }
    int order { get; set; }
}

public interface IStampDataForCreation
{
    string id { get; }
    ColorTypeEnum colorEnum { get; }
    string ABR { get; }
    string desc { get; }
    StampMarkupsSaveData markups { get; }
    NN<IssueTemplateData> CreateIssueTemplate(float? lastSize);
}
