/*
 * Routes incoming deep-link URLs to command handlers and also builds such links. HandleDeepLink
 * strips the protocol prefix and splits the rest into domain, project, command and parameters. It
 * then looks up the command's handler without regard to case and lets the handler's Parse return
 * either an error or a deferred ExecuteCommand delegate. Each outcome records a statistics event
 * before an error is shown or the command runs. The executed commands open the project, wait for
 * the foreground operation queue, and then act on an issue or a scene object. BuildLinkToIssue and
 * BuildLinkToEntity write the slash-separated layout that the matching Parse reads back.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using amazon.lib;
using aux;
using UnityEngine;
using UnityEngine.Pool;
using Unity.Mathematics;
using ralveto;
using static ralveto.Project;
using static ralveto.Project.Props5;
using static ralveto.Utils;
using vim;
using vim.AppOp;
using Debug = UnityEngine.Debug;
using Web = amazon.lib.Web;


public static class DeepLinksManager
{
	/// <summary>
	/// Redirect prefixes picked by RedirectLink from the settings mode; the app link is appended
	/// after "url=" without encoding.
	/// </summary>
	private const string RedirectLinkProd = "https://ws.evvirel.com/redirect-app?url=";
	private const string RedirectLinkStage = "https://ws.evvirel-stage.com/redirect-app?url=";
	/// <summary>
	/// Stripped case-insensitively from incoming URLs and prepended when links are built.
	/// </summary>
	private const string ProtocolId = "beldelin://";
	/// <summary>
	/// Compared with the first path segment case-sensitively, unlike the protocol and the command.
	/// </summary>
	private const string DomainId = "viewer";
	private static ProjectOpener ProjectOpener => ProjectOpener.Instance;

	/// <summary>
	/// Shared handler instances, used both for dispatch in Handlers and by callers to build links.
	/// </summary>
	public readonly static IssueTrackerCommand IssueTracker = new();
	public readonly static ObjectCommand Object = new();

	/// <summary>
	/// Keys come from each handler's Name, and the lookup ignores case, so "OBJ" and "obj" both
	/// reach ObjectCommand. Two handlers with the same name would make the collection initializer
	/// throw when the class initializes.
	/// </summary>
	private readonly static Dictionary<string, CommandHandler> Handlers = new(StringComparer.InvariantCultureIgnoreCase)
	{
		{ IssueTracker.Name, IssueTracker },
		{ Object.Name, Object }
	};


	/// <summary>
	/// Links delivered while the app runs arrive through deepLinkActivated;
	/// TryOpenProjectIfLinkIsPassed handles a URL already present in Application.absoluteURL.
	/// </summary>
	[RuntimeInitializeOnLoadMethod]
	private static void Initialize()
	{
		Application.deepLinkActivated += HandleDeepLink;
	}

	/// <summary>
	/// Example: "viewer/abc/issue_tracker/42/1" splits into domain viewer, project abc, command
	/// issue_tracker and parameters ["42","1"]. IssueTrackerCommand.Parse then returns a delegate
	/// that opens project abc and issue 42.
	/// </summary>
	public static void HandleDeepLink(string url)
	{
		Debug.Log("Processing deep-link " + url);

		//here I use the ProtocolId string to remove the protocol name from url coming from any platform
		if (url.StartsWith(ProtocolId, StringComparison.InvariantCultureIgnoreCase))
		{
			// URLs without the prefix pass through unchanged, so both forms parse the same way.
			url = url.Substring(ProtocolId.Length, url.Length - ProtocolId.Length);
		}
		
		DeepLinkParams linkData = ExtractLinkParameters(url);
		// Error-only params carry a null Command, so the statistics record a null target with
		// LinkType.Unknown.
		if (linkData.HasError) {
			ShowError(linkData.Error);
			SendStatisticsForOpenLink(linkData, LinkType.Unknown);
			return;
		}
			
		if (!Handlers.TryGetValue(linkData.Command, out var commandHandler))
		{
			ShowError("There's no CommandHandler for command (" + linkData.Command + ")");
			SendStatisticsForOpenLink(linkData, LinkType.Unknown);
			return;
		}
		
		Debug.Log($"Will be used {commandHandler.GetType().Name}");
		// Parse is synchronous and does no work on the project; the returned delegate is only
		// invoked below.
		var parsingResult = commandHandler.Parse(linkData);
		
		// Statistics reflect the parse outcome, not whether the project or object later opens.
		SendStatisticsForOpenLink(linkData.Command, parsingResult.linkType, parsingResult.errorCode);
		
		if (parsingResult.errorCode == LinkErrorCode.None)
		{
			// The task is not awaited, so HandleDeepLink returns before the command finishes;
			// failures go through HandleExceptions.
			parsingResult.executeCommand().HandleExceptions();
		}
		else
		{
			ShowError(parsingResult.errorText);
		}
	}
	
	private static void SendStatisticsForOpenLink(in DeepLinkParams deepLinkParams, LinkType linkType)
	{
		SendStatisticsForOpenLink(deepLinkParams.Command, linkType, deepLinkParams.ErrorCode);
	}
	
	/// <summary>
	/// The error code is stored as its numeric value, for example NoCameraData becomes "3". The
	/// format is stored as the enum name, such as "QrA4".
	/// </summary>
	private static void SendStatisticsForOpenLink(string command, LinkType linkType, LinkErrorCode errorCode)
	{
		var parametersForStats = new Dictionary<string, string>()
		{
			{ "target", command },
			{ "format", linkType.ToString() }
		};
		if (errorCode != LinkErrorCode.None)
		{
			parametersForStats.Add("error", ((byte)errorCode).ToString());
		}
		
		Statistics.AddStat(StatActionType.deepLink, parametersForStats);
	}

	/// <summary>
	/// Returns true whenever a URL is present, even if the link later fails to parse.
	/// </summary>
	public static bool TryOpenProjectIfLinkIsPassed()
	{
		if (!string.IsNullOrEmpty(Application.absoluteURL))
		{
			HandleDeepLink(Application.absoluteURL);
			return true;
		}
		return false;
	}
	
	/// <summary>
	/// Split keeps empty segments. "viewer//obj" therefore yields an empty project id
	/// (ProjectIdIsEmpty), and a trailing slash adds one empty parameter.
	/// </summary>
	private static DeepLinkParams ExtractLinkParameters(string url)
	{
		var commands = url.Split('/');

		// Split never returns null, so only the length matters; "viewer/abc" has 2 segments and
		// fails here.
		if (commands is not { Length: >= 3 })
		{
			return new DeepLinkParams("Wrong number of parameters (expected at least 3): " + url, LinkErrorCode.LessThan3Parameters);
		}
				
		if (!DomainId.Equals(commands[0]))
		{
			return new DeepLinkParams("Only (viewer) domain is currently supported", LinkErrorCode.DomainIsNotSupported);
		}
				
		var projectId = commands[1];
		if (string.IsNullOrEmpty(projectId))
		{
			return new DeepLinkParams("ProjectId cannot be empty", LinkErrorCode.ProjectIdIsEmpty);
		}
		
		var command = commands[2];
		if (string.IsNullOrEmpty(command))
		{
			return new DeepLinkParams("Command cannot be empty", LinkErrorCode.CommandIsEmpty);
		}
		
		// A view over the segments after the command, with length zero when there are exactly 3
		// segments.
		var commandParams = new ReadOnlySpan<string>(commands, 3, commands.Length - 3);
		return new DeepLinkParams(projectId, command, commandParams);
	}
	
	/// <summary>
	/// The detailed text goes only to the log; the user always sees the same localized title and
	/// message.
	/// </summary>
	private static void ShowError(string error)
	{
		Debug.LogError(error);
		var title = "Deeplink.CantParseError.Title".LocalizeString();
		var message = "Deeplink.CantParseError.Message".LocalizeString();
		ShowErrorMessageAsync(title, message).HandleExceptions();
	}
	
	private static Task ShowErrorMessageAsync(string title, string message)
	{
		return SingletonShared<IMessageBoxAsync>.Instance.ShowMessage(message, new vim.AppOp.InterruptionViewParams
		{
			iconType = vim.AppOp.IconTypeEnum.noIcon,
			WindowTitle = title,
			DecisionTitle1 = UserText.OK,
			DecisionHotkey1 = vim.AppOp.KeyCodeEnum.A_return	
		}); 
	}
	
	/// <summary>
	/// Returns true when the project is already loaded or opens with Result.OK. It returns false
	/// when the user is not logged in, the token is cancelled or opening fails; a message is shown
	/// in each case except cancellation.
	/// </summary>
	private static async Task<bool> OpenProjectAsync(string projectId)
	{
		
		var token = ProjectHelperShared.ApplicationCancellationToken;
		// Hack to see the SplashScreen when project opening was run immediately from a deep link.
		await Task.Yield();
		await Task.Yield();

		await Web.IsConnectedAsync(token);

		if (!UserInfo.IsLogin)
		{
			var title = string.Format(UserText.DeepLink_CantOpenProject_Header, projectId);
			var message = "You are not logged in to Evvirel. Please log in first, then try opening the link one more time.".LocalizeString();
			await ShowErrorMessageAsync(title, message);
			return false;
		}
		
		// Checked after the login test, so a logged-out user gets the message even if cancellation
		// was requested.
		if (token.IsCancellationRequested)
		{
			return false;
		}
		
		var projectCachePath = RevisionControl.ProjectCachePath(projectId);
		var projectRef = new ralveto.ProjectReference(projectId, projectCachePath, null);

		//it's possible to open the same project using a deeplink
		if (!string.Equals(LoadedProject.Instance?.GetProjectReference().BucketName ?? string.Empty, projectId))
		{
			var openResult = await ProjectOpener.OpenAsync(
				projectId, 
				projectRef, 
				silent: true,
				externalToken: token,
				silentReporter: new SilentReporter(new UnityLogger())
			);
			
			// Unknown is treated as cancellation and shows no message.
			if (openResult == Result.Unknown)
			{
				// Was canceled due closing AsyncOpQueue.Foreground
				return false;
			}
			
			if (openResult != Result.OK)
			{
				var titleText = UserText.DeepLink_CantOpenProject_Header;
				titleText = string.Format(titleText, projectId);
				
				// These three results are reported as "project not found"; any other non-OK result
				// gets the generic can't-open message.
				var messageText = openResult == Result.RR_InvalidProject ||
				                  openResult == Result.InvalidProjectKeys ||
				                  openResult == Result.NotFound ?
						UserText.DeepLink_CantFindProject_Message :
						UserText.DeepLink_CantOpenProject_Message;

				await ShowErrorMessageAsync(titleText, messageText);
				return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Opens an issue once no foreground operation is executing, the platform state allows it and
	/// marker web operations are ready. Cancellation at any wait ends it silently.
	/// </summary>
	private static async Task ShowIssueTrackerAsync(int issueId)
	{
		var token = ProjectHelperShared.ProjectOrAppCancellationToken;
		
		if (token.IsCancellationRequested)
		{
			return; 
		}
		
		if (!await WaitForForegroundCompleteAndSwitchUnityContext(200, token))
		{
			return;
		}

		var platformContext = SingletonShared<IPlatformSpecific>.Instance;
		var (canOpen, reason) = platformContext.IsCurrentStateSuitableForNewIssueOrIssueTracker();
		if (!canOpen)
		{
			Debug.LogWarning("Evvirel state is not suitable for issue tracker, the reason: " + reason);
			await ShowErrorMessageAsync(
				string.Format(UserText.DeepLink_CantOpenIssue_Header, issueId.ToString()),
				"Evvirel state is not suitable for issue tracker".LocalizeString());
			return;
		}
		
		// Polls every 200 ms with no upper bound. The bare catch turns the cancellation exception
		// from Task.Delay into a silent return.
		while (!Marker.api.IsWebMarkerOperationEnabled()
		       || Marker.api.IsSyncListExecuting)
		{
			try
			{
				await Task.Delay(200, token);
			}
			catch
			{
				return;
			}
		}

		await Task.Yield();
		if (!platformContext.OpenIssue(issueId))
		{
			// This header uses the cloud issue caption, whereas the unsuitable-state header above
			// uses the raw id.
			await ShowErrorMessageAsync(
					string.Format(UserText.DeepLink_CantOpenIssue_Header, MarkersHelperShared.CloudIssueIDCaption(issueId)), 
					UserText.DeepLink_CantFindIssue_Message);
		}
	}

	/// <summary>
	/// The 15000 ms budget shrinks by millisecondsDelay each pass, so with 200 ms there are at most
	/// 75 waits. It returns false only when a delay throws, for example on cancellation.
	/// </summary>
	private static async Task<bool> WaitForForegroundCompleteAndSwitchUnityContext(int millisecondsDelay, CancellationToken token)
	{
		const int timeOutMs = 15000;
		for (int i = timeOutMs; i > 0 && AppOpQueue.Foreground.Executing > 0; i -= millisecondsDelay)
		{
			try
			{
				await Task.Delay(millisecondsDelay, token);
			}
			catch
			{
				return false;
			}
		}
		
		// Reached also when the budget runs out, so callers go on even if Foreground is still
		// executing.
		await vim.AppOp.AsyncUtil.SynchronizationContextUI;
		return true;
	}

	/// <summary>
	/// Holds either the parsed parts or an error, never both. It is a ref struct because it carries
	/// a span over the split array.
	/// </summary>
	public readonly ref struct DeepLinkParams
	{
		public readonly string ProjectId;
		public readonly string Command;
		public readonly ReadOnlySpan<string> CommandParams;

		public readonly string Error;
		public readonly LinkErrorCode ErrorCode;
		
		/// <summary>
		/// Based on the Error text, not on ErrorCode.
		/// </summary>
		public bool HasError => !string.IsNullOrEmpty(Error);
		
		/// <summary>
		/// : this() zeroes every field before the assignments.
		/// </summary>
		public DeepLinkParams(string projectId, string command, ReadOnlySpan<string> commandParams) : this ()
		{
			ProjectId = projectId;
			Command = command;
			CommandParams = commandParams;
			Error = null;
			ErrorCode = LinkErrorCode.None;
		}
		
		public DeepLinkParams(string error, LinkErrorCode errorCode) : this ()
		{
			Error = error;
			ErrorCode = errorCode;
		}
	}
	
	/// <summary>
	/// Name is both the dispatch key and the command segment written by BuildCommandLink. Parse
	/// must only validate and return a delegate, since HandleDeepLink decides whether to run it.
	/// </summary>
	public abstract class CommandHandler
	{
		public abstract string Name { get; }
		public abstract ParsingResult Parse(in DeepLinkParams linkParams);

		/// <summary>
		/// Evaluated on each access, so a change of settings mode affects later links.
		/// </summary>
		private static string RedirectLink =>
				GlobalConfig.GetSettingsMode() == GlobalConfig.Mode.Production ?
						RedirectLinkProd : RedirectLinkStage;
		
		/// <summary>
		/// Uses the bucket name of the project currently referenced by Marker.api, so links are
		/// built only for the open project. The result is the redirect prefix followed by the
		/// protocol, "viewer/", the bucket and "/" plus Name.
		/// </summary>
		protected string BuildCommandLink()
		{
			var bucketName = Marker.api.CurrentProjectReference().BucketName;
			var projectLink = ProtocolId + DomainId + "/" + bucketName + "/" + Name;
			var externalLink = RedirectLink + projectLink;

			return externalLink;
		}
		
		protected static char BoolToChar(bool value) => value ? '1' : '0';
		/// <summary>
		/// Any character other than '0' counts as true.
		/// </summary>
		protected static bool CharToBool(char value) => value != '0';

		/// <summary>
		/// '/' must go because links are split on '/'. '=' padding is kept: an 8-byte id encodes to
		/// 12 characters ending in one '='.
		/// </summary>
		protected static string ToUrlSafeBase64(byte[] bytes)
		{
			var base64String = Convert.ToBase64String(bytes);
			return base64String.Replace('/', '_').Replace('+', '-');
		}
		
		/// <summary>
		/// Convert.FromBase64String throws FormatException on bad input; callers catch it.
		/// </summary>
		protected static byte[] FromUrlSafeBase64(string base64String)
		{
			base64String = base64String.Replace('_', '/').Replace('-', '+');
			return Convert.FromBase64String(base64String);
		}
		
		/// <summary>
		/// Writes the numeric value, for example QrA4 becomes "1".
		/// </summary>
		protected static string ToLinkTypeStr(LinkType linkType)
		{
			return ((byte)linkType).ToString();
		}
		
		/// <summary>
		/// A missing value means Url. Enum.TryParse accepts both names and numbers, and any number
		/// parses, so "7" gives (LinkType)7 rather than Unknown.
		/// </summary>
		protected static LinkType TryGetLinkType(string linkTypeStr)
		{
			if (string.IsNullOrEmpty(linkTypeStr))
			{
				return LinkType.Url;
			}

			if (Enum.TryParse<LinkType>(linkTypeStr, out var linkParsedType))
			{
				return linkParsedType;
			}

			return LinkType.Unknown;
		}

		/// <summary>
		/// On error, executeCommand is null, so callers must check errorCode before invoking it, as
		/// HandleDeepLink does.
		/// </summary>
		public readonly ref struct ParsingResult
		{
			public readonly string errorText;
			public readonly LinkErrorCode errorCode;
			public readonly LinkType linkType;
			public readonly ExecuteCommand executeCommand;
			
			public ParsingResult(string errorText, LinkErrorCode errorCode, LinkType linkType = LinkType.Unknown)
			{
				this.errorText = errorText;
				this.errorCode = errorCode;
				this.linkType = linkType;
				executeCommand = null;
			}
			
			public ParsingResult(ExecuteCommand executeCommand, LinkType linkType)
			{
				this.executeCommand = executeCommand;
				this.linkType = linkType;
				errorText = null;
				errorCode = LinkErrorCode.None;
			}
			
			public delegate Task ExecuteCommand();			
		}
	}
	
	public sealed class IssueTrackerCommand : CommandHandler
	{
		public override string Name => "issue_tracker";
		
		public string BuildLinkToIssue(
			Marker marker,
			LinkType linkType = LinkType.Url)
		{
			return BuildLinkToIssue(marker.Id, linkType);
		}
		
		public string BuildLinkToIssue(int issueId, 
			LinkType linkType = LinkType.Url)
		{
			// Id 0 yields a null link, matching Parse, which rejects 0.
			if (issueId == 0)
			{
				return null;
			}
			
			// Example: issue 42 as QrA4 appends "/42/1" to the command link.
			return BuildCommandLink() + "/" + issueId + "/" + ToLinkTypeStr(linkType);
		}

		/// <summary>
		/// Reads issue_tracker/&lt;issue id&gt;/&lt;link type&gt;, the form BuildLinkToIssue writes.
		/// </summary>
		public override ParsingResult Parse(in DeepLinkParams linkParams)
		{
			var commandParams = linkParams.CommandParams;
			// Negative ids pass; "abc" or "0" give IssueIdIsInvalid.
			if (commandParams.Length < 1 || !int.TryParse(commandParams[0], out var issueId) || issueId == 0)
			{
				return new ParsingResult("Issue id is invalid", LinkErrorCode.IssueIdIsInvalid);
			}

			var linkType = TryGetLinkType(commandParams.Length > 1 ? commandParams[1] : null);
			// Copied to a local because a lambda cannot capture an in parameter or ref struct
			// field.
			var projectId = linkParams.ProjectId;
			return new ParsingResult(() => OpenProjectAndIssueByLinkAsync(projectId, issueId), linkType);
		}

		private static async Task OpenProjectAndIssueByLinkAsync(string projectId, int issueId)
		{
			// The issue is shown only when the project opened or was already loaded.
			if (await OpenProjectAsync(projectId))
			{
				await ShowIssueTrackerAsync(issueId);
			}
		}
	}
	
	public sealed class ObjectCommand : CommandHandler
	{
		/// <summary>
		/// Settings that BuildLinkToEntity encodes into the link path.
		/// </summary>
		public readonly struct LinkData
		{
			public readonly LinkType LinkType;
			
			public readonly CameraType CameraType;
			public readonly bool SelectObject;
			public readonly bool OpenProperties;

			public readonly CameraData? SavedCameraData;
			
			public LinkData(LinkType linkType, CameraType cameraType, bool selectObject, bool openProperties, CameraData? savedCameraData)
			{
				LinkType = linkType;
				CameraType = cameraType;
				SelectObject = selectObject;
				OpenProperties = openProperties;
				SavedCameraData = savedCameraData;
			}
		}

		public override string Name => "obj";

		/// <summary>
		/// Reads obj/&lt;evvirel id&gt;/&lt;link type&gt;/&lt;camera type&gt;&lt;select&gt;&lt;properties&gt;[/&lt;camera data&gt;],
		/// the form BuildLinkToEntity writes. The current-view camera needs its camera data.
		/// </summary>
		public override ParsingResult Parse(in DeepLinkParams linkParams)
		{
			var commandParams = linkParams.CommandParams;
			// Extra flag characters beyond the first three are ignored.
			if (commandParams.Length < 3 || commandParams[2].Length < 3)
			{
				return new ParsingResult("Not enough parameters for the object link", LinkErrorCode.NotEnoughParameters);
			}

			var linkType = TryGetLinkType(commandParams[1]);
			var flags = commandParams[2];
			long evvirelId;
			try
			{
				// BitConverter needs at least 8 bytes and throws otherwise, which lands in the
				// catch; this failure reuses NotEnoughParameters.
				evvirelId = BitConverter.ToInt64(FromUrlSafeBase64(commandParams[0]), 0);
			}
			catch (Exception)
			{
				return new ParsingResult("Object id is invalid: " + commandParams[0], LinkErrorCode.NotEnoughParameters, linkType);
			}

			// The digit maps directly to the enum: '0' is FocusOnObject and '2' is CurrentView.
			var camType = (CameraType)(flags[0] - '0');
			var select = CharToBool(flags[1]);
			var properties = CharToBool(flags[2]);

			CameraData? cameraData = null;
			if (commandParams.Length > 3)
			{
				try
				{
					// DeSerialize needs 36 bytes (three doubles, then three floats); shorter data
					// throws inside the try and becomes CameraDataDeserializeException.
					using var reader = new BinaryReader(new MemoryStream(FromUrlSafeBase64(commandParams[3])));
					cameraData = CameraData.DeSerialize(reader);
				}
				catch (Exception e)
				{
					return new ParsingResult("Camera data can't be read: " + e.Message, LinkErrorCode.CameraDataDeserializeException, linkType);
				}
			}
			else if (camType == CameraType.CurrentView)
			{
				return new ParsingResult("The link has no camera data", LinkErrorCode.NoCameraData, linkType);
			}

			var projectId = linkParams.ProjectId;
			// Locals are captured because the ref struct parameters cannot be used in the lambda.
			return new ParsingResult(() => OpenSceneAndApplyDataAsync(projectId, evvirelId, select, properties, camType, cameraData), linkType);
		}

		/// <summary>
		/// Writes the command link, then the base64 id, the link type digit, a three-character flag
		/// field and optional camera data, joined by '/'. Example: FocusOnObject with select on and
		/// properties off gives flags "010".
		/// </summary>
		public string BuildLinkToEntity(EntityID entity, in LinkData linkData)
		{
			// The pooled list returns to the pool when the using scope ends.
			using var _ = CollectionPool<List<string>, string>.Get(out var commands);

			commands.Add(BuildCommandLink());
		
			var evvirelId = SceneBuilder.Instance.TreeModel.GetEvvirelId(entity);
			var evvirelIdStr = ToUrlSafeBase64(BitConverter.GetBytes(evvirelId));
			commands.Add(evvirelIdStr);

			commands.Add(ToLinkTypeStr(linkData.LinkType));
			
			using var _2 = new SharedStringBuilder(out var sb);
			
			// Appends the enum's decimal value; Parse reads only one character, which works
			// because every CameraType value is below 10.
			sb.Append((byte)linkData.CameraType);
			sb.Append(BoolToChar(linkData.SelectObject));
			sb.Append(BoolToChar(linkData.OpenProperties));
			
			commands.Add(sb.ToString());
			
			if (linkData.SavedCameraData is { } cameraData)
			{
				// The buffer is exactly CameraData.Size (36) bytes, which encode to 48 base64
				// characters without padding.
				var bytes = new byte[CameraData.Size];
				using (var ms = new BinaryWriter(new MemoryStream(bytes)))
				{
					CameraData.Serialize(cameraData, ms);
				}
				
				var cameraDataStr = ToUrlSafeBase64(bytes);
				commands.Add(cameraDataStr);
			}

			var link = string.Join('/', commands);
			return link;
		}
		
		/// <summary>
		/// Opens the project, waits for the foreground queue, opens the 3D scene and only then
		/// applies selection, properties and camera.
		/// </summary>
		private static async Task OpenSceneAndApplyDataAsync(string projectId, long evvirelId,
			bool select, bool properties,
			CameraType camType, CameraData? cameraData)
		{
			if (!await OpenProjectAsync(projectId))
			{
				return; 
			}
			
			var token = ProjectHelperShared.ProjectOrAppCancellationToken;
			if (!await WaitForForegroundCompleteAndSwitchUnityContext(200, token))
			{
				return;
			}

			var platformContext = SingletonShared<IPlatformSpecific>.Instance;
			var result = await platformContext.OpenScene3DAsync(token);
			
			if (result.IsOk)
			{
				ApplyData(evvirelId, select, properties, camType, cameraData);
            }
			else
			{
				// A failed scene open is reported with the object-not-found texts.
				await ShowErrorMessageAsync(UserText.DeepLink_ObjectNotFound_Header, UserText.DeepLink_ObjectNotFound_Message);
			}
		}
		
		/// <summary>
		/// Takes the first entity found for the id and logs any different ones. Selection is always
		/// cleared. FocusOnObject with an entity focuses on it and ignores saved camera data; every
		/// other case restores saved camera data if present, even when no entity was found.
		/// </summary>
		private static void ApplyData(long evvirelId, 
			bool select, bool properties, 
			CameraType camType, CameraData? cameraData)
		{
			
			EntityID? selectEntity = default;
			var model = SceneBuilder.Instance.TreeModel;
			var entities = model.HeadEntityIdByEvvirelId(0, evvirelId);

			if (entities.Count < 1)
			{
				Debug.LogError("For some reason found 0 entities, but need 1 to select");
				ShowErrorMessageAsync(UserText.DeepLink_ObjectNotFound_Header, UserText.DeepLink_ObjectNotFound_Message).HandleExceptions();
			}
			else
			{
				foreach (var entity in entities)
				{
					if (selectEntity.HasValue)
					{
						if (!selectEntity.Value.Equals(entity))
						{
							var evvirelName1 = model.GetEvvirelName(selectEntity.Value);
							var evvirelName2 = model.GetEvvirelName(entity);
							Debug.LogError("Found different entities " + evvirelName1 + "/" + evvirelName2 + " for evvirelId:" + evvirelId);
						}
						
					}
					else
					{
						selectEntity = entity;
					}
				}
			}
			
			// Runs even when no entity was found, so the previous selection is dropped.
			model.UnSelectedAll();
			
			bool isAppliedCameraData;
			if (selectEntity.HasValue)
			{
				var singleEntity = selectEntity.Value;
				
				if (select)
				{
					model.SetIsSelected(singleEntity, true);
				}

				if (camType == CameraType.FocusOnObject)
				{
					CameraFocusOnObjectShared.FocusOnObjectAsync(model, selectEntity.Value).HandleExceptions(); 
					isAppliedCameraData = false;
				}
				else
				{
					isAppliedCameraData = true;
				}

				if (properties)
				{
					SingletonShared<IPlatformSpecific>.Instance.OpenProperties(singleEntity);
				}
			}
			else
			{
				isAppliedCameraData = true;
			}
			

			// Camera data is optional for FocusOnObject and PutCameraInside, so it may be null
			// here.
			if (isAppliedCameraData && cameraData != null)
			{
				cameraData.Value.RestoreCamera(SceneBuilder.Handle.project);
			}
		}
		
		public enum CameraType : byte
		{
			FocusOnObject,
			PutCameraInside,
			CurrentView
		}

		/// <summary>
		/// Size is 3×8 + 3×4 = 36 bytes. Serialize and DeSerialize must keep the same order:
		/// position x, y, z as doubles, then forward x, y, z as floats.
		/// </summary>
		public readonly struct CameraData
		{
			public readonly vim.Vector3d WorldPosition;
			public readonly vim.Vector3 Forward;
			public const int Size = sizeof(double) * 3 +  sizeof(float) * 3;
			
			public CameraData(vim.Vector3d worldPosition, vim.Vector3 forward)
			{
				WorldPosition = worldPosition;
				Forward = forward;
			}
			
			/// <summary>
			/// Stores world coordinates; RestoreCamera converts them back to viewer space through
			/// the same bind3D.
			/// </summary>
			public CameraData(ralveto.Project project, UnityEngine.Vector3 viewerPosition, UnityEngine.Vector3 forward)
			{
				this.WorldPosition = project.bind3D.ConvertViewerToWorld(viewerPosition.ToVimVector3d());
				this.Forward = forward.ToVimVector3();
			}
			
			public CameraData(ralveto.Project project, UnityEngine.Transform transform) : this(
					project, 
					transform.position, 
					transform.forward)
			{}
			
			public void RestoreCamera(ralveto.Project project)
			{
				var viewerPosition = project.bind3D.ConvertWorldToViewer(this.WorldPosition).toUnity2();
				var forward = this.Forward.toUnity2();
				// Only the forward direction is stored, so the up vector is recomputed from it.
				var up = Scene3DHelperShared.CalculateUp(forward);
				
				LSingleton<FlyCameraShared>.Instance.FlyCamera(viewerPosition, forward, up, quick: false);
			}
			
			public static void Serialize(in CameraData data, BinaryWriter writer)
			{
				writer.Write(data.WorldPosition.x); writer.Write(data.WorldPosition.y); writer.Write(data.WorldPosition.z);
				writer.Write(data.Forward.x); writer.Write(data.Forward.y); writer.Write(data.Forward.z);
			}

			public static CameraData DeSerialize(BinaryReader reader)
			{
				var worldPosition = new vim.Vector3d(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
				var forward = new vim.Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
				return new CameraData(worldPosition, forward);
			}
		}
	}

	/// <summary>
	/// Numeric values go into statistics, so reordering entries changes the reported codes.
	/// </summary>
	public enum LinkErrorCode
	{
		None,
		IssueIdIsInvalid,
		NotEnoughParameters,
		NoCameraData,
		CameraDataDeserializeException,
		
		LessThan3Parameters,			
		DomainIsNotSupported, 			
		ProjectIdIsEmpty, 
		CommandIsEmpty
	}

	/// <summary>
	/// The numeric value is written into links, so reordering entries would change what existing
	/// links mean.
	/// </summary>
	public enum LinkType
	{
		Url,
		QrA4,
		QrSticker,
		Unknown
	}
}
