/*
 * Keeps a tenant's shared address book as sealed, revisioned snapshots and reconciles edits made
 * against older copies. CreateSnapshot validates and deep-copies a document, then seals it with a
 * SHA-256 tag over the tenant, the revision and a canonical JSON form of the document. Apply
 * replaces the current snapshot only when the request names the same tenant, revision and tag,
 * which yields revision + 1; otherwise it returns the current snapshot with RevisionConflict.
 * Merge flattens three documents into entries keyed by id, merges each entity field by field
 * against the common base, and rebuilds a tree only when no conflict was recorded anywhere.
 */
namespace RemoteControlVPN.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// Applies the tenant-shared address book with a monotonically increasing revision.
/// The opaque ETag binds the tenant identifier, revision and canonical document, so
/// a stale client cannot overwrite a newer snapshot even if it replays an old revision.
/// </summary>
public static class TenantDirectorySync
{
    /// <summary>
    /// Validates the inputs and deep-copies the directory, so later changes to the caller's object
    /// cannot alter the snapshot. The tag is computed last because it hashes TenantId, Revision and
    /// Directory. UpdatedUtc is not hashed, so two snapshots that differ only in time get the same
    /// tag.
    /// </summary>
    public static TenantDirectorySnapshot CreateSnapshot(
        Guid tenantId,
        long revision,
        AddressBookDocument directory,
        DateTimeOffset? updatedUtc = null)
    {
        if (tenantId == Guid.Empty) throw new ArgumentException("Tenant non valido.", nameof(tenantId));
        if (revision < 0) throw new ArgumentOutOfRangeException(nameof(revision));
        AddressBookRules.Validate(directory);

        // Clone works by a JSON round trip, so the snapshot holds an object graph of its own.
        var cloned = Clone(directory);
        var snapshot = new TenantDirectorySnapshot
        {
            TenantId = tenantId,
            Revision = revision,
            UpdatedUtc = updatedUtc ?? DateTimeOffset.UtcNow,
            Directory = cloned,
        };
        // Hashing runs after Directory holds the copy, so the tag covers exactly what the snapshot
        // stores; `with` returns a new record carrying the tag.
        snapshot = snapshot with { ETag = ComputeETag(snapshot) };
        snapshot.Validate();
        return snapshot;
    }

    /// <summary>
    /// This is an optimistic concurrency step. Example: the current snapshot has revision 7 and tag
    /// T. A request with base 7 and tag T is Applied as revision 8. A request with base 6, or with
    /// base 7 and a different tag, returns RevisionConflict with the current snapshot unchanged, so
    /// the caller can fetch and merge instead of handling an exception.
    /// </summary>
    public static TenantDirectorySyncResult Apply(
        TenantDirectorySnapshot current,
        TenantDirectorySyncRequest request,
        DateTimeOffset? updatedUtc = null)
    {
        current.Validate();
        // Recomputing the tag detects a snapshot whose tenant, revision or directory changed after
        // it was sealed.
        if (!IsValidETag(current)) throw new InvalidDataException("Snapshot rubrica corrente privo di ETag verificabile.");
        ArgumentNullException.ThrowIfNull(request);
        if (request.TenantId == Guid.Empty || request.TenantId != current.TenantId)
            throw new UnauthorizedAccessException("La richiesta rubrica appartiene a un altro tenant.");
        if (request.MutationId == Guid.Empty)
            throw new InvalidDataException("Mutation ID rubrica non valido.");
        // The revision and the tag must both match. A replayed revision with a tag from another
        // snapshot is therefore still refused, and the tag is compared in fixed time.
        if (request.BaseRevision != current.Revision || !FixedEquals(request.BaseETag, current.ETag))
            return new TenantDirectorySyncResult(TenantDirectorySyncStatus.RevisionConflict, current);

        AddressBookRules.Validate(request.Directory);
        // `checked` makes a revision of long.MaxValue throw OverflowException instead of wrapping
        // to a negative number; CreateSnapshot validates the document again.
        var next = CreateSnapshot(current.TenantId, checked(current.Revision + 1), request.Directory, updatedUtc);
        return new TenantDirectorySyncResult(TenantDirectorySyncStatus.Applied, next);
    }

