/*
 * Session access: access token, active-session flag, change event, QR login completion, login
 * request, snapshot creation and clearing.
 */
using System;
using LordaFen.Bridge;

namespace LordaFen.Services;

public interface IDrareriaSessionProvider
{
    string AccessToken { get; }

    bool HasActiveSession { get; }

    event EventHandler SessionChanged;

    void CompleteQrLogin(QrLoginConsumeResult result);

    bool TryRequestLogin();

    UserSessionSnapshot CreateSnapshot();

    void ClearSession();
}
