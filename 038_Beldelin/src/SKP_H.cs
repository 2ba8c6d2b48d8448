namespace Beldelin
{
    /// <summary>
    /// Written from its callers (EvvirelIdGenerator): the header of a SketchUp entity the host streams
    /// in: its entity id, its name and the kind of hierarchy node it makes.
    /// </summary>
    public class SKP_H
    {
        public int entityID;
        public string name;
        public ralveto.db.HierarchyNodeType type;
    }
}
