using ClosedXML.Excel;
using AlveVel.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExamClient
{
    public class ContestData
    {
        /// <summary>
        /// Indexed first by project, then by question, matching the order in which projects are
        /// listed in the info sheet.
        /// </summary>
        private List<List<Question>> listQuestions;
        private List<string> listProjectPaths;
        private int projectCount;

        /// <summary>
        /// Holds the files the user edits; extractedContestPathCopy is never edited and serves as
        /// the source for RestoreProject.
        /// </summary>
        private string extractedContestPath = string.Empty;
        private string contestPath = string.Empty;

        // Bản giải nén thứ hai của đề gốc, dùng để đặt lại project về trạng thái ban đầu
        public string extractedContestPathCopy = string.Empty;
        /// <summary>
        /// Extract the contest pac file; Store the location of project files to be opened with Excel;
        /// keep a second extracted copy so a project can be restored without extracting the package again
        /// </summary>
        /// <param name="path">Path of the contest pac file in the local/saved directory</param>
        public ContestData(string path, string projectCount, byte[] xlsxBytes)
        {
            contestPath = path;

            // extractedContestPath holds the projects the user works on; extractedContestPathCopy keeps the originals
            try
            {
                extractedContestPath = FileExtractor.ExtractZip(path, ArchiveSettings.PasswordZip);
                // The package is extracted twice so a project can be reset without reopening the
                // archive.
                extractedContestPathCopy = FileExtractor.ExtractZip(path, ArchiveSettings.PasswordZip);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            listProjectPaths = new List<string>();
            listQuestions = new List<List<Question>>();

            // Project paths must be loaded before ClearRedundantFolder, which uses them to skip
            // project files.
            GetInfosFromExcel(xlsxBytes);
            ClearRedundantFolder();
        }

        /// <summary>
        /// Xóa thư mục
        /// </summary>
        public void CleanupTempFiles()
        {
            FileExtractor.DeleteDirectory(extractedContestPath);
            FileExtractor.DeleteDirectory(extractedContestPathCopy);
            // Deletes the whole folder that contains the package file, not just the package
            // itself.
            FileExtractor.DeleteDirectory(Path.GetDirectoryName(contestPath));
            // Also removes the reserve folder filled by ClearRedundantFolder.
            FileExtractor.DeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ArchiveSettings.RedundantFolder));
        }

        /// <summary>
        /// Xóa project file cụ thể. Giúp tái lập đề thi khi user nhấn Check lần thứ hai trở lên
        /// </summary>
        /// <param name="index">Vị trí project trong danh sách projects</param>
        private void DeleteSpecificProjectFile(int index)
        {
            try
            {
                string projectFilePath = listProjectPaths[index];
                if (File.Exists(projectFilePath))
                {
                    File.Delete(projectFilePath);
                }
                else
                {
                    // Falls back to a file with the same base name but any extension, matched
                    // case-insensitively.
                    projectFilePath = FindFileByNameInPath(extractedContestPath, Path.GetFileNameWithoutExtension(projectFilePath));

                    if (File.Exists(projectFilePath))
                    {
                        File.Delete(projectFilePath);
                    }
                }
            }
            catch { }
        }

        private string FindFileByNameInPath(string folder, string fileNameWithoutExt)
        {
            // Returns null when nothing matches; only the top level of the folder is searched.
            return Directory.GetFiles(folder)
            .FirstOrDefault(file =>
                Path.GetFileNameWithoutExtension(file)
                    .Equals(fileNameWithoutExt, StringComparison.OrdinalIgnoreCase));
        }


        /// <summary>
        /// Đặt lại đề thi project cụ thể
        /// </summary>
        /// <param name="index">Vị trí project trong danh sách projects</param>
        public void RestoreProject(int index)
        {
            DeleteSpecificProjectFile(index);

            // Copies from the untouched extraction by file name, so project names must be unique
            // in the package root.
            File.Copy(Path.Combine(extractedContestPathCopy, Path.GetFileName(listProjectPaths[index])), listProjectPaths[index], true);
        }

        /// <summary>
        /// Đọc tất cả dữ liệu từ file excel 
        /// </summary>
        private void GetInfosFromExcel(byte[] bytes)
        {

            using var stream = new MemoryStream(bytes);
            using var workbook = new XLWorkbook(stream);

            //0. For Project Paths, possible answer and score of test
            var infoSheet = workbook.Worksheet(1);

            // Project count is read from cell C2 of the first sheet and throws if it is not an
            // integer.
            this.projectCount = int.Parse(infoSheet.Cell(2, 3).GetString());
            for (int i = 0; i < projectCount; i++)
            {
                listQuestions.Add(new List<Question>());
            }

            for (int i = 0; i < projectCount; i++)
            {
                // Project file names are listed in column C from row 5, one row per project.
                listProjectPaths.Add(Path.Combine(extractedContestPath, infoSheet.Cell(i + 5, 3).GetString()));
            }

            for (int i = 0; i < projectCount; i++)
            {
                // Question count for each project is in column D of the same row; the questions
                // are on sheet 2 + i.
                int numberOfQuestions = int.Parse(infoSheet.Cell(5 + i, 4).GetString());
                var questionSheet = workbook.Worksheet(2 + i);

                for (int j = 0; j < numberOfQuestions; j++)
                {
                    Question q = new Question();
                    q.Content = questionSheet.Cell(1 + j, 2).GetString();
                    // A missing or non-numeric score becomes 0 instead of throwing.
                    q.Score = int.TryParse(questionSheet.Cell(1 + j, 3).GetString(), out int s) ? s : 0;
                    q.Category = questionSheet.Cell(1 + j, 4).GetString();
                    q.Hint = questionSheet.Cell(1 + j, 5).GetString();

                    listQuestions[i].Add(q);
                }
            }
        }

        //Copy the extra files of the package (not the projects) to the reserve folder
        private void ClearRedundantFolder()
        {
            string reservePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), ArchiveSettings.RedundantFolder);
            try
            {
                if (!Directory.Exists(reservePath))
                {
                    Directory.CreateDirectory(reservePath);
                }

                string[] allFiles = Directory.GetFiles(extractedContestPath);

                foreach (var file in allFiles)
                {
                    // Project paths are full paths under extractedContestPath, so the comparison
                    // matches Directory.GetFiles output.
                    if (listProjectPaths.Contains(file, StringComparer.OrdinalIgnoreCase))
                        continue; // bỏ qua file project của đề

                    string fileName = Path.GetFileName(file);
                    string dest = Path.Combine(reservePath, fileName);
                    // Files already in the reserve folder are overwritten on each load.
                    File.Copy(file, dest, overwrite: true);
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged, so loading the contest continues without the reserve
                // copies.
                Console.WriteLine("Reserve Project Files That Are Created By Student: FAIL!\n" + ex.Message);
            }

        }

        /// <summary>
        /// Lấy câu hỏi
        /// </summary>
        /// <returns>Trả về câu hỏi</returns>
        public string GetContent(int i, int j)
        {
            return listQuestions[i][j].Content;
        }

        /// <summary>
        /// Lấy danh mục câu hỏi
        /// </summary>
        /// <returns>Trả về danh mục câu hỏi</returns>
        public string GetCategory(int i, int j)
        {
            return listQuestions[i][j].Category;
        }

        /// <summary>
        /// Lấy điểm của câu hỏi
        /// </summary>
        /// <returns>Trả về điểm của câu hỏi đó</returns>
        public int GetScore(int i, int j)
        {
            return listQuestions[i][j].Score;
        }

        /// <summary>
        /// Lấy gợi ý câu trả lời
        /// </summary>
        /// <returns>Trả về gợi ý</returns>
        public string GetHint(int i, int j)
        {
            return listQuestions[i][j].Hint;
        }

        /// <summary>
        /// Lấy đường dẫn của file project
        /// </summary>
        /// <returns>Trả về tên đường dẫn</returns>
        public string GetProjectPath(int i)
        {
            return listProjectPaths[i];
        }

        /// <summary>
        /// Lấy số câu hỏi của project
        /// </summary>
        /// <returns>Trả về số lượng câu hỏi của project</returns>
        public int GetQuestionCount(int i)
        {
            return listQuestions[i].Count;
        }

        /// <summary>
        /// Lấy số lượng project
        /// </summary>
        /// <returns>Trả về số lượng project</returns>
        public int GetProjectCount()
        {
            return projectCount;
        }

        /// <summary>
        /// Lấy đường dẫn của các project
        /// </summary>
        /// <returns>Trả về đường dẫn của các project</returns>
        public List<string> GetProjectPaths()
        {
            // Returns the live list; the grader receives this same instance.
            return this.listProjectPaths;
        }

        /// <summary>
        /// Lấy count của các question của từng project
        /// </summary>
        /// <returns>Trả về count của các question của từng project</returns>
        public List<int> GetQuestionCounts()
        {
            var countOfEachProjectQ = new List<int>();
            for (int i = 0; i < projectCount; i++)
            {
                countOfEachProjectQ.Add(listQuestions[i].Count);
            }
            return countOfEachProjectQ;
        }
    }
}
