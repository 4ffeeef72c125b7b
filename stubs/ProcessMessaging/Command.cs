// Stand-in for the studio's command channel (ProcessMessaging), which no registry serves: a command
// and its one-line text form. Fields are separated by '|'; '\' escapes '\', '|', CR and LF. The first
// field is the name, followed by '#' and the bytes in base64 when the command carries any.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ProcessMessaging
{
    public class Command
    {
        public Command(string name, params string[] parameters)
        {
            Name = name;
            Parameters = parameters;
        }

        public string Name { get; private set; }
        public string[] Parameters { get; private set; }
        public byte[] Data { get; set; }

        /// <summary>
        /// The next command on the reader; null at the end of input. An empty line is skipped.
        /// </summary>
        public static Command Read(TextReader reader)
        {
            string line;
            do
            {
                line = reader.ReadLine();
            } while (line != null && line.Length == 0);
            return line == null ? null : Parse(line);
        }

        public void Write(TextWriter writer)
        {
            writer.WriteLine(this);
            writer.Flush();
        }

        public static Command Parse(string line)
        {
            var fields = new List<StringBuilder> { new StringBuilder() };
            for (var i = 0; i < line.Length; i++)
            {
                var c = line[i];
                if (c == '|')
                {
                    fields.Add(new StringBuilder());
                    continue;
                }
                if (c == '\\' && i + 1 < line.Length)
                {
                    c = line[++i];
                    c = c == 'n' ? '\n' : c == 'r' ? '\r' : c;
                }
                fields[fields.Count - 1].Append(c);
            }
            var head = fields[0].ToString().Split(new[] { '#' }, 2);
            return new Command(head[0], fields.Skip(1).Select(field => field.ToString()).ToArray())
            {
                Data = head.Length > 1 ? Convert.FromBase64String(head[1]) : null
            };
        }

        public override string ToString()
        {
            var head = Escape(Name) + (Data == null ? string.Empty : "#" + Convert.ToBase64String(Data));
            return string.Join("|", new[] { head }.Concat(Parameters.Select(Escape)));
        }

        private static string Escape(string field)
        {
            return (field ?? string.Empty).Replace("\\", "\\\\").Replace("|", "\\|").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
