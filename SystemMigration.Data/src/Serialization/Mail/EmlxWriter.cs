/*
 * Writes one mail message to a stream in three parts: a ten-character line with the MIME text's
 * byte count, the MIME text built by MimePart, then a property list holding flags and the remote
 * id. WriteMessage reserves the count line, writes and measures the message, appends the metadata,
 * then seeks back to fill in the count. The stream must be seekable and start empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DrasaZa;
using SystemMigration.Data.Models;

namespace SystemMigration.Data.Serialization.Mail;

public class EmlxWriter : IDisposable
{
    private const int PreludeLength = 10;

    private readonly StreamWriter _writer;

    private readonly MailMessage _mailMessage;
    private readonly IBoundaryGenerator _boundaryGenerator;

    public EmlxWriter(Stream stream, MailMessage mailMessage)
        : this(stream, mailMessage, new BoundaryGenerator())
    {
    }

    internal EmlxWriter(Stream stream, MailMessage mailMessage, IBoundaryGenerator boundaryGenerator)
    {
        _mailMessage = mailMessage;
        _boundaryGenerator = boundaryGenerator;
        // ASCII gives one byte per character, which the length arithmetic relies on, and AutoFlush
        // keeps BaseStream.Length current after each write.
        _writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\n", AutoFlush = true };
    }

    public void WriteMessage()
    {
        WritePreludePlaceholder();

        MimePart.ForMessage(_mailMessage, _boundaryGenerator).WriteToStream(_writer);
        // Subtracting the 10 placeholder spaces and their newline leaves only the MIME bytes; the
        // metadata written next is not counted.
        long messageLength = _writer.BaseStream.Length - PreludeLength - 1;

        WriteMetadata();
        WritePreludeValue((int)messageLength);
    }

    private void WritePreludePlaceholder()
    {
        _writer.WriteLine(new string(' ', PreludeLength));
    }

    private void WritePreludeValue(int messageLength)
    {
        _writer.BaseStream.Position = 0;
        _writer.Write(messageLength.ToString().PadRight(PreludeLength));
    }

    private void WriteMetadata()
    {
        var data = new Dictionary<string, object>
        {
            ["flags"] = GetFlags(_mailMessage),
            ["remote-id"] = _mailMessage.RemoteId
        };

        _writer.Write(PListSerialization.SerializeToString(data, false));
    }

    private static int GetFlags(MailMessage mailMessage)
    {
        int value = 0;

        if (mailMessage.IsRead)
        {
            value |= 1 << 0;
        }

        if (mailMessage.IsFlagged)
        {
            value |= 1 << 4;
        }

        // Priority is cut to its low seven bits and moved to bit 16; a read message with priority
        // 3 gives 1 | (3 << 16) = 196609.
        value |= (mailMessage.PriorityLevel & 0b_0111_1111) << 16;

        return value;
    }

    public void Close()
    {
        _writer.Close();
    }

    public void Dispose()
    {
        _writer.Dispose();
    }
}
