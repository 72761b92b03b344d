/*
 * Shows a sign-in QR code, tracks its status and, once the server hands out a login code,
 * exchanges that code for tokens. Loading the window or pressing refresh creates a code through
 * the injected service, renders it as an image and polls its status every two seconds. Polling
 * runs under a token source that each new code and the window closing cancel. Awaits resume on the
 * UI thread so results can touch the controls directly. A successful exchange stores an
 * AuthSession for GetLoginResult and closes the window with DialogResult true.
 */
using LordaFen.Services;
using BrareRia.Common;
using BrareRia.Services;
using QRCoder;
using SilverUtil.Configuration;
using SilverUtil.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace Dialogs {
  public sealed partial class QrLoginWindow : Window {
    /// <summary>
    /// Only this dependency is null-checked; the device fields below are stored as given and passed
    /// unchanged into the consume request.
    /// </summary>
    private readonly IQrLoginService qrLoginService;
    private readonly string deviceId;
    private readonly string deviceName;
    private readonly string osName;
    private readonly string appVersion;
    private readonly bool persistLogin;
    /// <summary>
    /// Replaced for every new code; cancelling it stops both the two-second delays and the poll
    /// loop that uses its token.
    /// </summary>
    private CancellationTokenSource pollCancellation;
    private string qrId;
    /// <summary>
    /// Set just before the login code is exchanged, so a repeated status for the same code does not
    /// start a second exchange.
    /// </summary>
    private bool consumeStarted;
    /// <summary>
    /// Stays null unless an exchange returns both tokens, so a cancelled or closed window yields
    /// null from GetLoginResult.
    /// </summary>
    private AuthSession loginResult;

    public QrLoginWindow(IQrLoginService qrLoginService, string deviceId, string deviceName, string osName, string appVersion, bool persistLogin) {
      InitializeComponent();
      this.qrLoginService = qrLoginService ?? throw new ArgumentNullException(ResourceStrings.fqv(-1226301109));
      this.deviceId = deviceId;
      this.deviceName = deviceName;
      this.osName = osName;
      this.appVersion = appVersion;
      this.persistLogin = persistLogin;
      Loaded += OnLoaded;
      Closed += OnClosed;
    }

    public AuthSession GetLoginResult() {
      return loginResult;
    }

    private void SetLoginResult(AuthSession session) {
      loginResult = session;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e) {
      Log(ResourceStrings.fqv(-1226297789));
      // Queues the first code creation on the dispatcher instead of running it inside the Loaded
      // handler.
      await Dispatcher.InvokeAsync(new Func<Task>(RefreshQrAsync));
    }

    private void OnClosed(object sender, EventArgs e) {
      // Stops the poll loop when the window closes for any reason; the pending delay then throws
      // OperationCanceledException, which CreateQrAsync catches.
      CancelPolling();
    }

    private async Task RefreshQrAsync() {
      await CreateQrAsync().ConfigureAwait(true);
    }

    private async Task CreateQrAsync() {
      // Cancels the previous code's loop before its token source is replaced, so refreshing does
      // not leave two loops polling.
      CancelPolling();
      pollCancellation = new CancellationTokenSource();
      consumeStarted = false;
      SetStatus(ResourceStrings.fqv(-1226301200), ResourceStrings.fqv(-1226297517), null, false);
      qrImage.Source = null;
      Log(ResourceStrings.fqv(-1226301419) + Messages.CreatePath);
      try {
        QrLoginCreateResult created = await qrLoginService.CreateQrLoginAsync().ConfigureAwait(true);
        // A reply without an id or content cannot be shown or polled, so it ends here with a
        // visible failure message and no polling.
        if (created == null || string.IsNullOrWhiteSpace(created.QrId) || string.IsNullOrWhiteSpace(created.QrContent)) {
          SetStatus(ResourceStrings.fqv(-1226301345), ResourceStrings.fqv(-1226168030), ResourceStrings.fqv(-1226116873), true);
          Log(ResourceStrings.fqv(-1226301320));
          return;
        }

        qrId = created.QrId;
        // Logs only the length of the content, not the content itself.
        Log(string.Format(ResourceStrings.fqv(-1226301037), created.QrContent?.Length ?? 0));
        qrImage.Source = CreateQrImage(created.QrContent);
        Log(string.Format(ResourceStrings.fqv(-1226301012), qrImage.Source != null));
        SetStatus(ResourceStrings.fqv(-1226297566), ResourceStrings.fqv(-1226297517), null, false);
        Log(ResourceStrings.fqv(-1226300989) + qrId);
        // Runs until the loop returns or the token is cancelled; exceptions from polling or from
        // the exchange land in the handlers below.
        await PollStatusAsync(pollCancellation.Token).ConfigureAwait(true);
      } catch (OperationCanceledException) {
        Log(ResourceStrings.fqv(-1226300959));
      } catch (Exception ex) {
        // Any other failure, such as a service error or an invalid base64 image, becomes an error
        // status with its message shown; the refresh button can then start over.
        SetStatus(ResourceStrings.fqv(-1226301179), ResourceStrings.fqv(-1226168030), ResourceStrings.fqv(-1226116873), true);
        Log(ResourceStrings.fqv(-1226301144) + ex.Message);
      }
    }

    private async Task PollStatusAsync(CancellationToken cancellationToken) {
      while (!cancellationToken.IsCancellationRequested) {
        Log(ResourceStrings.fqv(-1226297455) + qrId + ResourceStrings.fqv(-1226297434) + Messages.StatusPath);
        // Reads the qrId field rather than a copy, so it always asks about the most recently
        // created code.
        QrLoginStatusResult status = await qrLoginService.GetQrLoginStatusAsync(qrId).ConfigureAwait(true);
        // A null reply is treated as temporary: the message is shown and polling retries after the
        // usual delay rather than stopping.
        if (status == null) {
          SetStatus(ResourceStrings.fqv(-1226297394), ResourceStrings.fqv(-1226297359), ResourceStrings.fqv(-1226297370), true);
          await Task.Delay(TimeSpan.FromSeconds(2d), cancellationToken).ConfigureAwait(true);
          continue;
        }

        // Trimming and lowercasing make the match tolerant of spacing and case; a null status
        // becomes empty and falls through to the final else.
        string state = (status.Status ?? string.Empty).Trim().ToLowerInvariant();
        // The same resource string also serves as a tone key in ResolveBrush.
        if (state == ResourceStrings.fqv(-1226171040)) {
          SetStatus(ResourceStrings.fqv(-1226297566), ResourceStrings.fqv(-1226297517), null, false);
        } else if (state == ResourceStrings.fqv(-1226297571)) {
          // Shows a message but does not return, so polling carries on after the delay.
          SetStatus(ResourceStrings.fqv(-1226297528), ResourceStrings.fqv(-1226297489), ResourceStrings.fqv(-1226113154), true);
        } else if (state == ResourceStrings.fqv(-1226297585)) {
          // The exchange runs at most once per confirmation. The flag is cleared when the
          // exchange fails, and polling has already stopped by then, or when a new code is created.
          if (!consumeStarted) {
            SetStatus(ResourceStrings.fqv(-1226297503), ResourceStrings.fqv(-1226297517), null, false);
            consumeStarted = true;
            await ConsumeLoginAsync(status.LoginCode, cancellationToken).ConfigureAwait(true);
            return;
          }
        } else if (state == ResourceStrings.fqv(-1226297537)) {
          // This and the next two branches return, ending polling for this code until a refresh
          // creates a new one.
          SetStatus(ResourceStrings.fqv(-1226301308), ResourceStrings.fqv(-1226297489), ResourceStrings.fqv(-1226301259), true);
          return;
        } else if (state == ResourceStrings.fqv(-1226297552)) {
          SetStatus(ResourceStrings.fqv(-1226301268), ResourceStrings.fqv(-1226297359), ResourceStrings.fqv(-1226297370), true);
          return;
        } else if (state == ResourceStrings.fqv(-1226170618)) {
          SetStatus(ResourceStrings.fqv(-1226301231), ResourceStrings.fqv(-1226297359), ResourceStrings.fqv(-1226297370), true);
          return;
        } else {
          SetStatus(ResourceStrings.fqv(-1226297566), ResourceStrings.fqv(-1226297517), null, false);
        }

        // Cancelling during this wait throws instead of looping again, which ends the loop through
        // the catch in CreateQrAsync.
        await Task.Delay(TimeSpan.FromSeconds(2d), cancellationToken).ConfigureAwait(true);
      }
    }

    private async Task ConsumeLoginAsync(string loginCode, CancellationToken cancellationToken) {
      if (string.IsNullOrWhiteSpace(loginCode)) {
        SetStatus(ResourceStrings.fqv(-1226297803), ResourceStrings.fqv(-1226168030), ResourceStrings.fqv(-1226116873), true);
        consumeStarted = false;
        return;
      }

      QrLoginConsumeRequest request = new QrLoginConsumeRequest {
        LoginCode = loginCode,
        PersistLogin = persistLogin,
        Trusted = persistCheckBox.IsChecked == true,
        DeviceId = deviceId,
        DeviceName = deviceName,
        Os = osName,
        AppVersion = appVersion
      };
      QrLoginConsumeResultData result = await qrLoginService.ConsumeQrLoginAsync(request).ConfigureAwait(true);
      // Both tokens are required; a partial reply is reported as a failure and clears the flag so
      // a later confirmation could try again.
      if (result == null || string.IsNullOrWhiteSpace(result.AccessToken) || string.IsNullOrWhiteSpace(result.RefreshToken)) {
        SetStatus(ResourceStrings.fqv(-1226297766), ResourceStrings.fqv(-1226168030), ResourceStrings.fqv(-1226116873), true);
        consumeStarted = false;
        return;
      }

      DateTimeOffset? expiresAt = AuthTokenSnapshot.ComputeExpiresAtUtc(result.ExpiresInSeconds);
      // A blank device id from the server falls back to the one this window was given.
      SetLoginResult(AuthSession.Create(result.AccessToken, result.RefreshToken, expiresAt, result.RawResponse, null,
          string.IsNullOrWhiteSpace(result.DeviceId) ? deviceId : result.DeviceId));
      // Setting DialogResult ends the modal dialog; Close then raises Closed, which cancels the
      // token source.
      DialogResult = true;
      Close();
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e) {
      // The returned task is not awaited, so the click handler returns at once while creation and
      // polling continue on the UI thread.
      CreateQrAsync();
    }

    private void OnOpenGuideClick(object sender, RoutedEventArgs e) {
      try {
        // The path is built from a fixed relative name, and the shell opens it with its default
        // handler; failures are only logged.
        string path = DrareriaEnvironment.Combine(ResourceStrings.fqv(-1226301120));
        Process.Start(new ProcessStartInfo {
          FileName = path,
          UseShellExecute = true
        });
      } catch ( Exception ex ) {
        Log(ResourceStrings.fqv(-1226301086) + ex.Message);
      }
    }

    private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
      if ( e.ButtonState == MouseButtonState.Pressed ) {
        // DragMove requires the left button to be held, which this check ensures.
        DragMove();
      }
    }

    private void OnHelpButtonClick(object sender, RoutedEventArgs e) {
      helpPopup.IsOpen = true;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) {
      DialogResult = false;
      Close();
    }

    private void CancelPolling() {
      try {
        // Null before the first code is created; any exception from Cancel is swallowed so closing
        // or refreshing still proceeds.
        pollCancellation?.Cancel();
      } catch {
      }
    }

    /// <summary>
    /// Tries, in order: embedded base64 image data, a direct http or https image link, and finally
    /// encoding the text itself as a QR code.
    /// </summary>
    private static BitmapImage CreateQrImage(string content) {
            if (string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

      string text = content.Trim();
        // If the prefix matches but the marker is missing, the text falls through to the URL and
        // QR checks.
        if ( text.StartsWith(ResourceStrings.fqv(-1226300795), StringComparison.OrdinalIgnoreCase) ) {
          int markerIndex = text.IndexOf(ResourceStrings.fqv(-1226300748), StringComparison.OrdinalIgnoreCase);
          if ( markerIndex > -1 ) {
            // Convert.FromBase64String throws FormatException on bad data, which surfaces as the
            // error status in CreateQrAsync.
            return LoadBitmap(Convert.FromBase64String(text.Substring(markerIndex + 7)));
          }
        }

        if ( Uri.IsWellFormedUriString(text, UriKind.Absolute) ) {
          Uri uri = new Uri(text, UriKind.Absolute);
          if ( uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ) {
            if ( IsImageUrl(uri) ) {
              BitmapImage image = new BitmapImage();
              image.BeginInit();
              image.CacheOption = BitmapCacheOption.OnLoad;
              image.UriSource = uri;
              image.EndInit();
              // A remote image that is still downloading cannot be frozen, so it is returned
              // unfrozen and fills in when the download finishes.
              if ( !image.IsDownloading ) {
                image.Freeze();
              }
              return image;
            }
          }
        }

      QRCodeGenerator generator = new QRCodeGenerator();
        // Medium error correction, no forced UTF-8 or BOM, and version -1, which lets the library
        // choose the smallest version that fits.
        PngByteQRCode qrCode = new PngByteQRCode(generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M, false, false, QRCodeGenerator.EciMode.Default, -1));
      // Renders eight pixels per module with the quiet zone border included.
      return LoadBitmap(qrCode.GetGraphic(8, true));
    }

    private static BitmapImage LoadBitmap(byte[] data) {
      if ( data == null || data.Length == 0 ) {
        return null;
      }

      BitmapImage image = new BitmapImage();
      using ( MemoryStream stream = new MemoryStream(data) ) {
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, which allows the stream to be disposed
        // when the using block ends.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
      }

      return image;
    }

    private static bool IsImageUrl(Uri uri) {
      // Only the path is tested, so a query string or fragment does not affect the extension
      // match.
      string path = (uri?.AbsolutePath ?? string.Empty).ToLowerInvariant();
        return path.EndsWith(ResourceStrings.fqv(-1226167676)) || path.EndsWith(ResourceStrings.fqv(-1226153032)) ||
               path.EndsWith(ResourceStrings.fqv(-1226153043)) || path.EndsWith(ResourceStrings.fqv(-1226153002)) ||
               path.EndsWith(ResourceStrings.fqv(-1226153055));
    }

    private void SetStatus(string status, string tone, string message, bool showMessage) {
      statusText.Text = status;
      System.Windows.Media.Brush brush = ResolveBrush(tone);
      // A null brush leaves the current foreground colour in place.
      if ( brush != null ) {
        statusText.Foreground = brush;
      }
      SetMessage(message, brush, showMessage);
    }

    private void SetMessage(string message, System.Windows.Media.Brush brush, bool visible) {
            if (messageBorder == null || messageText == null)
            {
                return;
            }

      // Hiding also clears the text, so an old message does not reappear when the panel is shown
      // again.
      if ( !visible ) {
        messageBorder.Visibility = Visibility.Collapsed;
        messageText.Text = string.Empty;
        return;
      }

      messageBorder.Visibility = Visibility.Visible;
      // With no brush, the border and text keep the colours from the previous message.
      if ( brush != null ) {
        messageBorder.BorderBrush = brush;
        messageText.Foreground = brush;
      }
      messageText.Text = message ?? string.Empty;
    }

    private static System.Windows.Media.Brush ResolveBrush(string tone) {
      string key = (tone ?? string.Empty).Trim().ToLowerInvariant();
      if ( key == ResourceStrings.fqv(-1226123354) ) {
        return ParseBrush(ResourceStrings.fqv(-1226300762));
      }
      if ( key == ResourceStrings.fqv(-1226060439) ) {
        return ParseBrush(ResourceStrings.fqv(-1226300712));
      }
      if ( key == ResourceStrings.fqv(-1226164395) ) {
        return ParseBrush(ResourceStrings.fqv(-1226300726));
      }
      if ( key == ResourceStrings.fqv(-1226171040) ) {
        return ParseBrush(ResourceStrings.fqv(-1226300676));
      }
      // Any tone matching none of the four keys gets this colour.
      return ParseBrush(ResourceStrings.fqv(-1226300690));
    }

    /// <summary>
    /// The brush of a colour text; null, logged, when the text is no colour, and the status keeps
    /// the colour it has.
    /// </summary>
    private static System.Windows.Media.Brush ParseBrush(string colour) {
      try {
        return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colour));
      } catch ( Exception ex ) {
        Log("status colour " + colour + ": " + ex.Message);
        return null;
      }
    }

    private static void Log(string message) {
      // Every entry goes to the same fixed category at Info level, errors included.
      LocalLogger.Write(ResourceStrings.fqv(-1226300704), message, LogLevel.Info);
    }
  }
}
