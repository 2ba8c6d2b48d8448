/*
 * Shows its indicator only for a single selected node whose sheet has local changes. Null, empty
 * or multi-node selections and nodes without a sheet hide it. It adds nothing to clipboard text.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace documents.v2.infoPanel;

public class HasLocalChangesFieldPresenter : IInfoField
{
  private GameObject view;

  public HasLocalChangesFieldPresenter(GameObject view) => this.view = view;

  public void Refresh(IReadOnlyList<DocumentNode> nodes)
  {
    if (nodes == null || nodes.Count != 1)
    {
      SetIsActive(false);

      return;
    }

    Refresh(nodes[0]);
  }

  public void Refresh(DocumentNode node)
  {
    if (node.Sheet == null)
    {
      SetIsActive(false);

      return;
    }

    SetIsActive(SheetsHelper.HasLocalChanges(node.Sheet));
  }

  private void SetIsActive(bool value)
  {
    view.SetActive(value);
  }

  void IInfoField.BuildCopyToClipboardString(StringBuilder sb)
  {
  }
}
