/*
 * Holds a list of sheet imports; Items stays null until assigned.
 */
using System.Collections.Generic;

namespace vim {
  public sealed class SSheetsImport {
    public List<vim.SSheetImport> Items {
      get;
      set;
      }
  }

}
