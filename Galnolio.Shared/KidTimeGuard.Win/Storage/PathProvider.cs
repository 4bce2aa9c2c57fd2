/*
 * Works out the data root, defaulting to a folder under local application data when none is given,
 * and makes sure its `logs` subfolder exists.
 */
namespace KidTimeGuard.Win.Storage;

public sealed class PathProvider
{
    public string Root { get; }
    public string Logs { get; }
    public PathProvider(string? dataDirectory)
    {
        Root = Path.GetFullPath(dataDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galnolio", "Preview"));
        Logs = Path.Combine(Root, "logs");
        // This also creates `Root` if it is missing.
        Directory.CreateDirectory(Logs);
    }
}
