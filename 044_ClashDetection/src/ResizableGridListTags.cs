/// <summary>
/// Binds the resizable grid list to tag models and their views.
/// </summary>
public class  ResizableGridListTags : ResizableGridList<GridEditTagModel, GridEditTagView>
{
    
}
