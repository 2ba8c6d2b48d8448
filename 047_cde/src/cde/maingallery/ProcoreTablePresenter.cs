/*
 * Procore version of the gallery table. Rows are sorted with ProcoreItemComparer, and each model
 * gets a ProcoreRowPresenter built from the name and property prefabs supplied at construction.
 */
using System.Collections.Generic;

namespace cde.maingallery
{
    public class ProcoreTablePresenter : MainGalleryTablePresenter<IProcoreItemModel, ProcoreRowPresenter>
    {
        public ProcoreTablePresenter(IMainGalleryTablePrefabs prefabs)
            : base(ProcoreItemComparer.Instance)
        {
            // Set after the base constructor, which stores the comparer and sets up hotkeys; rows
            // are built only later, in CreatePresentersFor.
            this.prefabs = prefabs;
        }

        protected override List<ProcoreRowPresenter> CreatePresentersFor(List<IProcoreItemModel> items)
        {
            List<ProcoreRowPresenter> newPresenters = new List<ProcoreRowPresenter>();
            foreach (var item in items)
            {
                newPresenters.Add(new ProcoreRowPresenter(item, prefabs.Name, prefabs.Prop));
            }
            return newPresenters;
        }

        private IMainGalleryTablePrefabs prefabs;
    }
}
