using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Designer.Editing;
using CommunityToolkit.Mvvm.ComponentModel;
using AvaloniaEdit.Document;
namespace Garrarix.Pdf.Designer.ViewModels
{
    /// <summary>
    /// Facts about the toolbox that the view model uses too: how entries are
    /// ordered and found, the icon and badge each one shows, and which group a
    /// tool, a building block or a custom element belongs to.
    /// </summary>
    /// <remarks>
    /// It does not decide what the toolbox contains: an entry it does not know
    /// yet sorts last and lands in "More elements" rather than disappearing.
    /// </remarks>
    public static class ToolboxCatalog
    {
        /// <summary>Where an entry belongs, lower first.</summary>
        public static int RankOf(ToolboxItem item)
        {
            ArgumentNullException.ThrowIfNull(item);
            // The key is the element's name when the entry has an element, and its Id otherwise.
            // Keys are matched ordinally, so case must agree. For example, "text" ranks 0 and "h1"
            // ranks 1. A key not in Order gets Order.Length, one past the last listed rank, so
            // every unknown entry sorts after all known ones and ties with the others. Ranks is
            // built from Order in a field initializer. Static initializers run in textual order,
            // so Order must stay declared above Ranks. A key listed twice in Order makes
            // ToDictionary throw, and the whole type then fails on first use.
            return Ranks.TryGetValue(item.Element?.Name ?? item.Id, out int rank)
                ? rank
                : Order.Length;
        }

        /// <summary>
        /// The icon key an entry shows, or null when the table has none for it.
        /// </summary>
        public static string? IconOf(string key)
            => Icons.GetValueOrDefault(key);

        /// <summary>
        /// The badge a markup target shows: its level instead of one drawing per
        /// level.
        /// </summary>
        /// <remarks>
        /// Six targets share one drawing and differ only by the number, and the
        /// element itself already says the number in its name (<c>h6</c>).
        /// </remarks>
        public static string BadgeOf(string key)
            => key switch
            {
                "h1" or "h2" or "h3" or "h4" or "h5" or "h6" => key[1..],
                _ => string.Empty,
            };

        /// <summary>Which group a layout element belongs to.</summary>
        public static ToolboxCategory CategoryOf(CatalogElement element)
        {
            ArgumentNullException.ThrowIfNull(element);
            // The "shape" name is tested before the group, so a shape always lands in Images
            // whatever group it carries. Data elements share the Layout category rather than
            // getting one of their own. Any group not listed, including one added to ToolboxGroup
            // later, falls to Custom, which TitleOf shows as "More elements" and IconOf as
            // "IconGroupCustom". This mapping never puts an element in Fields, Blocks, My blocks
            // or Headers and footers.
            return element.Name == "shape"
                ? ToolboxCategory.Images
                : element.Group switch
                {
                    ToolboxGroup.Text => ToolboxCategory.Text,
                    ToolboxGroup.Layout => ToolboxCategory.Layout,
                    ToolboxGroup.Tables => ToolboxCategory.Tables,
                    ToolboxGroup.Images => ToolboxCategory.Images,
                    ToolboxGroup.Charts => ToolboxCategory.Charts,
                    ToolboxGroup.Barcodes => ToolboxCategory.Barcodes,
                    ToolboxGroup.Letters => ToolboxCategory.Letters,
                    ToolboxGroup.Data => ToolboxCategory.Layout,
                    ToolboxGroup.Forms => ToolboxCategory.Forms,
                    _ => ToolboxCategory.Custom,
                };
        }

        /// <summary>
        /// Which group a building block belongs to.
        /// </summary>
        /// <remarks>
        /// A block the user saved goes to My blocks, one that is not added to the
        /// content goes to Headers and footers, and the address window, letterhead
        /// and signature line go to Letters.
        /// </remarks>
        public static ToolboxCategory CategoryOf(BuildingBlock block)
        {
            ArgumentNullException.ThrowIfNull(block);
            // The tests run in this order and the first match wins. A user-saved block is My
            // blocks even when its target is not Content. A block whose target is not Content goes
            // to Headers and footers even when its id is one of the three letter ids. Ids are
            // compared exactly, so only those three spellings reach Letters, and every other
            // content block is a plain building block.
            return block.IsUserBlock
                ? ToolboxCategory.MyBlocks
                : block.Target != BlockTarget.Content
                ? ToolboxCategory.HeaderFooter
                : block.Id is "address-window" or "letterhead" or "signature-line"
                ? ToolboxCategory.Letters
                : ToolboxCategory.Blocks;
        }

