/*
 * Runs TailorService against a fresh TestShop database for each test, covering the category and
 * measurement-template setup with its images, then orders, payments and collections, and finally
 * the status steps with the ready SMS queue. Orders are placed through the Order helper, which
 * fills the seeded Shirt form the same way each time, so the totals and order numbers asserted
 * later depend on the order in which each test calls it. Other services (AdminService,
 * SetupService, CatalogService) are read alongside to check that customer dues and settings agree
 * with the tailor records.
 */
using Microsoft.EntityFrameworkCore;
using POS.Core.Enums;
using POS.Core.Models;
using POS.Data.Services;

namespace POS.Tests;

public class TailorTests
{
    /// <summary>
    /// Looks up the seeded Shirt category by name; Single throws if it is missing or appears twice,
    /// which would fail the test early.
    /// </summary>
    private static int Shirt(TailorService t) => t.Categories().Single(x => x.Name == "Shirt").TailorCategoryId;

    /// <summary>The seeded Shirt form with Chest and Length filled and "Long Sleeve" ticked.</summary>
    private static ServiceResult Order(TailorService t, string name, string mobile, int qty, decimal price, decimal advance, DateTime? delivery = null, string chest = "40")
    {
        // The loaded form holds every field and option of the category's template, with ids that
        // the rows below must echo back.
        var form = t.LoadOrderForm(Shirt(t));
        // Only Chest and Length get values and every other field is sent as null, so a later
        // prefill shows those as empty strings.
        var values = form.Fields.Select(f => new TailorFieldRow { TailorFieldId = f.TailorFieldId, Value = f.Name switch { "Chest" => chest, "Length" => "30", _ => null } }).ToList();
        // Exactly one option is ticked, which is why detail and prefill checks expect a single
        // selected option.
        var options = form.Options.Select(o => new TailorOptionRow { TailorOptionId = o.TailorOptionId, Selected = o.Name == "Long Sleeve" }).ToList();
        // The note is passed padded with spaces, and the detail check expects it trimmed to
        // "note". Delivery defaults to today, which makes such orders count as due today on the
        // dashboard.
        return t.SaveOrder(name, mobile, form.TailorCategoryId, delivery ?? DateTime.Today, qty, price, 0, advance, " note ", values, options, null);
    }

    [Fact]
    public void Categories_Setup_AndImages()
    {
        using var shop = new TestShop();
        var t = shop.Get<TailorService>();
        // Seeded categories come back in their sort order, so a new category lands eighth.
        Assert.Equal(new[] { "Shirt", "Pant", "Panjabi", "Sherwani", "Blazer", "Women Dress", "Other" }, t.Categories().Select(x => x.Name));

        // The name is trimmed and the price rounded to two places: 1200.456 becomes 1200.46.
        var id = t.SaveCategory(0, " Coat ", 1200.456m, true).Id!.Value;
        Assert.Equal("This category name already exists.", t.SaveCategory(0, "COAT", 1, true).Message);
        // The case-insensitive duplicate check also applies when an existing category (Shirt) is
        // renamed.
        Assert.Equal("This category name already exists.", t.SaveCategory(Shirt(t), "coat", 1, true).Message);
        Assert.Equal("Enter category name.", t.SaveCategory(0, " ", 1, true).Message);
        var dto = t.GetCategory(id)!;
        Assert.Equal(("Coat", 1200.46m, 8), (dto.Name, dto.Price, t.Categories().Single(x => x.TailorCategoryId == id).SortOrder));
        // A new category starts with a required numeric Length and an optional text Remarks.
        Assert.Equal(new[] { "Length Number True", "Remarks Text False" }, dto.Fields.Select(f => $"{f.Name} {f.FieldType} {f.IsRequired}"));

        dto.Price = 1500;
        dto.Fields.RemoveAll(f => f.Name == "Remarks");
        dto.Fields.Add(new TailorFieldRow { Name = " Chest ", FieldType = TailorFieldType.Number, IsRequired = true });
        // A row with a blank name is dropped instead of rejected, so the saved template has two
        // fields, not three.
        dto.Fields.Add(new TailorFieldRow { Name = " " });
        dto.Options.Add(new TailorOptionRow { Name = "Slim", Note = " fitted " });
        dto.Options.Add(new TailorOptionRow { Name = "Lined" });
        Assert.Equal("Measurement template saved.", t.SaveSetup(dto).Message);
        var dupes = t.GetCategory(id)!;
        // "chest" differs from the saved "Chest" only by case and is still treated as a duplicate.
        dupes.Fields.Add(new TailorFieldRow { Name = "chest" });
        Assert.Equal("Measurement names must be unique.", t.SaveSetup(dupes).Message);
        Assert.Equal("Add at least one measurement field.", t.SaveSetup(new TailorCategoryDto { TailorCategoryId = id }).Message);
        Assert.Equal("Select a clothing category.", t.SaveSetup(new TailorCategoryDto()).Message);
        dto = t.GetCategory(id)!;
        Assert.Equal(1500m, dto.Price);
        // Sort orders are renumbered from 1 in list order after the removal.
        Assert.Equal(new[] { "1 Length", "2 Chest" }, dto.Fields.Select(f => $"{f.SortOrder} {f.Name}"));
        Assert.Equal(new[] { "Slim fitted", "Lined " }, dto.Options.Select(o => $"{o.Name} {o.Note}"));

        // A 7-byte array is refused, while the 64-byte arrays below are accepted.
        Assert.Equal("Use a JPG/PNG image under 800 KB.", t.AddImage(id, new byte[7], "").Message);
        foreach (var caption in new[] { "", " Close up ", "", "" })
            Assert.True(t.AddImage(id, new byte[64], caption).Success);
        Assert.Equal("Select up to 4 images for this category.", t.AddImage(id, new byte[64], "").Message);
        var images = t.GetCategory(id)!.Images;
        // Blank captions get default names by slot (Front View, Side View, Detail), while the
        // given " Close up " is trimmed and kept in slot two.
        Assert.Equal(new[] { "Front View", "Close up", "Side View", "Detail" }, images.Select(i => i.Caption));
        Assert.Equal("Image removed.", t.DeleteImage(images[0].TailorImageId).Message);
        // Deleting the same id a second time reports it missing instead of throwing.
        Assert.Equal("Image not found.", t.DeleteImage(images[0].TailorImageId).Message);
        Assert.Equal(3, t.GetCategory(id)!.Images.Count);
    }

