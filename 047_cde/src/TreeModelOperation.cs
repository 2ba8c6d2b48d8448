/*
 * Represents a long operation on SceneBuilder's tree model. Its progress and cancellation are read
 * from, and sent to, that shared model.
 */
using static SceneBuilder;

public class TreeModelOperation : IOperation
{
    public string description { get; private set; }

    private ITreeModel model => SceneBuilder.Instance?.TreeModel;

    private TreeModelCancelToken token;

    public TreeModelOperation(string description, TreeModelCancelToken token = null)
    {
        this.token = token;
        this.description = description;
    }

    /// <summary>
    /// Reports whether the shared tree model is busy with any work, not only this operation's.
    /// </summary>
    public bool InProgress => TreeModelIsBusy;

    bool TreeModelIsBusy => SceneBuilder.Instance != null && SceneBuilder.Instance.TreeModel.IsBusy;

    public void Cancel() 
    {
        if (TreeModelIsBusy)
        {
            // Passes the token given at construction, which may be null.
            model?.RequestCancel(token);
        }
    }
}
