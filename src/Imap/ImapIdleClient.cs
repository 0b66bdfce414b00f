using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using MailKit;
using MailKit.Net.Imap;

using Microsoft.Extensions.Logging;

namespace QuaraNo.Common.Mail.Imap;

/// <summary>
///     This is based on the MailKit Sample
///     https://github.com/jstedfast/MailKit/blob/master/ImapIdle/Program.cs
///     and on the ImapClientExtension
///     https://github.com/jstedfast/MailKit/blob/master/ExchangeDemo
/// </summary>
public class ImapIdleClient : IDisposable
{
    protected readonly List<IMessageSummary> messages;
    protected readonly ILogger Logger;
    protected readonly ImapClient Client;
    protected readonly FetchRequest Request;
    protected readonly ImapIdleClientSettings IdleClientSettings;
    protected readonly CancellationToken CancellationToken;
    protected CancellationTokenSource Done;
    protected bool MessagesArrived;

    public virtual bool PrintNewMessage { get; set; }

    /// <summary>
    /// Each instance owns one connection and its own list of known messages, so it watches only one
    /// inbox. The CancellationToken ends the watch loop and every network call.
    /// </summary>
    public ImapIdleClient(ImapIdleClientSettings idleClientSettings, ILogger logger, CancellationToken cancellationToken)
    {
        Client = new ImapClient();
        Request = new FetchRequest(MessageSummaryItems.UniqueId);
        messages = new List<IMessageSummary>();
        Logger = logger;
        IdleClientSettings = idleClientSettings;
        CancellationToken = cancellationToken;
    }

    /// <summary>
    /// Searches the email-inbox and builds a list of messages, which should also run after reconnecting.
    /// </summary>
    public virtual async Task RunAsync()
    {
        try
        {
            // Cancellation during connect or the first fetch closes the connection and returns
            // before the event handlers are attached.
            await ReconnectAsync();
            await FetchMessageSummariesAsync(PrintNewMessage);
        }
        catch (OperationCanceledException)
        {
            Logger?.LogDebug("OperationCanceledException");
            await Client.DisconnectAsync(true);
            return;
        }

        // Handlers are attached only after the first fetch, so CountChanged compares the folder
        // against a list that already mirrors it.
        var folder = Client.Inbox;
        folder.CountChanged += OnCountChanged;
        folder.MessageExpunged += OnMessageExpunged;
        folder.MessageFlagsChanged += OnMessageFlagsChanged;

        await IdleAsync();

        // Handlers are detached before disconnecting.
        folder.MessageFlagsChanged -= OnMessageFlagsChanged;
        folder.MessageExpunged -= OnMessageExpunged;
        folder.CountChanged -= OnCountChanged;

        // CancellationToken.None is used because the loop usually ends when CancellationToken is
        // cancelled, which would abort the logout.
        await Client.DisconnectAsync(true, CancellationToken.None);
    }

    protected virtual async Task ReconnectAsync()
    {
        if (!Client.IsConnected)
        {
            // A null Port falls back to 143, not to the settings default of 993.
            await Client.ConnectAsync(
                IdleClientSettings.Host, IdleClientSettings.Port ?? 143,
                IdleClientSettings.SslOptions ?? MailKit.Security.SecureSocketOptions.Auto,
                CancellationToken
            );
        }

        if (!Client.IsAuthenticated)
        {
            await Client.AuthenticateAsync(IdleClientSettings.Username, IdleClientSettings.Password, CancellationToken);

            // Open folder readonly so it has no influence on the seen flags
            await Client.Inbox.OpenAsync(FolderAccess.ReadOnly, CancellationToken);
        }
    }

