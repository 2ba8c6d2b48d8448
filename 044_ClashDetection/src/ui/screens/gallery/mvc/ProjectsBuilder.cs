/*
 * Keeps the gallery in step with the ProjectManager's project list. Connect subscribes the add,
 * remove and change handlers to the manager's events, and Disconnect removes them. BuildInternal
 * starts the asynchronous list request and stores it in BuildWorker. Each handler takes a batch of
 * projects and applies it one project at a time through the Controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using static amazon.lib.RevisionControl;

namespace ui.screens.gallery.mvc
{
	using licenses;

	public sealed class ProjectsBuilder : GalleryElemetsBuilder
	{

		public override string NoElementsMessage { get { return aux.UserText.YouDontHaveAnyProjects; } }

		// interface
		public override void Connect()
		{
			base.Connect();
			Singleton<ProjectManager>.Instance.AddedProjects += Add;
			Singleton<ProjectManager>.Instance.RemovedProjects += Remove;
			Singleton<ProjectManager>.Instance.ChangedProjects += Change;
		}

		public override void Disconnect()
		{
			base.Disconnect();
			Singleton<ProjectManager>.Instance.AddedProjects -= Add;
			Singleton<ProjectManager>.Instance.RemovedProjects -= Remove;
			Singleton<ProjectManager>.Instance.ChangedProjects -= Change;
		}


		// internals
		protected override void BuildInternal()
		{
			Debug.Log("------------------------------" + "\n request to build projects....");
			BuildWorker = ProjectManager.Instance.RequestProjectListAsync();
		}

		bool Add(ProjectItem project)
		{
			if (project == null) return false;

			string id = project.Id;
			// Empty ids and ids already in the gallery are rejected, so a repeated added event
			// cannot create a duplicate element.
			if (string.IsNullOrEmpty(id) || Controller.Find(id) != null) return false;
			var m = new ProjectElementModel(project, Controller, elementViewPrefab);
			if (m == null) return false;
			return Controller.AddItem2Gallery(m);
		}

		/// <summary>
		/// Add2 drops Add's bool result so it fits the Action&lt;ProjectItem&gt; that List.ForEach
		/// expects.
		/// </summary>
		void Add2(ProjectItem project) { Add(project); }
		void Add(List<ProjectItem> projects)
		{
			projects.ForEach(Add2); 
		}

		void Remove(List<ProjectItem> projects)
		{
			foreach (var p in projects)
			{
				var m = Controller.Find(p.Id);
				// A project with no element is logged and skipped, so the rest of the batch is
				// still removed.
				if (m == null) { Debug.LogWarning("Can't find and remove project from gallery: " + p.Id + ", Title: " + p.Title); continue; }
				Controller.RemoveElement(m);
			}
		}

		bool Change(ProjectItem project)
		{
			var element = Controller.Find(project.Id) as ProjectElementModel;
			if (element == null)
			{
				// No element exists under the project id; only a cloud project with a cache gets a
				// second lookup under its reference file path.
				if (!project.IsCloud || !project.HasCache)
				{
					return false;
				}
				var path = project.Reference.FilePath;
				element = Controller.Find(path) as ProjectElementModel;
				if (element == null) { return false; }
				// The element found under the path is removed, and the project is added again
				// through Add2, which checks the gallery by project.Id.
				Controller.RemoveElement(element);
				Add2(project);
			}
			else
			{
				// An existing element keeps its place and only receives the new ProjectItem.
				element.Project = project;
			}
			return true;
		}

		void Change2(ProjectItem project) { Change(project); }
		void Change(List<ProjectItem> projects)
		{
			projects.ForEach(Change2);
		}

		IList<T> Where<T>(ICollection<T> collection, Func<T, bool> predicate)
		{
			// A null or empty collection yields null rather than an empty list, and a null
			// predicate returns a copy of every element.
			if (collection == null || collection.Count == 0) return null;

			if (predicate == null) return collection.ToList();

			List<T> result = new List<T>(collection.Count);
			foreach (var e in collection)
			{
				if (predicate(e))
				{
					result.Add(e);
				}
			}
			return result;
		}

	}
}
