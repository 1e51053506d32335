/*
 * Declares the shared enums; here only TracingMessageType has members, WorkflowInit and
 * WorkflowUpdate, numbered 0 and 1.
 */
namespace CommonTypes
{
    public enum CloneStatus
    {
    }

    public enum TracingMessageType
    {
        WorkflowInit,
        WorkflowUpdate
    }

    public enum AuditWorkflowStep
    {
    }

    public enum AuditWorkflowStatus
    {
    }

    public enum IdMappingSourceSystem
    {
    }

    public enum MasterIdAccessType
    {
    }

    public enum Gender
    {
    }
}
