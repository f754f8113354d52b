/*
 * Parses delimited text into a header row and fixed-width data rows. Import reads physical lines
 * and SplitLine cuts each one into fields through GetItem. GetItem handles quoted fields with
 * doubled quotes and uses IsContinuation to report a quote still open at line end, so Import
 * appends the next line to the current field. The first non-empty line becomes Columns and fixes
 * ColumnCount for every later row, and RowIndex then maps upper-cased header names to positions.
 * FileFormat must be set before importing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace LORDALIX.FileImport
  {
  public class cCsvFile
    {
    public string[] Columns;

    public List<string[]> Data;

    public Dictionary<string, int> RowIndex;

    public int ColumnCount = 0;

    public enum ImportFileFormat
      {
      tab,
      comma,
      semicolon
      };

    public ImportFileFormat FileFormat = ImportFileFormat.tab;

    public cCsvFile()
      {
      }

    /// <summary>
    /// Keys are the names exactly as passed; Add throws on a duplicate name.
    /// </summary>
    public cCsvFile(string[] Columns)
      {
      this.Columns = Columns;
      ColumnCount = Columns.Length;
      RowIndex = new Dictionary<string, int>();
      for (int i = 0; i < ColumnCount; i++)
        RowIndex.Add(Columns[i], i);
      }

    private string GetItemPlain(ref string Line, Char Separator)
      {
      // Consumes text up to and including the next separator; without a separator the whole rest
      // is the field and Line becomes empty.
      int Pos = Line.IndexOf(Separator);
      if (Pos >= 0)
        {
        string s = Line.Substring(0, Pos);
        Line = Line.Remove(0, Pos + 1);
        return s;
        }
      else
        {
        string s = Line;
        Line = "";
        return s;
        }
      }
    private string GetItem(ref string Line, ref bool IsContinuation, Char Separator)
      {
      // Line starts inside a quoted field, after the opening quote.
      if (IsContinuation)
        {
        string Result = "";
        int Pos2 = -2;
        int Pos;
        // Skips doubled quotes to find the closing quote: for a""b",c the first pass gives Pos=1
        // and Pos2=1, so the search resumes at 3; the second gives Pos=4 and Pos2=-1, so the
        // closing quote is at 4.
        do
          {
          Pos = Line.IndexOf("\"", Pos2 + 2);
          Pos2 = Line.IndexOf("\"\"", Pos2 + 2);
          if (Pos2 > Pos) Pos2 = -1;
          }
        while (Pos2 >= 0);

        // No closing quote, so the remainder is field content and the field stays open for the
        // next line.
        if (Pos < 0)
          {
          Result = Line;
          Line = "";
          IsContinuation = true;
          }
        else
          {
          Result = Line.Substring(0, Pos);
          IsContinuation = false;
          }
        // Jumps past the next separator after the closing quote, so text between them is dropped:
        // ab"x,c yields "ab" and leaves "c".
        Pos = Line.IndexOf(Separator, Pos + 1);
        if (Pos >= 0)
          Line = Line.Remove(0, Pos + 1);
        else
          Line = "";
        Result = Result.Replace("\"\"", "\"");
        return Result;
        }
      else
        {
        // Strips the opening quote and re-enters through the quoted branch.
        if (Line.StartsWith("\""))
          {
          Line = Line.Remove(0, 1);
          IsContinuation = true;
          return GetItem(ref Line, ref IsContinuation, Separator);
          }
        else
          {
          IsContinuation = false;
          return GetItemPlain(ref Line, Separator);
          }
        }
      }

    private List<string> SplitLine(string Line, ref bool IsContinuation)
      {
      List<string> Result = new List<string>();
      try
        {
        // Tab is used unless FileFormat selects comma or semicolon.
        char Separator = '\t';
        switch (FileFormat)
          {
          case ImportFileFormat.comma:
            Separator = ',';
            break;
          case ImportFileFormat.semicolon:
            Separator = ';';
            break;
          }
        // Stops once the line is consumed, so a trailing separator adds no empty final field.
        while (Line != "")
          {
          string s = GetItem(ref Line, ref IsContinuation, Separator);
          Result.Add(s);
          }
        }
      catch
        {
        }
      // Any parsing exception is swallowed and the fields gathered so far are returned.
      return Result;
      }

    public bool ImportFromString(string S)
      {
      using (StringReader SR = new StringReader(S))
        {
        return Import(SR);
        }
      }
    public bool Import(TextReader tr)
      {
      try
        {
        int Index = 0;
        Data = new List<string[]>();
        String Line;
        while ((Line = tr.ReadLine()) != null)
          {
          {
          // Only spaces are trimmed; leading tabs remain, which keeps empty first fields in tab
          // format.
          Line = Line.Trim(new char[] { ' ' });
          if (Line != "")
            {
            Boolean IsContinuation = false;
            List<string> FileEntry = SplitLine(Line, ref IsContinuation);
            // While a quote is open, the next line's first field is appended directly to the last
            // field with no line break. An empty line leaves the quote open, because SplitLine
            // does not touch the flag for empty input.
            while (IsContinuation
              && ((Line = tr.ReadLine()) != null))
              {
              List<string> NextEntry = SplitLine(Line, ref IsContinuation);
              var s = FileEntry.Last() + NextEntry.FirstOrDefault();
              FileEntry[FileEntry.Count - 1] = s;
              for (int i = 1; i < NextEntry.Count; i++)
                FileEntry.Add(NextEntry[i]);
              }

            // Fields are trimmed, and LastColumn tracks the last non-empty one.
            int LastColumn = -1;
            for (int i = 0; i < FileEntry.Count; i++)
              {
              string s = FileEntry[i].Trim();
              FileEntry[i] = s;
              if (s != "") LastColumn = i;
              }

            if (Index == 0)
              {
              // Trailing empty header cells are dropped: "A,B,," gives fields A, B and "", so
              // ColumnCount is 2.
              ColumnCount = LastColumn + 1;

              Columns = new string[ColumnCount];
              for (int i = 0; i < ColumnCount; i++)
                {
                Columns[i] = FileEntry[i];
                }
              }
            else
              {
              // Each data row is padded with "" or cut to ColumnCount.
              string[] NewData = new string[ColumnCount];
              for (int i = 0; i < ColumnCount; i++)
                {
                if (i >= FileEntry.Count) NewData[i] = "";
                else NewData[i] = FileEntry[i];
                }
              Data.Add(NewData);
              }
            Index++;
            }
          }
          }
        RowIndex = new Dictionary<string, int>(ColumnCount);
        for (int i = 0; i < ColumnCount; i++)
          {
          // Names are upper-cased, and for duplicate names the first column wins.
          string s = Columns[i].ToUpper();
          if (!RowIndex.ContainsKey(s)) RowIndex.Add(s, i);
          }
        return true;
        }
      catch
        {
        // Returns false on any exception; Data may still hold the rows read before the failure.
        return false;
        }
      }

    }
  }