        /// <summary>
        /// Words an entry should be found by without naming it.
        /// </summary>
        /// <remarks>
        /// An entry with no row returns an empty string.
        /// </remarks>
        public static string KeywordsOf(string key)
            => Synonyms.TryGetValue(key, out string? words) ? words : string.Empty;

        /// <summary>The words a whole category can be found by.</summary>
        /// <remarks>
        /// These are the words a user who does not already know the name will type.
        /// </remarks>
        public static string KeywordsOf(ToolboxCategory category)
            => category switch
            {
                ToolboxCategory.Barcodes => "qr code barcode",
                ToolboxCategory.Images => "picture graphic",
                ToolboxCategory.Fields => "data binding placeholder variable",
                ToolboxCategory.Forms => "form fillable acroform input",
                ToolboxCategory.HeaderFooter => "master repeat every page",
                ToolboxCategory.MyBlocks => "saved my own",
                _ => string.Empty,
            };

        /// <summary>A category's heading.</summary>
        /// <remarks>
        /// One mapping, so every list that shows a category calls it the same.
        /// </remarks>
        public static string TitleOf(ToolboxCategory category)
            => category switch
            {
                ToolboxCategory.Text => "Text",
                ToolboxCategory.Layout => "Layout and structure",
                ToolboxCategory.Tables => "Tables",
                ToolboxCategory.Images => "Images and graphics",
                ToolboxCategory.Charts => "Charts",
                ToolboxCategory.Barcodes => "Barcodes and QR",
                ToolboxCategory.Letters => "Letters and addresses",
                ToolboxCategory.Forms => "Form fields",
                ToolboxCategory.HeaderFooter => "Headers and footers",
                ToolboxCategory.Fields => "Fields and data",
                ToolboxCategory.Blocks => "Building blocks",
                ToolboxCategory.MyBlocks => "My blocks",
                _ => "More elements",
            };

        /// <summary>The icon key a category's heading shows.</summary>
        public static string IconOf(ToolboxCategory category)
            => category switch
            {
                ToolboxCategory.Text => "IconGroupText",
                ToolboxCategory.Layout => "IconGroupLayout",
                ToolboxCategory.Tables => "IconTable",
                ToolboxCategory.Images => "IconGroupImages",
                ToolboxCategory.Charts => "IconGroupCharts",
                ToolboxCategory.Barcodes => "IconGroupBarcodes",
                ToolboxCategory.Letters => "IconGroupLetters",
                ToolboxCategory.Forms => "IconGroupForms",
                ToolboxCategory.HeaderFooter => "IconBlockHeader",
                ToolboxCategory.Fields => "IconField",
                ToolboxCategory.Blocks => "IconGroupBlocks",
                ToolboxCategory.MyBlocks => "IconStar",
                _ => "IconGroupCustom",
            };

        /// <summary>What an empty category should say instead of going blank.</summary>
        /// <remarks>
        /// The hint points at the way the category gets filled rather than leaving
        /// a section heading with nothing under it.
        /// </remarks>
        public static string EmptyHintOf(ToolboxCategory category)
            => category switch
            {
                ToolboxCategory.Fields => "No fields yet. Open sample data in the data panel, or type {name} in a text.",
                ToolboxCategory.MyBlocks => "No blocks yet. Right-click an element on the page and choose Save as a building block.",
                _ => string.Empty,
            };

        /// <summary>
        /// Entries shown with the reason they cannot be added.
        /// </summary>
        /// <remarks>
        /// Kept visible rather than filtered out, so someone who looks for the
        /// QR-bill finds it here and learns why it is unavailable. Each one carries
        /// its own reason because the answer is not the same for all of them.
        /// </remarks>
        public static IReadOnlyList<ToolboxItem> Unavailable()
            =>
            [
                new ToolboxItem("Chart", "A bar, line or pie chart of numbers from the data.", Array.Empty<string>())
                {
                    // The "unavailable:" prefix keeps these ids apart from element names and block
                    // ids. When ranked by Id, "unavailable:qr-bill" is found in Order right after
                    // "barcode". "unavailable:chart" is not listed there, so it sorts with the
                    // unknown entries at the end. Keywords and Icon are set here directly because
                    // Synonyms and Icons have no rows for these ids. Every call builds a new list
                    // with new items.
                    Id = "unavailable:chart",
                    Category = ToolboxCategory.Charts,
                    Keywords = "bar line pie graph diagram statistics",
                    Icon = "IconGroupCharts",
                    UnavailableReason = "A chart needs lists of numbers in the data. The Designer cannot insert one yet; write it in the source view.",
                },
                new ToolboxItem("Swiss QR-bill", "The payment part of a Swiss invoice, with its QR code.", Array.Empty<string>())
                {
                    Id = "unavailable:qr-bill",
                    Category = ToolboxCategory.Barcodes,
                    Keywords = "qr bill payment swiss invoice",
                    Icon = "IconQrBill",
                    UnavailableReason = "A QR-bill needs a creditor and an amount in the data. The Designer cannot insert one yet; write it in the source view.",
                },
            ];

