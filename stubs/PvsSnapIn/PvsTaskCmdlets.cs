// Stand-in for the PVS server's PowerShell snap-in, which only a PVS installation on Windows has:
// Get-PvsTask and Stop-PvsTask on the tasks in PvsTasks of the JSON file named by the environment
// variable STUB_STATE (task id to state: 0 started, 1 cancelled, 2 completed).
using System;
using System.IO;
using System.Management.Automation;
using System.Text.Json.Nodes;

namespace PvsSnapIn
{
    public abstract class PvsTaskCmdlet : PSCmdlet
    {
        [Parameter(Mandatory = true)]
        public int TaskId { get; set; }

        protected override void ProcessRecord()
        {
            string path = Environment.GetEnvironmentVariable("STUB_STATE");
            JsonNode state = JsonNode.Parse(File.ReadAllText(path));
            JsonNode task = state["PvsTasks"][TaskId.ToString()];
            if (task == null)
            {
                WriteError(new ErrorRecord(new ItemNotFoundException("No task with id " + TaskId),
                    "TaskNotFound", ErrorCategory.ObjectNotFound, TaskId));
                return;
            }
            ProcessTask(state, (int)task, path);
        }

        protected abstract void ProcessTask(JsonNode state, int taskState, string path);
    }

    [Cmdlet(VerbsCommon.Get, "PvsTask")]
    public class GetPvsTaskCommand : PvsTaskCmdlet
    {
        protected override void ProcessTask(JsonNode state, int taskState, string path)
        {
            var task = new PSObject();
            task.Properties.Add(new PSNoteProperty("State", taskState));
            WriteObject(task);
        }
    }

    [Cmdlet(VerbsLifecycle.Stop, "PvsTask")]
    public class StopPvsTaskCommand : PvsTaskCmdlet
    {
        protected override void ProcessTask(JsonNode state, int taskState, string path)
        {
            if (taskState == 0)
            {
                state["PvsTasks"][TaskId.ToString()] = 1;
                File.WriteAllText(path, state.ToJsonString());
            }
        }
    }
}
