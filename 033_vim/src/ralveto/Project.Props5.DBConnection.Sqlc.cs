using ralveto.db;

namespace ralveto
{
  public partial class Project
  {
    public partial class Props5
    {
      public partial class DBConnection
      {
      }
    }
  }
}
