using System.IO;

namespace RemoteControlVPN.Core;

/// <summary>
/// Documento della rubrica dell'utente.
/// </summary>
public sealed class AddressBookDocument
{
    /// <summary>
    /// Versione del formato applicativo.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>
    /// Cartelle principali della rubrica.
    /// </summary>
    public List<AddressBookFolder> Folders { get; set; } = [];
}

/// <summary>
/// Cartella applicativa della rubrica.
/// </summary>
public sealed class AddressBookFolder
{
    /// <summary>
    /// Identificativo stabile.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Nome immediatamente leggibile.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Sottocartelle.
    /// </summary>
    public List<AddressBookFolder> Folders { get; set; } = [];

    /// <summary>
    /// Dispositivi conservati in questa cartella.
    /// </summary>
    public List<AddressBookDevice> Devices { get; set; } = [];
}

/// <summary>
/// Dispositivo della rubrica.
/// </summary>
public sealed class AddressBookDevice
{
    /// <summary>
    /// Identificativo stabile.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Nome immediatamente leggibile.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// ID Veltevio senza spazi.
    /// </summary>
    public string VeltevioId { get; set; } = string.Empty;

    /// <summary>
    /// Classificazione libera, soggetta alla limitazione di 20 entry.
    /// </summary>
    public List<string> Tags { get; set; } = [];

    /// <summary>
    /// Note locali.
    /// </summary>
    public string Notes { get; set; } = string.Empty;

    /// <summary>
    /// Marca un dispositivo come preferito.
    /// </summary>
    public bool IsFavorite { get; set; }

    /// <summary>
    /// Ultima connessione salvata dall'applicazione.
    /// </summary>
    public DateTimeOffset? LastConnectedUtc { get; set; }
}

/// <summary>
/// Regole e query della rubrica indipendenti dall'interfaccia.
/// </summary>
public static class AddressBookRules
{
    /// <summary>
    /// Profondita' massima prevista dal requisito.
    /// </summary>
    public const int MaxDepth = 8;
    /// <summary>
    /// Numero massimo di cartelle totali.
    /// </summary>
    public const int MaxFolders = 1000;
    /// <summary>
    /// Numero massimo di dispositivi totali.
    /// </summary>
    public const int MaxDevices = 10000;
    /// <summary>
    /// Lunghezza massima di un nome.
    /// </summary>
    public const int MaxNameLength = 100;
    /// <summary>
    /// Lunghezza massima delle note.
    /// </summary>
    public const int MaxNotesLength = 2000;
    /// <summary>
    /// Numero massimo di tag per dispositivo.
    /// </summary>
    public const int MaxTags = 20;
    /// <summary>
    /// Lunghezza massima di un tag.
    /// </summary>
    public const int MaxTagLength = 40;

    /// <summary>
    /// Verifica integrita' strutturale, duplicati e limiti.
    /// </summary>
    public static void Validate(AddressBookDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (document.Version != 1)
        {
            throw new InvalidDataException("Versione rubrica Veltevio non supportata.");
        }

        if (document.Folders is null)
        {
            throw new InvalidDataException("Cartelle rubrica assenti.");
        }

        // One set is shared by folders and devices, so a Guid may appear only once across the
        // whole document, whatever its kind.
        var ids = new HashSet<Guid>();
        // Duplicates are compared after normalization, so "123 456 789" and "123456789" on two
        // devices count as the same ID.
        var veltevioIds = new HashSet<string>(StringComparer.Ordinal);
        var folderCount = 0;
        var deviceCount = 0;
        foreach (var folder in document.Folders)
        {
            // Top-level folders count as depth 1, so at most eight nested levels are accepted in
            // total.
            ValidateFolder(folder, 1, ids, veltevioIds, ref folderCount, ref deviceCount);
        }
    }

