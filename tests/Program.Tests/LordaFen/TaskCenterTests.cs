using LordaFen.Common;
using Xunit;

namespace Program.Tests.LordaFen
{
	public class TaskCenterTests
	{
		/// <summary>
		/// Polling runs while the centre is open even with nothing watched, and while it is closed
		/// only if some task is watched.
		/// </summary>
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
			// A relative path, a non-http scheme, a local host and null all block import; here
			// only a succeeded task with an absolute https URL to a remote host passes.
			Assert.Equal(canImport, TaskResultPolicy.CanImport(state, url));
		}

		[Theory]
		[InlineData(TaskRunState.Failed, true, false, true)]
		[InlineData(TaskRunState.Running, true, false, false)]
		[InlineData(TaskRunState.Succeeded, false, false, false)]
		[InlineData(TaskRunState.Succeeded, true, true, false)]
		public void Result_RegenerateNeedsAFinishedTaskTheServerAllows(TaskRunState state, bool allowed, bool inFlight, bool shown)
		{
			// Regenerate needs a finished state (failed or succeeded), the server's permission,
			// and no request already in flight.
			Assert.Equal(shown, TaskResultPolicy.CanShowRegenerate(state, allowed, inFlight));
		}

		[Fact]
		public void Result_PollKeepsTheKnownUrlWhenTheServerSendsNone()
		{
			// A blank URL from a later poll must not erase the one already known.
			Assert.Equal("a", TaskResultPolicy.AdoptResultUrl("a", " "));
			Assert.Equal("b", TaskResultPolicy.AdoptResultUrl("a", "b"));
		}

		[Theory]
		[InlineData(20001, null, true)]
		[InlineData(502, "", true)]
		[InlineData(500, "server busy", false)]
		public void Submit_LoginFailuresAreToldApartByCode(int code, string message, bool notLoggedIn)
		{
			// Code 20001, or 502 with no message, counts as not logged in; 500 with a message does
			// not.
			Assert.Equal(notLoggedIn, TaskSubmitPolicy.IsNotLoggedIn(code, message));
		}
	}
}
