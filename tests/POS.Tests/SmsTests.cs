/*
 * Takes a tailoring order up to the point of being marked ready. It marks the order ready while
 * the stub licence server is down, so the SMS is only queued locally as Pending with an error. It
 * then starts the stub and syncs. The test checks that the stored phone loses its dash, that a
 * second sync sends nothing, and that with SMS switched off no message is queued.
 */
using POS.Data.Services;

namespace POS.Tests;

/// <summary>Tailoring's ready SMS queued by MarkReady and sent by SyncPendingSms to the SMS queue.</summary>
public class SmsTests
{
    /// <summary>
    /// Fills every form field with "40", saves the order and advances it twice. Id!.Value throws if
    /// the save returned no id.
    /// </summary>
    private static int ReadyForDelivery(TailorService tailor, string name, string mobile)
    {
        var form = tailor.FirstCategory();
        foreach (var f in form.Fields)
            f.Value = "40";
        var saved = tailor.SaveOrder(name, mobile, form.TailorCategoryId, null, 1, 500, 0, 100, null, form.Fields, form.Options, null);
        var id = saved.Id!.Value;
        Assert.True(tailor.Advance(id).Success && tailor.Advance(id).Success); // Cutting, Sewing
        return id;
    }

    [Fact]
    public void ReadySms_StaysPendingWhileTheServerIsDown_ThenSyncPendingSmsSendsIt()
    {
        using var shop = new TestShop();
        LicenseTests.StoreActivatedLicence(shop);
        shop.Get<SetupService>().SaveSmsEnabled(true);
        var tailor = shop.Get<TailorService>();
        var orderId = ReadyForDelivery(tailor, "Rahim", "01811-222333");

        // MarkReady still succeeds while sending fails, leaving the row Pending.
        using (new StubServer(running: false))
            Assert.True(tailor.MarkReady(orderId).Success);
        using (var db = shop.Db())
        {
            var row = db.SmsOutbox.Single();
            Assert.Equal(("01811222333", "Pending", "TailorReady", orderId.ToString()), (row.Phone, row.Status, row.RefType, row.RefId));
            Assert.StartsWith("Cannot reach license server", row.Error);
        }

        using var stub = new StubServer();
        // The first sync sends the one Pending row and marks it Synced, so the second sync finds
        // none and returns 0.
        Assert.Equal(1, tailor.SyncPendingSms());
        Assert.Equal(0, tailor.SyncPendingSms());
        using (var db = shop.Db())
        {
            var row = db.SmsOutbox.Single();
            Assert.Equal(("Synced", null, true), (row.Status, row.Error, row.SyncedAt.HasValue));
        }
        var sent = Assert.Single(stub.Store<PosStubs.SmsQueue>().Messages);
        Assert.Equal(("01711000000", "01811222333", "TailorReady", orderId.ToString()), (sent.Login, sent.Phone, sent.RefType, sent.RefId));
        Assert.Equal("Dear Rahim, your tailor order TOR-0001 is ready for delivery. - My Shop", sent.Message);

        // With SMS off, marking another order ready queues nothing.
        shop.Get<SetupService>().SaveSmsEnabled(false);
        // With SMS disabled, MarkReady succeeds but the outbox stays at one row and the stub queue
        // at one message.
        Assert.True(tailor.MarkReady(ReadyForDelivery(tailor, "Karim", "01922333444")).Success);
        using (var db = shop.Db())
            Assert.Equal(1, db.SmsOutbox.Count());
        Assert.Single(stub.Store<PosStubs.SmsQueue>().Messages);
    }
}
