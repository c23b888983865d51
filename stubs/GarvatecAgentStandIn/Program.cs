// Stands in for an application that uses the Garvatec agent (applications that use the agent are
// hosts these machines lack): it logs through 012 as such an application would, records its session
// file and streams the session to a live monitor server's agent port.
//   GarvatecAgentStandIn [--host 127.0.0.1] [--port 4520] [--name StandIn] [--seconds 0 (= until killed)]
using System;
using System.Diagnostics;
using System.Threading;
using Garvatec.Agent.Metrics;
using Garvatec.Analyst.Data;
using Garvatec.Messaging.Net;
using Garvatec.Monitor;

string host = Arg("--host", "127.0.0.1");
int port = int.Parse(Arg("--port", "4520"));
string name = Arg("--name", "StandIn");
int seconds = int.Parse(Arg("--seconds", "0"));

Log.StartSession("Garvatec Stand-in", name, new Version(1, 0));
Log.StartLiveStream(new NetworkConnectionOptions { HostName = host, Port = port });
Console.WriteLine("Session {0} recording to {1}, streaming to {2}:{3}", Log.SessionSummary.Id, Log.SessionFileName, host, port);

LogMessageSeverity[] severities = { LogMessageSeverity.Verbose, LogMessageSeverity.Information, LogMessageSeverity.Verbose, LogMessageSeverity.Warning, LogMessageSeverity.Error };
Stopwatch running = Stopwatch.StartNew();
for (int i = 0; seconds == 0 || running.Elapsed.TotalSeconds < seconds; i++)
{
    Stopwatch work = Stopwatch.StartNew();
    LogMessageSeverity severity = severities[i % severities.Length];
    Log.Write(severity, name + ".Work", severity + " step " + i, "Step {0} of {1} on thread {2}", i, name, Environment.CurrentManagedThreadId);
    Thread.Sleep(400);
    EventMetric.Write(new StepMetric { Step = i, Duration = work.Elapsed });
}

Log.EndSession();

string Arg(string key, string defaultValue)
{
    int index = Array.IndexOf(args, key);
    return index >= 0 && index + 1 < args.Length ? args[index + 1] : defaultValue;
}

[EventMetric("Garvatec Stand-in", "Work", "Step")]
internal sealed class StepMetric
{
    [EventMetricValue("Step", SummaryFunction.Count)]
    public int Step { get; set; }

    [EventMetricValue("Duration", SummaryFunction.Average, "ms")]
    public TimeSpan Duration { get; set; }
}
