/*
 * Copies the local point-of-sale database to a remote sync server and rebuilds the local database
 * from that server. Upload reads each table as a projection keyed by local ids and sends the rows
 * through SyncServerClient.Push in a fixed order. First goes a master batch of users, company and
 * lookups. Then items, purchases with their details, stock transactions and sales with their
 * details go in chunks of 300, and a final batch carries returns, batches, receipts, payments and
 * tailoring data. After a full upload, a fingerprint of the local data is saved so that a later
 * non-forced Upload can skip every push when nothing changed. Restore fetches a payload, wipes and
 * reinserts the business tables in one transaction, and clears that fingerprint; CanSync,
 * SaveAutoUpload and TryAutoUpload decide who may sync and keep the settings for unattended
 * uploads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;
using POS.Core.Licensing;
using POS.Core.Models;
using POS.Core.Security;

namespace POS.Data.Services;

/// <summary>Upload local DB to POS cloud (owner or admin only) or restore it from the cloud.</summary>
public sealed class SyncService
{
    /// <summary>
    /// Each method asks this factory for its own short-lived context and disposes it when the
    /// method ends, so no tracked entities are shared between calls.
    /// </summary>
    private readonly IDbContextFactory<PosDbContext> _factory;

    public SyncService(IDbContextFactory<PosDbContext> factory) => _factory = factory;

    /// <summary>
    /// Runs the whole upload and returns the first failure it meets or a success message. With
    /// forceFull false, an unchanged database is answered locally without any network call. Every
    /// batch carries the same mobile, location code, user name, password and device id alongside
    /// its rows.
    /// </summary>
    public ServiceResult Upload(string adminPassword, User currentUser, AppConfiguration config, bool forceFull = false)
    {
        // Counter PCs, licences with online sync off, a missing user and users who are neither
        // owner nor Admin are all turned away here, before any database work.
        var allow = CanSync(config, currentUser, upload: true);
        if (!allow.Success) return allow;

        // A null licence mobile stays null after the null-conditional Trim and fails the check
        // below, the same as a blank one.
        var mobile = config.LicenseMobile?.Trim();
        if (string.IsNullOrWhiteSpace(mobile))
            return ServiceResult.Fail("License mobile is missing. Activate license first.");
        if (string.IsNullOrWhiteSpace(adminPassword))
            return ServiceResult.Fail("Enter your admin password.");

        using var db = _factory.CreateDbContext();
        // This is the no-change shortcut. forceFull skips it and always pushes every table.
        if (!forceFull)
        {
            var lastCfg = db.Configurations.AsNoTracking().First();
            // All three conditions must hold. After a Restore the fingerprint is null, so the
            // first upload that follows is always a full one.
            if (lastCfg.CloudLastUploadAt.HasValue &&
                !string.IsNullOrEmpty(lastCfg.CloudLastUploadFingerprint) &&
                ComputeLocalFingerprint(db) == lastCfg.CloudLastUploadFingerprint)
            {
                // No batch goes to the server on this path, so the password is checked locally
                // against the current user's stored hash. A wrong password fails even when the
                // data is up to date.
                return !PasswordHasher.Verify(adminPassword, currentUser.PasswordHash)
                    ? ServiceResult.Fail("Wrong password.")
                    : ServiceResult.Ok("Cloud is already up to date (no local changes since last upload).");
            }
        }

        // One timestamp for the whole run, stamped as updatedAt on every row of every batch, so
        // all rows of one upload share the same value.
        var now = DateTime.UtcNow;
        // A blank licence location code falls back to "MAIN". Restore uses the same rule, so both
        // directions address the same location.
        var locationCode = string.IsNullOrWhiteSpace(config.LicenseLocationCode)
            ? "MAIN"
            : config.LicenseLocationCode.Trim();

        // Every sale is read into memory up front. Its enums are sent as their int values, and
        // Restore casts them back.
        var sales = db.Sales.AsNoTracking()
            .Select(s => new
            {
                localSaleId = s.SaleId,
                invoiceNo = s.InvoiceNo,
                saleDate = s.SaleDate,
                localCustomerId = s.CustomerId,
                localUserId = s.UserId,
                localCounterId = s.CounterId,
                subTotal = s.SubTotal,
                discount = s.Discount,
                vat = s.Vat,
                grandTotal = s.GrandTotal,
                paid = s.Paid,
                paymentMethod = (int)s.PaymentMethod,
                status = (int)s.Status,
                updatedAt = now,
            })
            .ToList();

        // All sale lines are loaded now and split per sales chunk later, by matching localSaleId
        // against the ids in each chunk.
        var saleDetails = db.SaleDetails.AsNoTracking()
            .Select(d => new
            {
                localSaleDetailId = d.SaleDetailId,
                localSaleId = d.SaleId,
                localItemId = d.ItemId,
                qty = d.Qty,
                saleRate = d.SaleRate,
                costRate = d.CostRate,
                discount = d.Discount,
                amount = d.Amount,
                profit = d.Profit,
                lineDescription = d.LineDescription,
                updatedAt = now,
            })
            .ToList();

        // Password hashes are uploaded so that Restore can write them back unchanged. A user
        // without a role is sent with the role name "Cashier".
        var users = db.Users.AsNoTracking()
            .Include(x => x.Role)
            .Select(u => new
            {
                localUserId = u.UserId,
                userName = u.UserName,
                fullName = u.FullName,
                mobile = u.Mobile,
                passwordHash = u.PasswordHash,
                roleName = u.Role == null ? "Cashier" : u.Role.RoleName,
                isOwner = u.IsOwner,
                isActive = u.IsActive,
                allowMobileApp = u.AllowMobileApp,
                updatedAt = now,
            })
            .ToList();

        // Items keep their local category, brand and unit ids, which refer to rows already sent in
        // the master batch.
        var items = db.Items.AsNoTracking()
            .Select(i => new
            {
                localItemId = i.ItemId,
                itemCode = i.ItemCode,
                barcode = i.Barcode,
                itemName = i.ItemName,
                localCategoryId = i.CategoryId,
                localBrandId = i.BrandId,
                localUnitId = i.UnitId,
                buyPrice = i.BuyPrice,
                salePrice = i.SalePrice,
                minStock = i.MinStock,
                isActive = i.IsActive,
                updatedAt = now,
            })
            .ToList();

        // Purchases are sent in chunks further down, each chunk together with its own purchase
        // lines.
        var purchases = db.Purchases.AsNoTracking()
            .Select(p => new
            {
                localPurchaseId = p.PurchaseId,
                invoiceNo = p.InvoiceNo,
                purchaseDate = p.PurchaseDate,
                localSupplierId = p.SupplierId,
                localUserId = p.UserId,
                totalAmount = p.TotalAmount,
                remarks = p.Remarks,
                updatedAt = now,
            })
            .ToList();

        // Purchase lines are loaded in full and filtered per purchases chunk by localPurchaseId.
        var purchaseDetails = db.PurchaseDetails.AsNoTracking()
            .Select(d => new
            {
                localPurchaseDetailId = d.PurchaseDetailId,
                localPurchaseId = d.PurchaseId,
                localItemId = d.ItemId,
                qty = d.Qty,
                buyPrice = d.BuyPrice,
                amount = d.Amount,
                updatedAt = now,
            })
            .ToList();

        // Stock movements keep their type as an int and their referenceId as stored, with no
        // mapping.
        var stockTransactions = db.StockTransactions.AsNoTracking()
            .Select(t => new
            {
                localTransactionId = t.TransactionId,
                date = t.Date,
                localItemId = t.ItemId,
                transactionType = (int)t.TransactionType,
                referenceId = t.ReferenceId,
                qtyIn = t.QtyIn,
                qtyOut = t.QtyOut,
                rate = t.Rate,
                remarks = t.Remarks,
                updatedAt = now,
            })
            .ToList();

        // Counts every push attempt, including the one that fails, so the failure text names the
        // batch that failed. For example, if the master batch succeeds and the second of three
        // item chunks fails, batchCount is 3 and the message reads "batch 3".
        var batchCount = 0;
        Func<object, SyncServerClient.SyncResult> push = part =>
        {
            batchCount++;
            return SyncServerClient.Push(part);
        };
        // The server's message is used when present, and the step name with the batch number only
        // when it is null.
        Func<SyncServerClient.SyncResult, string, ServiceResult> fail = (r, step) =>
            ServiceResult.Fail(r.Message ?? $"Upload failed ({step}, batch {batchCount}).");

        // Reads the first company row. Any exception from this or the queries below escapes
        // Upload, because none of them is caught here.
        var company = BuildCompany(db, now);
        var categories = db.Categories.AsNoTracking()
            .Select(c => new { localCategoryId = c.CategoryId, code = c.Code, name = c.Name, isActive = c.IsActive, updatedAt = now })
            .ToList();
        var brands = db.Brands.AsNoTracking()
            .Select(b => new { localId = b.BrandId, code = b.Code, name = b.Name, isActive = b.IsActive, updatedAt = now })
            .ToList();
        var units = db.Units.AsNoTracking()
            .Select(u => new { localId = u.UnitId, code = u.Code, name = u.Name, isActive = u.IsActive, updatedAt = now })
            .ToList();
        var customers = db.Customers.AsNoTracking()
            .Select(c => new
            {
                localCustomerId = c.CustomerId,
                customerCode = c.CustomerCode,
                customerName = c.CustomerName,
                mobile = c.Mobile,
                address = c.Address,
                openingBalance = c.OpeningBalance,
                isActive = c.IsActive,
                updatedAt = now,
            })
            .ToList();
        var suppliers = db.Suppliers.AsNoTracking()
            .Select(s => new
            {
                localSupplierId = s.SupplierId,
                supplierCode = s.SupplierCode,
                supplierName = s.SupplierName,
                mobile = s.Mobile,
                address = s.Address,
                openingBalance = s.OpeningBalance,
                creditLimit = s.CreditLimit,
                isActive = s.IsActive,
                updatedAt = now,
            })
            .ToList();
        var counters = db.Counters.AsNoTracking()
            .Select(c => new { localCounterId = c.CounterId, counterName = c.CounterName, updatedAt = now })
            .ToList();

        // The master batch goes first, with users, company and every lookup. Later batches only
        // carry local ids that point at these rows.
        var masterResult = push(new
        {
            mobile,
            locationCode,
            adminUserName = currentUser.UserName,
            password = adminPassword,
            deviceId = DeviceIdentity.Mac(),
            users,
            company,
            categories,
            brands,
            units,
            counters,
            customers,
            suppliers,
        });

        // A failed master batch stops the upload before any items are sent.
        if (!masterResult.Success)
            return fail(masterResult, "master");

        // Chunks hold 300 rows each. For example, 650 items give chunks starting at 0, 300 and
        // 600, of 300, 300 and 50 rows, so three pushes. An empty table sends no batch at all for
        // that step.
        const int chunkSize = 300;
        for (var i = 0; i < items.Count; i += chunkSize)
        {
            // Skip and Take run on the in-memory list here, not on the database.
            var part = items.Skip(i).Take(chunkSize).ToList();
            var r = push(new
            {
                mobile,
                locationCode,
                adminUserName = currentUser.UserName,
                password = adminPassword,
                deviceId = DeviceIdentity.Mac(),
                items = part,
            });
            if (!r.Success)
                return fail(r, "items");
        }

        for (var i = 0; i < purchases.Count; i += chunkSize)
        {
            var partPurchases = purchases.Skip(i).Take(chunkSize).ToList();
            // A purchase line is sent only in the chunk that holds its purchase. A line whose
            // localPurchaseId matches no loaded purchase is never sent.
            var purchaseIds = partPurchases.Select(x => x.localPurchaseId).ToHashSet();
            var partPurchaseDetails = purchaseDetails
                .Where(d => purchaseIds.Contains(d.localPurchaseId))
                .ToList();

            // Each purchases batch carries both the purchase headers and their lines, so the two
            // are never split across batches.
            var r = push(new
            {
                mobile,
                locationCode,
                adminUserName = currentUser.UserName,
                password = adminPassword,
                deviceId = DeviceIdentity.Mac(),
                purchases = partPurchases,
                purchaseDetails = partPurchaseDetails,
            });
            if (!r.Success)
                return fail(r, "purchases");
        }

        // Stock transactions have no child rows and are chunked in the same way as items.
        for (var i = 0; i < stockTransactions.Count; i += chunkSize)
        {
            var partTransactions = stockTransactions.Skip(i).Take(chunkSize).ToList();
            var r = push(new
            {
                mobile,
                locationCode,
                adminUserName = currentUser.UserName,
                password = adminPassword,
                deviceId = DeviceIdentity.Mac(),
                stockTransactions = partTransactions,
            });
            if (!r.Success)
                return fail(r, "stock");
        }

        // Sales are sent last among the chunked tables, each chunk paired with its sale lines
        // through the saleIds set.
        for (var i = 0; i < sales.Count; i += chunkSize)
        {
            var partSales = sales.Skip(i).Take(chunkSize).ToList();
            var saleIds = partSales.Select(x => x.localSaleId).ToHashSet();
            var partDetails = saleDetails.Where(d => saleIds.Contains(d.localSaleId)).ToList();

            var r = push(new
            {
                mobile,
                locationCode,
                adminUserName = currentUser.UserName,
                password = adminPassword,
                deviceId = DeviceIdentity.Mac(),
                sales = partSales,
                saleDetails = partDetails,
            });
            if (!r.Success)
                return fail(r, "sales");
        }

        // These tables are read only after every chunked batch has succeeded, and they are not
        // chunked. All of them travel in the single final batch.
        var saleReturns = db.SaleReturns.AsNoTracking()
            .Select(r => new
            {
                localSaleReturnId = r.SaleReturnId,
                returnNo = r.ReturnNo,
                returnDate = r.ReturnDate,
                localSaleId = r.SaleId,
                localUserId = r.UserId,
                totalAmount = r.TotalAmount,
                updatedAt = now,
            })
            .ToList();
        var saleReturnDetails = db.SaleReturnDetails.AsNoTracking()
            .Select(d => new
            {
                localSaleReturnDetailId = d.SaleReturnDetailId,
                localSaleReturnId = d.SaleReturnId,
                localItemId = d.ItemId,
                qty = d.Qty,
                rate = d.Rate,
                amount = d.Amount,
                updatedAt = now,
            })
            .ToList();
        var purchaseReturns = db.PurchaseReturns.AsNoTracking()
            .Select(r => new
            {
                localPurchaseReturnId = r.PurchaseReturnId,
                returnNo = r.ReturnNo,
                returnDate = r.ReturnDate,
                localPurchaseId = r.PurchaseId,
                localSupplierId = r.SupplierId,
                localUserId = r.UserId,
                totalAmount = r.TotalAmount,
                updatedAt = now,
            })
            .ToList();
        // Each purchase return line also keeps its local item batch id, which points at the
        // itemBatches rows sent in the same batch.
        var purchaseReturnDetails = db.PurchaseReturnDetails.AsNoTracking()
            .Select(d => new
            {
                localPurchaseReturnDetailId = d.PurchaseReturnDetailId,
                localPurchaseReturnId = d.PurchaseReturnId,
                localItemId = d.ItemId,
                localItemBatchId = d.ItemBatchId,
                qty = d.Qty,
                rate = d.Rate,
                amount = d.Amount,
                updatedAt = now,
            })
            .ToList();
        var itemBatches = db.ItemBatches.AsNoTracking()
            .Select(b => new
            {
                localItemBatchId = b.ItemBatchId,
                localItemId = b.ItemId,
                batchNo = b.BatchNo,
                expiryDate = b.ExpiryDate,
                purchasePrice = b.PurchasePrice,
                salePrice = b.SalePrice,
                qty = b.Qty,
                updatedAt = now,
            })
            .ToList();
        var receipts = db.Receipts.AsNoTracking()
            .Select(r => new
            {
                localReceiptId = r.ReceiptId,
                date = r.Date,
                localCustomerId = r.CustomerId,
                amount = r.Amount,
                remarks = r.Remarks,
                localUserId = r.UserId,
                updatedAt = now,
            })
            .ToList();
        var payments = db.Payments.AsNoTracking()
            .Select(p => new
            {
                localPaymentId = p.PaymentId,
                date = p.Date,
                localSupplierId = p.SupplierId,
                amount = p.Amount,
                remarks = p.Remarks,
                localUserId = p.UserId,
                updatedAt = now,
            })
            .ToList();
        // The tailoring setup and orders travel as local ids. Orders point at customers from the
        // master batch and at tailoring categories from this batch.
        var tailorCategories = db.TailorCategories.AsNoTracking()
            .Select(c => new { localTailorCategoryId = c.TailorCategoryId, name = c.Name, price = c.Price, sortOrder = c.SortOrder, isActive = c.IsActive, updatedAt = now })
            .ToList();
        var tailorFields = db.TailorFields.AsNoTracking()
            .Select(f => new
            {
                localTailorFieldId = f.TailorFieldId,
                localTailorCategoryId = f.TailorCategoryId,
                name = f.Name,
                fieldType = (int)f.FieldType,
                isRequired = f.IsRequired,
                sortOrder = f.SortOrder,
                isActive = f.IsActive,
                updatedAt = now,
            })
            .ToList();
        var tailorOptions = db.TailorOptions.AsNoTracking()
            .Select(o => new
            {
                localTailorOptionId = o.TailorOptionId,
                localTailorCategoryId = o.TailorCategoryId,
                name = o.Name,
                note = o.Note,
                sortOrder = o.SortOrder,
                isActive = o.IsActive,
                updatedAt = now,
            })
            .ToList();
        var tailorOrders = db.TailorOrders.AsNoTracking()
            .Select(o => new
            {
                localTailorOrderId = o.TailorOrderId,
                orderNo = o.OrderNo,
                localCustomerId = o.CustomerId,
                localTailorCategoryId = o.TailorCategoryId,
                deliveryDate = o.DeliveryDate,
                qty = o.Qty,
                unitPrice = o.UnitPrice,
                total = o.Total,
                advance = o.Advance,
                status = (int)o.Status,
                notes = o.Notes,
                createdAt = o.CreatedAt,
                readyAt = o.ReadyAt,
                deliveredAt = o.DeliveredAt,
                localCreatedBy = o.CreatedBy,
                updatedAt = now,
            })
            .ToList();
        var tailorOrderValues = db.TailorOrderValues.AsNoTracking()
            .Select(v => new
            {
                localTailorOrderValueId = v.TailorOrderValueId,
                localTailorOrderId = v.TailorOrderId,
                localTailorFieldId = v.TailorFieldId,
                fieldName = v.FieldName,
                value = v.Value,
                updatedAt = now,
            })
            .ToList();
        var tailorOrderOptionFlags = db.TailorOrderOptionFlags.AsNoTracking()
            .Select(f => new
            {
                localTailorOrderOptionFlagId = f.TailorOrderOptionFlagId,
                localTailorOrderId = f.TailorOrderId,
                localTailorOptionId = f.TailorOptionId,
                optionName = f.OptionName,
                selected = f.Selected,
                updatedAt = now,
            })
            .ToList();

        // This is the last push. Its UploadedAt and Message feed the stored timestamp and the text
        // returned to the caller.
        var accountsResult = push(new
        {
            mobile,
            locationCode,
            adminUserName = currentUser.UserName,
            password = adminPassword,
            deviceId = DeviceIdentity.Mac(),
            saleReturns,
            saleReturnDetails,
            purchaseReturns,
            purchaseReturnDetails,
            itemBatches,
            receipts,
            payments,
            tailorCategories,
            tailorFields,
            tailorOptions,
            tailorOrders,
            tailorOrderValues,
            tailorOrderOptionFlags,
        });
        if (!accountsResult.Success)
            return fail(accountsResult, "accounts/tailor");

        // Reached only when every batch succeeded. A failed upload keeps the earlier fingerprint,
        // which no longer matches data that changed since, so the next call pushes again. The
        // fingerprint is recomputed from the database as it is now, not reused from the fast-path
        // check.
        var cfg = db.Configurations.First();
        // The server's UploadedAt is kept when it is given, and the local UTC time otherwise.
        cfg.CloudLastUploadAt = accountsResult.UploadedAt ?? DateTime.UtcNow;
        cfg.CloudLastUploadFingerprint = ComputeLocalFingerprint(db);
        db.SaveChanges();

        return ServiceResult.Ok(
            accountsResult.Message ?? $"Uploaded to cloud ({batchCount} batches).");
    }

    /// <summary>
    /// Replaces the local business data with the server's copy for this licence mobile and
    /// location. It refuses on a counter PC and when the mobile or password is blank.
    /// </summary>
    public ServiceResult Restore(string ownerPassword, AppConfiguration config)
    {
        if (config.SystemMode == SystemMode.CounterPc)
            return ServiceResult.Fail("Counter PC cannot restore. Use the main shop PC.");

        var mobile = config.LicenseMobile?.Trim();
        if (string.IsNullOrWhiteSpace(mobile))
            return ServiceResult.Fail("License mobile is missing.");
        if (string.IsNullOrWhiteSpace(ownerPassword))
            return ServiceResult.Fail("Enter password for the license registration mobile.");

        var locationCode = string.IsNullOrWhiteSpace(config.LicenseLocationCode)
            ? "MAIN"
            : config.LicenseLocationCode.Trim();

        // The owner password is sent with the licence mobile. Nothing local is touched unless the
        // server reports success.
        var result = SyncServerClient.Restore(mobile, ownerPassword, locationCode);
        if (!result.Success)
            return ServiceResult.Fail(result.Message ?? "Restore failed.");

        // ApplyRestore runs inside one database transaction. An exception there rolls back its
        // deletes and inserts, and it comes back as a failed result with the exception message.
        try
        {
            ApplyRestore(result);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail("Restore apply failed: " + ex.Message);
        }

        // A fresh context is needed here because ApplyRestore's context has already been disposed.
        // Clearing the fingerprint forces the next Upload to push everything instead of taking the
        // no-change shortcut.
        using var post = _factory.CreateDbContext();
        var cfg = post.Configurations.First();
        cfg.CloudLastRestoreAt = DateTime.UtcNow;
        cfg.CloudLastUploadFingerprint = null;
        post.SaveChanges();

        return ServiceResult.Ok($"Restored from cloud ({result.ShopName ?? "shop"}). Restart POS if lists look empty.");
    }

    /// <summary>
    /// Answers whether this machine and user may sync. With upload false only the machine mode and
    /// the licence flag are checked, so currentUser may be null. The Ok result carries an empty
    /// message.
    /// </summary>
    public ServiceResult CanSync(AppConfiguration config, User? currentUser, bool upload)
    {
        if (config.SystemMode == SystemMode.CounterPc)
            return ServiceResult.Fail("Counter PC does not sync to cloud. Use the server / main PC.");

        if (!config.LicenseOnlineSyncEnabled)
            return ServiceResult.Fail(
                "Cloud sync is OFF (offline mode). POS admin (cloudadmin.example) must enable Online POS sync for this shop, then restart POS or open Active licence to refresh.");

        if (upload)
        {
            if (currentUser == null)
                return ServiceResult.Fail("Login required.");
            // The owner passes on that flag alone. Otherwise the role name must equal "Admin" in
            // any letter case, and a user with no role fails.
            if (!currentUser.IsOwner && !string.Equals(currentUser.Role?.RoleName, "Admin", StringComparison.OrdinalIgnoreCase))
                return ServiceResult.Fail("Only Admin can upload to cloud.");
        }

        return ServiceResult.Ok("");
    }

    /// <summary>
    /// Stores the auto-upload switch, interval, user name and password in the configuration row.
    /// Each failure returns before SaveChanges, and the context is then disposed, so a rejected
    /// call changes nothing.
    /// </summary>
    public ServiceResult SaveAutoUpload(bool enabled, int intervalMinutes, string? adminUserName, string? password)
    {
        // Turning auto upload off needs no user name, so the switch can always be cleared.
        if (enabled && string.IsNullOrWhiteSpace(adminUserName))
            return ServiceResult.Fail("Select admin user name for auto upload.");

        using var db = _factory.CreateDbContext();
        var cfg = db.Configurations.First();
        // This reads the stored licence flag from the database, not from an AppConfiguration
        // passed in.
        if (enabled && !cfg.LicenseOnlineSyncEnabled)
            return ServiceResult.Fail("Cloud sync is OFF. Enable Online POS sync in license admin first.");
        cfg.CloudAutoUploadEnabled = enabled;
        // Intervals from 5 to 240 minutes are kept as given, and anything else becomes 15. For
        // example, 60 stays 60, while 3 or 300 become 15.
        cfg.CloudAutoUploadIntervalMinutes = intervalMinutes is >= 5 and <= 240 ? intervalMinutes : 15;
        cfg.CloudAutoUploadUserName = adminUserName?.Trim();
        // A blank password leaves the stored one in place, so the settings can be saved again
        // without typing the password.
        if (!string.IsNullOrWhiteSpace(password))
            cfg.CloudAutoUploadPassword = password.Trim();

        // This is checked after the merge above, so a password stored earlier is enough to enable
        // auto upload.
        if (enabled && string.IsNullOrWhiteSpace(cfg.CloudAutoUploadPassword))
            return ServiceResult.Fail("Enter admin password to enable auto upload.");

        db.SaveChanges();
        return ServiceResult.Ok(enabled ? "Auto upload enabled." : "Auto upload disabled.");
    }

    /// <summary>
    /// Meant to be called on a schedule. When auto upload is off it returns a success with an empty
    /// message and does nothing.
    /// </summary>
    public ServiceResult TryAutoUpload(AppConfiguration config)
    {
        if (!config.CloudAutoUploadEnabled)
            return ServiceResult.Ok("");
        if (config.SystemMode == SystemMode.CounterPc)
            return ServiceResult.Fail("Counter PC skipped.");

        // Both the user name and the password come from the stored settings written by
        // SaveAutoUpload, not from a logged-in session.
        var userName = config.CloudAutoUploadUserName?.Trim();
        var password = config.CloudAutoUploadPassword;
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
            return ServiceResult.Fail("Auto upload credentials missing.");

        using var db = _factory.CreateDbContext();
        // Only an active user with that exact name is used. The role is loaded so that the Admin
        // check below can read its name.
        var user = db.Users.AsNoTracking()
            .Include(x => x.Role)
            .FirstOrDefault(x => x.UserName == userName && x.IsActive);
        if (user == null)
            return ServiceResult.Fail("Auto upload user not found.");
        // This repeats the owner-or-Admin rule from CanSync so the failure text can say which rule
        // failed. Upload still runs CanSync again, including the licence sync flag.
        if (!user.IsOwner && !string.Equals(user.Role?.RoleName, "Admin", StringComparison.OrdinalIgnoreCase))
            return ServiceResult.Fail("Auto upload user must be Admin.");

        // A non-forced upload, so when nothing has changed since the last upload, the run ends at
        // the fingerprint match without contacting the server.
        return Upload(password, user, config, forceFull: false);
    }

    /// <summary>
    /// Projects the first company row into the shape used in the master batch. First throws when
    /// the Companies table is empty.
    /// </summary>
    private static object BuildCompany(PosDbContext db, DateTime now)
    {
        var c = db.Companies.AsNoTracking().First();
        return new
        {
            shopName = c.ShopName,
            address = c.Address,
            mobile = c.Mobile,
            email = c.Email,
            currency = c.Currency,
            decimalPlaces = c.DecimalPlaces,
            invoicePrefix = c.InvoicePrefix,
            nextInvoiceNo = c.NextInvoiceNo,
            vatEnabled = c.VatEnabled,
            vatPercent = c.VatPercent,
            discountEnabled = c.DiscountEnabled,
            thankYouMessage = c.ThankYouMessage,
            updatedAt = now,
        };
    }

    /// <summary>
    /// Deletes the business tables, merges users, and reinserts every payload row with its original
    /// local id, all inside one transaction. The transaction commits only after the final
    /// SaveChanges. If an exception is thrown first, disposing the uncommitted transaction rolls
    /// back the deletes as well.
    /// </summary>
    private void ApplyRestore(SyncServerClient.RestorePayload payload)
    {
        using var db = _factory.CreateDbContext();
        // ExecuteDelete runs its SQL at once rather than at SaveChanges, so these deletes rely on
        // this transaction to be undone if a later step fails.
        using var tx = db.Database.BeginTransaction();

        // Child tables are cleared before their parents: option flags and values before tailor
        // orders, lines before their headers, and items before their lookups. Users, roles,
        // company and configuration are not deleted here.
        db.TailorOrderOptionFlags.ExecuteDelete();
        db.TailorOrderValues.ExecuteDelete();
        db.TailorOrders.ExecuteDelete();
        db.TailorOptions.ExecuteDelete();
        db.TailorFields.ExecuteDelete();
        db.TailorCategories.ExecuteDelete();
        db.Receipts.ExecuteDelete();
        db.Payments.ExecuteDelete();
        db.SaleReturnDetails.ExecuteDelete();
        db.SaleReturns.ExecuteDelete();
        db.SaleDetails.ExecuteDelete();
        db.Sales.ExecuteDelete();
        db.PurchaseReturnDetails.ExecuteDelete();
        db.PurchaseReturns.ExecuteDelete();
        db.PurchaseDetails.ExecuteDelete();
        db.Purchases.ExecuteDelete();
        db.StockTransactions.ExecuteDelete();
        db.ItemBatches.ExecuteDelete();
        db.Items.ExecuteDelete();
        db.Categories.ExecuteDelete();
        db.Customers.ExecuteDelete();
        db.Suppliers.ExecuteDelete();
        db.Brands.ExecuteDelete();
        db.Units.ExecuteDelete();
        db.Counters.ExecuteDelete();

        // Without a company in the payload, the existing company row keeps all of its settings.
        // Otherwise the first row is overwritten field by field and saved by the final
        // SaveChanges.
        if (payload.Company != null)
        {
            var c = db.Companies.First();
            c.ShopName = payload.Company.ShopName;
            c.Address = payload.Company.Address;
            c.Mobile = payload.Company.Mobile;
            c.Email = payload.Company.Email;
            c.Currency = payload.Company.Currency;
            c.DecimalPlaces = payload.Company.DecimalPlaces;
            c.InvoicePrefix = payload.Company.InvoicePrefix;
            c.NextInvoiceNo = payload.Company.NextInvoiceNo;
            c.VatEnabled = payload.Company.VatEnabled;
            c.VatPercent = payload.Company.VatPercent;
            c.DiscountEnabled = payload.Company.DiscountEnabled;
            c.ThankYouMessage = payload.Company.ThankYouMessage;
        }

        // Role names are matched case-insensitively to local role ids, so "admin" from the server
        // finds a local "Admin".
        var roleByName = db.Roles.AsNoTracking()
            .ToDictionary(x => x.RoleName, x => x.RoleId, StringComparer.OrdinalIgnoreCase);

        if (payload.Users != null && payload.Users.Count > 0)
        {
            foreach (var u in payload.Users)
            {
                // An unknown role name falls back to the first role in the dictionary. With no
                // roles at all, First throws, and Restore reports the restore as failed.
                if (!roleByName.TryGetValue(u.RoleName, out var roleId))
                    roleId = roleByName.Values.First();

                // A user is matched by local id first and by user name second. A matched user is
                // updated in place, and only an unmatched one is added with the server's id.
                var existing = db.Users.FirstOrDefault(x => x.UserId == u.LocalUserId)
                    ?? db.Users.FirstOrDefault(x => x.UserName == u.UserName);
                if (existing == null)
                {
                    db.Users.Add(new User
                    {
                        UserId = u.LocalUserId,
                        UserName = u.UserName,
                        FullName = u.FullName,
                        Mobile = u.Mobile,
                        PasswordHash = u.PasswordHash,
                        RoleId = roleId,
                        IsOwner = u.IsOwner,
                        IsActive = u.IsActive,
                        AllowMobileApp = u.AllowMobileApp,
                    });
                }
                else
                {
                    existing.UserName = u.UserName;
                    existing.FullName = u.FullName;
                    existing.Mobile = u.Mobile;
                    existing.PasswordHash = u.PasswordHash;
                    existing.RoleId = roleId;
                    existing.IsOwner = u.IsOwner;
                    existing.IsActive = u.IsActive;
                    existing.AllowMobileApp = u.AllowMobileApp;
                }
            }

            // Users are saved here, inside the transaction, before any of the other rows are added
            // to the context.
            db.SaveChanges();
        }

        // A null list in the payload is treated as empty, as it is for every table below.
        foreach (var b in payload.Brands ?? new List<SyncServerClient.RestoreLookup>())
        {
            // The brand-specific id wins when it is positive, and the generic one is used
            // otherwise. For example, LocalBrandId 0 with LocalId 7 gives 7, and a brand with both
            // ids at zero or below is skipped. Units follow the same rule.
            var id = b.LocalBrandId > 0 ? b.LocalBrandId : b.LocalId;
            if (id <= 0)
                continue;
            db.Brands.Add(new Brand { BrandId = id, Code = b.Code, Name = b.Name, IsActive = b.IsActive });
        }

        foreach (var u in payload.Units ?? new List<SyncServerClient.RestoreLookup>())
        {
            var id = u.LocalUnitId > 0 ? u.LocalUnitId : u.LocalId;
            if (id <= 0)
                continue;
            db.Units.Add(new Unit { UnitId = id, Code = u.Code, Name = u.Name, IsActive = u.IsActive });
        }

        // Categories, customers, suppliers and counters are added with no id check, so each row
        // keeps the id the server sent.
        foreach (var c in payload.Categories ?? new List<SyncServerClient.RestoreCategory>())
        {
            db.Categories.Add(new Category
            {
                CategoryId = c.LocalCategoryId,
                Code = c.Code,
                Name = c.Name,
                IsActive = c.IsActive,
            });
        }

        foreach (var c in payload.Customers ?? new List<SyncServerClient.RestoreCustomer>())
        {
            db.Customers.Add(new Customer
            {
                CustomerId = c.LocalCustomerId,
                CustomerCode = c.CustomerCode,
                CustomerName = c.CustomerName,
                Mobile = c.Mobile,
                Address = c.Address,
                OpeningBalance = c.OpeningBalance,
                IsActive = c.IsActive,
            });
        }

        foreach (var s in payload.Suppliers ?? new List<SyncServerClient.RestoreSupplier>())
        {
            db.Suppliers.Add(new Supplier
            {
                SupplierId = s.LocalSupplierId,
                SupplierCode = s.SupplierCode,
                SupplierName = s.SupplierName,
                Mobile = s.Mobile,
                Address = s.Address,
                OpeningBalance = s.OpeningBalance,
                CreditLimit = s.CreditLimit,
                IsActive = s.IsActive,
            });
        }

        foreach (var c in payload.Counters ?? new List<SyncServerClient.RestoreCounter>())
        {
            db.Counters.Add(new Counter { CounterId = c.LocalCounterId, CounterName = c.CounterName });
        }

        // Items reuse the restored category, brand and unit ids, so the lookups above must be
        // added in the same SaveChanges.
        foreach (var i in payload.Items ?? new List<SyncServerClient.RestoreItem>())
        {
            db.Items.Add(new Item
            {
                ItemId = i.LocalItemId,
                ItemCode = i.ItemCode,
                Barcode = i.Barcode,
                ItemName = i.ItemName,
                CategoryId = i.LocalCategoryId,
                BrandId = i.LocalBrandId,
                UnitId = i.LocalUnitId,
                BuyPrice = i.BuyPrice,
                SalePrice = i.SalePrice,
                MinStock = i.MinStock,
                IsActive = i.IsActive,
            });
        }

        foreach (var p in payload.Purchases ?? new List<SyncServerClient.RestorePurchase>())
        {
            db.Purchases.Add(new Purchase
            {
                PurchaseId = p.LocalPurchaseId,
                InvoiceNo = p.InvoiceNo,
                PurchaseDate = p.PurchaseDate,
                SupplierId = p.LocalSupplierId,
                UserId = p.LocalUserId,
                TotalAmount = p.TotalAmount,
                Remarks = p.Remarks,
            });
        }

        foreach (var d in payload.PurchaseDetails ?? new List<SyncServerClient.RestorePurchaseDetail>())
        {
            db.PurchaseDetails.Add(new PurchaseDetail
            {
                PurchaseDetailId = d.LocalPurchaseDetailId,
                PurchaseId = d.LocalPurchaseId,
                ItemId = d.LocalItemId,
                Qty = d.Qty,
                BuyPrice = d.BuyPrice,
                Amount = d.Amount,
            });
        }

        // The transaction type travels as an int and is cast straight back to the enum, with no
        // range check.
        foreach (var t in payload.StockTransactions ?? new List<SyncServerClient.RestoreStockTransaction>())
        {
            db.StockTransactions.Add(new StockTransaction
            {
                TransactionId = t.LocalTransactionId,
                Date = t.Date,
                ItemId = t.LocalItemId,
                TransactionType = (TransactionType)t.TransactionType,
                ReferenceId = t.ReferenceId,
                QtyIn = t.QtyIn,
                QtyOut = t.QtyOut,
                Rate = t.Rate,
                Remarks = t.Remarks,
            });
        }

        foreach (var b in payload.ItemBatches ?? new List<SyncServerClient.RestoreItemBatch>())
        {
            db.ItemBatches.Add(new ItemBatch
            {
                ItemBatchId = b.LocalItemBatchId,
                ItemId = b.LocalItemId,
                BatchNo = b.BatchNo,
                ExpiryDate = b.ExpiryDate,
                PurchasePrice = b.PurchasePrice,
                SalePrice = b.SalePrice,
                Qty = b.Qty,
            });
        }

        foreach (var r in payload.PurchaseReturns ?? new List<SyncServerClient.RestorePurchaseReturn>())
        {
            db.PurchaseReturns.Add(new PurchaseReturn
            {
                PurchaseReturnId = r.LocalPurchaseReturnId,
                ReturnNo = r.ReturnNo,
                ReturnDate = r.ReturnDate,
                PurchaseId = r.LocalPurchaseId,
                SupplierId = r.LocalSupplierId,
                UserId = r.LocalUserId,
                TotalAmount = r.TotalAmount,
            });
        }

        foreach (var d in payload.PurchaseReturnDetails ?? new List<SyncServerClient.RestorePurchaseReturnDetail>())
        {
            db.PurchaseReturnDetails.Add(new PurchaseReturnDetail
            {
                PurchaseReturnDetailId = d.LocalPurchaseReturnDetailId,
                PurchaseReturnId = d.LocalPurchaseReturnId,
                ItemId = d.LocalItemId,
                ItemBatchId = d.LocalItemBatchId,
                Qty = d.Qty,
                Rate = d.Rate,
                Amount = d.Amount,
            });
        }

        foreach (var c in payload.TailorCategories ?? new List<SyncServerClient.RestoreTailorCategory>())
        {
            db.TailorCategories.Add(new TailorCategory
            {
                TailorCategoryId = c.LocalTailorCategoryId,
                Name = c.Name,
                Price = c.Price,
                SortOrder = c.SortOrder,
                IsActive = c.IsActive,
            });
        }

        foreach (var f in payload.TailorFields ?? new List<SyncServerClient.RestoreTailorField>())
        {
            db.TailorFields.Add(new TailorField
            {
                TailorFieldId = f.LocalTailorFieldId,
                TailorCategoryId = f.LocalTailorCategoryId,
                Name = f.Name,
                FieldType = (TailorFieldType)f.FieldType,
                IsRequired = f.IsRequired,
                SortOrder = f.SortOrder,
                IsActive = f.IsActive,
            });
        }

        foreach (var o in payload.TailorOptions ?? new List<SyncServerClient.RestoreTailorOption>())
        {
            db.TailorOptions.Add(new TailorOption
            {
                TailorOptionId = o.LocalTailorOptionId,
                TailorCategoryId = o.LocalTailorCategoryId,
                Name = o.Name,
                Note = o.Note,
                SortOrder = o.SortOrder,
                IsActive = o.IsActive,
            });
        }

        // Payment method and status are cast back from the ints that Upload sent.
        foreach (var s in payload.Sales ?? new List<SyncServerClient.RestoreSale>())
        {
            db.Sales.Add(new Sale
            {
                SaleId = s.LocalSaleId,
                InvoiceNo = s.InvoiceNo,
                SaleDate = s.SaleDate,
                CustomerId = s.LocalCustomerId,
                UserId = s.LocalUserId,
                CounterId = s.LocalCounterId,
                SubTotal = s.SubTotal,
                Discount = s.Discount,
                Vat = s.Vat,
                GrandTotal = s.GrandTotal,
                Paid = s.Paid,
                PaymentMethod = (PaymentMethod)s.PaymentMethod,
                Status = (SaleStatus)s.Status,
            });
        }

        foreach (var d in payload.SaleDetails ?? new List<SyncServerClient.RestoreSaleDetail>())
        {
            db.SaleDetails.Add(new SaleDetail
            {
                SaleDetailId = d.LocalSaleDetailId,
                SaleId = d.LocalSaleId,
                ItemId = d.LocalItemId,
                Qty = d.Qty,
                SaleRate = d.SaleRate,
                CostRate = d.CostRate,
                Discount = d.Discount,
                Amount = d.Amount,
                Profit = d.Profit,
                LineDescription = d.LineDescription,
            });
        }

        foreach (var r in payload.SaleReturns ?? new List<SyncServerClient.RestoreSaleReturn>())
        {
            db.SaleReturns.Add(new SaleReturn
            {
                SaleReturnId = r.LocalSaleReturnId,
                ReturnNo = r.ReturnNo,
                ReturnDate = r.ReturnDate,
                SaleId = r.LocalSaleId,
                UserId = r.LocalUserId,
                TotalAmount = r.TotalAmount,
            });
        }

        foreach (var d in payload.SaleReturnDetails ?? new List<SyncServerClient.RestoreSaleReturnDetail>())
        {
            db.SaleReturnDetails.Add(new SaleReturnDetail
            {
                SaleReturnDetailId = d.LocalSaleReturnDetailId,
                SaleReturnId = d.LocalSaleReturnId,
                ItemId = d.LocalItemId,
                Qty = d.Qty,
                Rate = d.Rate,
                Amount = d.Amount,
            });
        }

        foreach (var r in payload.Receipts ?? new List<SyncServerClient.RestoreReceipt>())
        {
            db.Receipts.Add(new Receipt
            {
                ReceiptId = r.LocalReceiptId,
                Date = r.Date,
                CustomerId = r.LocalCustomerId,
                Amount = r.Amount,
                Remarks = r.Remarks,
                UserId = r.LocalUserId,
            });
        }

        foreach (var p in payload.Payments ?? new List<SyncServerClient.RestorePayment>())
        {
            db.Payments.Add(new Payment
            {
                PaymentId = p.LocalPaymentId,
                Date = p.Date,
                SupplierId = p.LocalSupplierId,
                Amount = p.Amount,
                Remarks = p.Remarks,
                UserId = p.LocalUserId,
            });
        }

        // Tailor orders keep their creator id, along with their creation, ready and delivered
        // times, as sent.
        foreach (var o in payload.TailorOrders ?? new List<SyncServerClient.RestoreTailorOrder>())
        {
            db.TailorOrders.Add(new TailorOrder
            {
                TailorOrderId = o.LocalTailorOrderId,
                OrderNo = o.OrderNo,
                CustomerId = o.LocalCustomerId,
                TailorCategoryId = o.LocalTailorCategoryId,
                DeliveryDate = o.DeliveryDate,
                Qty = o.Qty,
                UnitPrice = o.UnitPrice,
                Total = o.Total,
                Advance = o.Advance,
                Status = (TailorOrderStatus)o.Status,
                Notes = o.Notes,
                CreatedAt = o.CreatedAt,
                ReadyAt = o.ReadyAt,
                DeliveredAt = o.DeliveredAt,
                CreatedBy = o.LocalCreatedBy,
            });
        }

        foreach (var v in payload.TailorOrderValues ?? new List<SyncServerClient.RestoreTailorOrderValue>())
        {
            db.TailorOrderValues.Add(new TailorOrderValue
            {
                TailorOrderValueId = v.LocalTailorOrderValueId,
                TailorOrderId = v.LocalTailorOrderId,
                TailorFieldId = v.LocalTailorFieldId,
                FieldName = v.FieldName,
                Value = v.Value,
            });
        }

        foreach (var f in payload.TailorOrderOptionFlags ?? new List<SyncServerClient.RestoreTailorOrderFlag>())
        {
            db.TailorOrderOptionFlags.Add(new TailorOrderOptionFlag
            {
                TailorOrderOptionFlagId = f.LocalTailorOrderOptionFlagId,
                TailorOrderId = f.LocalTailorOrderId,
                TailorOptionId = f.LocalTailorOptionId,
                OptionName = f.OptionName,
                Selected = f.Selected,
            });
        }

        // All the added rows are written in one SaveChanges inside the transaction, and only then
        // committed. A failure here leaves the delete-free state because the transaction rolls
        // back.
        db.SaveChanges();
        tx.Commit();
    }

    /// <summary>
    /// Builds one string from row counts, value sums, a user summary, company fields and a SHA-256
    /// hex hash over the rows of every table. Any difference in the string counts as a change since
    /// the last upload.
    /// </summary>
    private static string ComputeLocalFingerprint(PosDbContext db)
    {
        // The next invoice number, the invoice prefix and the shop name are included, so editing
        // any of them alters the fingerprint.
        var co = db.Companies.AsNoTracking().Select(c => new { c.NextInvoiceNo, c.InvoicePrefix, c.ShopName }).First();
        // Each item adds its sale price and buy price to the sum. For example, one item at 10 and
        // 7.5 gives 17.5, written below as "17.50".
        var itemVal = db.Items.AsNoTracking().Sum(i => (double)(i.SalePrice + i.BuyPrice));
        var saleVal = db.Sales.AsNoTracking().Sum(s => (double)s.GrandTotal);
        var stockVal = db.StockTransactions.AsNoTracking().Sum(t => (double)(t.QtyIn + t.QtyOut));
        // Users are ordered by id and written as id, active flag, mobile-app flag and password
        // hash. For example, user 1 who is active and allowed on mobile becomes "1:11:" followed
        // by the hash. A password change therefore changes the fingerprint.
        var users = string.Join(',', db.Users.AsNoTracking().OrderBy(u => u.UserId)
            .Select(u => u.UserId + ":" + (u.IsActive ? "1" : "0") + (u.AllowMobileApp ? "1" : "0") + ":" + u.PasswordHash));
        // Every uploaded row goes into this hash, so an edit that keeps the counts and totals
        // above (a renamed customer, a corrected amount) still counts as a change.
        var rowsHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new object[]
        {
            db.Companies.AsNoTracking().ToList(), db.Categories.AsNoTracking().ToList(), db.Brands.AsNoTracking().ToList(),
            db.Units.AsNoTracking().ToList(), db.Counters.AsNoTracking().ToList(), db.Customers.AsNoTracking().ToList(),
            db.Suppliers.AsNoTracking().ToList(), db.Items.AsNoTracking().ToList(), db.ItemBatches.AsNoTracking().ToList(),
            db.Purchases.AsNoTracking().ToList(), db.PurchaseDetails.AsNoTracking().ToList(), db.PurchaseReturns.AsNoTracking().ToList(),
            db.PurchaseReturnDetails.AsNoTracking().ToList(), db.StockTransactions.AsNoTracking().ToList(), db.Sales.AsNoTracking().ToList(),
            db.SaleDetails.AsNoTracking().ToList(), db.SaleReturns.AsNoTracking().ToList(), db.SaleReturnDetails.AsNoTracking().ToList(),
            db.Receipts.AsNoTracking().ToList(), db.Payments.AsNoTracking().ToList(), db.TailorCategories.AsNoTracking().ToList(),
            db.TailorFields.AsNoTracking().ToList(), db.TailorOptions.AsNoTracking().ToList(), db.TailorOrders.AsNoTracking().ToList(),
            db.TailorOrderValues.AsNoTracking().ToList(), db.TailorOrderOptionFlags.AsNoTracking().ToList(),
            db.Users.AsNoTracking().Select(u => new { u.UserId, u.UserName, u.FullName, u.Mobile, u.RoleId, u.IsOwner }).ToList(),
        })));
        // The parts are joined with '|' in a fixed order, and the order must stay the same for a
        // stored fingerprint to keep matching.
        return string.Join('|',
            Count(db.Sales),
            Count(db.SaleDetails),
            Count(db.Items),
            itemVal.ToString("F2"),
            Count(db.Purchases),
            Count(db.PurchaseDetails),
            Count(db.StockTransactions),
            stockVal.ToString("F2"),
            saleVal.ToString("F2"),
            Count(db.Customers),
            Count(db.Suppliers),
            Count(db.Categories),
            Count(db.Brands),
            Count(db.Units),
            Count(db.Users),
            users,
            Count(db.Counters),
            Count(db.Receipts),
            Count(db.Payments),
            Count(db.SaleReturns),
            Count(db.TailorOrders),
            co.NextInvoiceNo,
            co.InvoicePrefix ?? "",
            co.ShopName ?? "",
            rowsHash);
    }

    /// <summary>
    /// Runs a COUNT query on the set and returns the number as a string for the fingerprint.
    /// </summary>
    internal static string Count<T>(IQueryable<T> q) => q.Count().ToString();
}