    [Fact]
    public void Orders_LastMeasurements_Detail_Dashboard_Payments_Collections_AndCustomerDue()
    {
        using var shop = new TestShop();
        var t = shop.Get<TailorService>();
        var form = t.LoadOrderForm(Shirt(t));
        // With empty value and option lists the required Chest check fails first, even with no
        // delivery date.
        Assert.Equal("Chest is required.", t.SaveOrder("Karim", "01811222333", form.TailorCategoryId, null, 1, 100, 0, 0, null, [], [], null).Message);
        // Qty 2 at 100 gives a total of 200, and an advance of 201 exceeds it.
        Assert.Equal("Advance cannot be more than total.", Order(t, "Karim", "01811222333", 2, 100, 201).Message);
        // "0181122" has only seven digits.
        Assert.Equal("Enter customer name and an 8+ digit mobile number.", Order(t, "Karim", "0181122", 1, 100, 0).Message);

        // 3 x 450.005 = 1350.015, rounded to 1350.02, whatever total the caller sent.
        var first = Order(t, "Karim", "01811-222333", 3, 450.005m, 500);
        Assert.Equal("TOR-0001", first.Text);
        // The dashed mobile on the first order is stored as digits, so both orders belong to one
        // customer. A delivery date of yesterday makes this order overdue.
        var second = Order(t, "Karim", "01811222333", 1, 1000, 100, DateTime.Today.AddDays(-1), chest: "42");
        Assert.Equal("TOR-0002", second.Text);
        Assert.Equal("Chest is required.", Order(t, "Karim", "01811222333", 1, 100, 0, chest: " ").Message);

        // Spaces in the mobile are ignored, and the form is prefilled from that customer's latest
        // order for this category (chest 42, not 40).
        var last = t.LoadOrderForm(Shirt(t), 0, "018 1122 2333");
        Assert.Equal(("42", "30", ""), (last.Fields.Single(f => f.Name == "Chest").Value, last.Fields.Single(f => f.Name == "Length").Value, last.Fields.Single(f => f.Name == "Collar").Value));
        Assert.Equal(new[] { "Long Sleeve" }, last.Options.Where(o => o.Selected).Select(o => o.Name));

        var detail = t.GetOrder(first.Id!.Value)!;
        var customer = detail.CustomerId;
        Assert.Equal(("Karim", "01811222333", "Shirt", 3, 1350.02m, 500m, "note", TailorOrderStatus.Pending), (detail.CustomerName, detail.Mobile, detail.CategoryName, detail.Qty, detail.Total, detail.Advance, detail.Notes, detail.Status));
        Assert.Equal("40", detail.Measurements.Single(m => m.Name == "Chest").Value);
        // The seeded Shirt template has ten fields, and all are listed even when blank.
        Assert.Equal(10, detail.Measurements.Count);
        Assert.Equal("Full-length sleeves.", detail.Options.Single(o => o.Selected).Note);
        // Orders are listed newest first.
        Assert.Equal(new[] { "TOR-0002", "TOR-0001" }, t.Orders().Select(o => o.OrderNo));
        Assert.Equal(new[] { "TOR-0002" }, t.RecentCustomerOrders(customer, 1).Select(o => o.OrderNo));

        // Three steps take the first order from Pending through Cutting and Sewing to Ready.
        for (var i = 0; i < 3; i++) Assert.True(t.Advance(first.Id.Value).Success);
        Assert.Equal(new[] { "TOR-0001" }, t.Orders(TailorOrderStatus.Ready).Select(o => o.OrderNo));
        var dash = t.Dashboard();
        // Total 1350.02 + 1000 = 2350.02 and advances 500 + 100 = 600, leaving 1750.02 due. The
        // first order is Ready and due today; the second is Pending and overdue.
        Assert.Equal((2, 1, 1, 1, 1, 1750.02m, 600m, 2350.02m), (dash.OpenOrders, dash.Pending, dash.Ready, dash.DueToday, dash.Overdue, dash.TotalDue, dash.TotalAdvance, dash.TotalSales));
        var pay = t.Payments();
        Assert.Equal((2, 2350.02m, 600m, 1750.02m), (pay.OrderCount, pay.Total, pay.Advance, pay.Due));
        Assert.Equal(1750.02m, shop.Get<AdminService>().CustomerDue(customer));
        Assert.Equal(1750.02m, shop.Get<AdminService>().CustomersWithDue().Single(x => x.Id == customer).Due);

        var refused = t.MarkDelivered(first.Id.Value);
        // The refusal reports 1350.02 − 500 = 850.02 due and returns the customer id with "Due" so
        // the caller can collect.
        Assert.Equal((false, "Due ৳ 850.02. Collect payment before delivery.", customer, "Due"), (refused.Success, refused.Message, refused.Id, refused.Text));
        // The preferred order is paid first (900), the rest goes to the oldest.
        Assert.Equal(1000m, t.ApplyCollection(customer, 1000, second.Id));
        Assert.Equal((600m, 1000m), (t.GetOrder(first.Id.Value)!.Advance, t.GetOrder(second.Id!.Value)!.Advance));
        // Only the remaining 1350.02 − 600 = 750.02 is applied, and the return value is the amount
        // used, not the amount offered.
        Assert.Equal(750.02m, t.ApplyCollection(customer, 5000));
        Assert.Equal(0m, shop.Get<AdminService>().CustomerDue(customer));
        // Delivery succeeds once the customer's due is zero.
        Assert.True(t.MarkDelivered(first.Id.Value).Success);
        Assert.Equal(TailorOrderStatus.Delivered, t.GetOrder(first.Id.Value)!.Status);
    }

