using aux;

namespace documents.v2.infoPanel
{
    /// <summary>
    /// True only when the user has rights and removal is allowed; it is recalculated when
    /// SetCanRemove is called or the rights change.
    /// </summary>
    public class CanRemoveTags : EventedProperty<bool>
    {
        private readonly IGetEventedProperty<bool> hasRights;
        private bool canRemove;
        

        public CanRemoveTags(IGetEventedProperty<bool> hasRights, bool canRemove)
        {
            this.hasRights = hasRights;
            this.canRemove = canRemove;
            hasRights.OnChanged += _ => Refresh();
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
