/*
 * Drives a searchable dropdown of folder entries. Refresh replaces the Presenter models, which the
 * list builder reads by reference and draws lazily, each Presenter owning a pooled DropdownElement
 * view between Create and Release. Setting Expanded shows or hides the list: opening scrolls to
 * the top, positions the body and raises OnInteracted, while closing clears the search field.
 * Clicking an entry runs its handler and collapses the dropdown. The filter hides non-matching
 * names, and while a search is active, labels show names without their path prefix.
 */
using aux;
using ui6;
using System;
using System.Collections.Generic;
using UnityEngine;
using ui5;
using UnityEngine.UI;
using AppProfiler;
using input2;

namespace SSet
{
	public class SearchSetsFolderDropdown : DropdownWithCanvas, IInteractableConsumer
	{
		/// <summary>
		/// Path is the prefix shown before Name in the label when no search is active.
		/// </summary>
		public struct Data
		{
			public string Name;
			public string Path;
			public Sprite Icon;
			public Action ClickHandler;

			public Data(string name, string path, Sprite icon, Action clickHandler)
			{
				Name = name;
				Path = path;
				Icon = icon;
				ClickHandler = clickHandler;
			}
		}

		[SerializeField] private SimpleFilterViewImpl5 searchField;

		[SerializeField] private DropdownElement itemPrefab;
		[SerializeField] private CustomHeightListBuilder5 listBuilder;
		[SerializeField] private LayoutElement bodyLayoutElement;
		[SerializeField] private RectTransform relativeOpenArea;
		/// <summary>
		/// Caps the body height, so rows past this height scroll instead of growing the dropdown.
		/// </summary>
		private const float maxBodyHeight = 168;

		private List<Presenter> presenters;
		private Filter<String> filter;
		private IList<TriggerData> triggers;

		public event Action OnInteracted;
		public bool IsActive => Expanded;

		public override bool Expanded
		{
			get => base.Expanded;
			set
			{
				base.Expanded = value;
				// Reads the base value after the assignment, so the list builder follows whatever
				// base.Expanded accepted.
				listBuilder.IsActive = Expanded;

				if (value)
				{
					OpenHandler();
					OnInteracted?.Invoke();
				}
				else
				{
					CloseHandler();
				}
			}
		}

		protected override void Awake()
		{
			base.Awake();
			presenters = new List<Presenter>();
			// The holder wraps this same list instance, so later Clear/Add calls on it are seen by
			// the builder after SetDirty.
			listBuilder.LinkList(new ElementsHolderCustom<Presenter>(presenters));

			filter = new FilterImpl<String>();
			filter.ConnectRequest(new StringFilterRequest5(searchField));
			filter.OnFilterChanged += FilterChangedHandler;

			triggers = new List<TriggerData>()
			{
				new TriggerData("Collapse Escape", EscapeHandler, KeyCode.Escape),
			};
		}

		public void Refresh(List<Data> data)
		{
			// Clear returns every spawned view to the pool before the presenters are dropped.
			Clear();
			foreach (var package in data)
			{
				CreatePresenter(package);
			}

			listBuilder.SetDirty();
			RefreshSize();
		}

		public void Clear()
		{
			presenters.ForEach(p => p.Release());
			presenters.Clear();
		}

		private void CreatePresenter(in Data d)
		{
			var presenter = new Presenter(d.Name, d.Path, d.Icon, itemPrefab);
			// New entries match the current filter state: path shown only while no search is
			// active.
			presenter.SetIsPathVisible(false == filter.IsActive);

			var clickEvent = d.ClickHandler;
			// Clicking runs the entry's handler first, then collapses the dropdown.
			presenter.OnClicked += () =>
			{
				clickEvent?.Invoke();
				Expanded = false;
			};
			presenters.Add(presenter);
		}

		private void RefreshSize()
		{
			// For example, three rows take 3 × UIElementHeight, capped at maxBodyHeight; an empty
			// list gives height 0.
			float height = presenters.Count * HelperV5.UIElementHeight;
			height = Mathf.Min(height, maxBodyHeight);
			bodyLayoutElement.minHeight = height;
			bodyLayoutElement.preferredHeight = height;
		}

