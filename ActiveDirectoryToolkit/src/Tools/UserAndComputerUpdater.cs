/*
 * Applies a CSV file to directory accounts: it reads the file, binds to the task's directory with
 * the task's credentials, finds the account named in each data row and writes that row's non-empty
 * cells, then commits them. Names that no search matches are collected, and the result fails with
 * them listed. Any exception ends the run, and its details become the message.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using ADReportingLib;
using ADReportingLib.Config;

namespace ActiveDirectoryToolkit.Toolkit.Tools
{
    /// <summary>
    /// Updates users and computers from the task's CSV file: the header row names the
    /// attributes, the first column is the account's sAMAccountName (a computer's ends in $) and
    /// every other non-empty cell is written to that attribute.
    /// </summary>
    public class UserAndComputerUpdater
    {
        public OperationResult BeginUpdateConsole(ScheduleTask task)
        {
            var result = new OperationResult();
            try
            {
                // Blank lines are dropped and every cell is trimmed, so the first remaining line
                // is the header.
                var rows = File.ReadAllLines(task.CsvFile).Where(l => l.Trim().Length > 0).Select(l => l.Split(',').Select(c => c.Trim()).ToArray()).ToList();
                var header = rows.FirstOrDefault();
                var notFound = new List<string>();
                using (var root = new DirectoryEntry(task.DirectoryPath, task.UserName, task.Password))
                {
                    foreach (var row in rows.Skip(1))
                    {
                        // Computer accounts also carry the user object class, so this one filter
                        // finds "WS01$" as well as "asmith".
                        using (var searcher = new DirectorySearcher(root, "(&(objectClass=user)(sAMAccountName=" + row[0] + "))"))
                        {
                            var found = searcher.FindOne();
                            if (found == null)
                            {
                                notFound.Add(row[0]);
                                continue;
                            }
                            using (var entry = found.GetDirectoryEntry())
                            {
                                // The loop stops at the shorter of row and header, so extra cells
                                // are ignored and missing trailing cells leave their attributes as
                                // they are; an empty cell is skipped rather than clearing its
                                // attribute. For the header "sAMAccountName,title,description" and
                                // the row "WS01$,,Build agent", only description is written.
                                for (int i = 1; i < row.Length && i < header.Length; i++)
                                {
                                    if (row[i].Length > 0)
                                    {
                                        entry.Properties[header[i]].Value = row[i];
                                    }
                                }
                                // Changes go out once per account, after all of its cells are set.
                                entry.CommitChanges();
                            }
                        }
                    }
                }
                result.Success = notFound.Count == 0;
                if (!result.Success)
                {
                    result.Message = "Accounts not found: " + String.Join(", ", notFound);
                }
            }
            catch (Exception ex)
            {
                result.Message = Helper.GetExceptionDetails(ex);
            }
            return result;
        }
    }
}
