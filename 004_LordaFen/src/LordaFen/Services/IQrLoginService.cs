/*
 * QR login lifecycle: create a login, poll its status by QR id, consume it with a request, and
 * cancel it.
 */
using System.Threading.Tasks;

namespace LordaFen.Services;

public interface IQrLoginService
{
    Task<QrLoginCreateResult> CreateQrLoginAsync();

    Task<QrLoginStatusResult> GetQrLoginStatusAsync(string qrId);

    Task<QrLoginConsumeResultData> ConsumeQrLoginAsync(QrLoginConsumeRequest request);

    Task<bool> CancelQrLoginAsync(string qrId);
}
