/*
 * Shows an "X of Y" caption when the connection has a position and hides the container otherwise.
 * For example, index 0 with count 5 passes 1 and "5" to the format string.
 */
using System;
using aux;
using UnityEngine;
using UnityEngine.UI;

public partial class BottomToolbar_ui7
{
    [Serializable]
    private class ContainerXofY
    {
        public RectTransform Container;
        public Text Caption;

        public void RefreshView(BottomToolbar.IConnection connection)
        {
            Container.gameObject.SetActive(connection.xofy.HasValue);

            if (connection.xofy.HasValue)
            {
                var data = connection.xofy.Value;
                Caption.text = UserText.NumberOf.FormatString(data.index + 1, data.count.ToString());
            }
        }
    }
}
