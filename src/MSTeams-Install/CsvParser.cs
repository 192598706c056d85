/*
 * Reads a semicolon-delimited CSV with a header row into one CsvUser per data row; the Email
 * values then drive the batched user lookups.
 */
using CsvHelper;
using CsvHelper.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace Graph_InstallTeamsApp
{
    public static class CsvParser
    {
        public static List<CsvUser> GetUsersFromCsv(string csvFilePath)
        {
            using (var reader = File.OpenText(csvFilePath))
            {
                var readerConfiguration = new CsvConfiguration(new CultureInfo("en-us"));
                readerConfiguration.HasHeaderRecord = true;
                readerConfiguration.Delimiter = ";";
                // Null turns off the missing-field check, so a row without an Email value gives a
                // record with a null Email instead of throwing.
                readerConfiguration.MissingFieldFound = null;
                CsvReader csv = new CsvReader(reader, readerConfiguration);
                // ToList reads every row while the file is still open, because GetRecords is lazy
                // and the reader closes when the using block ends.
                var list = csv.GetRecords<CsvUser>().ToList();

                return list;
            }
        }
    }
    
    public class CsvUser
    {
        public string Email { get; set; }
    }
}
