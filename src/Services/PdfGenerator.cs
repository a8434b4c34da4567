/*
 * Renders conversations to a PDF file with QuestPDF, drawing messages as chat bubbles. A
 * PdfOptions instance fixed at construction drives page size, margins, colours, font size,
 * timestamps and density for every page. GeneratePdf lays out one conversation and
 * GenerateMultiConversationPdf lays out several; both give each conversation a page set built by
 * ConfigurePage, ComposeHeader, ComposeContent and ComposeFooter. ComposeContent walks the
 * messages in the order given, inserting a date separator when the calendar day changes, and hands
 * each message to ComposeMessage, which aligns it right or left by sender and stacks images, text
 * bubble and time.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using EvveVex.Models;
using System.IO;

namespace EvveVex.Services;

public class PdfGenerator
{
    /// <summary>
    /// Rendering settings read by every page; colours are hex strings passed to QuestPDF
    /// backgrounds, and FontSize sets both the page default and the bubble text.
    /// </summary>
    public class PdfOptions
    {
        public string OutgoingBubbleColor { get; set; } = "#0B93F6";
        public string IncomingBubbleColor { get; set; } = "#E5E5EA";
        public int FontSize { get; set; } = 11;
        public bool ShowTimestamps { get; set; } = true;
        /// <summary>
        /// When true, drops date separators, timestamps and group-chat sender names.
        /// </summary>
        public bool UltraDenseMode { get; set; } = false;
        public bool AddBindingMargin { get; set; } = false;
        public string PageSizeOption { get; set; } = "Letter"; // "Letter" or "A4"
        public string Title { get; set; } = "Messages Export";
    }

    private readonly PdfOptions _options;

    /// <summary>
    /// A null options argument means all defaults. The QuestPDF settings below are static, so they
    /// apply process-wide to every QuestPDF document, not just this instance.
    /// </summary>
    public PdfGenerator(PdfOptions? options = null)
    {
        _options = options ?? new PdfOptions();
        
        QuestPDF.Settings.License = LicenseType.Community;
        // Fonts come from the system, and a missing family or glyph (emoji) falls back instead of
        // stopping the export.
        QuestPDF.Settings.UseSystemFonts = true;
        QuestPDF.Settings.ThrowOnMissingFontFamilies = false;
        QuestPDF.Settings.ThrowOnMissingTextGlyphs = false;
    }

    public void GeneratePdf(Conversation conversation, List<Message> messages, string outputPath)
    {
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                ConfigurePage(page);
                page.Header().Element(c => ComposeHeader(c, conversation));
                page.Content().Element(c => ComposeContent(c, messages, conversation));
                page.Footer().Element(ComposeFooter);
            });
        });

        document.GeneratePdf(outputPath);
    }

    /// <summary>
    /// Each tuple gets its own page set, so every conversation starts on a new page with its own
    /// header; the foreach variables are fresh per iteration, so each page lambda sees its own
    /// conversation and messages.
    /// </summary>
    public void GenerateMultiConversationPdf(List<(Conversation conversation, List<Message> messages)> conversationData, string outputPath)
    {
        var document = Document.Create(container =>
        {
            foreach (var (conversation, messages) in conversationData)
            {
                container.Page(page =>
                {
                    ConfigurePage(page);
                    page.Header().Element(c => ComposeHeader(c, conversation));
                    page.Content().Element(c => ComposeContent(c, messages, conversation));
                    page.Footer().Element(ComposeFooter);
                });
            }
        });

        document.GeneratePdf(outputPath);
    }

    private void ConfigurePage(PageDescriptor page)
    {
        // The comparison is exact: only "A4" picks A4, and any other value, including "a4", falls
        // back to Letter.
        var pageSize = _options.PageSizeOption == "A4" ? PageSizes.A4 : PageSizes.Letter;
        
        page.Size(pageSize);
        page.Margin(0.75f, Unit.Inch);
        
        // Margin first sets all four sides to 0.75 inch; MarginLeft then overrides the left side
        // to 1.25 inch, so this step must come after Margin.
        if (_options.AddBindingMargin)
        {
            // Add extra 0.5" on left for binding
            page.MarginLeft(1.25f, Unit.Inch);
        }
        
        page.PageColor(Colors.White);
        page.DefaultTextStyle(x => x.FontSize(_options.FontSize).FontFamily("Arial"));
    }

    private void ComposeHeader(IContainer container, Conversation conversation)
    {
        container.Column(column =>
        {
            column.Item().Text(text =>
            {
                text.DefaultTextStyle(x => x.FontSize(18).Bold().FontColor(Colors.Grey.Darken3));
                text.Span(_options.Title);
            });

            column.Item().PaddingTop(5).Text(text =>
            {
                text.DefaultTextStyle(x => x.FontSize(14).SemiBold().FontColor(Colors.Grey.Darken2));
                text.Span(conversation.DisplayName);
            });

            // Shown only for two or more participants; the line repeats the same joined names as
            // DisplayName above.
            if (conversation.Participants.Count > 1)
            {
                column.Item().PaddingTop(5).Text(text =>
                {
                    text.DefaultTextStyle(x => x.FontSize(10).FontColor(Colors.Grey.Darken1));
                    text.Span($"Participants: {string.Join(", ", conversation.Participants)}");
                });
            }
            
            column.Item().PaddingTop(10).LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
        });
    }

    private void ComposeFooter(IContainer container)
    {
        container.AlignCenter().Column(column =>
        {
            column.Item().LineHorizontal(1).LineColor(Colors.Grey.Lighten2);
            column.Item().PaddingTop(5).Text(text =>
            {
                text.DefaultTextStyle(x => x.FontSize(9).FontColor(Colors.Grey.Medium));
                text.Span("Page ");
                text.CurrentPageNumber();
                text.Span(" of ");
                text.TotalPages();
                text.Span("  •  Generated with EvveVex");
            });
        });
    }

    private void ComposeContent(IContainer container, List<Message> messages, Conversation conversation)
    {
        // More than two participants counts as a group chat, unlike the header's threshold of more
        // than one; it controls sender names on incoming messages.
        var isGroupChat = conversation.Participants.Count > 2;
        
        container.Column(column =>
        {
            DateTime? lastDate = null;
            
            foreach (var message in messages)
            {
                // Show date separator if day changed
                if (lastDate == null || message.Date.Date != lastDate.Value.Date)
                {
                    column.Item().Element(c => ComposeDateSeparator(c, message.Date));
                    lastDate = message.Date;
                }
                
                column.Item().Element(c => ComposeMessage(c, message, isGroupChat));
            }
        });
    }

    private void ComposeDateSeparator(IContainer container, DateTime date)
    {
        // In dense mode the item stays in the column but is left empty.
        if (_options.UltraDenseMode) return;
        
        container.AlignCenter().PaddingVertical(10).Text(text =>
        {
            text.DefaultTextStyle(x => x.FontSize(10).Bold().FontColor(Colors.Grey.Medium));
            // Full month name, day without a leading zero and four-digit year, with the month name
            // taken from the current culture.
            text.Span(date.ToString("MMMM d, yyyy"));
        });
    }

    private void ComposeMessage(IContainer container, Message message, bool isGroupChat)
    {
        // Reactions leave their column item empty, since ComposeContent has already added that
        // item.
        if (message.IsReaction) return; // Don't export reactions
        
        if (message.IsFromMe)
        {
            // Outgoing messages align right, capped at 288 points wide, with images, text bubble
            // and time stacked top to bottom.
            container.AlignRight().MaxWidth(280 + 8).Column(column =>
            {
                // Media first
                foreach (var attachment in message.Attachments.Where(a => a.IsImage))
                {
                    // Image attachments whose file is missing are skipped silently; non-image
                    // attachments are never drawn, only images and text.
                    if (File.Exists(attachment.FilePath))
                    {
                        column.Item()
                            .PaddingBottom(4)
                            .Border(0)
                            .CornerRadius(12)
                            .Image(attachment.FilePath)
                            .FitWidth();
                    }
                }
                
                // Null or whitespace-only text draws no bubble, so an image-only message shows
                // just its pictures and time.
                if (!string.IsNullOrWhiteSpace(message.Text))
                {
                    column.Item()
                        .Border(0)
                        .CornerRadius(18)
                        .Background(_options.OutgoingBubbleColor)
                        .PaddingVertical(8)
                        .PaddingHorizontal(12)
                        .Text(text =>
                        {
                            text.DefaultTextStyle(x => x.FontSize(_options.FontSize).FontColor(Colors.White));
                            text.Span(message.Text);
                        });
                }
                
                // Time needs ShowTimestamps on and dense mode off; "h:mm tt" gives 12-hour time
                // with the culture's AM/PM designator.
                if (_options.ShowTimestamps && !_options.UltraDenseMode)
                {
                    column.Item().PaddingTop(2).AlignRight().Text(text =>
                    {
                        text.DefaultTextStyle(x => x.FontSize(9).FontColor(Colors.Grey.Medium));
                        text.Span(message.Date.ToString("h:mm tt"));
                    });
                }
            });
        }
        else
        {
            container.AlignLeft().MaxWidth(280 + 8).Column(column =>
            {
                // Show sender name in group chats
                if (isGroupChat && !_options.UltraDenseMode)
                {
                    column.Item().PaddingBottom(2).PaddingLeft(12).Text(text =>
                    {
                        text.DefaultTextStyle(x => x.FontSize(10).FontColor(Colors.Grey.Darken1));
                        text.Span(message.Sender);
                    });
                }
                
                // Media first
                foreach (var attachment in message.Attachments.Where(a => a.IsImage))
                {
                    if (File.Exists(attachment.FilePath))
                    {
                        column.Item()
                            .PaddingBottom(4)
                            .Border(0)
                            .CornerRadius(12)
                            .Image(attachment.FilePath)
                            .FitWidth();
                    }
                }
                
                if (!string.IsNullOrWhiteSpace(message.Text))
                {
                    column.Item()
                        .Border(0)
                        .CornerRadius(18)
                        .Background(_options.IncomingBubbleColor)
                        .PaddingVertical(8)
                        .PaddingHorizontal(12)
                        .Text(text =>
                        {
                            // Incoming text is black on IncomingBubbleColor, where outgoing text
                            // is white, so a dark incoming colour needs a text colour change here
                            // too.
                            text.DefaultTextStyle(x => x.FontSize(_options.FontSize).FontColor(Colors.Black));
                            text.Span(message.Text);
                        });
                }
                
                if (_options.ShowTimestamps && !_options.UltraDenseMode)
                {
                    column.Item().PaddingTop(2).PaddingLeft(12).Text(text =>
                    {
                        text.DefaultTextStyle(x => x.FontSize(9).FontColor(Colors.Grey.Medium));
                        text.Span(message.Date.ToString("h:mm tt"));
                    });
                }
            });
        }
    }
}
