/*
 * Names a fixed set of icon indexes; each member is numbered explicitly, so the values form an
 * unbroken run from 0 to 60 and stay the same if members are reordered.
 */
namespace Syvanix.SecureKey.Core;

/// <summary>
/// Available SecureKey icon indexes.
/// </summary>
public enum SecureKeyIcon
{
    /// <summary>
    /// Key is zero, so a default or uninitialized SecureKeyIcon value reads as Key.
    /// </summary>
    Key = 0,
    World = 1,
    Warning = 2,
    NetworkServer = 3,
    MarkedDirectory = 4,
    UserCommunication = 5,
    Parts = 6,
    Notepad = 7,
    WorldSocket = 8,
    Identity = 9,
    PaperReady = 10,
    Digicam = 11,
    IRCommunication = 12,
    MultiKeys = 13,
    Energy = 14,
    Scanner = 15,
    Exclamation = 16,
    Random = 17,
    OnlineServices = 18,
    EMail = 19,
    Configuration = 20,
    ClipboardReady = 21,
    PaperNew = 22,
    Screen = 23,
    ProgramIcons = 24,
    Settings = 25,
    Star = 26,
    TrashBin = 27,
    Note = 28,
    Expired = 29,
    Info = 30,
    Package = 31,
    Folder = 32,
    FolderOpen = 33,
    FolderPackage = 34,
    LockOpen = 35,
    PaperLocked = 36,
    Checked = 37,
    Pen = 38,
    Thumbnail = 39,
    Book = 40,
    List = 41,
    UserKey = 42,
    Tool = 43,
    Home = 44,
    StarGold = 45,
    Tux = 46,
    Feather = 47,
    Apple = 48,
    Wiki = 49,
    Money = 50,
    Certificate = 51,
    BlackBerry = 52,
    DriveWindows = 53,
    Homebanking = 54,
    Monitor = 55,
    WorldStar = 56,
    WorldComputer = 57,
    TerminalEncrypted = 58,
    Console = 59,
    /// <summary>
    /// Archive holds the highest index, 60, which closes the contiguous range.
    /// </summary>
    Archive = 60
}
