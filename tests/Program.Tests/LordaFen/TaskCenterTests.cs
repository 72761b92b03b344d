using LordaFen.Common;
using LordaFen.Common.Models.DTOs;
using Newtonsoft.Json;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class TaskCenterTests
	{
		[Theory]
		[InlineData(null)]
		[InlineData("queued-somewhere")]
		public void Poll_UnknownStatusKeepsTheTaskPending(string status)
		{
			TaskRunState state = TaskPollPolicy.Classify(status);

			Assert.Equal(TaskRunState.Pending, state);
			Assert.False(TaskPollPolicy.IsTerminal(state));
		}

		[Theory]
		[InlineData(true, 0, true)]
		[InlineData(false, 2, true)]
		[InlineData(false, 0, false)]
		public void Poll_RunsWhileTheCentreIsOpenOrTasksAreWatched(bool open, int watched, bool poll)
		{
			Assert.Equal(poll, TaskPollPolicy.ShouldPoll(open, watched));
		}

		[Theory]
		[InlineData(TaskRunState.Succeeded, "https://cdn.example/r.png", true)]
		[InlineData(TaskRunState.Running, "https://cdn.example/r.png", false)]
		[InlineData(TaskRunState.Succeeded, "/r.png", false)]
		[InlineData(TaskRunState.Succeeded, "ftp://cdn.example/r.png", false)]
		[InlineData(TaskRunState.Succeeded, "http://127.0.0.1/r.png", false)]
		[InlineData(TaskRunState.Succeeded, null, false)]
		public void Result_ImportsOnlyASucceededTaskWithAReachableUrl(TaskRunState state, string url, bool canImport)
		{
			Assert.Equal(canImport, TaskResultPolicy.CanImport(state, url));
		}

		[Theory]
		[InlineData(TaskRunState.Failed, true, false, true)]
		[InlineData(TaskRunState.Running, true, false, false)]
		[InlineData(TaskRunState.Succeeded, false, false, false)]
		[InlineData(TaskRunState.Succeeded, true, true, false)]
		public void Result_RegenerateNeedsAFinishedTaskTheServerAllows(TaskRunState state, bool allowed, bool inFlight, bool shown)
		{
			Assert.Equal(shown, TaskResultPolicy.CanShowRegenerate(state, allowed, inFlight));
		}

		[Fact]
		public void Result_PollKeepsTheKnownUrlWhenTheServerSendsNone()
		{
			Assert.Equal("a", TaskResultPolicy.AdoptResultUrl("a", " "));
			Assert.Equal("b", TaskResultPolicy.AdoptResultUrl("a", "b"));
		}

		[Theory]
		[InlineData(20001, null, true)]
		[InlineData(502, "", true)]
		[InlineData(500, "server busy", false)]
		public void Submit_LoginFailuresAreToldApartByCode(int code, string message, bool notLoggedIn)
		{
			Assert.Equal(notLoggedIn, TaskSubmitPolicy.IsNotLoggedIn(code, message));
		}

		[Fact]
		public void TaskItem_ReadsTheServerFields()
		{
			const string json = "{\"task_id\":\"t1\",\"task_type\":\"upscale-pro\",\"title\":\"放大\",\"semantic_status\":\"running\","
				+ "\"cover\":{\"url\":\"https://cdn.example/c.png\",\"thumbnail_url\":\"https://cdn.example/t.png\"},"
				+ "\"result\":{\"primary_url\":\"https://cdn.example/r.png\"},\"time\":{\"created_at\":\"2026-01-02T03:04:05Z\"},"
				+ "\"actions\":{\"can_regenerate\":true}}";

			var item = JsonConvert.DeserializeObject<UserTaskItemDto>(json);

			Assert.Equal("t1", item.TaskId);
			Assert.Equal("https://cdn.example/t.png", item.Cover.ThumbnailUrl);
			Assert.Equal("https://cdn.example/r.png", item.Result.PrimaryUrl);
			Assert.Equal("2026-01-02T03:04:05Z", item.Time.CreatedAt);
			Assert.True(item.Actions.CanRegenerate);
		}
	}
}
