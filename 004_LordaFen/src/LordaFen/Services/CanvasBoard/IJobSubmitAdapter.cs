/*
 * Adapts a job API in three steps. It builds the submit payload from the spec, the request and
 * uploaded URLs by role. It builds a poll body from a task id. It then reads a poll response into
 * a status, with the result and failure message returned as out values.
 */
using System.Collections.Generic;

namespace LordaFen.Services.CanvasBoard;

public interface IJobSubmitAdapter
{
    string BuildSubmitPayloadJson(OperationSpec spec, EditRequest request, IReadOnlyDictionary<ImageRole, string> uploadedUrls);

    string BuildPollBodyJson(string taskId);

    JobPollStatus ReadPollStatus(string responseBody, out EditResult result, out string failureMessage);
}
