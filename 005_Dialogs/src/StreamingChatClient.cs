/*
 * Sends one chat turn to a server as a streaming request and passes the reply text, suggestion
 * buttons and completion to the caller's callbacks. StartInstall clips the question, builds a JSON
 * body from it, a snapshot of the shared history and the pages in the context, opens the stream
 * and parses it with SseStreamParser. When opening fails (other than 401), or parsing gives no
 * usable result, the same question goes to the local ChatResponder instead. Each finished turn is
 * appended to a history capped at 20 entries. Cancel moves the generation counter forward so a
 * turn that finishes later is dropped rather than recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LordaFen.Bridge;
using LordaFen.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// AI チャットサービス
// ストリーミング応答でサーバーと 1 ターンを送受信し、失敗時はローカルの応答処理へ切り替える
internal sealed class StreamingChatClient : IInstallRunner
{
    #region フィールド
    // HTTP クライアント
    private readonly IDrareriaHttpClient httpClient;

    // 会話世代
    private int generation;

    // ストリーム失敗時の応答処理
    private readonly ChatResponder fallbackResponder = new ChatResponder();

    // サーバーへ渡す会話履歴
    private readonly List<JObject> history = new List<JObject>();

    // 履歴のロックオブジェクト
    private readonly object historyLock = new object();
    #endregion

    #region コンストラクタ
    // インスタンスを生成する
    /// <param name="client">HTTP クライアント</param>
    /// <exception cref="ArgumentNullException">client が null の場合</exception>
    public StreamingChatClient(IDrareriaHttpClient client)
    {
        // A null client fails here at construction instead of on the first request.
        httpClient = client ?? throw new ArgumentNullException(ResourceStrings.fqv(-1226176477));
    }
    #endregion

    #region パブリックメソッド
    // 会話を初期化する
    // 世代を進め、進行中の応答が履歴へ追加されないようにする
    public void Cancel()
    {
        // The increment comes before the clear, so any StartInstall still running holds an older
        // number and its AppendToHistory call discards that turn.
        generation++;

        lock (historyLock)
        {
            history.Clear();
        }
    }

    // AI へ質問を送り、応答をストリーミングで受け取る
    /// <param name="question">質問本文</param>
    /// <param name="context">画面の文脈</param>
    /// <param name="onText">応答テキストを受け取る処理</param>
    /// <param name="onSuggestions">ボタン候補を受け取る処理</param>
    /// <param name="onDone">終了を受け取る処理</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    public async Task StartInstall(string question, SearchQuery context, Action<string> onText, Action<IReadOnlyList<LabelHolder>> onSuggestions, Action onDone, CancellationToken cancellationToken)
    {
        // UI スレッドの同期コンテキスト
        SynchronizationContext synchronizationContext = SynchronizationContext.Current;
        // 応答テキストを UI スレッドへ渡す
        Action<string> syncOnText = delegate (string chunk)
        {
            // Each caller callback is wrapped so it runs on the context captured when StartInstall
            // began. The awaits below use ConfigureAwait(false), so without a captured context the
            // callbacks run on whatever thread continues the stream.
            KickGuidePassIfReady(synchronizationContext, delegate
            {
                onText?.Invoke(chunk);
            });
        };
        // ボタン候補を UI スレッドへ渡す
        Action<IReadOnlyList<LabelHolder>> syncOnSuggestions = delegate (IReadOnlyList<LabelHolder> suggestions)
        {
            KickGuidePassIfReady(synchronizationContext, delegate
            {
                onSuggestions?.Invoke(suggestions);
            });
        };
        // 終了を UI スレッドへ渡す
        Action syncOnDone = delegate
        {
            KickGuidePassIfReady(synchronizationContext, delegate
            {
                onDone?.Invoke();
            });
        };

        // 質問を整える
        string clipped = ClipOverview(question);
        // A null, empty or whitespace-only question returns at once. No callback runs, onDone
        // included, and nothing is added to history.
        if (clipped.Length == 0)
        {
            return;
        }

        // 現在の世代を保つ
        int num = generation;
        // 受け取った応答本文
        StringBuilder answer = new StringBuilder();
        // 受け取った断片を本文へ加え、画面へ渡す
        Action<string> handleStreamChunk = delegate (string chunk)
        {
            // Null chunks are ignored. Every other chunk is both added to answer, which later
            // becomes the history entry, and forwarded. Fallback text and server error messages
            // also pass through here, so they are recorded as well.
            if (chunk != null)
            {
                answer.Append(chunk);
                syncOnText(chunk);
            }
        };

        // ストリームを開く
        HttpProxyStreamResponse httpResponse;
        try
        {
            // The body is built before this request, so its history snapshot holds only turns that
            // were already completed. The current question is sent as its own field.
            httpResponse = await httpClient.OpenStreamAsync(new HttpProxyRequest
            {
                Method = ResourceStrings.fqv(-1226176374),
                Url = ResourceStrings.fqv(-1226176321),
                Body = BuildRequestPayload(clipped, context),
                Headers = new Dictionary<string, string> { [ResourceStrings.fqv(-1226176343)] = ResourceStrings.fqv(-1226176292) }
            }, 30000)
                .ConfigureAwait(continueOnCapturedContext: false);
        }
        catch (Exception)
        {
            // Any exception while opening, cancellation included, is treated as a failed response
            // and leads to the fallback.
            httpResponse = null;
        }

        if (httpResponse == null || !httpResponse.Success)
        {
            // On 401 only a message is shown. There is no fallback and no onDone, and because the
            // message skips handleStreamChunk, the turn is stored with no reply.
            if (httpResponse != null && httpResponse.StatusCode == 401)
            {
                // 認証エラーを伝えて終える
                syncOnText(ResourceStrings.fqv(-1226176316));
                return;
            }

            // ストリームが使えない場合はローカルの応答処理へ切り替える
            await AskFallbackAsync(clipped, context, handleStreamChunk, syncOnSuggestions, syncOnDone, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            AppendToHistory(num, clipped, answer.ToString());
            return;
        }

        // ストリームを読み取る
        ValidationResult result = null;
        try
        {
            try
            {
                // A null stream leaves result null, which selects the fallback below.
                if (httpResponse.Stream != null)
                {
                    result = await SseStreamParser.ParseStreamAsync(httpResponse.Stream, handleStreamChunk, cancellationToken)
                        .ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation while reading reaches the caller after the finally block disposes
                // the response. No fallback, onDone or history entry follows. Other exceptions
                // become a null result.
                throw;
            }
            catch (Exception)
            {
                result = null;
            }
        }
        finally
        {
            httpResponse.Dispose();
        }

        // 有効な結果が得られない場合はローカルの応答処理へ切り替える
        if (result == null || (!result.IsEnabled() && result.Log.Length == 0 && result.GetDetail() == null))
        {
            // Any chunks streamed before a parse failure stay in answer, and the fallback's text
            // is appended after them.
            await AskFallbackAsync(clipped, context, handleStreamChunk, syncOnSuggestions, syncOnDone, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            AppendToHistory(num, clipped, answer.ToString());
            return;
        }

        if (result.GetDetail() != null)
        {
            // サーバーからのエラーを伝える
            string message = (string.IsNullOrWhiteSpace(result.ErrorMessage) ? ResourceStrings.fqv(-1226176283) : result.ErrorMessage);
            // The error message is added only when result.Log is empty.
            if (result.Log.Length == 0)
            {
                handleStreamChunk(message);
            }

            // Only the codes that IsFinishErrorCode accepts raise onDone. Other error codes end
            // the method without it, but the turn is still recorded.
            if (IsFinishErrorCode(result.GetDetail()))
            {
                syncOnDone();
            }

            AppendToHistory(num, clipped, answer.ToString());
            return;
        }

        if (!result.IsEnabled())
        {
            // A result that is not enabled but has log content gets this fixed message appended
            // and is still processed below.
            handleStreamChunk(ResourceStrings.fqv(-1226176510));
        }

        // 表示中の候補からボタンを作る
        IReadOnlyList<LabelHolder> suggestions = BuildVisibleGuideActions(result.Errors, context);
        // Suggestions go out only when at least one returned identifier matched a page in the
        // context.
        if (suggestions.Count > 0)
        {
            syncOnSuggestions(suggestions);
        }

        // onDone is raised only for a valid result. Otherwise the turn is recorded without
        // signalling completion.
        if (result.IsValid())
        {
            syncOnDone();
        }

        AppendToHistory(num, clipped, answer.ToString());
    }
    #endregion

    #region プライベートメソッド
    // 質問本文を整え、最大 500 文字に切り詰める
    /// <param name="text">質問本文</param>
    private static string ClipOverview(string text)
    {
        // Null becomes empty, and trimming happens before the length check. A 505-character
        // question with five leading spaces is kept whole at 500, while 505 characters with no
        // spaces are cut to the first 500.
        string num = (text ?? string.Empty).Trim();
        if (num.Length <= 500)
        {
            return num;
        }

        return num.Substring(0, 500);
    }

    // サーバーへ送る JSON を組み立てる
    /// <param name="text">質問本文</param>
    /// <param name="context">画面の文脈</param>
    private string BuildRequestPayload(string text, SearchQuery context)
    {
        // 履歴を写し取る
        JArray jArray;
        lock (historyLock)
        {
            // The list is copied under the lock so a concurrent AppendToHistory cannot change it
            // while it is turned into the JArray.
            object[] content = history.ToArray();
            jArray = new JArray(content);
        }

        // 表示中の候補を並べる
        JArray jArray2 = new JArray();
        if (context?.GetFilters() != null)
        {
            foreach (AssistantPage item in context.GetFilters())
            {
                // Pages with a null or empty key are skipped. A null title is sent as an empty
                // string.
                if (item != null && !string.IsNullOrEmpty(item.GetPageKey()))
                {
                    jArray2.Add(new JObject
                    {
                        [ResourceStrings.fqv(-1226176424)] = item.GetPageKey(),
                        [ResourceStrings.fqv(-1226176434)] = (item.Title ?? string.Empty)
                    });
                }
            }
        }

        // Each request carries a new Guid string, the question, the history snapshot, and a nested
        // object holding the search text, the local version string and the page list.
        return new JObject
        {
            [ResourceStrings.fqv(-1226176446)] = Guid.NewGuid().ToString(ResourceStrings.fqv(-1226176399)),
            [ResourceStrings.fqv(-1226176360)] = text,
            [ResourceStrings.fqv(-1226176407)] = jArray,
            [ResourceStrings.fqv(-1226176101)] = new JObject
            {
                [ResourceStrings.fqv(-1226176115)] = context?.GetSearchText(),
                [ResourceStrings.fqv(-1226176070)] = AppVersionProvider.GetLocalVersionInfo().GetVersionString(),
                [ResourceStrings.fqv(-1226176091)] = jArray2
            }
        }.ToString(Formatting.None);
    }

    // サーバーが返した識別子のうち、表示中の候補に一致するものからボタン候補を作る
    /// <param name="terms">サーバーが返した識別子</param>
    /// <param name="context">画面の文脈</param>
    private static IReadOnlyList<LabelHolder> BuildVisibleGuideActions(IEnumerable<string> terms, SearchQuery context)
    {
        List<LabelHolder> list = new List<LabelHolder>();
        // No identifiers or no pages gives an empty list, and the caller then sends no
        // suggestions.
        if (terms == null || context?.GetFilters() == null)
        {
            return list;
        }

        using (IEnumerator<string> enumerator = terms.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                string sourceId = enumerator.Current;
                // Empty identifiers, and one equal to the context's search text, are skipped. The
                // comparison is ordinal, so case matters.
                if (string.IsNullOrEmpty(sourceId) || string.Equals(sourceId, context.GetSearchText(), StringComparison.Ordinal))
                {
                    continue;
                }

                // The first page whose key matches wins. Duplicates are not removed, so an
                // identifier that appears twice produces two buttons.
                AssistantPage match = context.GetFilters().FirstOrDefault(page => string.Equals(page.GetPageKey(), sourceId, StringComparison.Ordinal));
                if (match != null)
                {
                    // The label wraps the page title between two fixed strings, and the note
                    // stores the matched key.
                    LabelHolder label = new LabelHolder
                    {
                        Label = ResourceStrings.fqv(-1226176047) + match.Title + ResourceStrings.fqv(-1226176062)
                    };
                    label.SetNote(sourceId);
                    list.Add(label);
                }
            }
        }

        return list;
    }

    // 会話を終えるエラーコードかどうかを判定する
    /// <param name="value">エラーコード</param>
    private static bool IsFinishErrorCode(string value)
    {
        // Exact ordinal comparison against three fixed codes.
        return string.Equals(value, ResourceStrings.fqv(-1226176007), StringComparison.Ordinal) || string.Equals(value, ResourceStrings.fqv(-1226176022), StringComparison.Ordinal) || string.Equals(value, ResourceStrings.fqv(-1226176234), StringComparison.Ordinal);
    }

    // ローカルの応答処理で質問に答える
    /// <param name="text">質問本文</param>
    /// <param name="context">画面の文脈</param>
    /// <param name="onText">応答テキストを受け取る処理</param>
    /// <param name="onSuggestions">ボタン候補を受け取る処理</param>
    /// <param name="onDone">終了を受け取る処理</param>
    /// <param name="cancellationToken">キャンセルトークン</param>
    private async Task AskFallbackAsync(string text, SearchQuery context, Action<string> onText, Action<IReadOnlyList<LabelHolder>> onSuggestions, Action onDone, CancellationToken cancellationToken)
    {
        // StartInstall passes handleStreamChunk as onText here, so the local reply is added to
        // answer just as streamed text is.
        await fallbackResponder.StartInstall(text, context, onText, onSuggestions, onDone, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    // 会話履歴へ 1 ターンを追加する
    /// <param name="generation">質問時の会話世代</param>
    /// <param name="userText">ユーザーの質問</param>
    /// <param name="assistantText">AI の応答</param>
    private void AppendToHistory(int generation, string userText, string assistantText)
    {
        // 初期化後に届いた応答は捨てる
        if (generation != this.generation)
        {
            // The turn was started before the last Cancel, so it is dropped.
            return;
        }

        // 直近 20 件だけを残す
        lock (historyLock)
        {
            // The user entry is always added. The assistant entry is added only when the reply has
            // non-whitespace text.
            history.Add(new JObject
            {
                [ResourceStrings.fqv(-1226176255)] = ResourceStrings.fqv(-1226176202),
                [ResourceStrings.fqv(-1226176213)] = userText
            });
            if (!string.IsNullOrWhiteSpace(assistantText))
            {
                history.Add(new JObject
                {
                    [ResourceStrings.fqv(-1226176255)] = ResourceStrings.fqv(-1226176163),
                    [ResourceStrings.fqv(-1226176213)] = assistantText
                });
            }

            if (history.Count > 20)
            {
                // The cap counts entries, not turns. With 19 entries a full turn makes 21, and
                // RemoveRange(0, 1) drops the oldest, which can split a pair at the front.
                history.RemoveRange(0, history.Count - 20);
            }
        }
    }

    // 同期コンテキストがあればそこへ処理を送り、なければその場で実行する
    /// <param name="synchronizationContext">UI スレッドの同期コンテキスト</param>
    /// <param name="body">実行する処理</param>
    private static void KickGuidePassIfReady(SynchronizationContext synchronizationContext, Action body)
    {
        // With no context, body runs synchronously on the calling thread.
        if (synchronizationContext == null)
        {
            body();
            return;
        }

        // Post queues body and returns without waiting, so callbacks run later on that context
        // while StartInstall carries on.
        synchronizationContext.Post(state => body(), null);
    }
    #endregion
}
