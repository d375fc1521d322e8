/*
 * Shared formats of the updater: the id and SHA-256 patterns, lowercase hex SHA-256 of raw bytes,
 * the JSON encoding of every signed or stored record, the project list with its install paths,
 * and the dependency order of a component selection.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DayZUpdater.Core;

public static partial class Format
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>Lowercase ids and versions that are safe as one URL or path segment.</summary>
    [GeneratedRegex(@"\A[a-z0-9](?:[a-z0-9._-]{0,62}[a-z0-9])?\z")]
    public static partial Regex Id();

    [GeneratedRegex(@"\A[0-9a-f]{64}\z")]
    public static partial Regex Sha256();

    public static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>A JSON null counts as malformed data, like any other parse failure.</summary>
    public static T Read<T>(byte[] bytes) => JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new InvalidDataException("Empty " + typeof(T).Name);

    public static byte[] Write<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Json);

    /// <summary>
    /// Every project needs a unique id, a manifest id, a normalized install directory ("." is the
    /// game root) and dependencies that name projects of the same list.
    /// </summary>
    public static Project[] ReadProjects(byte[] bytes)
    {
        var projects = Read<Project[]>(bytes);
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var project in projects)
            if (project?.Id == null || !Id().IsMatch(project.Id) || !ids.Add(project.Id) || string.IsNullOrWhiteSpace(project.DisplayName)
                || project.ManifestId == null || !Id().IsMatch(project.ManifestId) || project.Dependencies == null
                || project.InstallDirectory == null || project.InstallDirectory != "." && SafePath.Normalize(project.InstallDirectory) != project.InstallDirectory)
                throw new InvalidDataException("Invalid project list");
        if (projects.Any(project => project.Dependencies.Any(id => !ids.Contains(id)))) throw new InvalidDataException("Unknown project dependency");
        return projects;
    }

    /// <summary>
    /// Joins a manifest path to the project's install directory. A project installed at the root
    /// may not place files inside another project's directory.
    /// </summary>
    public static string InstallPath(Project project, string path, Project[] all)
    {
        var target = SafePath.Normalize(project.InstallDirectory == "." ? path : project.InstallDirectory + "/" + path);
        if (project.InstallDirectory == "." && all.Any(other => other.InstallDirectory != "." && ManagedRemovalList.Under(target, other.InstallDirectory)))
            throw new InvalidDataException("File belongs to another component's directory: " + target);
        return target;
    }

    /// <summary>
    /// Returns the selected projects with all their dependencies, each after the projects it
    /// depends on. Unknown, unavailable or cyclic components are refused.
    /// </summary>
    public static Project[] ResolveDependencies(Project[] projects, IEnumerable<string> selected)
    {
        var byId = projects.ToDictionary(project => project.Id, StringComparer.Ordinal);
        var order = new List<Project>();
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        void Visit(string id)
        {
            if (order.Any(project => project.Id == id)) return;
            if (!byId.TryGetValue(id, out var project) || !project.Available) throw new InvalidDataException("Component unavailable: " + id);
            if (!visiting.Add(id)) throw new InvalidDataException("Cyclic component dependency: " + id);
            foreach (var dependency in project.Dependencies) Visit(dependency);
            order.Add(project);
        }
        foreach (var id in selected) Visit(id);
        return [.. order];
    }
}