    /// <summary>
    /// Enumera ricorsivamente tutte le cartelle.
    /// </summary>
    public static IEnumerable<AddressBookFolder> EnumerateFolders(AddressBookDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Unlike Validate, this does not check for null Folders lists or null entries; it is meant
        // for documents that have already passed Validate.
        foreach (var folder in document.Folders)
        {
            yield return folder;
            // Descendants are yielded depth-first, right after their parent, so FirstOrDefault
            // lookups return the first match in this pre-order.
            foreach (var child in EnumerateFolders(folder))
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Enumera ricorsivamente tutti i dispositivi.
    /// </summary>
    public static IEnumerable<AddressBookDevice> EnumerateDevices(AddressBookDocument document) =>
        EnumerateFolders(document).SelectMany(folder => folder.Devices);

    /// <summary>
    /// Trova una cartella per identificativo.
    /// </summary>
    public static AddressBookFolder? FindFolder(AddressBookDocument document, Guid id) =>
        EnumerateFolders(document).FirstOrDefault(folder => folder.Id == id);

    /// <summary>
    /// Trova un dispositivo per identificativo.
    /// </summary>
    public static AddressBookDevice? FindDevice(AddressBookDocument document, Guid id) =>
        EnumerateDevices(document).FirstOrDefault(device => device.Id == id);

    /// <summary>
    /// Trova la cartella che contiene direttamente il dispositivo.
    /// </summary>
    public static AddressBookFolder? FindDeviceFolder(AddressBookDocument document, Guid deviceId) =>
        EnumerateFolders(document).FirstOrDefault(folder => folder.Devices.Any(device => device.Id == deviceId));

    /// <summary>
    /// Indica se una cartella discende, a qualsiasi livello, dalla cartella indicata.
    /// </summary>
    public static bool IsDescendant(AddressBookFolder folder, Guid possibleDescendantId) =>
        folder.Folders.Any(child => child.Id == possibleDescendantId || IsDescendant(child, possibleDescendantId));

    /// <summary>
    /// Enumera ricorsivamente solo i discendenti.
    /// </summary>
    private static IEnumerable<AddressBookFolder> EnumerateFolders(AddressBookFolder parent)
    {
        foreach (var child in parent.Folders)
        {
            yield return child;
            foreach (var descendant in EnumerateFolders(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Valida una cartella e i suoi discendenti.
    /// </summary>
    private static void ValidateFolder(
        AddressBookFolder? folder,
        int depth,
        HashSet<Guid> ids,
        HashSet<string> veltevioIds,
        ref int folderCount,
        ref int deviceCount)
    {
        // Null lists are possible after deserialization even though the properties have
        // initializers, so they are rejected before any enumeration.
        if (folder is null || folder.Folders is null || folder.Devices is null)
        {
            throw new InvalidDataException("Cartella rubrica non valida.");
        }

        if (depth > MaxDepth)
        {
            throw new InvalidDataException($"La rubrica supera {MaxDepth} livelli.");
        }

        // The counter is shared by ref across the whole recursion, so the limit applies to the
        // total folder count and not per level; the check stops at the 1001st folder.
        if (++folderCount > MaxFolders)
        {
            throw new InvalidDataException("Troppe cartelle nella rubrica.");
        }

        ValidateId(folder.Id, ids);
        ValidateName(folder.Name, "cartella");
        foreach (var device in folder.Devices)
        {
            if (device is null || device.Tags is null)
            {
                throw new InvalidDataException("Dispositivo rubrica non valido.");
            }

            if (++deviceCount > MaxDevices)
            {
                throw new InvalidDataException("Troppi dispositivi nella rubrica.");
            }

            ValidateId(device.Id, ids);
            ValidateName(device.Name, "dispositivo");
            // Normalize throws FormatException rather than InvalidDataException, so callers see
            // either type for invalid documents.
            var veltevioId = AccessCode.Normalize(device.VeltevioId);
            if (!veltevioIds.Add(veltevioId))
            {
                throw new InvalidDataException($"ID Veltevio duplicato: {veltevioId}.");
            }

            // Notes is not null-checked, so a null value raises NullReferenceException here
            // instead of InvalidDataException.
            if (device.Notes.Length > MaxNotesLength)
            {
                throw new InvalidDataException("Note dispositivo troppo lunghe.");
            }

            if (device.Tags.Count > MaxTags)
            {
                throw new InvalidDataException("Troppi tag sul dispositivo.");
            }

            // Length limits for tags and names apply to the trimmed text, so surrounding
            // whitespace does not count toward them.
            if (device.Tags.Any(tag => string.IsNullOrWhiteSpace(tag) || tag.Trim().Length > MaxTagLength))
            {
                throw new InvalidDataException("Tag dispositivo non valido.");
            }
        }

        foreach (var child in folder.Folders)
        {
            // Children are checked after this folder's devices, so the error reported is the first
            // one in depth-first order.
            ValidateFolder(child, depth + 1, ids, veltevioIds, ref folderCount, ref deviceCount);
        }
    }

    /// <summary>
    /// Verifica che un Guid non sia vuoto e non duplicato.
    /// </summary>
    private static void ValidateId(Guid id, HashSet<Guid> ids)
    {
        if (id == Guid.Empty || !ids.Add(id))
        {
            throw new InvalidDataException("Identificatore rubrica vuoto o duplicato.");
        }
    }

    /// <summary>
    /// Verifica nome obbligatorio e lunghezza ammessa.
    /// </summary>
    private static void ValidateName(string? value, string type)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Trim().Length > MaxNameLength)
        {
            throw new InvalidDataException($"Nome {type} non valido.");
        }
    }
}
