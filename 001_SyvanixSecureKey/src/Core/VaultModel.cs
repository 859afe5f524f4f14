namespace Syvanix.SecureKey.Core;

/// <summary>Modelo completo de una bóveda descifrada en memoria.</summary>
public sealed class AskeyDatabaseModel
{
    public GroupNode RootGroup { get; set; } = new GroupNode();

    public string Name { get; set; } = string.Empty;

    /// <summary>True when in-memory changes are not saved yet.</summary>
    public bool Modified { get; set; }

    public DateTime CreatedUtc { get; set; }

    public DateTime ModifiedUtc { get; set; }

    public bool RecycleBinEnabled { get; set; } = true;

    /// <summary>Empty while the vault has no recycle bin.</summary>
    public string RecycleBinUuid { get; set; } = string.Empty;

    public DateTime RecycleBinChangedUtc { get; set; }

    public List<DeletedItemRecord> DeletedObjects { get; } = new List<DeletedItemRecord>();

    /// <summary>True when two groups or entries of the tree share one UUID; history is not counted.</summary>
    public bool HasDuplicateUuids
    {
        get
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var stack = new Stack<GroupNode>();
            stack.Push(RootGroup);
            while (stack.Count > 0)
            {
                GroupNode g = stack.Pop();
                if (!seen.Add(g.Uuid))
                {
                    return true;
                }
                foreach (EntryNode e in g.Entries)
                {
                    if (!seen.Add(e.Uuid))
                    {
                        return true;
                    }
                }
                foreach (GroupNode c in g.Children)
                {
                    stack.Push(c);
                }
            }
            return false;
        }
    }

    /// <summary>The group whose UUID is RecycleBinUuid; null when unset or not found.</summary>
    public GroupNode? FindRecycleBin()
    {
        return string.IsNullOrEmpty(RecycleBinUuid) ? null : RootGroup.FindGroup(RecycleBinUuid);
    }
}

/// <summary>Grupo del árbol de la bóveda.</summary>
public sealed class GroupNode
{
    public string Uuid { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Notes { get; set; } = string.Empty;

    public SecureKeyIcon Icon { get; set; } = SecureKeyIcon.Folder;

    public DateTime LastModificationTimeUtc { get; set; } = DateTime.UtcNow;

    public GroupNode? Parent { get; private set; }

    public List<GroupNode> Children { get; } = new List<GroupNode>();

    public List<EntryNode> Entries { get; } = new List<EntryNode>();

    /// <summary>32 hex characters, no dashes.</summary>
    public static string NewUuid() => Guid.NewGuid().ToString("N");

    public void AddGroup(GroupNode g)
    {
        g.Parent = this;
        Children.Add(g);
    }

    public void AddEntry(EntryNode e)
    {
        e.ParentGroup = this;
        Entries.Add(e);
    }

    /// <summary>A group counts as contained in itself.</summary>
    public bool IsContainedIn(GroupNode ancestor)
    {
        for (GroupNode? g = this; g != null; g = g.Parent)
        {
            if (ReferenceEquals(g, ancestor))
            {
                return true;
            }
        }
        return false;
    }

    public void CollectEntries(List<EntryNode> target, bool recursive)
    {
        target.AddRange(Entries);
        if (recursive)
        {
            foreach (GroupNode c in Children)
            {
                c.CollectEntries(target, true);
            }
        }
    }

    public GroupNode? FindGroup(string uuid)
    {
        if (string.Equals(Uuid, uuid, StringComparison.OrdinalIgnoreCase))
        {
            return this;
        }
        foreach (GroupNode c in Children)
        {
            GroupNode? found = c.FindGroup(uuid);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>Names from the top down joined by the separator, e.g. "General/Web"; the root's name only when asked.</summary>
    public string GetFullPath(string separator, bool includeRoot)
    {
        var names = new List<string>();
        for (GroupNode? g = this; g != null; g = g.Parent)
        {
            if (g.Parent != null || includeRoot)
            {
                names.Insert(0, g.Name);
            }
        }
        return string.Join(separator, names);
    }
}

/// <summary>Entrada: campos como <see cref="SecretBuffer"/>, adjuntos, historial y etiquetas.</summary>
public sealed class EntryNode
{
    public string Uuid { get; set; } = string.Empty;

    public Dictionary<string, SecretBuffer> Strings { get; private set; } = new Dictionary<string, SecretBuffer>(StringComparer.Ordinal);

    public Dictionary<string, byte[]> Binaries { get; private set; } = new Dictionary<string, byte[]>(StringComparer.Ordinal);

    public List<EntryNode> History { get; } = new List<EntryNode>();

    public List<string> Tags { get; set; } = new List<string>();

    public GroupNode? ParentGroup { get; internal set; }

    public bool Expires { get; set; }

    public DateTime ExpiryTimeUtc { get; set; }

    public DateTime CreationTimeUtc { get; set; }

    public DateTime LastModificationTimeUtc { get; set; }

    /// <summary>The field's text, or empty when absent.</summary>
    public string ReadField(string key)
    {
        return Strings.TryGetValue(key, out SecretBuffer? b) ? b.ReadString() : string.Empty;
    }

    public void SetField(string key, bool isProtected, string value)
    {
        Strings[key] = SecretBuffer.FromString(isProtected, value);
    }

    public void SetFieldUtf8(string key, bool isProtected, byte[] utf8)
    {
        Strings[key] = new SecretBuffer(isProtected, utf8);
    }

    public void Touch()
    {
        LastModificationTimeUtc = DateTime.UtcNow;
    }

    /// <summary>Appends a copy of the current state, without its own history, to History.</summary>
    public void CreateBackupSnapshot()
    {
        History.Add(CloneSnapshot());
    }

    /// <summary>Deep copy of fields, attachments, tags and times; the history is not copied.</summary>
    public EntryNode CloneSnapshot()
    {
        var copy = new EntryNode
        {
            Uuid = Uuid,
            Tags = new List<string>(Tags),
            Expires = Expires,
            ExpiryTimeUtc = ExpiryTimeUtc,
            CreationTimeUtc = CreationTimeUtc,
            LastModificationTimeUtc = LastModificationTimeUtc,
        };
        foreach (KeyValuePair<string, SecretBuffer> kv in Strings)
        {
            copy.Strings[kv.Key] = kv.Value.Clone();
        }
        foreach (KeyValuePair<string, byte[]> kv in Binaries)
        {
            copy.Binaries[kv.Key] = (byte[])kv.Value.Clone();
        }
        return copy;
    }

    /// <summary>Takes over the snapshot's fields, attachments, tags and expiry; the history stays and the entry is touched.</summary>
    public void RestoreFromSnapshot(EntryNode snapshot)
    {
        Strings = snapshot.Strings;
        Binaries = snapshot.Binaries;
        Tags = new List<string>(snapshot.Tags);
        Expires = snapshot.Expires;
        ExpiryTimeUtc = snapshot.ExpiryTimeUtc;
        Touch();
    }
}

/// <summary>Registro de un objeto borrado definitivamente.</summary>
public sealed class DeletedItemRecord
{
    public string Uuid { get; set; } = string.Empty;

    public DateTime DeletionTimeUtc { get; set; }
}
