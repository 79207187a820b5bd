using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Briraria.Platform.Daemon.Utils;

public static class PathValidator
{
    /// <summary>
    /// Control codes 0 through 31 are added to the listed codes.
    /// </summary>
    public static readonly IReadOnlyCollection<char> InvalidPathChars = new int[] { '"', '<', '>', '|' }
        .Concat(Enumerable.Range(0, 32))
        .Select(x => (char)x)
        .ToList();

    /// <summary>
    /// Must stay below InvalidPathChars, because static fields initialize in text order and this
    /// one reads it.
    /// </summary>
    public static readonly IReadOnlyCollection<char> InvalidFileNameChars = new int[] { ':', '*', '?', '\\', '/' }
        .Select(x => (char)x)
        .Concat(InvalidPathChars)
        .ToList();
    /// <summary>
    /// Проверка пути к файлу или папке на валидность
    /// Валидным путем считается тот, в котором нет ни одного из недопустимых символов
    /// И последний каталог не содержит в своем имени символов из <see cref="InvalidFileNameChars"/>
    /// Это кейс, когда мы хотим узнать является ли путь валидным заранее, до того, как создадим такой путь
    /// </summary>
    public static bool IsPathValid(string path)
    {
        // A null path throws here.
        if (path.Any(c => InvalidPathChars.Contains(c)))
        {
            return false;
        }

        if (!Directory.Exists(path))
        {
            // The last segment is checked for file-name characters only when no directory exists
            // at the path.
            if (Path.GetFileName(path).Any(c => InvalidFileNameChars.Contains(c)))
            {
                return false;
            }
        }

        return true;
    }
}
