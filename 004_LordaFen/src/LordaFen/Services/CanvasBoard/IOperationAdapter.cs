/*
 * Operation adapter: an id, a request-to-JSON builder, and a parser that turns a response into an
 * EditResult.
 */
namespace LordaFen.Services.CanvasBoard;

public interface IOperationAdapter
{
    string OperationId { get; }

    string BuildPayloadJson(EditRequest request);

    EditResult ParseResponse(string responseBody);
}
