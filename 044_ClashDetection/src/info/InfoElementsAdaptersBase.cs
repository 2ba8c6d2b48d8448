/*
 * Base adapters that link an info field model to view and editor controllers taken from an
 * InfoElements6. A caller first stores the field, and the edit field where there is one, then
 * calls Refresh, which looks up the matching controllers and attaches them.
 */
using ui6;
using UnityEngine;

namespace info
{
    public static partial class InfoElementsAdapters
    {
        public abstract class Adapter<TData> : IAdapter, IRefreshableBy<InfoElements6>
        {
            /// <summary>
            /// Only SetInfoField assigns this, and Refresh dereferences it, so SetInfoField must
            /// run before the first Refresh or a NullReferenceException follows.
            /// </summary>
            ICommonInfoField<TData> field;
            
            protected abstract IFieldViewController<TData> GetController(InfoElements6 ge);
            
            public void SetInfoField(ICommonInfoField<TData> field) => this.field = field;

            /// <summary>
            /// The controller is looked up again on each call, so a Refresh with a different
            /// InfoElements6 attaches that object's controller.
            /// </summary>
            public virtual void Refresh(InfoElements6 ge)
            {
                field.AttachView(GetController(ge));
            }
        }

        public abstract class AdapterWithEditor<TData, TEditData> : Adapter<TData>
        {
            IEditInfoField<TEditData> editField;
            protected abstract IFieldEditorController<TEditData> GetEditor(InfoElements6 ge);
            
            public void SetEditField(IEditInfoField<TEditData> editField) => this.editField = editField;

            /// <summary>
            /// The view is attached before the editor check, so a missing edit field still leaves
            /// the view attached. GetEditor is not called in that case, and the log names the
            /// concrete adapter, for example TitleAdapter.
            /// </summary>
            public override void Refresh(InfoElements6 ge)
            {
                base.Refresh(ge);

                if (editField != null)
                {
                    editField.AttachEditor(GetEditor(ge));
                }
                else
                {
                    Debug.LogError($"{GetType().Name} can't attach editor due there's no editField");
                }
            }
        }
    }
}
