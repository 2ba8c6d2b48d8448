/*
 * Info panel field refreshed from several nodes or one sheet, appending its text for clipboard
 * copy.
 */
using System.Collections.Generic;
using System.Text;

namespace documents.v2.infoPanel
{
    public interface IInfoField
    {
        void Refresh(IReadOnlyList<DocumentNode> nodes);
        void Refresh(DocumentNode sheet);
        void BuildCopyToClipboardString(StringBuilder sb);
    }
}
