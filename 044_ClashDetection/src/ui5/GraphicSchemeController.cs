/*
 * Tints the required Graphic with the normal background color of the scheme picked by colorScheme.
 * The tint is applied in Start and again on each inspector change through OnValidate. A scheme
 * missing from colorSchemes leaves the color unchanged.
 */
using ui;
using UnityEngine;
using UnityEngine.UI;

namespace ui5
{
	[RequireComponent(typeof(Graphic))]
	public sealed class GraphicSchemeController : SchemeControllerBase
	{
		private Graphic holder;

		private void Initialize()
		{
			// The lookup is lazy, so Awake and OnValidate can share it and the Graphic is fetched
			// only once.
			if (this.holder == null)
				this.holder = this.GetComponent<Graphic>();
		}

		private void Awake()
		{
			this.Initialize();
		}

		private void Start()
		{
			this.UpdateScheme();
		}

		private void OnValidate()
		{
			this.Initialize();
			this.UpdateScheme();
		}


		private void UpdateScheme()
		{
			if (this.holder == null) return;
			if (colorSchemes.TryGetValue(this.colorScheme, out var color))
				this.holder.color = color.background.normalColor;
		}
	}
}
