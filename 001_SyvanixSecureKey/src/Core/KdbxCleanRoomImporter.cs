namespace Syvanix.SecureKey.Core;

// TEMPORARY placeholder so the library builds; the KDBX importer replaces this file.
public static class KdbxCleanRoomImporter
{
    public static AskeyDatabaseModel ImportFromFile(string path, CompositeSecretKey key) => throw new NotImplementedException();
}
