using System.Text.Json.Nodes;
using QuavaRix.Stubs.Cloud;
using QuavaRix.Sync;

namespace QuavaRix.Tests.Sync;

/// <summary>The sync jobs, through the 005 classes as the desktop calls them, against the cloud stand-in.</summary>
public sealed class CloudSyncTests : IAsyncLifetime
{
    private CloudStandIn _cloud = null!;

    public async Task InitializeAsync() => _cloud = await CloudStandIn.StartAsync();

    public async Task DisposeAsync() => await _cloud.DisposeAsync();

    /// <summary>
    /// Runs forced rounds until done accepts one or most rounds have run, and returns the last
    /// round either way, so a caller that needs the outcome must assert it.
    /// </summary>
    private async Task<SyncRoundResult> RoundsUntil(SyncWorker worker, Func<SyncRoundResult, bool> done, int most = 20)
    {
        // Stays null only when most is zero or less, because then the loop never runs.
        SyncRoundResult round = null!;
        for (var i = 0; i < most; i++)
        {
            round = await worker.RunRoundAsync(force: true);
            if (done(round)) return round;
        }
        return round;
    }

    /// <summary>Two PCs of one shop whose plan is paid; the first captures its sales for the cloud.</summary>
    private (CloudShop First, CloudShop Second) TwoPcsOfAPaidShop()
    {
        // The plan is paid for 30 days from now and is set before either PC opens.
        _cloud.SetSubscription(CloudShop.LicenceKey, DateTimeOffset.UtcNow.AddDays(30));
        var first = CloudShop.Open(_cloud, "machine-1");
        SyncSwitch.Set(first.Db, true);
        return (first, CloudShop.Open(_cloud, "machine-2"));
    }

    [Fact]
    public async Task Sales_pushed_by_one_pc_reach_the_second_pc_and_a_resent_batch_is_stored_once()
    {
        var (first, second) = TwoPcsOfAPaidShop();
        using var _1 = first;
        using var _2 = second;
        first.Sell("S-1", 100m);
        first.Sell("S-2", 250.5m);
        first.Sell("S-3", 75m);
        // Each sale should queue at least one pending outbox row; the exact count is kept and
        // reused below as the number the cloud must store and the second PC must receive.
        var queued = first.Count("SELECT COUNT(*) FROM v2_sync_outbox WHERE status = 'pending'");
        Assert.True(queued >= 3);

        // The first batch reaches the cloud but its answer is lost: the same batch goes again.
        _cloud.LoseNextAnswers(1);
        var worker = first.Worker();
        var lost = await worker.RunRoundAsync(force: true);
        // The lost answer makes the first round back off, leaving the batch unacknowledged so it
        // is sent again.
        Assert.Equal(SyncRoundOutcome.BackingOff, lost.Outcome);
        // The result is not checked here; the assertions below prove the outbox drained.
        await RoundsUntil(worker, r => r.Push?.Outcome is PushOutcome.Idle or PushOutcome.Drained);

        Assert.Equal(0, first.Count("SELECT COUNT(*) FROM v2_sync_outbox WHERE status <> 'acked'"));
        // One batch was posted twice: the original and the resend after the lost answer.
        Assert.Contains(_cloud.BatchPosts(CloudShop.LicenceKey).Values, posts => posts == 2);
        var stored = _cloud.Events(CloudShop.LicenceKey);
        Assert.Equal(queued, stored.Count);
        Assert.Equal(stored.Count, stored.Select(e => e.EventId).Distinct().Count());

        // A single round on the second PC pulls everything: it reports UpToDate with all queued
        // events received.
        var pulled = await second.Worker().RunRoundAsync(force: true);
        Assert.Equal(PullOutcome.UpToDate, pulled.Pull!.Outcome);
        Assert.Equal(queued, pulled.Pull.Received);
        // The first PC's device id exists only once its worker has enrolled it during the push
        // rounds.
        var firstDevice = first.Credentials.Load()!.DeviceId;
        Assert.Equal(queued, second.Db.Read(s => Convert.ToInt64(s.Scalar(
            "SELECT COUNT(*) FROM v2_sync_inbox WHERE origin_device = @firstDevice", new { firstDevice }))));
    }

