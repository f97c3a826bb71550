/*
 * Converts between CSV text and objects, using System.Text.Json as the bridge both ways. Serialize
 * turns a JSON array of objects into a header line of property names plus one line per element,
 * quoting cells through Escape. Parse reads comma-delimited, quote-aware lines with
 * TextFieldParser and collects unreadable lines as messages instead of throwing. Deserialize
 * builds on Parse: the first row gives property names, and each later row becomes a JsonObject of
 * strings that is then deserialized into T.
 */
using Microsoft.VisualBasic.FileIO;
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Collections.Generic;

namespace Telreria
{
    public class CSV
    {
        public static string EscapeRow(List<string> row)
        {
            return string.Join(",", row.Select(item => Escape(item)));
        }

        /// <summary>
        /// Null becomes an empty cell. Quotes are doubled first, then the cell is wrapped in quotes
        /// when it holds a comma, quote or line break; for example a"b becomes "a""b", while plain
        /// text passes through unchanged.
        /// </summary>
        public static string Escape(string unescaped)
        {
            unescaped ??= "";

            if (unescaped.Contains('"'))
            {
                unescaped = unescaped.Replace("\"", "\"\"");
            }

            if (unescaped.Contains(',') || unescaped.Contains('"') || unescaped.Contains('\n') || unescaped.Contains('\r'))
            {
                unescaped = "\"" + unescaped + "\"";
            }

            return unescaped;
        }

        /*
         * 
         * {{Jack,10,Mouse},{tim,5,frog},{Sara,1,pig}} with sep ',' will be serialized as...
         * 
         * Name,Age,Pet    (note that the headers are all extracted)
         * Jack,10,Mouse
         * tim,5,frog
         * Sara,1,pig
         * 
         */

        public static string Serialize(object o, char sep = ',')
        {
            // Uses the serializer's default options, and the root must be a JSON array, since
            // EnumerateArray throws for any other kind.
            JsonElement root = JsonSerializer.SerializeToDocument(o).RootElement;
            IEnumerable<JsonElement> rows = root.EnumerateArray();

            string nl = Environment.NewLine;

            // Header names come from the first element only, while each row writes its own
            // properties in its own order; an empty array yields only an empty header line, so the
            // result is an empty string.
            List<string> lines =
            [
                rows.Any() ? string.Join(sep, rows.First().EnumerateObject().Select(item => Escape(item.Name))) : string.Empty,
                .. rows.Select(row => string.Join(sep, row.EnumerateObject().Select(item => Escape(item.Value.ToString()))))
            ];

            return string.Join(nl, lines);
        }

        public static List<List<string>> Parse(string data, out List<string> bad)
        {
            using (StringReader reader = new StringReader(data))
            {
                return Parse(reader, out bad);
            }
        }

        public static List<List<string>> Parse(TextReader reader, out List<string> bad)
        {
            List<List<string>> rows = [];
            bad = [];

            using (TextFieldParser parser = new TextFieldParser(reader))
            {
                parser.TextFieldType = FieldType.Delimited;
                parser.SetDelimiters(",");
                parser.HasFieldsEnclosedInQuotes = true;
                parser.TrimWhiteSpace = false;

                while (!parser.EndOfData)
                {
                    try
                    {
                        string[] fields = parser.ReadFields();

                        // Rows whose cells are all blank are dropped rather than returned.
                        if (fields == null || fields.All(string.IsNullOrWhiteSpace))
                            continue;

                        rows.Add(fields.ToList());
                    }
                    catch (MalformedLineException e)
                    {
                        // A malformed line, such as one with an unclosed quote, is recorded with
                        // its line number, and reading goes on with the next line.
                        bad.Add($"CSV line {e.LineNumber} could not be parsed: '{parser.ErrorLine}'.");
                    }
                }
            }

            return rows;
        }

        public static IEnumerable<T> Deserialize<T>(string data, out List<string> bad)
        {
            List<T> output = [];

            List<List<string>> rows = Parse(data, out bad);

            if (rows.Count < 2)
                return output;

            List<string> headers = rows[0];

            foreach (List<string> row in rows.Skip(1))
            {
                // Rows with more or fewer cells than the header are reported in bad and skipped.
                if (row.Count != headers.Count)
                {
                    bad.Add("CSV could not be parsed: '" + EscapeRow(row) + "'.");
                    continue;
                }

                // Each cell is stored as a JSON string keyed by its header, so a repeated header
                // name keeps the later cell; errors from the Deserialize call below are not caught
                // here.
                JsonObject obj = new JsonObject();

                for (int i = 0; i < headers.Count; i++)
                {
                    obj[headers[i]] = row[i];
                }

                output.Add(obj.Deserialize<T>());
            }

            return output;
        }
    }
}
