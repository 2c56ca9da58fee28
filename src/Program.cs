/*
 * Reads recent Sysmon operational log entries, turns each new record into a string map, and posts
 * everything gathered so far as JSON to an HTTP endpoint. Main sets the log name and time filter,
 * then recursiveFn repeats a read cycle every four minutes. getSysmonEvents fills the shared
 * allEventDictionary and passes it to makeAPICall, while lastEventRecordId and cnt carry state
 * between cycles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;



namespace Sysmon_console
{
    class Program
    {
        /* variables */
        private static string eventLogName = string.Empty;
        private static string condStr = string.Empty;
        /// <summary>
        /// Highest record id stored so far; records at or below it are skipped.
        /// </summary>
        private static int lastEventRecordId = 0;
        private static  Dictionary<int, Dictionary<string, string>> allEventDictionary = null;



        static void Main(string[] args)
        {
            eventLogName = "Microsoft-Windows-Sysmon/Operational";
            // timediff is in milliseconds, so 300000 selects events from the last five minutes.
            condStr = "*[System[TimeCreated[timediff(@SystemTime) <= 300000]]]"; // 5mins

            allEventDictionary = new Dictionary<int, Dictionary<string, string>>();
            recursiveFn();
            
        }
        private static void recursiveFn()
        {
            getSysmonEvents();
            System.Threading.Thread.Sleep(4 * 60 * 1000); // Pause for 4mins
            recursiveFn();
        }

        /// <summary>
        /// Key for allEventDictionary; it only grows, so keys from earlier cycles never collide.
        /// </summary>
        private static int cnt = 0;
        /* function definition */
        private static void getSysmonEvents()
        {
            Console.WriteLine("Requesting Records for last 5 minutes. ");
            var query = new EventLogQuery(eventLogName, PathType.LogName, condStr);
            
            using var reader = new EventLogReader(query);

            EventRecord eventRecord;
            while ((eventRecord = reader.ReadEvent()) != null)
            {
                // The five-minute window overlaps the four-minute pause, so records get re-read;
                // with a last id of 120, record 118 is skipped and 121 is added.
                if (eventRecord.RecordId != null && (lastEventRecordId < eventRecord.RecordId))
                {

                    Dictionary<string, string> data = new Dictionary<string, string>();
                    data.Add("MachineName", eventRecord.MachineName);
                    data.Add("Id", Convert.ToString(eventRecord.Id));
                    data.Add("TimeCreated", Convert.ToString(eventRecord.TimeCreated));
                    data.Add("LogName", eventRecord.LogName);
                    data.Add("EventRecordId", Convert.ToString(eventRecord.RecordId));
                    data.Add("Desc", eventRecord.FormatDescription());


                    allEventDictionary.Add(cnt, data);
                    cnt++;



                    lastEventRecordId = Convert.ToInt32(eventRecord.RecordId);
                }
                eventRecord.Dispose();
            }
            Console.WriteLine("Total Records Counts : " + allEventDictionary.Count);
            // The whole accumulated dictionary is sent, including records from earlier cycles.
            makeAPICall(allEventDictionary);
            Console.ReadKey();


        }

        private static void makeAPICall(Dictionary<int, Dictionary<string, string>> allEventDictionary)
        {
            string json = JsonConvert.SerializeObject(allEventDictionary);
            // Turns the escaped CR LF pairs in Desc text into a marker so each description stays
            // on one line.
            json = Regex.Replace(json, @"\\r\\n", "-newAttr-");
            HttpClient client = new HttpClient();
            Console.WriteLine("json" + json);
            Console.WriteLine("\n");
            Console.WriteLine(" Requesting to Server for updating records in server");
            // API_URL overrides the default endpoint; .Result blocks until the reply arrives.
            var response = client.PostAsync(Environment.GetEnvironmentVariable("API_URL") ?? "http://203.0.113.10/check.php",new StringContent(json,Encoding.UTF8,"application/json")).Result;
            Console.WriteLine("API Result :" + response.Content.ReadAsStringAsync().Result);
        }
    }
}
