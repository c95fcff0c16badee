/*
 * State and type enums of workflow rows. The query managers cast them to int for SQL parameters,
 * so these numbers are what SQL compares.
 */
namespace Bpm.Workflow
{
    public enum ProcessState
    {
        Running = 0,
        Completed = 1,
        Canceled = 2
    }

    public enum ActivityState
    {
        Ready = 0,
        Completed = 1,
        Canceled = 2
    }

    public enum TaskState
    {
        Open = 0,
        Completed = 1,
        Canceled = 2
    }

    public enum ActivityType
    {
        Start = 1,
        End = 2,
        Gateway = 3,
        UserTask = 4
    }
}
