/*
 * Stand-in for the workflow host's SDK: the interfaces that the host hands to an activity. Only
 * the members that the mail components call are declared.
 */
using CECommon.Settings;
using CECommon.Structures;

namespace CECommon.Interfaces;

/// <summary>A workflow step that the host runs for a document process.</summary>
public interface IActivity
{
    bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop);
}

/// <summary>The document process that an activity works on.</summary>
public interface IDocumentProcess
{
    List<WorkflowDocument> OriginalImportedFiles { get; }
    List<WorkflowDocument> CurrentExportDocuments { get; }
    WorkflowDocument? SelectedDocument { get; set; }
    string CurrentMainObjectPath { get; }
    string CurrentMainObjectName { get; }
    string CurrentMessagePath { get; }
}

/// <summary>Fills the field placeholders of a name format from a document process.</summary>
public interface IFieldPopulator
{
    string ConvertPath(string path, IDocumentProcess docProcess);
}
