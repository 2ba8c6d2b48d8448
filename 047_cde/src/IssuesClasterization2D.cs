/*
 * Groups marker positions into pixel-space clusters on a thread-pool worker and posts the results
 * back to the main thread in batches. Each start stops the previous worker through its stop flag,
 * builds one Cluster per issue at issue.pos scaled by the image size, and queues a new worker; in
 * Mode.None the unmerged clusters are sent at once. Every batch carries the caller's process id so
 * stale results can be dropped.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using UnityEngine;
using vim;

using static IssueSheetCache;
using Vector2 = UnityEngine.Vector2;

public class IssuesClasterization2D
{
	public enum Mode { None, Cluster };
	public class Cluster
	{
		public List<MarkerCreateData> issuesInfo;
		public Vector2 posPx;
		/// <summary>
		/// Remaining merge reach in pixels. It starts at the cluster radius and shrinks as the
		/// cluster absorbs others.
		/// </summary>
		public float distLeft;
		public bool consumedByAnotherCluster;

		public Cluster(MarkerCreateData issue, Vector2 pixelSize, float clusterRadiusPixels)
		{
			consumedByAnotherCluster = false;
			issuesInfo = new List<MarkerCreateData>() { issue };
			posPx = new Vector2(issue.pos.x * pixelSize.x, issue.pos.y * pixelSize.y);
			distLeft = clusterRadiusPixels;
		}
	}

	private ThreadDataObject currentThreadObject;
	private List<MarkerCreateData> lastIssues = new List<MarkerCreateData>();
	private float lastclusterPixelRadius = 35;
	private Mode mode = Mode.Cluster;

	private class ThreadDataObject
	{
		public int proccessId;
		public bool stop;
		public List<Cluster> clusters;
		public Vector2 imgSizePixels;
		public float clusterRadiusPixels;
		public bool useDelay;
	}

	public event Action<int, List<Cluster>, Vector2> OnClustersFound;
	const int fireResultsEveryMilliseconds = 450;


	public void SetClusterisationMode(Mode mode)
	{
		this.mode = mode;
	}

	public void Run(int proccessId, List<MarkerCreateData> issues, float clusterPixelRadius, Vector2 imgSize, bool delayResults)
	{
		lastIssues = issues;
		lastclusterPixelRadius = clusterPixelRadius;
		StartProccess(proccessId, lastIssues, imgSize, lastclusterPixelRadius, delayResults);
	}

	public void HandleZoomChanged(int proccessId, float clusterisationRadius, Vector2 imgSize)
	{
		lastclusterPixelRadius = clusterisationRadius;
		// A zoom change reruns over the previous issue list and always delays its results.
		StartProccess(proccessId, lastIssues, imgSize, lastclusterPixelRadius, true);
	}

	public void StopAndClear()
	{
		StopCurrentThread();
		lastIssues.Clear();
	}

	void StartProccess(int proccessId, List<MarkerCreateData> issues, Vector2 imgSizePixels, float clusterRadiusPixels, bool delayResults)
	{
		StopCurrentThread();

		var clusters = new List<Cluster>(issues.Count);
		for (int i = 0; i < issues.Count; ++i)
			clusters.Add(new Cluster(issues[i], imgSizePixels, clusterRadiusPixels));

		if (mode == Mode.Cluster)
		{
			this.currentThreadObject = new ThreadDataObject
			{
				proccessId = proccessId,
				stop = false,
				clusters = clusters,
				imgSizePixels = imgSizePixels,
				clusterRadiusPixels = clusterRadiusPixels,
				useDelay = delayResults
			};
			ThreadPool.QueueUserWorkItem(Run, currentThreadObject);
		}
		else
		{
			SendPartialResultsToMainThread(proccessId, 0, clusters.Count - 1, clusters, imgSizePixels);
		}
	}

	private void StopCurrentThread()
	{
		if (currentThreadObject != null)
		{
			// The running worker keeps its own reference to this object and reads the flag, so it
			// exits at its next check while a new object can replace the field.
			currentThreadObject.stop = true;
			currentThreadObject = null;
		}
	}

	private void Run(object stateInfo)
	{
		var data = stateInfo as ThreadDataObject;
		var imgPixSize = data.imgSizePixels;
		var clusterRadiusPixels = data.clusterRadiusPixels;
		var clusters = data.clusters;
		int indexOfLastClusterInResult = -1;
		int lastResultSentTimes = 0;
		var stopwatch = Stopwatch.StartNew();
		for (int i = 0; i < clusters.Count; ++i)
		{
			if (data.stop)
				break;

			var clusterA = clusters[i];
			if (!clusterA.consumedByAnotherCluster)
			{
				for (int j = i + 1; j < clusters.Count; ++j)
				{
					if (data.stop) break;

					var clusterB = clusters[j];
					if (clusterB.consumedByAnotherCluster) continue;

					TryMergeClusters(clusterA, clusterB, clusterRadiusPixels);
				}
			}

			if (!data.stop && !data.useDelay)
			{
				// Counts how many 450 ms steps have elapsed; 1000 ms gives step 2. A batch is sent
				// each time the step changes.
				var currentTimeOutStep = Mathf.FloorToInt(stopwatch.ElapsedMilliseconds / fireResultsEveryMilliseconds);
				if (lastResultSentTimes != currentTimeOutStep)
				{
					lastResultSentTimes = currentTimeOutStep;
					SendPartialResultsToMainThread(data.proccessId, indexOfLastClusterInResult + 1, i, clusters, imgPixSize);
					indexOfLastClusterInResult = i;
				}
			}
		}

		if (data.useDelay)
		{
			// A delayed run never sends early, so lastResultSentTimes stays 0; a run that finishes
			// in 120 ms sleeps 330 ms and then sends everything in one batch.
			var delay = (lastResultSentTimes + 1) * fireResultsEveryMilliseconds - (int)stopwatch.ElapsedMilliseconds;
			if (delay > 0)
				Thread.Sleep(delay);
		}

		if (!data.stop)
		{
			SendPartialResultsToMainThread(data.proccessId, indexOfLastClusterInResult + 1, clusters.Count - 1, clusters, imgPixSize);
		}

		stopwatch.Stop();
	}

	void SendPartialResultsToMainThread(int proccessId, int fromIndex, int toIndex, List<Cluster> clusters, Vector2 imgSizePixels)
	{
		var result = new List<Cluster>();
		for (int i = fromIndex; i <= toIndex; ++i)
		{
			var clusterA = clusters[i];
			if (clusterA.consumedByAnotherCluster)
				continue;
			result.Add(clusterA);
		}
		if (result.Count > 0)
		{
			// The result list is captured and handed to subscribers later on the main thread.
			MainThreadActions.Add(() => OnClustersFound?.Invoke(proccessId, result, imgSizePixels));
		}
	}

	/// <summary>
	/// A cheap box test comes first, then the clusters overlap when the distance is at most the sum
	/// of their reaches. If a's reach covers b, a moves onto b's position. Otherwise a moves toward
	/// b by half the overlap: with reaches 35 and 35 and a distance of 20, a moves 10 px and keeps
	/// 25. If b's reach covers a, a keeps its position and reach. In every overlapping case a
	/// absorbs b's issues.
	/// </summary>
	void TryMergeClusters(Cluster a, Cluster b, float clusterRadiusPixels)
	{
		var deltaPos = b.posPx - a.posPx;
		if (Mathf.Abs(deltaPos.x) < clusterRadiusPixels && Mathf.Abs(deltaPos.y) < clusterRadiusPixels)
		{
			var dist = deltaPos.magnitude;
			if (dist <= (a.distLeft + b.distLeft))
			{
				if (a.distLeft > (dist + b.distLeft))
				{
					a.distLeft -= dist;
					a.posPx = b.posPx;
				}
				else if (b.distLeft <= (dist + a.distLeft))
				{
					var intersectionDist = (dist + a.distLeft - b.distLeft) / 2f;
					a.distLeft -= intersectionDist;
					if (dist != 0)
					{
						var direction = deltaPos / dist;
						a.posPx += direction * intersectionDist;
					}
				}

				a.issuesInfo.AddRange(b.issuesInfo);
				b.consumedByAnotherCluster = true;
			}
		}
	}
}
