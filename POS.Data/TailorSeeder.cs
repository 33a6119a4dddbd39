/*
 * Fills an empty tailoring catalogue with seven garment categories. Each category holds numeric
 * measurement fields, one free-text Remarks field and a list of options. Ensure returns at once if
 * any category row exists; otherwise it builds each category through Add and writes them all with
 * a single SaveChanges at the end. The Fields, Options and TextField helpers only return their
 * arguments, so the calls read like tables.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using POS.Core.Entities;
using POS.Core.Enums;

namespace POS.Data
{
    /// <summary>
    /// Seeds the built-in bespoke tailoring catalogue (garment categories, measurement fields
    /// and options) when no tailoring categories exist yet. Otherwise nothing is changed.
    /// </summary>
    public static class TailorSeeder
    {
        public static void Ensure(PosDbContext db)
        {
            // The check counts every category, active or not, so a catalogue whose categories were
            // all deactivated, or that holds just one category, is left unchanged.
            if (db.TailorCategories.Any()) return;

            // The number becomes the category's SortOrder, so Shirt is 1 and Other is 7; a true
            // flag in a field tuple marks that measurement as required.
            Add(db, "Shirt", 1,
                Fields(("Chest", true), ("Length", true), ("Shoulder", false), ("Sleeve Length", false),
                       ("Collar", false), ("Cuff", false), ("Waist", false), ("Shirt Bottom", false), ("Back Length", false)),
                TextField("Remarks"),
                Options(
                    ("Front Double Pocket", "Two pockets on front chest (left and right side)."),
                    ("Back Yoke", "Yoke panel across the upper back."),
                    ("Long Sleeve", "Full-length sleeves."),
                    ("Button Down", "Button-down collar."),
                    ("Short Sleeve", "Short sleeves."),
                    ("Contrast Collar", "Collar in a different fabric or colour."),
                    ("Contrast Cuff", "Cuffs in a different fabric or colour."),
                    ("Hidden Placket", "Buttons covered by a hidden placket."),
                    ("Extra Fit", "Extra ease / relaxed fit.")));

            Add(db, "Pant", 2,
                Fields(("Waist", true), ("Length", true), ("Hip", false), ("Thigh", false),
                       ("Bottom", false), ("Inseam", false), ("Crotch", false)),
                TextField("Remarks"),
                Options(
                    ("Pleat", "Front pleats."),
                    ("No Pleat", "Flat front."),
                    ("Cuff Bottom", "Cuffed hem."),
                    ("Side Pocket", "Side pockets."),
                    ("Back Pocket", "Back pockets.")));

            Add(db, "Panjabi", 3,
                Fields(("Chest", true), ("Length", true), ("Shoulder", false), ("Sleeve", false), ("Collar", false), ("Bottom", false)),
                TextField("Remarks"),
                Options(
                    ("Piping", "Contrast piping."),
                    ("Embroidery", "Front embroidery."),
                    ("Side Cut", "Side slits.")));

            Add(db, "Sherwani", 4,
                Fields(("Chest", true), ("Length", true), ("Shoulder", false), ("Sleeve", false), ("Waist", false), ("Hip", false)),
                TextField("Remarks"),
                Options(
                    ("High Neck", "Closed high neck."),
                    ("Embroidery", "Full embroidery."),
                    ("Inner Jacket", "Matching inner.")));

            Add(db, "Blazer", 5,
                Fields(("Chest", true), ("Length", true), ("Shoulder", false), ("Sleeve", false), ("Waist", false)),
                TextField("Remarks"),
                Options(
                    ("Single Breasted", "One row of buttons."),
                    ("Double Breasted", "Two rows of buttons."),
                    ("Vent", "Back vent.")));

            Add(db, "Women Dress", 6,
                Fields(("Bust", true), ("Waist", true), ("Hip", false), ("Length", true), ("Shoulder", false), ("Sleeve", false)),
                TextField("Remarks"),
                Options(
                    ("Lining", "Full lining."),
                    ("Zip Back", "Back zipper."),
                    ("Belt", "Matching belt.")));

            Add(db, "Other", 7,
                Fields(("Chest", false), ("Length", true), ("Shoulder", false), ("Waist", false)),
                TextField("Remarks"),
                Options(
                    ("Custom Option", "Add a note for this option.")));

            // One SaveChanges inserts all categories, fields and options together; EF Core wraps
            // it in a transaction by default, so a failure leaves none of the seeded rows.
            db.SaveChanges();
        }

        /// <summary>
        /// Identity helpers: params lets each call list its tuples inline, and the array comes back
        /// unchanged.
        /// </summary>
        private static (string Name, bool Required)[] Fields(params (string Name, bool Required)[] items) => items;
        private static (string Name, string Note)[] Options(params (string Name, string Note)[] items) => items;
        /// <summary>
        /// Text fields made by this helper are never required.
        /// </summary>
        private static (string Name, bool Required) TextField(string name) => (name, false);

        /// <summary>
        /// Builds one category graph in memory and attaches it to the context; nothing reaches the
        /// database until Ensure calls SaveChanges.
        /// </summary>
        private static void Add(PosDbContext db, string name, int sort,
            (string Name, bool Required)[] numberFields,
            (string Name, bool Required) remarks,
            (string Name, string Note)[] options)
        {
            var cat = new TailorCategory { Name = name, SortOrder = sort, IsActive = true };
            // Numbering restarts at 1 for each category. For Shirt's nine number fields the loop
            // assigns 1 to 9 and leaves fieldSort at 10, which the Remarks field then takes.
            int fieldSort = 1;
            foreach (var f in numberFields)
                cat.Fields.Add(new TailorField { Name = f.Name, FieldType = TailorFieldType.Number, IsRequired = f.Required, SortOrder = fieldSort++, IsActive = true });
            // fieldSort was already advanced past the last number field by the post-increment, so no
            // extra step is needed here.
            cat.Fields.Add(new TailorField { Name = remarks.Name, FieldType = TailorFieldType.Text, IsRequired = remarks.Required, SortOrder = fieldSort, IsActive = true });

            // Options are numbered separately from fields, again from 1 and in the order given, so
            // Pant's five options get 1 to 5.
            int optionSort = 1;
            foreach (var o in options)
                cat.Options.Add(new TailorOption { Name = o.Name, Note = o.Note, SortOrder = optionSort++, IsActive = true });

            // Adding the root category also tracks the fields and options already added to its
            // collections, so they are inserted together with it.
            db.TailorCategories.Add(cat);
        }
    }
}
