namespace FindWise;

/// <summary>
/// One row of the results list. Size and modified come as FileDetails.Get gives them; the list
/// shows the size, and neither the date nor the query has a column.
/// </summary>
internal sealed class ResultRow
{
    public string Name { get; }
    public string Path { get; }
    public bool IsDirectory { get; }
    public string SizeText { get; }

    /// <summary>"Folder" for a directory, else from the extension: "TXT file", or "File" with none.</summary>
    public string Kind => IsDirectory ? "Folder"
        : System.IO.Path.GetExtension(Name) is { Length: > 1 } ext ? ext[1..].ToUpperInvariant() + " file" : "File";

    public ResultRow(string name, string path, bool isDirectory, string size, string modified, string query)
    {
        Name = name;
        Path = path;
        IsDirectory = isDirectory;
        SizeText = size;
    }
}
