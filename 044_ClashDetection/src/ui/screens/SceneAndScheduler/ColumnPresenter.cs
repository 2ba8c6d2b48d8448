/*
 * Ties one ColumnType to its header view and to a function that extracts that column's value from
 * a HeadData. The presenter hooks the supplied width handler onto the view's OnChangeWidth at
 * construction and passes width, position and caption through to the view.
 */
using System;
using UnityEngine;

namespace ui.screens.SceneAndScheduler
{

    public class ColumnPresenter
    {
        public ColumnType Type;
        public ColumnHeader View;
        public bool TextOnLeftSide;

        Func<HeadData, Data> dataGetter;

        public float Width => View.width;

        public ColumnPresenter(ColumnType type, ColumnHeader view, Func<HeadData, Data> dataGetter, Action widthChangeHandler)
        {
            Type = type;
            View = view;
            this.dataGetter = dataGetter;

            View.OnChangeWidth += widthChangeHandler;
        }

        public Data GetHeadColumnData(HeadData head)
        {
            return dataGetter.Invoke(head);
        }

        public void SetWidth(float w)
        {
            View.SetWidth(w);
        }

        public void SetPositionX(float posX)
        {
            View.SetPosition(posX);
        }

        public void RefreshName()
        {
            View.SetName(CopyColumnHelper.GetColumnName(Type));
        }

        /// <summary>
        /// A cell value as text, with an optional timestamp for columns such as export and sync
        /// times.
        /// </summary>
        public class Data
        {
            public string Value;
            public DateTime? DateTime;

            public Data(string value, DateTime? dt = null)
            {
                this.Value = value;
                this.DateTime = dt;
            }
        }
    }

}
