/*
 * Writes text to dated log files that roll over by day and by size, keeping only recent files.
 * Characters collect in a buffer until a newline, and then the line is appended to the current
 * file. Before writing, WriteLine picks a new file when the day has changed or more than 1000000
 * characters have gone to the current one, and deletes old files along the way; file names are
 * base, yyyyMMdd date, dash, index and extension, such as trace<yyyyMMdd>-3.log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

internal class RollingFileWriter : TextWriter
{
    private const int MaxFileLength = 1000000;
    private const int DaysToKeep = 2;
    private const int FilesPerDayToKeep = 4;
    private readonly string basePath;
    private readonly string extension;
    private StringBuilder buffer;
    private string currentFilePath;
    private int fileIndex;
    private int bytesWritten;
    private string currentDate = string.Empty;

    internal RollingFileWriter(string basePath, string extension = "log")
      : base(CultureInfo.InvariantCulture)
    {
        string fileName = Path.GetFileName(basePath);
        // Digits are refused because the name pattern in WriteLine takes the first run of digits
        // as the date.
        if (Regex.IsMatch(fileName, "[0-9]"))
        {
            throw new ArgumentException("Log base filename can not contain a number");
        }
        this.basePath = basePath;
        this.extension = extension;
        this.buffer = new StringBuilder(10240);
    }

    public override Encoding Encoding
    {
        get
        {
            return Encoding.UTF8;
        }
    }

    internal string GetCurrentFilePath()
    {
        return this.currentFilePath;
    }

    public override void Write(char value)
    {
        // TextWriter's other Write overloads end up in this per-character override. Any exception
        // is swallowed, so a failed file write loses that line without reaching the caller.
        lock (this)
        {
            try
            {
                this.buffer.Append(value);
                if (value == '\n')
                {
                    lock (this)
                    {
                        string line = this.buffer.ToString();
                        this.buffer = new StringBuilder();
                        this.WriteLine(line);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private new void WriteLine(string text)
    {
        DateTime now = DateTime.Now;
        string today = now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // The first line always rolls, since currentDate starts empty; bytesWritten counts
        // characters from text.Length, not encoded bytes.
        if (!today.Equals(this.currentDate) || this.bytesWritten > 1000000)
        {
            string directory = Path.GetDirectoryName(this.basePath);
            string baseName = Path.GetFileName(this.basePath);
            string searchPattern = string.Format(CultureInfo.InvariantCulture, "{0}*", new object[] { baseName });
            Dictionary<string, int> todaysFiles = new Dictionary<string, int>();
            Regex fileNamePattern = new Regex("^[^0-9]+(\\d+)-(\\d+)\\..*$");
            int todayNumber = int.Parse(today, CultureInfo.InvariantCulture);
            this.fileIndex = 0;
            foreach (string filePath in Directory.GetFiles(directory, searchPattern))
            {
                string fileName = Path.GetFileName(filePath);
                Match match = fileNamePattern.Match(fileName);
                if (match.Success)
                {
                    int fileDate = int.Parse(match.Groups[1].ToString(), CultureInfo.InvariantCulture);
                    int fileNumber = int.Parse(match.Groups[2].ToString(), CultureInfo.InvariantCulture);
                    // Today's files are collected with their index while tracking the highest one.
                    // Files from other days are deleted only when dated earlier than two days
                    // back, so the previous two days survive.
                    if (todayNumber == fileDate)
                    {
                        todaysFiles[filePath] = fileNumber;
                        if (fileNumber > this.fileIndex)
                        {
                            this.fileIndex = fileNumber;
                        }
                    }
                    else if (fileDate < int.Parse(now.Date.AddDays(-2).ToString("yyyyMMdd", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
                    {
                        File.Delete(filePath);
                    }
                }
            }
            foreach (string filePath in todaysFiles.Keys)
            {
                // Keeps the newest indices: with a highest index of 7, indices 3 and below are
                // deleted, 4 to 7 stay, and the new file gets 8.
                if (todaysFiles[filePath] <= this.fileIndex - 4)
                {
                    File.Delete(filePath);
                }
            }
            // Steps past any index already on disk, so an existing file is never reused.
            do
            {
                this.fileIndex++;
                this.currentFilePath = this.BuildFilePath(today, this.fileIndex);
            }
            while (File.Exists(this.currentFilePath));
            this.bytesWritten = 0;
        }
        File.AppendAllText(this.currentFilePath, text);
        this.bytesWritten += text.Length;
        this.buffer = new StringBuilder();
        this.currentDate = today;
    }

    private string BuildFilePath(string date, int index)
    {
        return string.Format(CultureInfo.InvariantCulture, "{0}{1}-{2}.{3}", new object[]
        {
            this.basePath,
            date,
            index,
            this.extension
        });
    }
}
