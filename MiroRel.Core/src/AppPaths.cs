using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MiroRel.Core
{
/// <summary>
/// Every path is computed from Root on each access, and none of these properties touches the disk.
/// </summary>
public sealed class AppPaths
{
    public const string FolderName = "BR-Legends";
    /// <summary>Nombre de la primera versión del launcher: sus datos se migran si existen.</summary>
    public const string LegacyFolderName = "RensaTro";

    public string Root { get; private set; }
    public string SessionFile { get { return Path.Combine(Root, "session.bin"); } }
    public string LogsDir { get { return Path.Combine(Root, "logs"); } }
    public string UpdateDir { get { return Path.Combine(Root, "update"); } }
    public string GameDir { get { return Path.Combine(Root, "game"); } }
    public string WebViewDir { get { return Path.Combine(Root, "webview2"); } }
    public string WindowFile { get { return Path.Combine(Root, "window.json"); } }

    public string SettingsFile { get { return Path.Combine(Root, "settings.json"); } }

    /// <summary>Donde se guarda el paso en que se quedó la actualización.</summary>
    public string UpdateStepsFile { get { return Path.Combine(Root, "update.json"); } }

    /// <param name="root">
    /// Carpeta de datos del launcher. Si viene, manda sobre la de por defecto (%LocalAppData%\BR-Legends).
    /// </param>
    public AppPaths(string root = null)
    {
        // An explicit root goes through FullFolder: a relative path is resolved against the
        // current directory, and the trailing slash is dropped.
        Root = string.IsNullOrEmpty(root) ? Path.Combine(LocalAppData, FolderName) : FullFolder(root);
    }

    private static string LocalAppData
    {
        get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
    }

    public static string DefaultRoot
    {
        get { return Path.Combine(LocalAppData, FolderName); }
    }

    /// <summary>¿La carpeta de datos es la de siempre?</summary>
    public bool IsDefault
    {
        // Comparing folder keys means a differently cased path, a trailing slash, or a junction or
        // subst to the default folder all count as the default.
        get { return FolderKey(Root) == FolderKey(DefaultRoot); }
    }

    /// <summary>Nombre completo de una carpeta, sin la barra final.</summary>
    public static string FullFolder(string path)
    {
        string p = Path.GetFullPath(path);
        string t = p.TrimEnd('\\', '/');
        // En la raíz de un disco se deja la barra: "C:" a secas es una ruta relativa.
        bool bare = t.Length == 0 || t[t.Length - 1] == ':';
        return bare ? p : t;
    }

    /// <summary>
    /// Llave para comparar carpetas sin que cuenten las minúsculas, la barra final ni los atajos
    /// (subst y junctions): distintos en la ruta, el mismo sitio.
    /// </summary>
    public static string FolderKey(string path)
    {
        string full = FullFolder(path);
        string real = FinalPath(full);
        // When the real path cannot be resolved (the folder is missing or access is denied), the
        // normalized path is used as the key instead. Lowercasing makes the comparison
        // case-insensitive.
        return (real == null ? full : real).TrimEnd('\\', '/').ToLowerInvariant();
    }

    private static string FinalPath(string dir)
    {
        try
        {
            if (!Directory.Exists(dir))
                return null;
            // Access 0 opens the folder for metadata only. FILE_FLAG_BACKUP_SEMANTICS is needed
            // for CreateFile to open a directory at all. Sharing everything avoids blocking other
            // users of the folder.
            using (SafeFileHandle h = CreateFile(dir, 0, FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE, IntPtr.Zero,
                OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
            {
                if (h.IsInvalid)
                    return null;
                var sb = new StringBuilder(1024);
                uint n = GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, FILE_NAME_NORMALIZED | VOLUME_NAME_DOS);
                // A return value at or above the capacity is the buffer size that would be needed.
                // Such paths, over 1024 characters, are treated as unresolvable.
                if (n == 0 || n >= (uint)sb.Capacity)
                    return null;
                string real = sb.ToString();
                // "\\?\C:\Games" becomes "C:\Games", and "\\?\UNC\srv\share" becomes
                // "\\srv\share", so keys match ordinary spellings.
                if (real.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) return @"\\" + real.Substring(8);
                if (real.StartsWith(@"\\?\", StringComparison.Ordinal))     return real.Substring(4);
                return real;
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
            || ex is ArgumentException || ex is NotSupportedException)
        {
            return null;
        }
    }

    private const uint FILE_SHARE_READ = 0x00000001;
    private const uint FILE_SHARE_WRITE = 0x00000002;
    private const uint FILE_SHARE_DELETE = 0x00000004;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    private const uint FILE_NAME_NORMALIZED = 0x0;
    private const uint VOLUME_NAME_DOS = 0x0;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation,
        uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, StringBuilder path, uint size, uint flags);

    /// <summary>
    /// Only Root, logs and game are created here. update and webview2 are left to their own users.
    /// </summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory(GameDir);
    }

    /// <summary>
    /// Migración de %LocalAppData%\RensaTro (LegacyFolderName) a la carpeta de datos. Se mueve entera, si la
    /// vieja existe y la nueva todavía no.
    /// </summary>
    /// <returns>
    /// Qué se hizo, o null si no había nada que mover. Si no se pudo mover, el aviso; se empieza
    /// con una carpeta nueva.
    /// </returns>
    public string MigrateLegacy(string legacyRoot = null)
    {
        legacyRoot = legacyRoot ?? Path.Combine(LocalAppData, LegacyFolderName);
        try
        {
            // If the new folder already exists, it wins and the legacy folder is left untouched.
            if (!Directory.Exists(legacyRoot) || Directory.Exists(Root))
                return null;
            // Directory.Move needs the destination's parent to exist and the destination itself to
            // be absent. It cannot cross volumes, so a root on another drive ends in the failure
            // message.
            Directory.CreateDirectory(Path.GetDirectoryName(Root));
            Directory.Move(legacyRoot, Root);
            return "datos movidos de " + legacyRoot;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return "no se pudieron mover los datos de " + legacyRoot + " (" + ex.Message
                 + "); se empieza con una carpeta nueva";
        }
    }
}

/// <summary>
/// Nombres del mutex y del aviso de instancia única, con un sufijo por carpeta de datos.
/// </summary>
public static class SingleInstance
{
    public const string DefaultMutex = "MiroRelLauncher";
    public const string DefaultMessage = "MiroRel.ShowWindow";

    /// <summary>Sufijo de una carpeta de datos concreta; vacío para la de siempre.</summary>
    public static string Suffix(AppPaths paths)
    {
        // The default folder keeps the plain names, so its mutex and message names are the bare
        // constants.
        if (paths == null || paths.IsDefault)
            return "";
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return "-" + Hashing.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(AppPaths.FolderKey(paths.Root)))).Substring(0, 12);
    }

    public static string MutexName(AppPaths paths)
    {
        return DefaultMutex + Suffix(paths);
    }

    public static string MessageName(AppPaths paths)
    {
        return DefaultMessage + Suffix(paths);
    }
}
}