    protected virtual async Task FetchMessageSummariesAsync(bool print)
    {
        IList<IMessageSummary> fetched;
        while (true)
        {
            try
            {
                // Indexes 0 to -1 cover the whole folder. Only UniqueId is requested, so Envelope
                // is not fetched.
                fetched = await Client.Inbox.FetchAsync(0, -1, Request, CancellationToken);

                break;
            }
            catch (ImapProtocolException)
            {
                await ReconnectAsync();
            }
            catch (IOException)
            {
                await ReconnectAsync();
            }
        }

        // Messages expunged while the connection was down are missing from the fetch, so they leave the list.
        messages.RemoveAll(m => !fetched.Any(f => f.UniqueId == m.UniqueId));
        foreach (var message in fetched)
        {
            // UniqueId decides what is new, so a refetch after reconnecting reports only unseen
            // messages. The list keeps server order, which the expunge handler relies on when it
            // removes by index.
            if (!messages.Any(m => m.UniqueId == message.UniqueId))
            {
                if (print)
                    Logger?.LogInformation($"{Client.Inbox}: new message: msgId: {message.Envelope?.MessageId} subject: {message.Envelope?.Subject}");

                messages.Add(message);
                // The callback runs after the message is in the list, and it runs once per
                // UniqueId.
                OnNewMessage?.Invoke(message);
            }
        }
    }

    public virtual Action<IMessageSummary> OnNewMessage { get; set; }

    protected virtual async Task WaitForNewMessagesAsync()
    {
        while (true)
        {
            try
            {
                // Done lets OnCountChanged end IDLE early. Otherwise IDLE ends after 9 minutes and
                // the loop idles again.
                if (Client.Capabilities.HasFlag(ImapCapabilities.Idle))
                {
                    // Note: IMAP servers are only supposed to drop the connection after 30 minutes, so normally
                    // we'd IDLE for a max of, say, ~29 minutes... but GMail seems to drop idle connections after
                    // about 10 minutes, so we'll only idle for 9 minutes.
                    Done = new CancellationTokenSource(new TimeSpan(0, 9, 0));
                    try
                    {
                        Logger?.LogDebug("IdleAsync");
                        await Client.IdleAsync(Done.Token, CancellationToken);

                        break;
                    }
                    finally
                    {
                        Logger?.LogDebug("IdleAsync ended");
                        Done.Dispose();
                        // Done is cleared so OnCountChanged never cancels a disposed source.
                        Done = null;
                    }
                }
                else
                {
                    // We don't have IMAP IDLE... so to emulate it, we need to poll the server...
                    // poll every 1 minutes
                    await Task.Delay(new TimeSpan(0, 1, 0), CancellationToken);
                    // NOOP lets the server report count changes, which raise the folder events
                    // while polling. Done stays null in this mode.
                    await Client.NoOpAsync(CancellationToken);

                    break;
                }
            }
            catch (ImapProtocolException exc)
            {
                Logger?.LogError("IdleAsync ImapProtocolException: " + exc.Message);
                await ReconnectAsync();
                // Messages may have come or gone while the connection was down, so the list is fetched anew.
                MessagesArrived = true;
                break;
            }
            catch (IOException exc)
            {
                Logger?.LogError("IdleAsync IOException: " + exc.Message);
                await ReconnectAsync();
                // Messages may have come or gone while the connection was down, so the list is fetched anew.
                MessagesArrived = true;
                break;
            }
        }
    }

    protected virtual async Task IdleAsync()
    {
        // Each pass waits once, then fetches only if a handler flagged new arrivals or the connection
        // was made anew. The flag is reset after the fetch succeeds.
        while (!CancellationToken.IsCancellationRequested)
        {
            try
            {
                Logger?.LogDebug("calling WaitForNewMessagesAsync");
                await WaitForNewMessagesAsync();
                Logger?.LogDebug($"WaitForNewMessagesAsync messagesArrived? {MessagesArrived}");

                if (MessagesArrived)
                {
                    Logger?.LogDebug("calling FetchMessageSummariesAsync");
                    await FetchMessageSummariesAsync(PrintNewMessage);
                    MessagesArrived = false;
                }
            }
            catch (OperationCanceledException) { break; }
        }
    }

