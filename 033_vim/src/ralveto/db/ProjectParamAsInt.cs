/*
 * A row mapped to table ProjectParam, holding one int value per ProjectParamType key.
 */
using SQLite;

namespace ralveto.db
{
    [Table("ProjectParam")]
    public class ProjectParamAsInt
    {
        [PrimaryKey]
        public ProjectParamType id { get; set; }
        public int value { get; set; }
    }
}
