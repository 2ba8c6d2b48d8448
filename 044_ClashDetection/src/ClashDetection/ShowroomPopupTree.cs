/*
 * Builds and manages the tree of clash test types shown in the showroom popup: categories that
 * group types, plus some types at root level. Prepare builds the presenters on the first call and
 * on later calls only re-localizes their names. Clicking a category selects its first child and
 * expands it, and clicking a type selects it. The popup reads the choice back through
 * GetSelectedType and presets it through SetSelectedType.
 */
using System.Collections.Generic;
using aux;
using ClashDetection.TestPanel;
using Evvirel.Clashes;
using ui6.treeView;
using UnityEngine.UI;

namespace ClashDetection
{
    public sealed class ShowroomPopupTree : TreeView<ShowroomPopupTree.Presenter, ElementView>
    {
        public abstract class Presenter : PresenterBase
        {
            public abstract void RefreshName();

            protected Presenter(string name) : base(name)
            {
            }
        }

        private sealed class CategoryPresenter : Presenter
        {
            /// <summary>
            /// Kept so RefreshName can look up the localized text again on each Prepare.
            /// </summary>
            private readonly string localizationKey;

            public CategoryPresenter(string categoryName) : base(categoryName)
            {
                localizationKey = categoryName;
                RefreshName();
            }

            public override void RefreshName()
            {
                SetName(localizationKey.LocalizeString());
            }
        }

        private sealed class TypePresenter : Presenter
        {
            public readonly TestTypeEnum Type;

            /// <summary>
            /// Starts with no name; RefreshName fills it from the type's caption right after.
            /// </summary>
            public TypePresenter(TestTypeEnum type) : base(null)
            {
                Type = type;
                RefreshName();
            }

            public override void RefreshName()
            {
                SetName(ClashDetectionDataHelper.GetCaption(Type, true));
            }
        }

        public void Prepare()
        {
            // A tree already built is only re-localized, so repeated opens keep the same
            // presenters.
            if (ListUtil.IsNullOrEmpty(presenters) == false)
            {
                foreach (Presenter presenter in presenters)
                {
                    presenter.RefreshName();
                }

                return;
            }

            CategoryPresenter clashingCategory = CreateCategory("CD.ClashingType.ClashingCategory");
            clashingCategory.AddChild(CreateType(TestTypeEnum.Hard), true);
            clashingCategory.AddChild(CreateType(TestTypeEnum.FindDublicates), true);

            CategoryPresenter clearanceCategory = CreateCategory("CD.ClashingType.ClearanceCategory");
            clearanceCategory.AddChild(CreateType(TestTypeEnum.Clearance), true);
            clearanceCategory.AddChild(CreateType(TestTypeEnum.DirectAbove), true);
            clearanceCategory.AddChild(CreateType(TestTypeEnum.DirectBelow), true);

            CategoryPresenter requiredCategory = CreateCategory("CD.ClashingType.RequiredCategory");
            requiredCategory.AddChild(CreateType(TestTypeEnum.RequiredObjectProximity), true);
            requiredCategory.AddChild(CreateType(TestTypeEnum.RequiredObjectProximityAbove), true);
            requiredCategory.AddChild(CreateType(TestTypeEnum.RequiredObjectProximityBelow), true);
            requiredCategory.AddChild(CreateType(TestTypeEnum.RequiredObjectProximityInside), true);

            // Root order: clashing category, clearance category, Inside and TT_Tolerance as
            // standalone entries, then the required category.
            var rootPresenters = new List<Presenter>
            {
                clashingCategory,
                clearanceCategory,
                CreateType(TestTypeEnum.Inside),
                CreateType(TestTypeEnum.TT_Tolerance),
                requiredCategory,
            };

            Refresh(rootPresenters);
        }

        private CategoryPresenter CreateCategory(string categoryName)
        {
            var presenter = new CategoryPresenter(categoryName);
            presenter.OnClicked += () =>
            {
                // Clicking an expanded category collapses it; clicking a collapsed one with
                // children selects its first child, then expands it, so a category click selects a
                // type rather than the category.
                if (presenter.IsExpanded)
                {
                    SetIsPresenterExpanded(presenter, false);
                }
                else if (ListUtil.IsNullOrEmpty(presenter.Children) == false)
                {
                    SelectItem(presenter.Children[0], TreeViewActionSource.User);
                    SetIsPresenterExpanded(presenter, true);
                }
            };
            presenter.OnExpandedStateChanged += () =>
            {
                if (presenter.IsExpanded)
                {
                    var children = presenter.Children;
                    // Focuses the last child so the end of the expanded group is scrolled to; with
                    // three children that is children[2].
                    int scrollTo = children.Count - 1;
                    FocusOnPresenter(children[scrollTo], false);
                }
            };
            return presenter;
        }

        private TypePresenter CreateType(TestTypeEnum type)
        {
            var presenter = new TypePresenter(type);
            presenter.OnClicked += () => { SelectItem(presenter, TreeViewActionSource.User); };
            return presenter;
        }

        public TestTypeEnum GetSelectedType()
        {
            // Returns the enum default when nothing or a category is selected.
            if (selectedItem is TypePresenter typePresenter)
            {
                return typePresenter.Type;
            }

            return default;
        }

        public void SetSelectedType(TestTypeEnum type)
        {
            // The tree has nodes only for normal types, so a split type is converted before
            // matching.
            type = ClashTestHelper.ConvertSplitTypeToNormal(type);

            // The first matching presenter is expanded to and selected with the Auto source; with
            // no match the selection is left unchanged.
            foreach (Presenter presenter in presenters)
            {
                if (presenter is TypePresenter typePresenter)
                {
                    if (typePresenter.Type == type)
                    {
                        ExpandToItem(presenter);
                        SelectItem(presenter, TreeViewActionSource.Auto);
                        return;
                    }
                }
            }
        }
    }
}
