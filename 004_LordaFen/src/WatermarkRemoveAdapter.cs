/*
 * Adapts the watermark removal operation to the job submit-and-poll pipeline. A submit body is
 * built from the source image, and the submit response is parsed into either a finished image URL
 * or a task id. Poll responses are then read until the job succeeds or fails. Field access on
 * responses goes through WatermarkRemoveSubmit, and malformed input and reported business failures
 * all surface as InvalidOperationException.
 */
using LordaFen.Services.CanvasBoard;
using LordaFen.Services.ImageTools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

internal sealed class WatermarkRemoveAdapter : IOperationAdapter, IJobSubmitAdapter
{
    public string OperationId
    {
        get { return StringTable.bgg(-533200074); }
    }

    public string BuildPayloadJson(EditRequest request)
    {
        // The single-payload path is not offered for this operation and always throws. Submission
        // goes through BuildSubmitPayloadJson instead.
        throw new InvalidOperationException(OperationId + StringTable.bgg(-533199230));
    }

    public string BuildSubmitPayloadJson(OperationSpec spec, EditRequest request, IReadOnlyDictionary<ImageRole, string> images)
    {
        string sourcePath = WatermarkRequestHelpers.GetImagePath(images, ImageRole.Source);
        // Without a Source image path nothing can be submitted, so a missing or blank path throws
        // before any body is built.
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new InvalidOperationException(StringTable.bgg(-533197612) + OperationId + StringTable.bgg(-533198999));
        }

        return WatermarkRemoveSubmit.BuildSubmitBody(sourcePath);
    }

    public string BuildPollBodyJson(string taskId)
    {
        return WatermarkRemoveSubmit.BuildPollBody(taskId);
    }

    public EditResult ParseResponse(string json)
    {
        JObject root = ParseJson(json);
        string failure = WatermarkRemoveSubmit.DescribeBusinessFailure(root, StringTable.bgg(-533199052));
        if (failure != null)
        {
            throw new InvalidOperationException(failure);
        }

        // A direct URL means the job finished at once. Otherwise a task id gives a result that is
        // polled through BuildPollBodyJson and ReadPollStatus. A response with neither throws.
        string imageUrl = WatermarkRemoveSubmit.ReadDirectImageUrl(root);
        if (!string.IsNullOrWhiteSpace(imageUrl))
        {
            return EditResult.FromUrl(WatermarkRemoveSubmit.NormalizeResultUrl(imageUrl));
        }

        string taskId = WatermarkRemoveSubmit.ReadTaskId(root);
        if (!string.IsNullOrWhiteSpace(taskId))
        {
            return EditResult.FromTask(taskId);
        }

        throw new InvalidOperationException(StringTable.bgg(-533199057));
    }

    public JobPollStatus ReadPollStatus(string json, out EditResult result, out string error)
    {
        // Both outputs start null, so a Pending return carries neither a result nor an error.
        result = null;
        error = null;

        JObject root = ParseJson(json);
        string failure = WatermarkRemoveSubmit.DescribeBusinessFailure(root, StringTable.bgg(-533198880));
        if (failure != null)
        {
            throw new InvalidOperationException(failure);
        }

        int state = WatermarkRemoveSubmit.ReadState(root);
        if (WatermarkRemoveSubmit.IsSucceeded(state))
        {
            string imageUrl = WatermarkRemoveSubmit.ReadDirectImageUrl(root);
            // A success state without an image URL is treated as an error, not as an empty result.
            if (string.IsNullOrWhiteSpace(imageUrl))
            {
                throw new InvalidOperationException(StringTable.bgg(-533198885));
            }

            result = EditResult.FromUrl(WatermarkRemoveSubmit.NormalizeResultUrl(imageUrl));
            return JobPollStatus.Succeeded;
        }

        if (WatermarkRemoveSubmit.IsFailed(state))
        {
            // The error text joins the numeric state with the reported detail, or with a fallback
            // text when no detail is given.
            error = StringTable.bgg(-533198914) + state.ToString() + StringTable.bgg(-533198945) + (WatermarkRemoveSubmit.ReadStateDetail(root) ?? StringTable.bgg(-533198972));
            return JobPollStatus.Failed;
        }

        return JobPollStatus.Pending;
    }

    private static JObject ParseJson(string json)
    {
        // Blank input and malformed JSON both become InvalidOperationException, so callers handle
        // one exception type.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new InvalidOperationException(StringTable.bgg(-533171264));
        }

        try
        {
            return JObject.Parse(json);
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(StringTable.bgg(-533171267) + ex.Message);
        }
    }
}
