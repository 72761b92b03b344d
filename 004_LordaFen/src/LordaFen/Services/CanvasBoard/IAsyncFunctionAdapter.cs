/*
 * Builds the JSON submit body from an operation spec, an edit request and uploaded URLs keyed by
 * image role.
 */
using System.Collections.Generic;

namespace LordaFen.Services.CanvasBoard;

public interface IAsyncFunctionAdapter
{
    string BuildSubmitBodyJson(OperationSpec spec, EditRequest request, IReadOnlyDictionary<ImageRole, string> uploadedUrls);
}