    [Fact]
    public void StatusesGoInOrder_AndReadyQueuesOneSmsPerOrder_OnlyWhenSmsIsOnAndThePhoneIsLong()
    {
        // Points the licence URL at a loopback port where the test expects no reply, so the queued
        // SMS later records an error and stays Pending.
        Environment.SetEnvironmentVariable("POS_LICENSE_URL", "http://127.0.0.1:9/");
        using var shop = new TestShop();
        var t = shop.Get<TailorService>();
        // A new context per count avoids reading stale rows.
        int Sms() { using var db = shop.Db(); return db.SmsOutbox.Count(); }
        var quiet = Order(t, "Asha", "01700000001", 1, 100, 100).Id!.Value;
        Assert.Equal("Next status is Cutting.", t.MarkReady(quiet).Message);
        // From Pending, both shortcuts refuse and name the next step instead.
        Assert.Equal("Next status is Cutting.", t.MarkDelivered(quiet).Message);
        // Advance returns the new status name in Text.
        Assert.Equal(new[] { "Cutting", "Sewing", "Ready" }, Enumerable.Range(0, 3).Select(_ => t.Advance(quiet).Text));
        Assert.Equal("Next status is Delivered.", t.MarkReady(quiet).Message);
        // SMS is off by default, so reaching Ready queued nothing.
        Assert.Equal(0, Sms());
        Assert.Equal("Delivered", t.Advance(quiet).Text);
        Assert.Equal("Already delivered.", t.Advance(quiet).Message);
        Assert.Equal("Already delivered.", t.MarkDelivered(quiet).Message);

        shop.Get<SetupService>().SaveSmsEnabled(true);
        var order = Order(t, "Karim", "01811-222333", 1, 100, 100);
        var shortPhone = Order(t, "Bina", "01900000003", 1, 100, 100).Id!.Value;
        var bina = shop.Get<CatalogService>().Customers().Single(c => c.CustomerName == "Bina");
        // The customer's mobile is changed to a short number after the order is placed, so her
        // Ready step must queue no message.
        bina.Mobile = "12-345";
        shop.Get<CatalogService>().SaveCustomer(bina);
        for (var i = 0; i < 3; i++) { t.Advance(order.Id!.Value); t.Advance(shortPhone); }
        Assert.True(t.MarkDelivered(order.Id!.Value).Success);

        // An order set back before Ready (as a restore can leave it) gets no second message.
        using (var db = shop.Db())
        {
            // ExecuteUpdate changes the row directly, bypassing the service's status rules.
            db.TailorOrders.Where(o => o.TailorOrderId == order.Id).ExecuteUpdate(u => u.SetProperty(o => o.Status, TailorOrderStatus.Sewing));
            Assert.True(t.MarkReady(order.Id.Value).Success);
            // Single proves there is exactly one outbox row: Karim's first Ready message, none for
            // Bina and none for the repeat Ready. The phone is stored as digits only.
            var sms = db.SmsOutbox.Single();
            Assert.Equal(("01811222333", "Dear Karim, your tailor order TOR-0002 is ready for delivery. - My Shop", "TailorReady", order.Id.ToString(), "Pending"),
                (sms.Phone, sms.Message, sms.RefType, sms.RefId, sms.Status));
            Assert.NotNull(sms.Error);
        }
    }
}