		private void OpenHandler()
		{
			listBuilder.ScrollToTop();

			// relativeOpenArea is optional; without it the dropdown keeps its own position.
			if (relativeOpenArea != null)
			{
				DropdownOpener.UpdatePositionByRectButtonPreferBottom(transform as RectTransform, relativeOpenArea);
			}
		}

		private void CloseHandler()
		{
			searchField.Clear();
		}

		/// <summary>
		/// Matching uses the name only; filtered-out presenters stay in the list, flagged by
		/// isFiltered.
		/// </summary>
		void FilterChangedHandler()
		{
			if (filter.IsActive)
			{
				foreach (var p in presenters)
				{
					p.SetIsPathVisible(false);
					p.isFiltered = (false == filter.PassFilter(p.Name));
				}
			}
			else
			{
				foreach (var p in presenters)
				{
					p.SetIsPathVisible(true);
					p.isFiltered = false;
				}
			}

			listBuilder.SetDirty();
		}

		/// <summary>
		/// Editor context-menu helper that fills three sample rows and opens the dropdown.
		/// </summary>
		[ContextMenu("Open test view short")]
		private void TestView()
		{
			Refresh(new List<Data>()
			{
				new Data("test", " . ", null, () => {}),
				new Data("test2", " .  . ", null, () => {}),
				new Data("test3", " . ", null, () => {}),
			});
			Expanded = true;
		}

		public void Consume(IReusableData inputData)
		{
			Strategy.Consume(inputData, triggers);
			inputData.ConsumeAllData();
		}

		public void Fill(Input2Log log)
		{
			log.Add("Search Sets Folder Dropdown");
		}

		void EscapeHandler()
		{
			// Escape only collapses an open dropdown.
			if(Expanded)
				Expanded = false;
		}

		/// Element model for Dropdown list.
		private class Presenter : IDrawableCustomHeight, IFilterable
		{
			private Sprite icon;
			private string name;
			private string path;
			/// <summary>
			/// Starts false, so a first SetIsPathVisible(false) is skipped; this is harmless
			/// because no view exists yet.
			/// </summary>
			private bool isPathVisible;

			private DropdownElement prefab;
			/// <summary>
			/// Null until Create spawns it from the pool; set back to null by Release.
			/// </summary>
			private DropdownElement view;

			public bool isFiltered { get; set; }
			public bool IsViewExist => view != null;
			public string Name => name;
			public float height => HelperV5.UIElementHeight;

			public event Action OnClicked;

			public Presenter(string name, string path, Sprite icon, DropdownElement prefab)
			{
				this.name = name;
				this.path = path;
				this.prefab = prefab;
				this.icon = icon;
			}

			public void SetIsPathVisible(bool value)
			{
				// Skips redundant view refreshes when the value does not change.
				if (isPathVisible == value)
				{
					return;
				}

				isPathVisible = value;
				RefreshView();
			}

			/// <summary>
			/// Repeated calls are ignored while a view exists, so the click handler is subscribed
			/// once per spawned view.
			/// </summary>
			public void Create(Transform parent)
			{
				if (false == IsViewExist)
				{
					view = ElementsPool.Spawn(prefab, parent);
					RefreshView();
					SubscribeForEvents();
				}
			}

			public void SetPosition(float x, float y)
			{
				if (IsViewExist)
				{
					view.SetPosition(x, -y);
				}
			}

			public void Release()
			{
				if (IsViewExist)
				{
					// Unsubscribes before returning the view to the pool, so a reused view no
					// longer calls this presenter.
					UnsubscribeFromEvents();
					ElementsPool.Release(view);
					view = null;
				}
			}

			private void RefreshView()
			{
				if (IsViewExist)
				{
					view.SetIcon(icon);
					// For example, path " . /" and name "B" give " . /B"; the root entry has an
					// empty path and shows its name alone.
					view.SetLabel(isPathVisible ? $"{path}{name}" : name);
					view.SetKeyTip(string.Empty);
				}
			}

			private void SubscribeForEvents()
			{
				if (IsViewExist)
				{
                    view.OnClick += ClickHandler;
				}
			}

			void UnsubscribeFromEvents()
			{
				if (IsViewExist)
				{
                    view.OnClick -= ClickHandler;
				}
			}

			private void ClickHandler()
			{
				OnClicked?.Invoke();
			}
		}
	}
}
