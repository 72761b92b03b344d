/*
 * Calls the web back end's JSON API through the bridge's HTTP proxy and unwraps the replies into
 * typed objects. Each public method builds a relative path, and for posts a JSON body. GetAsync or
 * PostAsync combines that path with the base URL and hands the request to SendAsync. SendAsync
 * adds a default header when it is missing, sends the request, and turns transport failures,
 * non-2xx statuses, empty or non-JSON bodies and server error codes into exceptions. Replies
 * wrapped in an envelope yield their data part; replies with no envelope fields are deserialized
 * whole.
 */
using LordaFen.Bridge;
using LordaFen.Common;
using LordaFen.Common.Models.DTOs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Globalization;
using SilverUtil.Configuration;
using SilverUtil.Logging;

internal sealed partial class ProxyRequestSender2
{
	/// <summary>
	/// Checks run in a fixed order: transport, proxy success, auth status, status range, body
	/// shape, JSON parse, envelope code, then data. A failure at any step throws, so callers
	/// receive either a value or an exception, never null from a failed call.
	/// </summary>
	private async Task<T> SendAsync<T>(HttpProxyRequest request)
	{
		// The header is added only when absent, so a value the caller already placed in Headers is
		// kept.
		if (!request.Headers.ContainsKey(StringTable.bgg(-533144399)))
		{
			request.Headers[StringTable.bgg(-533144399)] = StringTable.bgg(-533177816);
		}
		HttpProxyResponse response;
		try
		{
			response = await LordaFen.AttachBridge.Services.Http.SendHttpRequestAsync(request, 30000).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			// The transport error is logged and then rethrown as InvalidOperationException with
			// the original as its inner exception.
			LocalLogger.Error(StringTable.bgg(-533145893), StringTable.bgg(-533147624) + ex.Message, string.Empty, 0);
			throw new InvalidOperationException(StringTable.bgg(-533182700) + ex.Message, ex);
		}
		if (response == null)
		{
			throw new InvalidOperationException(StringTable.bgg(-533144388));
		}
		// Proxy-level failure is checked before the status code, so a failed send reports the
		// proxy's own message, or a fixed text when that is null.
		if (!response.Success)
		{
			throw new InvalidOperationException(response.ErrorMessage ?? StringTable.bgg(-533144425));
		}
		// 401 and 403 are checked before the general 2xx range, so authentication problems surface
		// as LoginRequiredException rather than a generic status error.
		if (response.StatusCode == 401 || response.StatusCode == 403)
		{
			throw new LoginRequiredException(StringTable.bgg(-533182975));
		}
		if (response.StatusCode < 200 || response.StatusCode >= 300)
		{
			throw new InvalidOperationException(string.Format(StringTable.bgg(-533147407), response.StatusCode));
		}
		if (string.IsNullOrWhiteSpace(response.Body))
		{
			throw new InvalidOperationException(StringTable.bgg(-533144193));
		}
		// After leading whitespace is trimmed, a body starting with this prefix (case-insensitive)
		// is rejected as non-JSON before parsing, and the message carries the request URL.
		if (response.Body.TrimStart(new char[0]).StartsWith(StringTable.bgg(-533144234), StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidOperationException(StringTable.bgg(-533147440) + request.Url);
		}
		JObject jobject;
		try
		{
			jobject = JObject.Parse(response.Body);
		}
		catch (JsonException ex2)
		{
			throw new InvalidOperationException(StringTable.bgg(-533144139) + request.Url + StringTable.bgg(-533144190) + ex2.Message);
		}
		int? num = jobject.Value<int?>(StringTable.bgg(-533180142));
		// The message comes from the first field when present, otherwise from a second field; both
		// may be null.
		string text = jobject.Value<string>(StringTable.bgg(-533177389)) ?? jobject.Value<string>(StringTable.bgg(-533178674));
		bool flag;
		bool hasSuccessFlag = ProxyRequestSender2.TryReadBool(jobject[StringTable.bgg(-533177375)], out flag);
		JToken jtoken = jobject[StringTable.bgg(-533177420)];
		// When the code, success flag, data and both message fields are all absent, the reply has
		// no envelope and the whole object is converted to T.
		if (!num.HasValue && !hasSuccessFlag && jobject[StringTable.bgg(-533177420)] == null && jobject[StringTable.bgg(-533177389)] == null && jobject[StringTable.bgg(-533178674)] == null)
		{
			return jobject.ToObject<T>();
		}
		// Any one signal is enough. For example, code 10000 with no flag succeeds, and flag false
		// with code 0 still succeeds. A missing code counts as neither 0 nor 10000, so an envelope
		// carrying only a message fails.
		bool succeeded = (hasSuccessFlag && flag) || num == 0 || num.GetValueOrDefault() == 10000;
		if (!succeeded)
		{
			// Code 20001 is treated as an expired login; every other failure uses the server
			// message or a formatted text holding the code.
			if (num.GetValueOrDefault() == 20001)
			{
				throw new LoginRequiredException(text ?? StringTable.bgg(-533144180));
			}
			throw new InvalidOperationException(text ?? string.Format(StringTable.bgg(-533143861), num));
		}
		// A successful envelope must carry non-null data; an empty result is reported as an error,
		// not returned as default(T).
		if (jtoken == null || jtoken.Type == JTokenType.Null)
		{
			throw new InvalidOperationException(StringTable.bgg(-533147503));
		}
		// The task list is built field by field. A missing item array becomes an empty list, and
		// missing page or counter values become 0.
		if (typeof(T) == typeof(UserTaskListResponse))
		{
			List<UserTaskItemDto> list = (jtoken[StringTable.bgg(-533176653)] as JArray)?.ToObject<List<UserTaskItemDto>>() ?? new List<UserTaskItemDto>();
			int page = jtoken.Value<int?>(StringTable.bgg(-533145911)).GetValueOrDefault();
			int pageSize = jtoken.Value<int?>(StringTable.bgg(-533145930)).GetValueOrDefault();
			int total = jtoken.Value<int?>(StringTable.bgg(-533145946)).GetValueOrDefault();
			int processingCount = jtoken.Value<int?>(StringTable.bgg(-533145966)).GetValueOrDefault();
			int completedCount = jtoken.Value<int?>(StringTable.bgg(-533145973)).GetValueOrDefault();
			int failedCount = jtoken.Value<int?>(StringTable.bgg(-533145731)).GetValueOrDefault();
			return (T)((object)new UserTaskListResponse
			{
				Items = list,
				Page = page,
				PageSize = pageSize,
				Total = total,
				ProcessingCount = processingCount,
				CompletedCount = completedCount,
				FailedCount = failedCount
			});
		}
		return jtoken.ToObject<T>();
	}

	/// <summary>
	/// Returns url unchanged when it is blank or there are no parameters. Pairs with a blank key or
	/// value are skipped. The first separator added depends on whether url already contains the
	/// query marker; once one pair is added, later pairs use the other separator. Keys and values
	/// are escaped with Uri.EscapeDataString.
	/// </summary>
	private static string AppendQuery(string url, Dictionary<string, string> parameters)
	{
		if (string.IsNullOrWhiteSpace(url) || parameters == null || parameters.Count == 0)
		{
			return url;
		}
		bool hasQuery = url.Contains(StringTable.bgg(-533171101));
		string result = url;
		foreach (KeyValuePair<string, string> pair in parameters)
		{
			if (!string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
			{
				result += hasQuery ? StringTable.bgg(-533143896) : StringTable.bgg(-533171101);
				hasQuery = true;
				result = result + Uri.EscapeDataString(pair.Key) + StringTable.bgg(-533143920) + Uri.EscapeDataString(pair.Value);
			}
		}
		return result;
	}
	/// <summary>
	/// One page of the user's tasks (newest first).
	/// </summary>
	public Task<UserTaskListResponse> GetTasksAsync(int page, int pageSize)
	{
		// Numbers are formatted with the invariant culture, so digits are ASCII whatever the
		// user's locale. A page of 0 is still sent because "0" is not blank.
		return GetAsync<UserTaskListResponse>(AppendQuery("api/user-tasks", new Dictionary<string, string>
		{
			{ "page", page.ToString(CultureInfo.InvariantCulture) },
			{ "page_size", pageSize.ToString(CultureInfo.InvariantCulture) }
		}));
	}

	/// <summary>
	/// The detail of one task.
	/// </summary>
	public Task<UserTaskDetailDto> GetTaskDetailAsync(string taskId)
	{
		// The id is escaped, so a slash or other reserved character in it cannot change the path.
		return GetAsync<UserTaskDetailDto>("api/user-tasks/" + Uri.EscapeDataString(taskId));
	}

	/// <summary>
	/// Asks the server to run a task again; the reply names the new task.
	/// </summary>
	public Task<RegenerateResponseDto> RegenerateTaskAsync(string taskId)
	{
		// Posts an empty JSON object as the body.
		return PostAsync<RegenerateResponseDto>("api/user-tasks/" + Uri.EscapeDataString(taskId) + "/regenerate", "{}");
	}

	/// <summary>
	/// The prompt templates offered to the user.
	/// </summary>
	public Task<PromptTemplateListResponse> GetTemplatesAsync()
	{
		return GetAsync<PromptTemplateListResponse>("api/prompt-templates");
	}

	public Task<PromptTemplateDetailDto> GetTemplateDetailAsync(string templateId)
	{
		return GetAsync<PromptTemplateDetailDto>("api/prompt-templates/" + Uri.EscapeDataString(templateId));
	}

	/// <summary>
	/// Submits a filled-in template; the reply carries the id of the task it started.
	/// </summary>
	public Task<PromptTemplateSubmitResponse> SubmitAsync(PromptTemplateSubmitRequest request)
	{
		// The request object is serialized as-is with Json.NET's default settings.
		return PostAsync<PromptTemplateSubmitResponse>("api/prompt-templates/submit", JsonConvert.SerializeObject(request));
	}

	/// <summary>
	/// The paths are relative to the web back end's base URL.
	/// </summary>
	private Task<T> GetAsync<T>(string path)
	{
		// Only Method and Url are set here; the default header is added later in SendAsync.
		return SendAsync<T>(new HttpProxyRequest { Method = "GET", Url = DrareriaEnvironment.Combine(path) });
	}

	private Task<T> PostAsync<T>(string path, string body)
	{
		return SendAsync<T>(new HttpProxyRequest { Method = "POST", Url = DrareriaEnvironment.Combine(path), Body = body });
	}

	/// <summary>
	/// Reads a success flag sent as a JSON boolean or as the text "true"/"false". False when the
	/// token is missing or of another kind.
	/// </summary>
	public static bool TryReadBool(JToken token, out bool value)
	{
		value = false;
		if (token == null)
		{
			return false;
		}
		if (token.Type == JTokenType.Boolean)
		{
			value = token.Value<bool>();
			return true;
		}
		// String values go through bool.TryParse, which ignores case. Numbers such as 1 or 0 are
		// not accepted and return false.
		return token.Type == JTokenType.String && bool.TryParse(token.Value<string>(), out value);
	}
}
