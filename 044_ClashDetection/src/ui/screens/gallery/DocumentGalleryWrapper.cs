/*
 * Adapts an IDocument to IGalleryData. The title is the last path element, so the path must be
 * non-empty.
 */
namespace ui.screens.gallery
{
	using System;
	using UnityEngine;
	using static ralveto.Project;

	public class DocumentGalleryWrapper : IGalleryData
	{
		public IDocument document { get; private set; }

		public string Id => document.UUID;

		public string Title => document.path[document.path.Count - 1];

		public DateTime DateCreated => document.created;

		public DocumentGalleryWrapper(IDocument document)
		{
			this.document = document;
		}
	}
}
