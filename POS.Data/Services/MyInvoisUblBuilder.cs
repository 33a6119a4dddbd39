using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using POS.Core.Entities;

namespace POS.Data.Services;

/// <summary>
/// LHDN MyInvois invoice (UBL 2.1, JSON form, document version 1.0) for one sale. Every element is
/// an array of objects and plain values sit under "_", as the MyInvois JSON format expects.
/// </summary>
public static class MyInvoisUblBuilder
{
    private const string Currency = "MYR";

    // Text such as "+60..." or a Malay / Chinese item name is kept as written, not \u-escaped.
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string Build(AppConfiguration config, Sale sale, string buyerName, string buyerTin)
    {
        // Listed once so the index, the last-line test and amounts line up.
        var details = sale.Details.ToList();

        // Amounts come from the sale as saved (to the cent): line amounts add up to the line
        // total, the sale discount is taken off that, the sale's tax is added and the payable is
        // the grand total, with any cent left over shown as rounding.
        var amounts = details.Select(x => Cents(x.Amount)).ToList();
        // This is the sum of lines already rounded to the cent, so it matches the line amounts
        // written below.
        var lineTotal = amounts.Sum();
        var discount = Cents(sale.Discount);
        var taxExclusive = lineTotal - discount;
        var tax = Cents(sale.Vat);
        var taxInclusive = taxExclusive + tax;
        var payable = Cents(sale.GrandTotal);
        var rounding = payable - taxInclusive;

        // SST registered shops (or any sale that carries tax) use tax type 01 (sales tax);
        // otherwise 06 (not applicable).
        var taxType = config.EinvoiceSstRegistered || tax != 0 ? "01" : "06";
        // Unregistered example: tax 0.90 on 15.00 gives 6.00 percent. A zero or negative taxable
        // amount gives 0 rather than dividing by it.
        var percent = config.EinvoiceSstRegistered
            ? config.EinvoiceSstPercent
            : taxExclusive > 0 ? Math.Round(tax * 100 / taxExclusive, 2) : 0m;

        var lines = new JsonArray();
        var taxLeft = tax;
        for (var i = 0; i < details.Count; i++)
        {
            var d = details[i];
            // The sale tax is spread over lines by amount; the last line takes what is left so
            // the line taxes add up to the sale tax exactly.
            var lineTax = i == details.Count - 1
                ? taxLeft
                : lineTotal == 0 ? 0m : Cents(tax * amounts[i] / lineTotal);
            taxLeft -= lineTax;

            var line = new JsonObject
            {
                ["ID"] = Val((i + 1).ToString()),
                ["InvoicedQuantity"] = Val(d.Qty),
                ["LineExtensionAmount"] = Money(amounts[i])
            };
            // The line allowance is written only for a non-zero line discount.
            if (d.Discount != 0)
            {
                line["AllowanceCharge"] = Arr(new JsonObject
                {
                    ["ChargeIndicator"] = Val(false),
                    ["AllowanceChargeReason"] = Val("Discount"),
                    ["Amount"] = Money(Cents(d.Discount))
                });
            }
            line["TaxTotal"] = TaxTotal(lineTax, amounts[i], taxType, percent);
            line["Item"] = Arr(new JsonObject
            {
                ["CommodityClassification"] = Arr(new JsonObject
                {
                    ["ItemClassificationCode"] = Val(EInvoiceService.CodeOnly(EInvoiceService.MatchLhdnChoice(d.Item?.Lhdn)), ("listID", "CLASS"))
                }),
                ["Description"] = Val(d.Item?.ItemName ?? "Item"),
                ["OriginCountry"] = Arr(new JsonObject { ["IdentificationCode"] = Val("MYS") })
            });
            line["Price"] = Arr(new JsonObject { ["PriceAmount"] = Money(d.SaleRate) });
            // Subtotal before the line discount.
            line["ItemPriceExtension"] = Arr(new JsonObject { ["Amount"] = Money(amounts[i] + Cents(d.Discount)) });
            lines.Add(line);
        }

        // The date and time are both taken in UTC. At UTC+8 a sale at 00:30 local is issued at
        // 16:30:00Z on the previous date.
        var issued = sale.SaleDate.ToUniversalTime();
        var invoice = new JsonObject
        {
            ["ID"] = Val(sale.InvoiceNo),
            ["IssueDate"] = Val(issued.ToString("yyyy-MM-dd")),
            ["IssueTime"] = Val(issued.ToString("HH:mm:ss") + "Z"),
            ["InvoiceTypeCode"] = Val("01", ("listVersionID", "1.0")),
            ["DocumentCurrencyCode"] = Val(Currency),
            ["TaxCurrencyCode"] = Val(Currency),
            ["AccountingSupplierParty"] = Arr(new JsonObject { ["Party"] = Arr(SellerParty(config)) }),
            ["AccountingCustomerParty"] = Arr(new JsonObject { ["Party"] = Arr(BuyerParty(buyerName, buyerTin)) })
        };
        // The invoice allowance is written only for a non-zero sale discount, but
        // AllowanceTotalAmount is always written (0 when none).
        if (discount != 0)
        {
            invoice["AllowanceCharge"] = Arr(new JsonObject
            {
                ["ChargeIndicator"] = Val(false),
                ["AllowanceChargeReason"] = Val("Discount"),
                ["Amount"] = Money(discount)
            });
        }
        // Invoice tax is on the amount after the sale discount, while line taxes sit on the line
        // amounts before it.
        invoice["TaxTotal"] = TaxTotal(tax, taxExclusive, taxType, percent);

        var totals = new JsonObject
        {
            ["LineExtensionAmount"] = Money(lineTotal),
            ["TaxExclusiveAmount"] = Money(taxExclusive),
            ["TaxInclusiveAmount"] = Money(taxInclusive),
            ["AllowanceTotalAmount"] = Money(discount)
        };
        // PayableRoundingAmount is left out when there is no rounding.
        if (rounding != 0) totals["PayableRoundingAmount"] = Money(rounding);
        totals["PayableAmount"] = Money(payable);
        invoice["LegalMonetaryTotal"] = Arr(totals);
        invoice["InvoiceLine"] = lines;

        // Namespace entries for the invoice, aggregate and basic component schemas, then the
        // invoice as a one-element array.
        var doc = new JsonObject
        {
            ["_D"] = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2",
            ["_A"] = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
            ["_B"] = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
            ["Invoice"] = Arr(invoice)
        };
        return doc.ToJsonString(Json);
    }

