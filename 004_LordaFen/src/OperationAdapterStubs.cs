/*
 * OperationAdapterBase meets the synchronous adapter members by throwing
 * InvalidOperationException. Subclasses supply only an operation id and a submit-body builder for
 * the asynchronous path. SubmitOperation builds its body through WatermarkRequestHelpers with a
 * count parameter and a fixed mode of "auto".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LordaFen.Services.CanvasBoard;

abstract class OperationAdapterBase : IOperationAdapter, IAsyncFunctionAdapter
{
    public abstract string OperationId { get; }

    public abstract string BuildSubmitBodyJson(OperationSpec spec, EditRequest request, IReadOnlyDictionary<ImageRole, string> images);

    protected OperationAdapterBase()
    {
    }

    public string BuildPayloadJson(EditRequest request)
    {
        throw new InvalidOperationException(OperationId + " 为异步功能，不支持同步载荷构建");
    }

    public EditResult ParseResponse(string response)
    {
        throw new InvalidOperationException(OperationId + " 为异步功能，不支持同步结果解析");
    }
}

sealed class SubmitOperation : OperationAdapterBase
{
    public override string OperationId { get { return "cut_path_runtime_submit"; } }

    public override string BuildSubmitBodyJson(OperationSpec spec, EditRequest request, IReadOnlyDictionary<ImageRole, string> images)
    {
        return WatermarkRequestHelpers.BuildRequestBody("cut_path_runtime_submit", images, new KeyValuePair<string, object>[]
        {
            new KeyValuePair<string, object>("count", GetCount(request)),
            new KeyValuePair<string, object>("mode", "auto")
        });
    }

    /// <summary>
    /// Parses the "count" parameter as an invariant-culture integer; a missing, unparsable, zero or
    /// negative value falls back to 4, so "3" gives 3 while "-2" or "abc" gives 4.
    /// </summary>
    static int GetCount(EditRequest request)
    {
        string text;
        int value;
        if (ParamAccessor.TryGetString(request, "count", out text)
            && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            && value > 0)
            return value;
        return 4;
    }
}
