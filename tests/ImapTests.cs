using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using Microsoft.Extensions.Logging.Abstractions;
using QuaraNo.Common.Mail.Imap;
using Xunit;

namespace QuaraNo.Common.Mail.Tests;

public class ImapTests : IClassFixture<DovecotServer>
{
    private readonly DovecotServer server;
    private readonly CancellationTokenSource stop = new();
    private readonly BlockingCollection<(UniqueId Uid, string Subject)> reported = new();

    public ImapTests(DovecotServer server)
    {
        this.server = server;
    }

    /// <summary>
    /// Watches the user's inbox as a caller does: each new message is read with GetMessageAsync from OnNewMessage.
    /// </summary>
    private (ImapIdleClient Client, Task Running) Watch(string user, ImapIdleClient watch = null)
    {
        // Unlike null, NullLogger lets the log calls evaluate their arguments, as a real logger does.
        watch ??= new ImapIdleClient(server.Settings(user), NullLogger.Instance, stop.Token);
        watch.OnNewMessage = summary => reported.Add((summary.UniqueId, watch.GetMessageAsync(summary.UniqueId).Result?.Subject));
        return (watch, Task.Run(watch.RunAsync));
    }

    private (UniqueId Uid, string Subject) Next()
    {
        Assert.True(reported.TryTake(out var message, TimeSpan.FromSeconds(30)), "no new message reported");
        return message;
    }

    private async Task StopAsync(Task running)
    {
        stop.Cancel();
        await running.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Empty(reported);
    }

    [Fact]
    public async Task ReportsMessagesThereAndArrivingOnceEach()
    {
        server.Append("watch", "first");
        var (_, running) = Watch("watch");

        Assert.Equal("first", Next().Subject);
        server.Append("watch", "second");
        Assert.Equal("second", Next().Subject);

        await StopAsync(running);
    }

    [Fact]
    public async Task GoesOnAfterTheServerDropsTheConnection()
    {
        server.Append("kick", "before");
        var watch = new DroppedWatch(server.Settings("kick"), stop.Token);
        var (_, running) = Watch("kick", watch);
        var before = Next();
        Assert.Equal("before", before.Subject);

        // The message is expunged while the watch is disconnected, so the watch hears nothing of it.
        watch.WhileDown = () =>
        {
            watch.SetFlagsAsync(before.Uid, MessageFlags.Deleted).Wait();
            watch.ExpungeAsync().Wait();
        };
        server.Kick("kick");
        // The watch reconnects before the next message arrives.
        Thread.Sleep(2000);
        server.Append("kick", "after");

        Assert.Equal("after", Next().Subject);
        await StopAsync(running);
    }

    /// <summary>
    /// Runs WhileDown when the connection has dropped, before the watch reconnects.
    /// </summary>
    private class DroppedWatch(ImapIdleClientSettings settings, CancellationToken token) : ImapIdleClient(settings, NullLogger.Instance, token)
    {
        public Action WhileDown;

        protected override Task ReconnectAsync()
        {
            if (!Client.IsConnected)
                WhileDown?.Invoke();
            return base.ReconnectAsync();
        }
    }

    [Fact]
    public async Task FlagsAndExpungesWhileWatching()
    {
        server.Append("expunge", "doomed");
        var (watch, running) = Watch("expunge");
        var doomed = Next();

        await watch.SetFlagsAsync(doomed.Uid, MessageFlags.Deleted);
        await watch.ExpungeAsync();
        // The watch hears of the expunge before the next message arrives.
        Thread.Sleep(1000);
        server.Append("expunge", "next");

        Assert.Equal("next", Next().Subject);
        using (var client = server.Connect("expunge"))
        {
            client.Inbox.Open(FolderAccess.ReadOnly);
            Assert.Equal(1, client.Inbox.Count);
        }
        await StopAsync(running);
    }
}