    // Three-way merge against an accepted revision. A stable ID is the entity
    // identity: reconnecting a changed offline branch can never overwrite a newer
    // edit by matching a name or a position. Independent changes are combined;
    // concurrent changes to the same entity, a delete/edit or a cycle in the merged
    // tree is returned as a precise conflict and nothing is accepted.
    public static TenantDirectoryMergeResult Merge(
        AddressBookDocument commonBase,
        AddressBookDocument local,
        AddressBookDocument remote)
    {
        // Invalid input throws from Validate rather than becoming a conflict entry.
        AddressBookRules.Validate(commonBase);
        AddressBookRules.Validate(local);
        AddressBookRules.Validate(remote);

        var baseline = Flatten(commonBase);
        var mine = Flatten(local);
        var theirs = Flatten(remote);
        var merged = new Dictionary<Guid, EntryState>();
        var conflicts = new List<TenantDirectoryConflict>();

        // Every id found on any side gets exactly one decision. Sorting by Guid makes the order of
        // conflicts stable, whatever order the dictionaries enumerate in.
        foreach (var id in baseline.Keys.Union(mine.Keys).Union(theirs.Keys).Order())
        {
            baseline.TryGetValue(id, out var ancestor);
            mine.TryGetValue(id, out var changedLocal);
            theirs.TryGetValue(id, out var changedRemote);
            var resolved = MergeEntry(id, ancestor, changedLocal, changedRemote, conflicts);
            // A null result means the entity was deleted or is in conflict, so it is left out of
            // the merged set.
            if (resolved is not null) merged[id] = resolved;
        }
        // Entity conflicts stop the merge before Rebuild, so placement checks only ever see a
        // fully resolved set.
        if (conflicts.Count > 0) return new TenantDirectoryMergeResult(null, conflicts);

        var document = Rebuild(merged, conflicts);
        if (document is null) return new TenantDirectoryMergeResult(null, conflicts);
        // A merged tree can still break document rules that hold for each side alone; that case
        // becomes one conflict on the whole directory, with Guid.Empty as its id.
        try { AddressBookRules.Validate(document); }
        catch (InvalidDataException)
        {
            conflicts.Add(new TenantDirectoryConflict(Guid.Empty, "directory", "merged_directory_invalid"));
            return new TenantDirectoryMergeResult(null, conflicts);
        }
        return new TenantDirectoryMergeResult(document, conflicts);
    }

    /// <summary>
    /// A 32-byte SHA-256 digest is 43 characters in unpadded base64url. The pattern check rejects a
    /// null tag or one of the wrong length before any hashing is done.
    /// </summary>
    public static bool IsValidETag(TenantDirectorySnapshot snapshot)
        => snapshot.ETag is { Length: 43 } && FixedEquals(snapshot.ETag, ComputeETag(snapshot));