    [Fact]
    public async Task A_sequence_gap_is_answered_by_sending_the_lost_events_again()
    {
        _cloud.SetSubscription(CloudShop.LicenceKey, DateTimeOffset.UtcNow.AddDays(30));
        using var shop = CloudShop.Open(_cloud, "machine-1");
        SyncSwitch.Set(shop.Db, true);
        shop.Sell("S-1", 10m);
        shop.Sell("S-2", 20m);
        var worker = shop.Worker();
        await RoundsUntil(worker, r => r.Push?.Outcome is PushOutcome.Idle or PushOutcome.Drained);
        var device = shop.Credentials.Load()!.DeviceId;
        // Events on the cloud once the first two sales are pushed.
        var before = _cloud.Events(CloudShop.LicenceKey).Count;

        // The cloud comes back from an older copy: everything after this PC's first event is gone.
        _cloud.LoseEventsAfter(device, 1);
        shop.Sell("S-3", 30m);
        await RoundsUntil(worker, r => r.Push?.Outcome is PushOutcome.Idle or PushOutcome.Drained);

        var events = _cloud.Events(CloudShop.LicenceKey);
        // The cloud ends with its earlier count plus one, so the dropped events were sent again
        // and stored rather than lost.
        Assert.Equal(before + 1, events.Count);
        // Sequences run 1..n with no gap or repeat; for example, a count of 3 must read 1, 2, 3.
        Assert.Equal(Enumerable.Range(1, events.Count).Select(i => (long)i), events.Select(e => e.Seq).Order());
        Assert.Equal(0, shop.Count("SELECT COUNT(*) FROM v2_sync_outbox WHERE status <> 'acked'"));
    }

    [Fact]
    public async Task An_unpaid_plan_keeps_sync_off_and_a_paid_one_switches_it_on()
    {
        using var shop = CloudShop.Open(_cloud, "machine-1");
        var client = new CloudSubscriptionClient(shop.Db, shop.Api);

        var unpaid = await client.ReadAsync(shop.Activation.Current()!);
        var plan = CloudPlan.Evaluate(unpaid.Answer, DateTimeOffset.UtcNow);
        Assert.True(unpaid.IsRead);
        Assert.False(plan.CloudAllowed);
        // Reading the plan does not switch sync on by itself.
        Assert.False(SyncSwitch.IsOn(shop.Db));

        _cloud.SetSubscription(CloudShop.LicenceKey, DateTimeOffset.UtcNow.AddDays(30));
        var paid = await client.ReadAsync(shop.Activation.Current()!);
        // Evaluates the answer cached in the shop database, showing ReadAsync stored it.
        plan = CloudPlan.Evaluate(CloudSubscriptionClient.Cached(shop.Db), DateTimeOffset.UtcNow);
        Assert.True(paid.IsRead);
        Assert.True(plan is { Known: true, CloudAllowed: true });
        Assert.True(SyncSwitch.TurnOnForPlan(shop.Db));
        Assert.True(SyncSwitch.IsOn(shop.Db));
    }

    [Fact]
    public async Task The_mirror_snapshot_goes_up_in_chunks_and_is_committed()
    {
        _cloud.SetSubscription(CloudShop.LicenceKey, DateTimeOffset.UtcNow.AddDays(30));
        // A 512-byte chunk size makes even this small database go up in more than one chunk.
        _cloud.ChunkSize = 512;
        using var shop = CloudShop.Open(_cloud, "machine-1");
        SyncSwitch.Set(shop.Db, true);
        shop.Sell("S-1", 10m);

        var seen = new List<SnapshotOutcome>();
        // Records every snapshot outcome until the mirror is Live or Refused, allowing up to 40
        // rounds.
        var last = await RoundsUntil(shop.Worker(), r =>
        {
            if (r.Snapshot is { } s) seen.Add(s.Outcome);
            return r.Snapshot?.Outcome is SnapshotOutcome.Live or SnapshotOutcome.Refused;
        }, most: 40);

        Assert.Equal(SnapshotOutcome.Live, last.Snapshot!.Outcome);
        // At least one round reported Uploading before the commit.
        Assert.Contains(SnapshotOutcome.Uploading, seen);
        // The commit leaves a snapshot time in the sync state.
        Assert.NotNull(shop.Db.Read(s => s.Scalar("SELECT value FROM v2_sync_state WHERE key = 'sync.mirror.snapshot_at'")));
    }

