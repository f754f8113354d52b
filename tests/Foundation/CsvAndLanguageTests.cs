/*
 * Checks two things: cCsvFile's comma import on quoted, escaped, multi-line and short rows, and
 * cMultiLanguageSupport's static language setting and string lookup with fallback.
 */
using LORDALIX.FileImport;
using LORDALIX.MultiLanguage;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Foundation
{
    public class CsvAndLanguageTests
    {
        [Fact]
        public void CsvWithQuotedAndMultiLineFieldsIsImported()
        {
            var Csv = new cCsvFile() { FileFormat = cCsvFile.ImportFileFormat.comma };
            // The input has a doubled quote inside a quoted field, a quoted field spanning a line
            // break, and a last row with only one of its three fields.
            Assert.True(Csv.ImportFromString("Name,Comment,Count\nalpha,\"say \"\"hi\"\", then\",1\nbeta,\"first line\nsecond line\",2\ngamma\n"));

            Assert.Equal(new[] { "Name", "Comment", "Count" }, Csv.Columns);
            Assert.Equal(3, Csv.Data.Count);
            Assert.Equal("say \"hi\", then", Csv.Data[0][1]);
            // The line break inside the quoted field is expected to be dropped, not kept, when the
            // two lines are joined.
            Assert.Equal("first linesecond line", Csv.Data[1][1]);
            Assert.Equal("2", Csv.Data[1][2]);
            Assert.Equal("", Csv.Data[2][2]);
            // RowIndex is looked up with the upper-cased column name and gives that column's
            // position, here 1.
            Assert.Equal(1, Csv.RowIndex["COMMENT"]);
        }

        [Fact]
        public void UiStringsComeInTwoLanguagesWithFallback()
        {
            cMultiLanguageSupport.CurrentLanguage = "de";
            Assert.Equal("DE", cMultiLanguageSupport.CurrentLanguage);
            Assert.Equal("Abmelden", cMultiLanguageSupport.GetItem("Quickaction.Title.LogOff"));
            Assert.Equal(" Uhr", cMultiLanguageSupport.GetItem("global.time.suffix"));

            // FR is unsupported, so the static setting falls back to EN and stays that way for
            // later tests.
            cMultiLanguageSupport.CurrentLanguage = "FR";
            Assert.Equal("EN", cMultiLanguageSupport.CurrentLanguage);
            Assert.Equal("Log off", cMultiLanguageSupport.GetItem("Quickaction.Title.LogOff"));
            Assert.Equal("", cMultiLanguageSupport.GetItem("Global.Time.Suffix"));
            Assert.Equal("fallback", cMultiLanguageSupport.GetItem("No.Such.Item", "fallback"));
            Assert.Contains("DE", cMultiLanguageSupport.GetSupportedLanguages());
        }
    }
}
