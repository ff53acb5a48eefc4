/*
 * Stand-in for the workflow host's part: a document process that simply holds the values the
 * host would fill in, and the field populator that resolves name formats against it.
 */
using CECommon.Interfaces;
using CECommon.Structures;

namespace CECommon;

/// <summary>A document process holding the host's values as plain properties.</summary>
public class DocumentProcess : IDocumentProcess
{
    public List<WorkflowDocument> OriginalImportedFiles { get; set; } = new();
    public List<WorkflowDocument> CurrentExportDocuments { get; set; } = new();
    public WorkflowDocument? SelectedDocument { get; set; }
    public string CurrentMainObjectPath { get; set; } = "";
    public string CurrentMainObjectName { get; set; } = "";
    public string CurrentMessagePath { get; set; } = "";
}

/// <summary>
/// Replaces the field {DocumentName} with the name, without extension, of the selected document.
/// </summary>
public class FieldPopulator : IFieldPopulator
{
    public string ConvertPath(string path, IDocumentProcess docProcess)
    {
        var name = Path.GetFileNameWithoutExtension(docProcess.SelectedDocument?.OriginalFileName ?? "");
        return path.Replace("{DocumentName}", name);
    }
}
