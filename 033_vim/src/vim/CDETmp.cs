using System;
using System.IO;

namespace vim
{
    /// <summary>
    /// Статический класс для создания временной подпапки для прокладок
    /// </summary>
    public static class CDETmp
    {
        /// <summary>
        /// Папка cde прокладок
        /// </summary>
        public const string Folder = "cdetmp";

        /// <summary>
        /// Полный путь до папки прокладок
        /// </summary>
        private static string _full_path;

        /// <summary>
        /// Built once on first access and cached, so a later change to the working folder is not
        /// picked up.
        /// </summary>
        public static string FullPath
        {
            get
            {
                if (_full_path == null)
                    _full_path = Path.Combine(ralveto.Utils.GlobalConfig.WorkingFolder, Folder);
                return _full_path;
            }
        }
        /// <summary>
        /// Очистка подпапки
        /// </summary>
        public static void Clean()
        {
            // Failures are swallowed on purpose: cleaning is best effort and never throws to the
            // caller.
            try
            {
                DirectoryInfo oDir = new DirectoryInfo(FullPath);
                if (!oDir.Exists)
                    return;//Папка не существует
                FileInfo[] files = oDir.GetFiles();
                // Only top-level files are removed; subfolders and their contents stay.
                foreach(FileInfo f in files)
                {
                    // A file that is locked or in use is skipped so the remaining files can still
                    // be removed.
                    try
                    {
                        f.Delete();
                    }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// вставка файла в cdetmp подпапку с созданием её в случае, если она отсутствует
        /// Путь вставки
        /// </summary>
        public static string Insert(string from_full_path, string file_name)
        {
            string added_path = null;
            try
            {
                if (!Directory.Exists(FullPath))
                {
                    Directory.CreateDirectory(FullPath);
                }

                string to_full_path = Path.Combine(FullPath, file_name);
                if(File.Exists(to_full_path))
                {//файл уже существует....сверка
                    bool b_replace = true;
                    FileInfo file = new FileInfo(from_full_path);
                    FileInfo file2 = new FileInfo(to_full_path);
                    // Equal length and equal last write time count as identical.
                    if(file.Length == file2.Length && file.LastWriteTimeUtc == file2.LastWriteTimeUtc)
                    {
                        b_replace = false;//Файлы идентичны
                    }
                    if (b_replace)
                        File.Copy(from_full_path, to_full_path, true);
                }
                else
                {
                    File.Copy(from_full_path, to_full_path);
                }
                added_path = to_full_path;
            }
            catch (Exception ex)
            {
                amazon.lib.Log.Write(ex.ToString());
            }
            return added_path;
        }
    }
}
