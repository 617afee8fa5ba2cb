/*
 * Holds request counts, latency figures and timestamps as plain settable properties, with no logic
 * of its own.
 */
using System;
namespace ConfigureWarmup
{
    class RequestStats
    {
         public long NumRequests { get; set; }
         public long NumRequestsFailed { get; set; }
         public long NumConnectionErrors { get; set; }
         public long NumRequestsSucceeded { get; set; }
         public long MaxLatencyMs { get; set; }
         public long AvgLatencyMs { get; set; }
         public DateTime LastRequestMade { get; set; }
         public DateTime LastSuccededRequestMade { get; set; }
         public DateTime LastRequestSucceeded { get; set; }
         /// <summary>
         /// The only nullable timestamp, so it can be left with no value at all.
         /// </summary>
         public DateTime? LastDowntimeSnapshot { get; set; }
         public long TotalDowntimeMs { get; set; }
         /// <summary>
         /// This and the next property can be set only from code in the same assembly.
         /// </summary>
         public DateTime RecycleCompletedTime { get; internal set; }
         public string LastErrorString { get; internal set; }
     }
}
