/*
 * Keeps a local history of rendered images on disk. Each entry is a pair of files, a PNG and a
 * JSON metadata file, both named by a generated id in one directory. SaveAsync writes the pair and
 * then prunes the directory to the 25 newest entries. List and Clear find entries only through the
 * JSON files, skip any that fail to parse, and filter by document key and account key. CreatedAt
 * in the metadata drives all ordering, and images come back as base64 data URIs.
 */
using System.Text.Json;

namespace RhinoFrame.Plugin.Core;

public sealed class LocalRenderHistoryStore
{
    /// <summary>
    /// Caps both the pruning after each save and the default number of items List returns.
    /// </summary>
    private const int DefaultMaxItems = 25;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads. The same options are
    /// used for writing and reading, so the metadata round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
    private readonly string _rootDirectory;

    public LocalRenderHistoryStore(string rootDirectory)
    {
        _rootDirectory = rootDirectory;
    }

    public static LocalRenderHistoryStore CreateDefault()
    {
        return new LocalRenderHistoryStore(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenneVia",
            "RhinoFrame",
            "RenderHistory"));
    }

    public async Task<RenderHistoryItem> SaveAsync(SaveRenderHistoryRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.DataBase64))
        {
            throw new ArgumentException("History image data is required.", nameof(request));
        }

        Directory.CreateDirectory(_rootDirectory);
        // The millisecond UTC timestamp prefix makes ids sort by creation time. The GUID suffix
        // keeps two saves in the same millisecond apart.
        var id = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
        // Invalid base64 throws here, before any entry file is written; only the directory may
        // already exist.
        var bytes = Convert.FromBase64String(request.DataBase64);
        var fileName = SafeFileName(request.FileName, id);
        // The image on disk is always named by the id. The cleaned FileName is kept only in the
        // metadata.
        var imagePath = Path.Combine(_rootDirectory, id + ".png");
        var metadataPath = Path.Combine(_rootDirectory, id + ".json");
        var metadata = new RenderHistoryMetadata(
            id,
            request.JobId,
            fileName,
            DateTimeOffset.UtcNow,
            request.ProviderLabel,
            request.ModelLabel,
            request.AspectLabel,
            request.InputMeta,
            request.Prompt,
            request.DocumentName,
            request.DocumentPath,
            request.DocumentKey,
            request.EstimatedProviderCostUsd,
            request.ActualProviderCostUsd,
            request.EstimatedCredits,
            bytes.LongLength,
            "image/png",
            NormalizeAccountKey(request.AccountKey));

        // Writing the image first means the entry only becomes visible to List and Clear once its
        // metadata file exists.
        await File.WriteAllBytesAsync(imagePath, bytes, cancellationToken);
        await File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(metadata, JsonOptions), cancellationToken);
        // Pruning ignores document and account filters, so the 25-entry cap applies across all
        // documents and accounts together.
        Prune(DefaultMaxItems);
        return ToItem(metadata, bytes);
    }

    public IReadOnlyList<RenderHistoryItem> List(int limit = DefaultMaxItems, string? documentKey = null, string? accountKey = null)
    {
        if (!Directory.Exists(_rootDirectory))
        {
            return Array.Empty<RenderHistoryItem>();
        }

        // Filtering, sorting and the limit all run on metadata before any image is read, so at
        // most the limit's worth of images is loaded. An entry whose PNG is missing is dropped
        // after Take, so fewer than the limit can come back. A negative limit is treated as 0.
        return Directory.EnumerateFiles(_rootDirectory, "*.json")
            .Select(ReadMetadata)
            .Where(metadata => metadata is not null)
            .Cast<RenderHistoryMetadata>()
            .Where(metadata => string.IsNullOrWhiteSpace(documentKey)
                || string.Equals(metadata.DocumentKey, documentKey, StringComparison.OrdinalIgnoreCase))
            .Where(metadata => MatchesAccount(metadata, accountKey))
            .OrderByDescending(metadata => metadata.CreatedAt)
            .Take(Math.Max(0, limit))
            .Select(metadata =>
            {
                var imagePath = Path.Combine(_rootDirectory, metadata.Id + ".png");
                return File.Exists(imagePath) ? ToItem(metadata, File.ReadAllBytes(imagePath)) : null;
            })
            .Where(item => item is not null)
            .Cast<RenderHistoryItem>()
            .ToList();
    }

    /// <summary>
    /// A null or blank filter matches every entry. The return value is the number of matched
    /// metadata entries, whether or not their PNG files still existed.
    /// </summary>
    public int Clear(string? documentKey = null, string? accountKey = null)
    {
        if (!Directory.Exists(_rootDirectory))
        {
            return 0;
        }

        var metadataItems = Directory.EnumerateFiles(_rootDirectory, "*.json")
            .Select(ReadMetadata)
            .Where(metadata => metadata is not null)
            .Cast<RenderHistoryMetadata>()
            .Where(metadata => string.IsNullOrWhiteSpace(documentKey)
                || string.Equals(metadata.DocumentKey, documentKey, StringComparison.OrdinalIgnoreCase))
            .Where(metadata => MatchesAccount(metadata, accountKey))
            .ToList();

        foreach (var metadata in metadataItems)
        {
            DeleteIfExists(Path.Combine(_rootDirectory, metadata.Id + ".json"));
            DeleteIfExists(Path.Combine(_rootDirectory, metadata.Id + ".png"));
        }

        return metadataItems.Count;
    }

    /// <summary>
    /// Sorts newest first, skips the first maxItems and deletes the rest. For example, with 27
    /// entries and a maximum of 25, the two oldest pairs are removed. JSON files that fail to parse
    /// are neither counted nor deleted.
    /// </summary>
    private void Prune(int maxItems)
    {
        var stale = Directory.EnumerateFiles(_rootDirectory, "*.json")
            .Select(ReadMetadata)
            .Where(metadata => metadata is not null)
            .Cast<RenderHistoryMetadata>()
            .OrderByDescending(metadata => metadata.CreatedAt)
            .Skip(maxItems)
            .ToList();

        foreach (var metadata in stale)
        {
            DeleteIfExists(Path.Combine(_rootDirectory, metadata.Id + ".json"));
            DeleteIfExists(Path.Combine(_rootDirectory, metadata.Id + ".png"));
        }
    }

    /// <summary>
    /// Trims and lowercases the key, so " Bob " becomes "bob". A null or blank key becomes null.
    /// </summary>
    private static string? NormalizeAccountKey(string? accountKey)
    {
        var normalized = accountKey?.Trim();
        return string.IsNullOrEmpty(normalized) ? null : normalized.ToLowerInvariant();
    }

    /// <summary>
    /// A blank filter matches every entry. Entries saved without an account have a null key, so
    /// they match only when no account filter is given.
    /// </summary>
    private static bool MatchesAccount(RenderHistoryMetadata metadata, string? accountKey)
    {
        var normalized = NormalizeAccountKey(accountKey);
        return normalized is null || string.Equals(metadata.AccountKey, normalized, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any read or parse failure returns null, which every caller filters out, so one bad file does
    /// not break a listing.
    /// </summary>
    private RenderHistoryMetadata? ReadMetadata(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<RenderHistoryMetadata>(File.ReadAllText(path), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The data URI uses the stored ContentType, which SaveAsync always sets to image/png.
    /// </summary>
    private static RenderHistoryItem ToItem(RenderHistoryMetadata metadata, byte[] bytes)
    {
        return new RenderHistoryItem(
            metadata.Id,
            metadata.JobId,
            metadata.FileName,
            metadata.CreatedAt,
            metadata.ProviderLabel,
            metadata.ModelLabel,
            metadata.AspectLabel,
            metadata.InputMeta,
            metadata.Prompt,
            metadata.DocumentName,
            metadata.DocumentPath,
            metadata.DocumentKey,
            metadata.EstimatedProviderCostUsd,
            metadata.ActualProviderCostUsd,
            metadata.EstimatedCredits,
            metadata.ByteSize,
            metadata.ContentType,
            "data:" + metadata.ContentType + ";base64," + Convert.ToBase64String(bytes));
    }

    /// <summary>
    /// Each control character or invalid file-name character becomes '-', and ".png" is added if
    /// missing, so "a/b" becomes "a-b.png". The explicit character list also covers characters the
    /// platform's invalid set may not include.
    /// </summary>
    private static string SafeFileName(string? fileName, string id)
    {
        var fallback = "rhinoframe-" + id + ".png";
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return fallback;
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        var cleaned = new string(fileName
            .Select(ch => ch < ' ' || invalidChars.Contains(ch) || "<>:\"/\\|?*".Contains(ch) ? '-' : ch)
            .ToArray());
        return cleaned.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? cleaned : cleaned + ".png";
    }

    private static void DeleteIfExists(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// AccountKey is stored exactly as NormalizeAccountKey produced it, so it is either lowercase
    /// and trimmed or null.
    /// </summary>
    private sealed record RenderHistoryMetadata(
        string Id,
        string JobId,
        string FileName,
        DateTimeOffset CreatedAt,
        string? ProviderLabel,
        string? ModelLabel,
        string? AspectLabel,
        string? InputMeta,
        string? Prompt,
        string? DocumentName,
        string? DocumentPath,
        string? DocumentKey,
        decimal? EstimatedProviderCostUsd,
        decimal? ActualProviderCostUsd,
        int? EstimatedCredits,
        long ByteSize,
        string ContentType,
        string? AccountKey = null);
}
