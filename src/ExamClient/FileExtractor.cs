/*
 * Manages temporary folders. It extracts password-protected zips into a fresh GUID-named folder
 * under the temp path, copies a WPF application resource into such a folder, and deletes folders
 * recursively on a best-effort basis. When extraction or resource copying fails, it deletes the
 * folder it created and rethrows a new exception. That exception carries only the original
 * message, so the original type and stack trace are lost.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace ExamClient
{
    public class FileExtractor
    {
        /// <summary>
        /// Unzip file with password
        /// </summary>
        /// <param name="zipFilePath"></param>
        /// <param name="password"></param>
        /// <returns>Returns path for extracted directory</returns>
        public static string ExtractZip(string zipFilePath, string password)
        {
            // Tạo thư mục tạm
            string tempPath = Path.GetTempPath();
            // A new GUID per call keeps folders distinct, so extracting the same archive twice
            // gives two independent copies.
            string folderName = Guid.NewGuid().ToString();
            string extractPath = Path.Combine(tempPath, folderName);
            Directory.CreateDirectory(extractPath);

            try
            {
                FastZip fz = new FastZip();
                // The password is applied to encrypted entries; a wrong password makes extraction
                // throw, which the catch below handles.
                fz.Password = password;
                fz.ExtractZip(zipFilePath, extractPath, null);

                return extractPath;
            }
            catch (Exception ex)
            {
                // Removes any partly extracted files, so a failed call leaves no folder behind.
                DeleteDirectory(extractPath); // Xóa thư mục nếu lỗi
                throw new Exception("Lỗi giải nén: " + ex.Message);
            }
        }

        public static string CreateTempDirectory()
        {
            string tempPath = Path.GetTempPath();
            string folderName = Guid.NewGuid().ToString();
            string extractPath = Path.Combine(tempPath, folderName);
            Directory.CreateDirectory(extractPath);
            return extractPath;
        }

        public static void DeleteDirectory(string directoryPath)
        {
            try
            {
                // A missing folder is a no-op. Any deletion failure is swallowed, so callers
                // cannot tell whether the folder was actually removed.
                if (Directory.Exists(directoryPath))
                {
                    Directory.Delete(directoryPath, true);
                }
            }
            catch
            {
            }
        }

        public static string ExtractResource(string packResourcePath, string outputFileName)
        {
            // Each call gets its own new temp folder, and the returned file sits directly in it.
            // Deleting the file's parent directory therefore cleans up everything this call
            // created.
            string tempPath = Path.Combine(CreateTempDirectory(), outputFileName);
            Uri resourceUri = new Uri(packResourcePath, UriKind.Relative);

            try
            {
                // The relative URI is resolved against the running WPF application's resources; a
                // resource that is not found is turned into the exception below.
                var resourceStream = Application.GetResourceStream(resourceUri);

                if (resourceStream != null)
                {
                    // Both the resource stream and the output file are closed before the path is
                    // returned.
                    using (Stream stream = resourceStream.Stream)
                    using (FileStream fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(fileStream);
                    }
                    return tempPath;
                }
                else
                {
                    throw new FileNotFoundException("Không tìm thấy gói: " + packResourcePath);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a missing resource, removes the new temp folder and is
                // rethrown as FileNotFoundException with the inner message.
                DeleteDirectory(Path.GetDirectoryName(tempPath)!);
                throw new FileNotFoundException("Lỗi trích xuất gói: " + ex.Message);
            }
        }
    }
}
