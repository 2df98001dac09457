// Stand-in for the add-in's server: the small multipart/form-data reader its endpoints use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Server
{
    // One form field; FileName is null for a plain field.
    class Part
    {
        public string Name, FileName;
        public byte[] Data;

        public string Text => Encoding.UTF8.GetString(Data);
    }

    partial class Program
    {
        // ISO-8859-1 maps every byte to one char and back, so binary parts survive the string split.
        static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        // Splits the body on the boundary named in Content-Type (quoted or not); no boundary, no parts.
        static List<Part> ReadMultipart(HttpListenerRequest req)
        {
            var parts = new List<Part>();
            string boundary = HeaderParam(";" + req.ContentType, "boundary");
            if (String.IsNullOrEmpty(boundary))
            {
                return parts;
            }
            foreach (string chunk in Latin1.GetString(ReadBody(req)).Split(new[] { "--" + boundary }, StringSplitOptions.None).Skip(1))
            {
                int headEnd = chunk.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (chunk.StartsWith("--") || headEnd < 0)
                {
                    break;
                }
                string head = chunk.Substring(0, headEnd), data = chunk.Substring(headEnd + 4);
                if (data.EndsWith("\r\n"))
                {
                    data = data.Substring(0, data.Length - 2);
                }
                parts.Add(new Part { Name = HeaderParam(head, "name"), FileName = HeaderParam(head, "filename"), Data = Latin1.GetBytes(data) });
            }
            return parts;
        }

        // The value of key=value or key="value" in a header, or null. "name" does not match
        // "filename", nor "filename" match "filename*".
        static string HeaderParam(string header, string key)
        {
            Match m = Regex.Match(header, @"[;\s]" + key + @"=(""([^""]*)""|[^;\r\n]*)", RegexOptions.IgnoreCase);
            return !m.Success ? null : m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value.Trim();
        }

        // The text of the first field named name, or null.
        static string Field(List<Part> parts, string name)
        {
            Part p = parts.FirstOrDefault(x => x.Name == name);
            return p == null ? null : p.Text;
        }
    }
}