        /// <summary>What the left-panel filter matches an entry against, besides its name.</summary>
        /// <remarks>
        /// One table rather than words inline beside each entry, so there is no
        /// second copy to drift against it.
        /// </remarks>
        private static readonly Dictionary<string, string> Synonyms = new(StringComparer.Ordinal)
        {
            ["text"] = "paragraph body copy words write plain",
            ["h1"] = "heading title header chapter",
            ["h2"] = "heading subtitle header section",
            ["h3"] = "heading subheading header",
            ["h4"] = "heading subheading header",
            ["h5"] = "heading subheading header",
            ["h6"] = "heading subheading header",
            ["list"] = "bullet bullets numbered items points enumeration",
            ["drop-cap"] = "initial capital first letter",
            ["caption"] = "label figure legend",
            ["toc"] = "contents chapters overview",
            ["list-of"] = "figures tables captions",
            ["index"] = "keywords terms register",
            ["box"] = "frame border panel container card",
            ["row"] = "row side by side horizontal columns tracks",
            ["columns"] = "newspaper multi column",
            ["span-columns"] = "full width across",
            ["keep-together"] = "no break same page",
            ["float"] = "wrap around side",
            ["rotate"] = "turn angle sideways",
            ["space"] = "gap spacer whitespace empty",
            ["page-break"] = "new page break next",
            ["blank-page"] = "empty page intentionally blank insert",
            ["place"] = "absolute fixed position anywhere",
            ["table"] = "rows columns cells spreadsheet data",
            ["grid"] = "layout table label value form",
            ["image"] = "picture photo logo graphic img bitmap png jpg",
            ["svg"] = "vector drawing logo graphic icon illustration",
            ["shape"] = "ellipse circle rectangle graphic form",
            ["qr-code"] = "qr code 2d matrix link url",
            ["barcode"] = "ean code 128 bar scanner",
            ["address-window"] = "address recipient envelope window sender",
            ["text-field"] = "form input fill in fillable entry box acroform",
            ["check-box"] = "form tick checkbox checkmark yes no fillable acroform",
            ["combo-box"] = "form dropdown drop down select choice combo fillable acroform",
            ["list-box"] = "form list select options choice fillable acroform",
            ["radio-buttons"] = "form radio option choice one of fillable acroform",
            ["push-button"] = "form button submit send reset link acroform",
            ["signature-field"] = "form sign signature digital acroform",
            ["heading-paragraph"] = "title text intro",
            ["two-columns"] = "side by side layout",
            ["letterhead"] = "letter header logo sender company",
            ["item-table"] = "invoice items lines totals sum price",
            ["signature-line"] = "sign signature name",
            ["page-footer"] = "footer page number pagination",
            ["image-caption"] = "picture photo figure legend",
            ["page-number"] = "page number pagination count footer",
            ["date"] = "today time day",
            ["document-title"] = "title name header",
            ["logo"] = "logo image picture brand company",
            ["running-heading"] = "chapter title header current",
            ["header-line"] = "rule divider separator line",
        };

