/*
 * Command-line driver for the extracters. 'filing' loads an import's mapping files into the
 * database. The other modes read a JSON configuration, store it for the import and pass it to the
 * chosen extracter along with a DashboardViewModel. A polling loop then prints the dashboard's new
 * messages and changed counters until extraction ends. It returns 0 on success, 1 when the awaited
 * task faulted and 2 on bad arguments.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DICommon;
using DIExtraction;
using DIExtraction.GedFolderToQueue;
using DataImporterDAO;
using Newtonsoft.Json;

/// <summary>
/// Does the caller's part for each job: stores the import's configuration, hands the extracter a
/// DashboardViewModel, prints its messages and counters, and stops a watcher on Enter.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // Two arguments starting with 'filing' run only the mapping import; the printed path is
        // the Mapping folder resolved against the working directory.
        if (args.Length == 2 && args[0] == "filing")
        {
            DataFiling.ImportFilingCategoriesAndMetadatasFromCSVFileIntoDB(int.Parse(args[1]));
            Console.WriteLine("Filing categories and metadata of import {0} imported from {1}", args[1], Path.GetFullPath("Mapping"));
            return 0;
        }
        // IndexOf gives -1 for a mode outside the three accepted ones, so any other first word or
        // argument count ends with exit code 2.
        if (args.Length != 3 || Array.IndexOf(new[] { "generic", "mirovel", "queue" }, args[0]) < 0)
        {
            Console.Error.WriteLine("usage: filing <importID> | generic|mirovel|queue <importID> <configuration file>");
            return 2;
        }

        var dashboard = new DashboardViewModel { ImportID = int.Parse(args[1]) };
        string json = File.ReadAllText(args[2]);
        Task extraction;
        if (args[0] == "mirovel")
        {
            var config = JsonConvert.DeserializeObject<MirovelConfig>(json);
            // Stored before extraction starts; an import that already has a configuration gets it
            // overwritten.
            DbAccess.InsertConfiguration(dashboard.ImportID, config);
            extraction = Task.Run(() => new MirovelDataExtracter().ExtractDocuments(DIConfig.DIConfigInstance.DbConfig, config, dashboard));
        }
        else
        {
            if (args[0] == "generic")
            {
                var config = JsonConvert.DeserializeObject<GenericConfig>(json);
                DbAccess.InsertConfiguration(dashboard.ImportID, config);
                new GenericDataExtracter().ExtractDocuments(config, dashboard);
            }
            else
            {
                var config = JsonConvert.DeserializeObject<FolderToQueueConfig>(json);
                DbAccess.InsertConfiguration(dashboard.ImportID, config);
                new FolderToQueueDataExtracter().ExtractDocuments(config, dashboard);
            }
            Console.WriteLine("Watching; press Enter to stop.");
            // In the generic and queue modes ExtractDocuments has already returned here, and this
            // task only waits for Enter and then cancels the dashboard's token source.
            extraction = Task.Run(() => { Console.ReadLine(); dashboard.TokenSource.Cancel(); });
        }

        int printed = 0;
        string counters = null;
        while (true)
        {
            // Mirovel ends when its task completes; the other modes end when the dashboard's
            // EndExtraction flag is set.
            bool ended = args[0] == "mirovel" ? extraction.IsCompleted : dashboard.EndExtraction;
            var messages = dashboard.Messages;
            // printed keeps its value across polls, so each message is written exactly once.
            for (; printed < messages.Count; printed++)
            {
                Console.WriteLine("{0}{1}", messages[printed].Color == "Red" ? "[error] " : "", messages[printed].Message);
            }
            string now = string.Format("documents: {0} total, {1} to import, {2} extracted, {3} in error",
                dashboard.NbDocsTotal, dashboard.NbDocstoImportTotal, dashboard.NbDocsExtracted, dashboard.NbDocsErrorExtraction);
            if (now != counters)
            {
                Console.WriteLine(counters = now);
            }
            if (ended)
            {
                Console.WriteLine("Extraction {0}", dashboard.ExtractionState?.Message);
                if (extraction.IsFaulted)
                {
                    // Task.Exception is an AggregateException, so the message shown comes from its
                    // inner exception.
                    Console.WriteLine("[error] {0}", extraction.Exception.InnerException.Message);
                    return 1;
                }
                return 0;
            }
            Thread.Sleep(200);
        }
    }
}