    [Fact]
    public async Task A_restore_is_downloaded_part_by_part_checked_and_staged()
    {
        // A 1024-byte part size makes the download span several parts, as asserted below.
        _cloud.PartSize = 1024;
        using var source = CloudShop.Open(_cloud, "machine-1");
        source.Sell("S-1", 10m);
        source.Sell("S-2", 20m);
        source.Db.ReleaseFileHandles();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        _cloud.SetRestoreSource(CloudShop.LicenceKey, source.Db.Path);

        using var pc = CloudShop.Open(_cloud, "machine-2");
        // The second PC enrols first; the restore client signs its calls with the credentials this
        // stores.
        var enrolled = await new DeviceEnrolment(pc.Db, pc.Api, pc.Credentials).EnrolAsync(pc.Activation.Current()!);
        Assert.True(enrolled.IsEnrolled);
        var client = new CloudRestoreClient(pc.Api, pc.Credentials);
        var offer = await client.CheckAsync();
        Assert.True(offer.Available && offer.Rows > 0);
        Assert.Equal(QuavaRix.Data.Legacy.LegacyLineages.BaselineVersion(QuavaRix.Data.Legacy.LegacyLineage.SingleCounter), offer.UserVersion);

        // Requests a build, waits until it is built, then downloads every part into the PC's
        // restore folder.
        var manifest = await client.WaitUntilBuiltAsync(await client.RequestAsync());
        var download = await client.DownloadAsync(manifest, Path.Combine(pc.Folder, "restore"));
        Assert.True(manifest.Parts.Count > 1);
        Assert.Equal(manifest.Parts.Count, download.PartsDownloaded);
        var completion = await client.CompleteAsync(manifest);

        // Reads the enrolment from the PC's own database, then writes it into the downloaded copy
        // along with the completion.
        var enrolment = RestoredSync.Enrolment(pc.Db);
        var restored = new QuavaRix.Data.AgroDatabase(download.DatabasePath);
        try
        {
            restored.Write(s => RestoredSync.Apply(s, completion, enrolment, DateTimeOffset.UtcNow));
            Assert.Equal(2L, restored.Read(s => Convert.ToInt64(s.Scalar("SELECT COUNT(*) FROM sales"))));
            // The restored copy carries the two sales from the source PC but this PC's device id,
            // with sync switched on.
            Assert.Equal(enrolled.Device!.DeviceId, restored.Read(s => s.Scalar("SELECT value FROM v2_sync_state WHERE key = 'sync.device_id'")));
            Assert.True(SyncSwitch.IsOn(restored));
        }
        finally
        {
            // Releases the restored file even when an assertion fails.
            restored.ReleaseFileHandles();
        }
    }

    [Fact]
    public async Task The_doorbell_wakes_the_puller_when_another_pc_pushes()
    {
        var (seller, listener) = TwoPcsOfAPaidShop();
        using var _1 = seller;
        using var _2 = listener;
        // The listener enrols so its feed source has credentials to call with.
        await new DeviceEnrolment(listener.Db, listener.Api, listener.Credentials).EnrolAsync(listener.Activation.Current()!);
        var feed = new FeedPuller(listener.Db, new CloudFeedSource(listener.Api, listener.Credentials));
        // Asynchronous continuations keep the test's awaits from running inline inside the
        // doorbell's callback.
        var rung = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var bell = new Doorbell(listener.Http, feed, listener.Db, _ => { rung.TrySetResult(); return Task.CompletedTask; });
        using var stop = new CancellationTokenSource();
        var waiting = bell.RunAsync(stop.Token);

        var worker = seller.Worker();
        // Up to ten sales, each pushed in a forced round and given 500 ms to ring the bell; the
        // loop stops once it rings.
        for (var i = 0; i < 10 && !rung.Task.IsCompleted; i++)
        {
            seller.Sell("S-" + i, 10m);
            await worker.RunRoundAsync(force: true);
            await Task.WhenAny(rung.Task, Task.Delay(500));
        }
        // Cancelling and awaiting ends the doorbell loop before the shops are disposed.
        stop.Cancel();
        await waiting;

        Assert.True(rung.Task.IsCompleted);
        Assert.True(bell.Rings >= 1);
        Assert.NotNull(feed.Doorbell);
    }

