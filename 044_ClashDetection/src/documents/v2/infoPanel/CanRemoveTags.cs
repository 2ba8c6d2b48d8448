using aux;

namespace documents.v2.infoPanel
{
    /// <summary>
    /// True only when the user has rights and removal is allowed; it is recalculated when
    /// SetCanRemove is called.
    /// </summary>
    public class CanRemoveTags : EventedProperty<bool>
    {
        private readonly IGetEventedProperty<bool> hasRights;
        private bool canRemove;
        

        public CanRemoveTags(IGetEventedProperty<bool> hasRights, bool canRemove)
        {
            this.hasRights = hasRights;
            this.canRemove = canRemove;
            Refresh();
        }
        
        public void SetCanRemove(bool value)
        {
            canRemove = value;
            Refresh();
        }

        private void Refresh()
        {
            Value = hasRights.Value && canRemove;
        }
    }
}
