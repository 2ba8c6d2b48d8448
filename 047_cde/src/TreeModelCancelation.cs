/*
 * Cancels a tree model request by passing this instance's own token back to the tree model.
 */
using static SceneBuilder;

public class TreeModelCancelation : loader.ICancelable
{
    public TreeModelCancelToken Token { get; }

    public TreeModelCancelation()
    {
        this.Token = new TreeModelCancelToken();
    }

    public void Cancel()
    {
        SceneBuilder.Instance.TreeModel.RequestCancel(this.Token);
    }
}
