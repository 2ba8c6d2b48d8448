/*
 * Test row view with four fields: a name field that also has a checkbox, plus description, date
 * and test text fields. The field classes are serializable plain classes, so their Text, checkbox
 * and container references can be assigned in the inspector.
 */
namespace ui6.tableView.test
{
    using System;
    using UnityEngine;
    using UnityEngine.UI;
    using ui7;

    public class TestElementView : RowView7<RowAdditionalView7>
    {
        [Serializable]
        public class MainTextField : TableViewRowFieldBase
        {
            public Text Text;
            public Checkbox7 checkbox;
            public string text {
                set => Text.text = value;
                get => Text.text;
            }

             /// <summary>
             /// Reads and writes the checkbox's checked state, so selection lives in the checkbox
             /// rather than in a field here.
             /// </summary>
             public bool isSelected
            {
                set => checkbox.SetIsChecked(value, false);
                get => checkbox.IsChecked;
            }
        }
        [Serializable]
        public class TextField : TableViewRowFieldBase
        {
            public Text Text;
            public string text {
                set => Text.text = value;
                get => Text.text;
            }
        }

        public MainTextField Name;
        public TextField Description;
        public TextField Date;
        public TextField Test;
    }
}