    private static JsonObject SellerParty(AppConfiguration config)
    {
        var msic = config.EinvoiceMsic ?? "";
        var msicName = EInvoiceService.ChoiceName(EInvoiceService.MsicChoices, msic);
        return new JsonObject
        {
            ["IndustryClassificationCode"] = Val(msic, ("name", string.IsNullOrWhiteSpace(msicName) ? "NA" : msicName)),
            ["PartyIdentification"] = new JsonArray(
                Id(config.EinvoiceTin ?? "", "TIN"),
                Id(config.EinvoiceBrn ?? "", "BRN"),
                Id(config.EinvoiceSstRegistered && !string.IsNullOrWhiteSpace(config.EinvoiceSstNo) ? config.EinvoiceSstNo : "NA", "SST"),
                Id("NA", "TTX")),
            ["PostalAddress"] = Arr(Address(config.EinvoiceAddress, config.EinvoiceCity, config.EinvoicePostcode, config.EinvoiceState)),
            ["PartyLegalEntity"] = Arr(new JsonObject { ["RegistrationName"] = Val(config.EinvoiceCompanyName ?? "") }),
            ["Contact"] = Arr(new JsonObject { ["Telephone"] = Val(config.EinvoicePhone ?? "") })
        };
    }

    /// <summary>A B2C buyer: the fixed general-public TIN, with "NA" for what is not known.</summary>
    private static JsonObject BuyerParty(string buyerName, string buyerTin) => new()
    {
        ["PartyIdentification"] = new JsonArray(Id(buyerTin, "TIN"), Id("NA", "BRN"), Id("NA", "SST"), Id("NA", "TTX")),
        ["PostalAddress"] = Arr(Address("NA", "NA", "", "17")),
        ["PartyLegalEntity"] = Arr(new JsonObject { ["RegistrationName"] = Val(buyerName) }),
        ["Contact"] = Arr(new JsonObject { ["Telephone"] = Val("NA") })
    };

    private static JsonObject Address(string? line, string? city, string? postcode, string? state)
    {
        var address = new JsonObject
        {
            ["CityName"] = Val(city ?? ""),
            ["CountrySubentityCode"] = Val(state ?? ""),
            ["AddressLine"] = Arr(new JsonObject { ["Line"] = Val(line ?? "") }),
            ["Country"] = Arr(new JsonObject
            {
                ["IdentificationCode"] = Val("MYS", ("listID", "ISO3166-1"), ("listAgencyID", "6"))
            })
        };
        // PostalZone is left out when blank, as for the buyer.
        if (!string.IsNullOrWhiteSpace(postcode))
            address["PostalZone"] = Val(postcode);
        return address;
    }

    /// <summary>
    /// One subtotal, so the outer and inner TaxAmount always carry the same figure.
    /// </summary>
    private static JsonArray TaxTotal(decimal tax, decimal taxable, string taxType, decimal percent) =>
        Arr(new JsonObject
        {
            ["TaxAmount"] = Money(tax),
            ["TaxSubtotal"] = Arr(new JsonObject
            {
                ["TaxableAmount"] = Money(taxable),
                ["TaxAmount"] = Money(tax),
                ["Percent"] = Val(percent),
                ["TaxCategory"] = Arr(new JsonObject
                {
                    ["ID"] = Val(taxType),
                    ["TaxScheme"] = Arr(new JsonObject
                    {
                        ["ID"] = Val("OTH", ("schemeID", "UN/ECE 5153"), ("schemeAgencyID", "6"))
                    })
                })
            })
        });

    private static JsonObject Id(string value, string scheme) =>
        new() { ["ID"] = Val(value, ("schemeID", scheme)) };

    /// <summary>
    /// Half cents go away from zero: 0.125 becomes 0.13 and -0.125 becomes -0.13, where banker's
    /// rounding would give 0.12.
    /// </summary>
    private static decimal Cents(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    private static JsonArray Money(decimal amount) => Val(amount, ("currencyID", Currency));

    private static JsonArray Arr(JsonObject obj) => new(obj);

    /// <summary>[{ "_": value, attribute: text, ... }]</summary>
    private static JsonArray Val(JsonNode value, params (string Name, string Text)[] attributes)
    {
        var obj = new JsonObject { ["_"] = value };
        foreach (var (name, text) in attributes)
            obj[name] = text;
        return new JsonArray(obj);
    }
}
