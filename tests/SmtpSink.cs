/*
 * Serves SMTP sessions one connection at a time on a background thread. Each session ends on QUIT
 * or at the end of the stream, and any exception closes only that connection. Accepted messages
 * are appended to Mails with their recipients and their data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Veldabex.Jobs.Tests
{
  /// <summary>An SMTP server on a free local port that records the mails it accepts; it refuses those to RefuseTo.</summary>
  public class SmtpSink
  {
    public class Mail
    {
      public List<string> Recipients = new List<string>();
      public string Data;
    }

    /// <summary>
    /// Port 0 lets the system pick a free port, which Port reads back after Start.
    /// </summary>
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    public readonly List<Mail> Mails = new List<Mail>();
    public string RefuseTo;

    public int Port
    {
      get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
    }

    public SmtpSink()
    {
      _listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
      while (true)
      {
        using (var client = _listener.AcceptTcpClient())
        {
          try
          {
            // The reader and the writer share the client stream. CRLF line ends and AutoFlush send
            // each reply to the client at once.
            Talk(new StreamReader(client.GetStream(), Encoding.UTF8), new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" });
          }
          catch (Exception)
          {
          }
        }
      }
    }

    private void Talk(StreamReader reader, StreamWriter writer)
    {
      var mail = new Mail();
      writer.WriteLine("220 sink ready");
      for (var line = reader.ReadLine(); line != null && !line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase); line = reader.ReadLine())
      {
        if (line.StartsWith("MAIL", StringComparison.OrdinalIgnoreCase))
        {
          // Each MAIL command begins a new message, so several messages can pass over one
          // connection.
          mail = new Mail();
          writer.WriteLine("250 OK");
        }
        else if (line.StartsWith("RCPT", StringComparison.OrdinalIgnoreCase))
        {
          // Keeps the text between the first '<' and the next '>'.
          mail.Recipients.Add(line.Substring(line.IndexOf('<') + 1).Split('>')[0]);
          writer.WriteLine("250 OK");
        }
        else if (line.Equals("DATA", StringComparison.OrdinalIgnoreCase))
        {
          writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
          var data = new StringBuilder();
          for (line = reader.ReadLine(); line != "."; line = reader.ReadLine())
          {
            // Removes a leading dot to undo SMTP dot-stuffing.
            data.AppendLine(line.StartsWith(".") ? line.Substring(1) : line);
          }
          mail.Data = data.ToString();
          if (mail.Recipients.Contains(RefuseTo))
          {
            writer.WriteLine("554 5.7.1 Mail to " + RefuseTo + " refused");
            // A refused message gets the 554 reply and is not added to Mails.
            continue;
          }
          Mails.Add(mail);
          writer.WriteLine("250 OK");
        }
        else
        {
          // Any other command, such as HELO or RSET, is simply acknowledged.
          writer.WriteLine("250 OK");
        }
      }
      writer.WriteLine("221 Bye");
    }
  }
}
