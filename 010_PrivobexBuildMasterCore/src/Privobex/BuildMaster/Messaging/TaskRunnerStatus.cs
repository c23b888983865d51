using System;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Messaging
{
    /// <summary>What the service monitor shows of one task runner; sent from the service to the web application.</summary>
    [SlimSerializable]
    public sealed class TaskRunnerStatus(string taskRunnerName, DateTimeOffset? lastRunTime, DateTimeOffset? nextRunTime, TaskRunnerSubtaskStatus[] subtasks)
    {
        public string TaskRunnerName { get; } = taskRunnerName;
        public DateTimeOffset? LastRunTime { get; } = lastRunTime;
        public DateTimeOffset? NextRunTime { get; } = nextRunTime;
        public TaskRunnerSubtaskStatus[] Subtasks { get; } = subtasks;
    }

    /// <summary>A subtask running now: its id, when it started, and what it does.</summary>
    [SlimSerializable]
    public sealed class TaskRunnerSubtaskStatus(string id, DateTimeOffset startTime, string description)
    {
        public string Id { get; } = id;
        public DateTimeOffset StartTime { get; } = startTime;
        public string Description { get; } = description;
    }
}