    /// <summary>
    /// The hash input is a fixed prefix, the tenant id in "D" format and the decimal revision,
    /// separated by newlines, followed by the canonical bytes. Both buffers are zeroed in
    /// `finally`, even when hashing fails.
    /// </summary>
    private static string ComputeETag(TenantDirectorySnapshot snapshot)
    {
        var canonical = CanonicalDocument(snapshot.Directory);
        var binding = Encoding.UTF8.GetBytes(
            $"veltevio-tenant-directory-v1\n{snapshot.TenantId:D}\n{snapshot.Revision}\n");
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            hash.AppendData(binding);
            hash.AppendData(canonical);
            return Base64Url.Encode(hash.GetHashAndReset());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
            CryptographicOperations.ZeroMemory(binding);
        }
    }

    /// <summary>
    /// Properties are written in a fixed order, names, notes and tags are trimmed, and the code
    /// field goes through AccessCode.Normalize, so differences that only affect whitespace do not
    /// change the tag. Folders, devices and tags keep their stored order, so reordering any of them
    /// does change the tag.
    /// </summary>
    private static byte[] CanonicalDocument(AddressBookDocument document)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", document.Version);
            writer.WritePropertyName("folders");
            writer.WriteStartArray();
            foreach (var folder in document.Folders) WriteFolder(writer, folder);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The writer must be disposed first, because disposing it flushes its pending output into
        // the buffer that ToArray reads.
        return buffer.ToArray();
    }

    private static void WriteFolder(Utf8JsonWriter writer, AddressBookFolder folder)
    {
        writer.WriteStartObject();
        writer.WriteString("id", folder.Id.ToString("D"));
        writer.WriteString("name", folder.Name.Trim());
        writer.WritePropertyName("folders");
        writer.WriteStartArray();
        foreach (var child in folder.Folders) WriteFolder(writer, child);
        writer.WriteEndArray();
        writer.WritePropertyName("devices");
        writer.WriteStartArray();
        foreach (var device in folder.Devices)
        {
            writer.WriteStartObject();
            writer.WriteString("id", device.Id.ToString("D"));
            writer.WriteString("name", device.Name.Trim());
            writer.WriteString("veltevioId", AccessCode.Normalize(device.VeltevioId));
            writer.WriteBoolean("isFavorite", device.IsFavorite);
            writer.WritePropertyName("tags");
            writer.WriteStartArray();
            foreach (var tag in device.Tags) writer.WriteStringValue(tag.Trim());
            writer.WriteEndArray();
            writer.WriteString("notes", device.Notes.Trim());
            // Writing an explicit null keeps "never connected" distinct from a value. Precision
            // below one millisecond is dropped, so such differences do not change the tag.
            if (device.LastConnectedUtc is { } seen)
                writer.WriteNumber("lastConnectedUnixMs", seen.ToUnixTimeMilliseconds());
            else
                writer.WriteNull("lastConnectedUnixMs");
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    // ---- three-way merge internals ---------------------------------------

    private enum EntryKind { Folder, Device }

    // Value snapshot of one entity with its location. The variant payloads are
    // cloned so merge decisions never depend on, or mutate, the caller's object
    // graph.
    private sealed record EntryState(
        Guid Id,
        EntryKind Kind,
        Guid? ParentId,
        int Order,
        AddressBookFolder? Folder,
        AddressBookDevice? Device)
    {
        /// <summary>
        /// Only the Id and Name are kept. Subfolders and devices become separate entries that point
        /// back through ParentId, so a change to a folder's contents is never seen as an edit to
        /// the folder itself.
        /// </summary>
        public static EntryState ForFolder(AddressBookFolder folder, Guid? parentId, int order)
            => new(folder.Id, EntryKind.Folder, parentId, order,
                new AddressBookFolder { Id = folder.Id, Name = folder.Name }, null);

        public static EntryState ForDevice(AddressBookDevice device, Guid? parentId, int order)
            => new(device.Id, EntryKind.Device, parentId, order, null, CloneDevice(device));
    }

    /// <summary>
    /// Decision per id. With no baseline, an entity added on one side is taken; if both sides added
    /// it, identical copies are kept and differing ones give concurrent_add. If both sides removed
    /// it, it is dropped.
    /// </summary>
    private static EntryState? MergeEntry(
        Guid id, EntryState? baseline, EntryState? local, EntryState? remote,
        List<TenantDirectoryConflict> conflicts)
    {
        if (baseline is null) // no shared ancestor: independently created entity
        {
            if (local is null) return remote;
            if (remote is null) return local;
            if (EntryEquals(local, remote)) return local;
            AddConflict(id, local, "concurrent_add", conflicts);
            return null;
        }
        if (local is null && remote is null) return null;
        // Dropping a deleted entity needs the other side to equal the baseline exactly, including
        // position and LastConnectedUtc. Any difference there gives delete_modified, and nothing
        // is kept.
        if (local is null)
        {
            // Deleted by this tenant; keep it only if the peer left it untouched.
            if (EntryEquals(baseline, remote!)) return null;
            AddConflict(id, baseline, "delete_modified", conflicts);
            return null;
        }
        if (remote is null)
        {
            if (EntryEquals(baseline, local)) return null;
            AddConflict(id, baseline, "modified_delete", conflicts);
            return null;
        }
        // A folder id that reappears as a device, or the other way round, cannot be merged field
        // by field.
        if (baseline.Kind != local.Kind || baseline.Kind != remote.Kind)
        {
            AddConflict(id, baseline, "entity_type_changed", conflicts);
            return null;
        }
        return baseline.Kind == EntryKind.Folder
            ? MergeFolder(id, baseline, local, remote, conflicts)
            : MergeDevice(id, baseline, local, remote, conflicts);
    }

    // Each field merges independently: a change on one side against an unchanged
    // counterpart is taken from the changed side. The children travel through
    // their own ParentId and Order, the folder fields only through these.
    private static EntryState? MergeFolder(
        Guid id, EntryState baseline, EntryState local, EntryState remote,
        List<TenantDirectoryConflict> conflicts)
    {
        var parentId = MergeValue(baseline.ParentId, local.ParentId, remote.ParentId, out var parentConflict);
        var order = MergeValue(baseline.Order, local.Order, remote.Order, out var orderConflict);
        var name = MergeValue(baseline.Folder!.Name, local.Folder!.Name, remote.Folder!.Name, out var nameConflict);
        if (parentConflict || orderConflict || nameConflict)
        {
            AddConflict(id, baseline, "concurrent_edit", conflicts);
            return null;
        }
        return EntryState.ForFolder(new AddressBookFolder { Id = id, Name = name }, parentId, order);
    }

    private static EntryState? MergeDevice(
        Guid id, EntryState baseline, EntryState local, EntryState remote,
        List<TenantDirectoryConflict> conflicts)
    {
        var a = baseline.Device!;
        var l = local.Device!;
        var r = remote.Device!;
        var parentId = MergeValue(baseline.ParentId, local.ParentId, remote.ParentId, out var parentConflict);
        var order = MergeValue(baseline.Order, local.Order, remote.Order, out var orderConflict);
        // Strings use default ordinal equality, so a change of case alone counts as an edit.
        var name = MergeValue(a.Name, l.Name, r.Name, out var nameConflict);
        var veltevioId = MergeValue(a.VeltevioId, l.VeltevioId, r.VeltevioId, out var idConflict);
        var favorite = MergeValue(a.IsFavorite, l.IsFavorite, r.IsFavorite, out var favoriteConflict);
        // Tags are compared in normalized form. For example, a base of "a, b" and a local side of
        // "b, a" both normalize to "a\nb", so that side counts as unchanged and the remote side's
        // tags are taken.
        var tags = MergeValue(NormalizeTags(a.Tags), NormalizeTags(l.Tags), NormalizeTags(r.Tags),
            out var tagsConflict, StringComparer.Ordinal);
        var notes = MergeValue(a.Notes, l.Notes, r.Notes, out var notesConflict);
        // The most recent observation wins; it is monotonic and it is not a decision
        // a user could reasonably be asked to make.
        DateTimeOffset? lastSeen = Max(l.LastConnectedUtc, r.LastConnectedUtc);
        if (parentConflict || orderConflict || nameConflict || idConflict
            || favoriteConflict || tagsConflict || notesConflict)
        {
            AddConflict(id, baseline, "concurrent_edit", conflicts);
            return null;
        }
        return EntryState.ForDevice(new AddressBookDevice
        {
            Id = id,
            Name = name,
            VeltevioId = veltevioId,
            IsFavorite = favorite,
            Tags = tags.Length == 0 ? [] : tags.Split('\n').ToList(),
            Notes = notes,
            LastConnectedUtc = lastSeen,
        }, parentId, order);
    }

    /// <summary>
    /// Rules are applied in this order: if both sides agree, that value wins; if local is
    /// unchanged, remote wins; if remote is unchanged, local wins. Example: base 2, local 2, remote
    /// 5 gives 5; base 2, local 3, remote 5 gives a conflict and default(T).
    /// </summary>
    private static T MergeValue<T>(T baseline, T local, T remote, out bool conflict,
        IEqualityComparer<T>? comparer = null)
    {
        comparer ??= EqualityComparer<T>.Default;
        if (comparer.Equals(local, remote)) { conflict = false; return local; }
        if (comparer.Equals(local, baseline)) { conflict = false; return remote; }
        if (comparer.Equals(remote, baseline)) { conflict = false; return local; }
        conflict = true;
        return default!;
    }

    // The folder tree flattens into one entry per entity.
    private static Dictionary<Guid, EntryState> Flatten(AddressBookDocument document)
    {
        // Root folders get a null parent, and each entity's index among its siblings becomes its
        // Order.
        var entries = new Dictionary<Guid, EntryState>();
        for (var index = 0; index < document.Folders.Count; index++)
            FlattenFolder(document.Folders[index], null, index, entries);
        return entries;
    }

    private static void FlattenFolder(
        AddressBookFolder folder, Guid? parentId, int order, Dictionary<Guid, EntryState> entries)
    {
        // Dictionary.Add throws ArgumentException if one document repeats an id.
        entries.Add(folder.Id, EntryState.ForFolder(folder, parentId, order));
        for (var index = 0; index < folder.Folders.Count; index++)
            FlattenFolder(folder.Folders[index], folder.Id, index, entries);
        for (var index = 0; index < folder.Devices.Count; index++)
            entries.Add(folder.Devices[index].Id,
                EntryState.ForDevice(folder.Devices[index], folder.Id, index));
    }

    // Rebuilds the tree in deterministic order. Every placement problem is
    // collected before returning null, so one sync cycle reports all of them.
    private static AddressBookDocument? Rebuild(
        IReadOnlyDictionary<Guid, EntryState> entries, List<TenantDirectoryConflict> conflicts)
    {
        // Devices need a parent. Any entry with a parent must point to a folder that is still in
        // the merged set; a parent that was deleted, or that is a device, gives missing_parent.
        foreach (var entry in entries.Values)
        {
            if (entry.Kind == EntryKind.Device)
            {
                if (entry.ParentId is null)
                {
                    AddConflict(entry.Id, entry, "missing_parent", conflicts);
                    // `continue` keeps a device with no parent from being reported twice.
                    continue;
                }
            }
            if (entry.ParentId is null) continue;
            if (entries.TryGetValue(entry.ParentId.Value, out var container)
                && container.Kind == EntryKind.Folder) continue;
            AddConflict(entry.Id, entry, "missing_parent", conflicts);
        }
        foreach (var folder in entries.Values.Where(entry => entry.Kind == EntryKind.Folder))
        {
            // Walk up from the folder: reaching the root proves a tree, revisiting a
            // folder or losing the parent chain is reported (devices are leaves, so
            // they can never close a cycle).
            var seen = new HashSet<Guid>();
            EntryState? current = folder;
            // Example: folder A has parent B and B has parent A. The walk goes A, B, A; adding A
            // to the set fails on the second visit, the loop stops on a folder that still has a
            // parent, and A is reported. B gets the same result on its own walk.
            while (current?.ParentId is { } parentId && seen.Add(current.Id))
                entries.TryGetValue(parentId, out current);
            if (current is null || current.ParentId is not null)
                AddConflict(folder.Id, folder, "folder_cycle", conflicts);
        }
        if (conflicts.Count > 0) return null;

        // Siblings are ordered by Order and then by Id, so equal positions taken from different
        // sides still produce a deterministic order.
        return new AddressBookDocument
        {
            Folders = entries.Values
                .Where(entry => entry.Kind == EntryKind.Folder && entry.ParentId is null)
                .OrderBy(entry => entry.Order).ThenBy(entry => entry.Id)
                .Select(BuildFolder).ToList(),
        };

        // The recursion ends only because the cycle check above has already refused every cyclic
        // parent chain.
        AddressBookFolder BuildFolder(EntryState entry)
        {
            var source = entry.Folder!;
            return new AddressBookFolder
            {
                Id = source.Id,
                Name = source.Name,
                Folders = entries.Values
                    .Where(child => child.Kind == EntryKind.Folder && child.ParentId == source.Id)
                    .OrderBy(child => child.Order).ThenBy(child => child.Id)
                    .Select(BuildFolder).ToList(),
                Devices = entries.Values
                    .Where(child => child.Kind == EntryKind.Device && child.ParentId == source.Id)
                    .OrderBy(child => child.Order).ThenBy(child => child.Id)
                    .Select(child => CloneDevice(child.Device!)).ToList(),
            };
        }
    }

    // Structural and content equality of two retained branches.
    private static bool EntryEquals(EntryState left, EntryState right)
    {
        // Equality covers position (parent and order) as well as content, so moving an entity
        // counts as a change.
        if (ReferenceEquals(left, right)) return true;
        if (left is null || right is null || left.Kind != right.Kind
            || left.ParentId != right.ParentId || left.Order != right.Order)
            return false;
        // For folders, only the name is compared, because the folder entry carries nothing else.
        if (left.Kind == EntryKind.Folder) return left.Folder!.Name == right.Folder!.Name;

        var a = left.Device!;
        var b = right.Device!;
        return a.Name == b.Name
               && a.VeltevioId == b.VeltevioId
               && a.IsFavorite == b.IsFavorite
               && NormalizeTags(a.Tags) == NormalizeTags(b.Tags)
               && a.Notes == b.Notes
               && a.LastConnectedUtc == b.LastConnectedUtc;
    }

    // Canonical form: trimmed tags in case-insensitive order, joined by newlines.
    private static string NormalizeTags(IEnumerable<string> tags)
        => string.Join('\n', tags.Select(tag => tag.Trim())
            .OrderBy(tag => tag, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// A null on the left gives the right value, and a later right value wins. A null on the right
    /// makes the lifted comparison false, so the left value is kept; for example, (10:00, null)
    /// gives 10:00.
    /// </summary>
    private static DateTimeOffset? Max(DateTimeOffset? left, DateTimeOffset? right)
        => left is null || (right > left) ? right : left;

    /// <summary>
    /// The tag list is copied, so the merge never shares a list with the caller's document or with
    /// another entry.
    /// </summary>
    private static AddressBookDevice CloneDevice(AddressBookDevice source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        VeltevioId = source.VeltevioId,
        IsFavorite = source.IsFavorite,
        Tags = source.Tags.ToList(),
        Notes = source.Notes,
        LastConnectedUtc = source.LastConnectedUtc,
    };

    private static AddressBookDocument Clone(AddressBookDocument document)
    {
        // The serialized copy is zeroed after deserialization. A JSON null result throws instead
        // of producing a null document.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, RelayProtocol.JsonOptions);
        try
        {
            return JsonSerializer.Deserialize<AddressBookDocument>(bytes, RelayProtocol.JsonOptions)
                   ?? throw new InvalidDataException("Rubrica tenant vuota.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// The kind label comes from the entry passed in; for delete and kind conflicts that entry is
    /// the baseline.
    /// </summary>
    private static void AddConflict(Guid id, EntryState entry, string reason,
        List<TenantDirectoryConflict> conflicts)
        => conflicts.Add(new TenantDirectoryConflict(
            id, entry.Kind == EntryKind.Folder ? "folder" : "device", reason));

    /// <summary>
    /// A null argument compares as unequal. The length check runs before FixedTimeEquals, which
    /// compares content without exiting early, and both byte buffers are zeroed afterwards.
    /// </summary>
    private static bool FixedEquals(string left, string right)
    {
        if (left is null || right is null) return false;
        var a = Encoding.UTF8.GetBytes(left);
        var b = Encoding.UTF8.GetBytes(right);
        try
        {
            return a.Length == b.Length &&
                   CryptographicOperations.FixedTimeEquals(a, b);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(a);
            CryptographicOperations.ZeroMemory(b);
        }
    }
}
