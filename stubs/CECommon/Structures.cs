/*
 * Stand-in for the workflow host's SDK: the plain data types that the host passes to activities.
 */
namespace CECommon.Structures;

/// <summary>A progress report that an activity sends to the host.</summary>
public class ProgressMessage
{
}

/// <summary>A document of a workflow process: the stored file, its imported name and its media.</summary>
public class WorkflowDocument
{
    public string StoredFullName { get; set; } = "";
    public string OriginalFileName { get; set; } = "";
    public List<Medium> Media { get; set; } = new();
}

/// <summary>One exported file of a document.</summary>
public class Medium
{
    public string FileName { get; set; } = "";
}
