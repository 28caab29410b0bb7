using System.IO;

namespace SaitamaMod
{
    /// <summary>
    /// Поиск файлов мода.
    /// </summary>
    public static class SaitamaPaths
    {
        /// <summary>
        /// Ищет файл: сначала в подпапке (icons, Fx), потом прямо в корневой
        /// папке. Если не нашёл, возвращает путь в подпапке, где он должен быть,
        /// чтобы сообщение в лог было понятным.
        /// </summary>
        public static string Find(string root, string subFolder, string fileName)
        {
            // A null root becomes empty, so Path.Combine builds relative paths instead of
            // throwing.
            root = root ?? "";

            string path = Path.Combine(Path.Combine(root, subFolder), fileName);
            if (File.Exists(path))
            {
                return path;
            }

            string flat = Path.Combine(root, fileName);
            if (File.Exists(flat))
            {
                return flat;
            }

            // The subfolder path comes back even when the file does not exist, so callers must
            // check that it exists.
            return path;
        }
    }
}