    [Fact]
    public async Task A_doorbell_ticket_the_cloud_keeps_refusing_is_tried_again_only_after_a_wait()
    {
        _cloud.SetSubscription(CloudShop.LicenceKey, DateTimeOffset.UtcNow.AddDays(30));
        using var shop = CloudShop.Open(_cloud, "machine-1");
        await new DeviceEnrolment(shop.Db, shop.Api, shop.Credentials).EnrolAsync(shop.Activation.Current()!);
        var feed = new FeedPuller(shop.Db, new CloudFeedSource(shop.Api, shop.Credentials));
        // Answers every request with 401 and counts the requests.
        var refusing = new RefusingHandler();
        using var http = new HttpClient(refusing);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));

        await new Doorbell(http, feed, shop.Db).RunAsync(stop.Token);

        Assert.NotNull(feed.Doorbell);
        // One to three tries in 1.5 s shows the refused ticket is retried only after a wait, not
        // in a tight loop.
        Assert.InRange(refusing.Requests, 1, 3);
    }

    [Fact]
    public async Task An_event_rejected_on_this_pc_is_listed_in_the_sync_status()
    {
        _cloud.SetSubscription(CloudShop.LicenceKey, DateTimeOffset.UtcNow.AddDays(30));
        using var shop = CloudShop.Open(_cloud, "machine-1");
        SyncSwitch.Set(shop.Db, true);
        shop.Sell("S-1", 10m);
        // Corrupts the payload of every outbox row so the sale's event cannot be sent as it
        // stands.
        shop.Db.Write(s => s.Execute("UPDATE v2_sync_outbox SET payload = 'not json'"));
        var worker = shop.Worker();
        await RoundsUntil(worker, r => r.Push?.Outcome is PushOutcome.Idle or PushOutcome.Drained);

        var status = worker.Center.Refresh();

        // The bad payload is not reported as an unexpected failure; each rejected entry carries
        // client.payload_invalid and no sequence.
        Assert.NotEqual("sync.unexpected", status.LastError?.Code);
        Assert.NotEmpty(status.Rejected);
        Assert.All(status.Rejected, r => Assert.Equal(("client.payload_invalid", (long?)null), (r.Code, r.Seq)));
    }

    [Fact]
    public void A_going_back_state_whose_head_is_null_reads_head_0()
    {
        using var back = System.Text.Json.JsonDocument.Parse("""{ "main_writer": 1, "branch": 1, "head": null }""");

        // A null head is read as 0.
        Assert.Equal(0L, CloudBackClient.State(back.RootElement).Head);
    }

    [Fact]
    public async Task An_error_report_is_sent_without_the_withheld_fields()
    {
        using var shop = CloudShop.Open(_cloud, "machine-1");
        var client = new SignedErrorReportClient(shop.Api, shop.Activation);

        // The report carries a username and a signature alongside the message.
        var sent = await client.SendAsync([new JsonObject { ["message"] = "boom", ["username"] = "clerk", ["signature"] = "sig" }]);

        Assert.True(sent.IsOk);
        Assert.Single(sent.Codes);
        var report = Assert.Single(_cloud.ErrorReports);
        Assert.Equal("boom", (string?)report["message"]);
        // The message arrives but the username does not.
        Assert.Null(report["username"]);
    }

    [Fact]
    public async Task An_urdu_translation_run_with_a_refused_key_reports_the_refusal()
    {
        using var shop = CloudShop.Open(_cloud, "machine-1");
        var client = new UrduTranslationClient(shop.Db, shop.Api, shop.Activation);

        var run = await client.StartRunAsync(UrduTranslationClient.Normalise("abcd 1234"));

        Assert.False(run.IsOk);
        // The refused key is reported as not transient, with its error code.
        Assert.False(run.IsTransient);
        Assert.Equal("translation.key_invalid", run.Error.Code);
    }

    private sealed class RefusingHandler : HttpMessageHandler
    {
        /// <summary>
        /// A public field so Interlocked can take it by reference; requests may arrive
        /// concurrently.
        /// </summary>
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Interlocked.Increment(ref Requests);
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized));
        }
    }
}
