/*
 * Plain data carriers for the issue features, plus TasksCounter, which turns a running task count
 * into start and finish events. TasksCounter raises taskStarted only when the count moves from 0
 * to 1, and taskFinished whenever a decrement leaves it at zero or below. IssueClick, ChatData and
 * PasteFinishTextureData bundle values that callers pass between each other.
 * PasteFinishTextureData joins a pasted texture with the edited screenshot from a markup editor's
 * ReturnData.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using vim;

namespace issue
{
  public struct VimCdeLinkData
  {
    public readonly string name;
    public readonly CdeFileLink linkData;
    public readonly string url;
    public VimCdeLinkData(string name, CdeFileLink linkData, string url)
    {
      this.name = name;
      this.linkData = linkData;
      this.url = url;
    }
  }

  /// <summary>
  /// Counts outstanding tasks and raises events only at the edges of the busy period, not on every
  /// change.
  /// </summary>
  public class TasksCounter
  {
    public event Action taskStarted;
    public event Action taskFinished;

    private int tasks;

    public void IncreaseTasks()
    {
      tasks++;
      // Three increments in a row raise taskStarted once, on the first.
      if (tasks == 1) taskStarted?.Invoke();

    }

    public void DecreaseTasks()
    {
      tasks--;
      // The count is not clamped, so an extra decrement leaves it at -1 and raises taskFinished
      // again; a following increment then reaches 0, not 1, and raises no taskStarted.
      if (tasks <= 0) taskFinished?.Invoke();
    }
  }
}

namespace issue
{
  public class IssueClick
  {
    [NotNull] public MarkerComponent issue { get; }
    public bool InClashMode { get; }
    public ClashPair? clashId { get; }
    public bool inScene { get; }

    /// <summary>
    /// This overload leaves clashId null and InClashMode false.
    /// </summary>
    public IssueClick([NotNull] MarkerComponent issue, bool inScene)
    {
      this.issue = issue;
      InClashMode = false;
      this.inScene = inScene;
    }

    /// <summary>
    /// Clash mode is derived from whether a clash id is given, then passed on to the four-argument
    /// constructor.
    /// </summary>
    public IssueClick([NotNull] MarkerComponent issue, bool inScene, ClashPair? clashId) : this(issue, inScene,
      clashId.HasValue, clashId)
    {
    }

    public IssueClick([NotNull] MarkerComponent issue, bool inScene = false, bool isClashGroupMode = false, ClashPair? newClashId = null)
    {
      this.issue = issue;
      this.clashId = newClashId;
      // Either flag turns clash mode on, so a group-mode click with no id gives InClashMode true
      // and clashId null.
      InClashMode = isClashGroupMode || newClashId.HasValue;
      this.inScene = inScene;
    }
  }
}

namespace issue
{
  public struct ChatData
  {
    public List<Attach> attaches;
    public string text;
    public int editedTextureIndex;
    public bool IsEditingCanceled;
    public Action<bool> EditCallback;
    public bool DeleteAttachOnCancel;

    public ChatData(List<Attach> attaches, string text, Action<bool> callback = null)
    {
      this.attaches = attaches;
      this.text = text;
      this.editedTextureIndex = 0;
      this.EditCallback = callback;
      this.IsEditingCanceled = false;
      this.DeleteAttachOnCancel = false;
    }
  }

  public class PasteFinishTextureData
  {
    public MarkerComponent issue;
    public aux.ITextureObject originalPastedTexture;
    public aux.ITextureObject editedPastedTexture;
    public ChatData inputData;

    public PasteFinishTextureData()
    {
    }

    /// <summary>
    /// The original texture comes from the paste data and the edited one from the markup editor's
    /// screenshot.
    /// </summary>
    public PasteFinishTextureData(ChatPastedTextureData pasteData, ChatData inputData,
      markup.create.ReturnData returnData)
    {
      this.issue = pasteData.marker;
      this.originalPastedTexture = pasteData.texture;
      this.editedPastedTexture = returnData.screenShotTexture;
      this.inputData = inputData;
    }
  }
}