    protected virtual void OnCountChanged(object sender, EventArgs e)
    {
        var folder = (ImapFolder)sender;
        // The new count is the folder count minus the list count. For example, a folder of 12 with
        // 10 known messages means 2 arrived.
        if (folder.Count > messages.Count)
        {
            // Note: because we are keeping track of the MessageExpunged event and updating our
            // 'messages' list, we know that if we get a CountChanged event and folder.Count is
            // larger, it means that new messages have arrived.

            var arrived = folder.Count - messages.Count;
            if (arrived > 1)
                Logger?.LogDebug("\t{0} new messages have arrived.", arrived);
            else
                Logger?.LogDebug("\t1 new message has arrived.");

            // Note: your first instinct may be to fetch these new messages now, but you cannot do
            // that in this event handler (the ImapFolder is not re-entrant).
            //
            // Instead, signal the main thread to wake up from it's IDLE command so that it can
            // fetch the new messages.

            MessagesArrived = true;

            // Done is null while polling or between IDLE calls. The flag alone then triggers the
            // fetch.
            if (Done != null)
                Done.Cancel();
        }
    }

    protected virtual void OnMessageExpunged(object sender, MessageEventArgs e)
    {
        var folder = (ImapFolder)sender;
        // Expunge events can name messages not yet fetched into the list, so the index is checked
        // first.
        if (e.Index < messages.Count)
        {
            var message = messages[e.Index];

            Logger?.LogDebug("{0}: message #{1} has been expunged: {2}", folder?.Name, e.Index, message.Envelope?.Subject);
            messages.RemoveAt(e.Index);
        }
        else
            Logger?.LogDebug("{0}: message #{1} has been expunged.", folder?.Name, e.Index);
    }

    protected virtual void OnMessageFlagsChanged(object sender, MessageFlagsChangedEventArgs e)
    {
        var folder = (ImapFolder)sender;
        Logger?.LogDebug($"{folder?.Name}: flags have changed for message #{e.Index} ({e.Flags}).");
    }

    public virtual async Task<MimeKit.MimeMessage> GetMessageAsync(UniqueId uid)
    {
        // Returns null when cancelled or on any failure, so callers must handle null.
        if (CancellationToken.IsCancellationRequested) return null;

        try
        {
            Logger?.LogDebug($"GetMessageAsync:{uid}");
            return await Client.Inbox.GetMessageAsync(uid, CancellationToken);
        }
        catch (Exception e)
        {
            Logger?.LogDebug("Failed to handle message: " + e.Message);

            return null;
        }
    }

    /// <summary>
    /// Expunge the folder.
    /// This is a permanent action to remove the messages flagged for deletion.
    /// </summary>
    public virtual async Task ExpungeAsync()
    {
        await CreateReadWriteClientAsync(async tempClient =>
        {
            Logger?.LogDebug("Expunge folder");
            await tempClient.Inbox.ExpungeAsync(CancellationToken);
        });
    }

    public virtual async Task SetFlagsAsync(UniqueId uid, MessageFlags flag)
    {
        await CreateReadWriteClientAsync(async tempClient =>
        {
            Logger?.LogDebug($"SetFlagsAsync {flag} for {uid}");
            // SetFlags replaces the message's flags with the given set. Passing true asks the
            // server not to echo the new flags.
            await tempClient.Inbox.SetFlagsAsync(uid, flag, true, CancellationToken);
        });
    }

    /// <summary>
    /// Errors are logged and swallowed, so ExpungeAsync and SetFlagsAsync give callers no failure
    /// signal.
    /// </summary>
    protected virtual async Task CreateReadWriteClientAsync(Func<ImapClient, Task> action)
    {
        if (action == null) return;

        try
        {
            // use a separate client to make sure no events are sent to the main client
            using var tempClient = new ImapClient();
            await tempClient.ConnectAsync(
                IdleClientSettings.Host, IdleClientSettings.Port ?? 143,
                IdleClientSettings.SslOptions ?? MailKit.Security.SecureSocketOptions.Auto,
                CancellationToken
            );
            await tempClient.AuthenticateAsync(IdleClientSettings.Username, IdleClientSettings.Password, CancellationToken);
            // Opened read-write because the watching connection holds the inbox read-only.
            await tempClient.Inbox.OpenAsync(FolderAccess.ReadWrite, CancellationToken);

            await action.Invoke(tempClient);

            await tempClient.Inbox.CloseAsync();
            await tempClient.DisconnectAsync(true);
        }
        catch (Exception e)
        {
            Logger?.LogError(e, e.Message);
        }
    }

    public virtual void Dispose()
    {
        Client.Dispose();
        GC.SuppressFinalize(this);
    }
}
