/*
 * Binds one view to one data field. SetField unsubscribes from any previous field, gives the view
 * the new field's name, pushes the current data and then subscribes to the field's change event.
 * Passing null, as Clear does, disconnects the field, clears the view and hides it.
 */
using info;
using UnityEngine;

namespace info
{
    public sealed class ViewFieldController<TData> : IFieldViewController<TData>
    {
        private readonly IInfoFieldView<TData> view;
        private ICommonInfoField<TData> dataProvider;

        public ViewFieldController(IInfoFieldView<TData> view)
        {
            this.view = view;
        }

        public void SetField(ICommonInfoField<TData> field)
        {
            if (dataProvider != null)
            {
                if (field != null)
                    Debug.LogError($"Attempt to replace field from {dataProvider.GetType().Name} to {field.GetType().Name}, are you sure?");

                // Unsubscribing before the swap stops the old field from refreshing the view after
                // the switch.
                dataProvider.OnDataChanged -= RefreshData;
            }

            dataProvider = field;

            if (dataProvider != null)
            {
                view.FieldName = dataProvider.GetFieldName();

                // Refreshing before subscribing shows the current data at once instead of waiting
                // for the first change.
                RefreshData();
                dataProvider.OnDataChanged += RefreshData;
            }
            else
            {
                view.FieldName = "Not Connected";
                view.Clear();
                view.SetVisible(false);
            }
        }

        public void Clear() => SetField(null);

        private void RefreshData()
        {
            if (dataProvider == null) return;

            var hasData = dataProvider.HasData;

            if (hasData)
                view.Refresh(dataProvider.GetData());

            // Without data the view keeps its last content but is hidden.
            view.SetVisible(hasData);
        }
    }
}