        /// <summary>
        /// Where each catalog entry belongs in the toolbox, in reading order.
        /// Anything the element catalog grows later appends instead of vanishing.
        /// </summary>
        /// <remarks>
        /// A separate table rather than fields one element's catalog entry carries.
        /// Rank falls back to <see cref="Order" />'s end for an entry not listed.
        /// </remarks>
        private static readonly string[] Order =
        {
            "text", "h1", "h2", "h3", "h4", "h5", "h6", "list", "steps", "notice",
            "drop-cap", "caption", "markdown",
            // References: the contents list at the front, then the annotations
            // that belong to one place in the text.
            "toc", "list-of", "index",
            "footnote", "endnote", "endnotes", "side-note", "tally",
            "box", "row", "columns", "space", "page-break", "blank-page",
            "keep-together", "span-columns", "float", "rotate",
            "backdrop", "place", "watermark", "switch", "include",
            "table", "grid",
            // Row and column actions sit right after grid, the element they change.
            "action:row-below", "action:row-above", "action:column-right",
            "image", "svg", "shape", "qr-code", "barcode", "unavailable:qr-bill",
            "address-window", "block:address-window", "block:letterhead", "block:signature-line",
            "text-field", "check-box", "radio-buttons", "combo-box", "list-box",
            "signature-field", "push-button",
            "block:page-number", "block:page-footer", "block:date",
            "block:document-title", "block:logo", "block:running-heading",
            "block:header-line",
        };

        /// <summary>Each key's position in <see cref="Order" />.</summary>
        private static readonly Dictionary<string, int> Ranks = Order
            .Select((key, index) => (key, index))
            .ToDictionary(p => p.key, p => p.index, StringComparer.Ordinal);

        /// <summary>
        /// Each entry's icon key, by element name or building block id.
        /// </summary>
        /// <remarks>
        /// Building blocks are named with a <c>block:</c> prefix, because a block
        /// id can equal an element name, and the prefix keeps the two keys apart.
        /// </remarks>
        private static readonly Dictionary<string, string> Icons = new(StringComparer.Ordinal)
        {
            ["text"] = "IconParagraph",
            ["h1"] = "IconHeading",
            ["h2"] = "IconHeading",
            ["h3"] = "IconHeading",
            ["h4"] = "IconHeading",
            ["h5"] = "IconHeading",
            ["h6"] = "IconHeading",
            ["list"] = "IconList",
            ["steps"] = "IconNumberedList",
            ["notice"] = "IconProblems",
            ["drop-cap"] = "IconDropCap",
            ["caption"] = "IconCaption",
            ["markdown"] = "IconMarkdown",
            ["toc"] = "IconToc",
            ["list-of"] = "IconListOf",
            ["index"] = "IconIndex",
            ["footnote"] = "IconFootnote",
            ["endnote"] = "IconEndnote",
            ["endnotes"] = "IconEndnotes",
            ["side-note"] = "IconSideNote",
            ["tally"] = "IconTally",
            ["box"] = "IconGroupLayout",
            ["row"] = "IconSideBySide",
            ["columns"] = "IconColumnsFlow",
            ["space"] = "IconSpace",
            ["page-break"] = "IconPageBreak",
            ["blank-page"] = "IconBlankPage",
            ["keep-together"] = "IconKeepTogether",
            ["span-columns"] = "IconSpanColumns",
            ["float"] = "IconFloatRight",
            ["rotate"] = "IconRotateRight",
            ["backdrop"] = "IconBackdrop",
            ["place"] = "IconPosition",
            ["watermark"] = "IconWatermark",
            ["switch"] = "IconSwitch",
            ["include"] = "IconInclude",
            ["table"] = "IconTable",
            ["grid"] = "IconGridCells",
            ["image"] = "IconGroupImages",
            ["svg"] = "IconSvg",
            ["shape"] = "IconShape",
            ["qr-code"] = "IconGroupBarcodes",
            ["barcode"] = "IconBarcode",
            ["address-window"] = "IconGroupLetters",
            ["text-field"] = "IconTextField",
            ["check-box"] = "IconCheckBox",
            ["combo-box"] = "IconComboBox",
            ["list-box"] = "IconListBox",
            ["radio-buttons"] = "IconRadioButtons",
            ["push-button"] = "IconPushButton",
            ["signature-field"] = "IconSignatureField",
            ["block:heading-paragraph"] = "IconBlockHeading",
            ["block:two-columns"] = "IconBlockColumns",
            ["block:address-window"] = "IconAddressDate",
            ["block:letterhead"] = "IconBlockLetterhead",
            ["block:item-table"] = "IconData",
            ["block:signature-line"] = "IconBlockSignature",
            ["block:page-footer"] = "IconBlockFooter",
            ["block:page-number"] = "IconPageNumber",
            ["block:date"] = "IconCalendar",
            ["block:document-title"] = "IconHeading",
            ["block:logo"] = "IconLogo",
            ["block:running-heading"] = "IconBookmark",
            ["block:header-line"] = "IconHeaderLine",
            ["block:image-caption"] = "IconImageCaption",
        };
    }
}
