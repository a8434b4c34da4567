/*
 * Writes conversation messages to a CSV file as UTF-8 with a byte order mark, replacing any
 * existing file at the path. ExportToCSV covers one conversation. ExportMultipleToCSV builds each
 * row the same way but adds a leading column with each conversation's display name. Both route
 * every free-text field through EscapeCSV so that commas, quotes and line breaks stay inside one
 * cell.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EvveVex.Models;

namespace EvveVex.Services
{
    public class CsvExporter
    {
        public void ExportToCSV(Conversation conversation, List<Message> messages, string filePath)
        {
            // The true argument makes the encoding emit a byte order mark, which lets readers such
            // as spreadsheet programs recognise the file as UTF-8.
            var utf8WithBom = new UTF8Encoding(true);

            // The false argument overwrites an existing file rather than appending to it.
            using (var writer = new StreamWriter(filePath, false, utf8WithBom))
            {
                // Write header
                writer.WriteLine("Date,Time,Sender,Message,Attachments");

                // Write each message
                foreach (var message in messages)
                {
                    // Date and time go into separate columns and, unlike the text fields, are not
                    // passed through EscapeCSV.
                    var date = message.Date.ToString("yyyy-MM-dd");
                    var time = message.Date.ToString("HH:mm:ss");
                    // Outgoing messages are labelled "Me"; a null or empty Sender on an incoming
                    // message becomes an empty cell through EscapeCSV.
                    var sender = message.IsFromMe ? "Me" : message.Sender;

                    // Escape the text for CSV
                    var text = EscapeCSV(message.Text ?? "(no text)");

                    string attachments = "";
                    // Names are joined with "; " so several attachments share one cell, and a null
                    // Filename is written as "attachment".
                    if (message.HasAttachments)
                    {
                        var attachmentNames = new List<string>();
                        foreach (var attachment in message.Attachments)
                        {
                            attachmentNames.Add(attachment.Filename ?? "attachment");
                        }
                        attachments = EscapeCSV(string.Join("; ", attachmentNames));
                    }

                    writer.WriteLine($"{date},{time},{EscapeCSV(sender)},{text},{attachments}");
                }
            }
        }

        // Multi-conversation export
        public void ExportMultipleToCSV(
            List<(Conversation conversation, List<Message> messages)> conversationData,
            string filePath)
        {
            var utf8WithBom = new UTF8Encoding(true);

            using (var writer = new StreamWriter(filePath, false, utf8WithBom))
            {
                writer.WriteLine("Conversation,Date,Time,Sender,Message,Attachments");

                foreach (var (conversation, messages) in conversationData)
                {
                    // Escaped once per conversation and repeated on every row of that
                    // conversation.
                    var conversationName = EscapeCSV(conversation.DisplayName);

                    foreach (var message in messages)
                    {
                        var date = message.Date.ToString("yyyy-MM-dd");
                        var time = message.Date.ToString("HH:mm:ss");
                        var sender = message.IsFromMe ? "Me" : message.Sender;
                        var text = EscapeCSV(message.Text ?? "(no text)");

                        string attachments = "";
                        if (message.HasAttachments)
                        {
                            var attachmentNames = new List<string>();
                            foreach (var attachment in message.Attachments)
                            {
                                attachmentNames.Add(attachment.Filename ?? "attachment");
                            }
                            attachments = EscapeCSV(string.Join("; ", attachmentNames));
                        }

                        writer.WriteLine($"{conversationName},{date},{time},{EscapeCSV(sender)},{text},{attachments}");
                    }
                }
            }
        }

        // Helper method to escape CSV values
        private string EscapeCSV(string value)
        {
            // Null and empty both become an empty field.
            if (string.IsNullOrEmpty(value))
                return "";

            // If value contains comma, quote, or newline, wrap it in quotes
            // and escape any quotes by doubling them
            bool needsQuoting = value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r");

            // Quotes are doubled before wrapping so the outer pair stays single. For example, the
            // value say "hi", ok is written as "say ""hi"", ok".
            if (needsQuoting)
            {
                value = value.Replace("\"", "\"\""); // Escape quotes by doubling them
                return $"\"{value}\""; // Wrap in quotes
            }

            return value;
        }
    }
}
