using AlveVel.Models;
using Strings;
using System.Reflection;


namespace ExamClient
{
    /// <summary>
    /// Holds one list of pass/fail flags per project, indexed by project then question, and runs a
    /// grading assembly loaded from bytes through reflection.
    /// </summary>
    public class AnswerGrader
    {
        private List<string> filePaths;
        private byte[] graderBytes;
        private object configInstance;
        private Type configType;
        private List<List<bool>> listAnswers;

        public AnswerGrader(List<string> filePaths, byte[] graderBytes, List<int> numAnswers)
        {
            this.filePaths = filePaths;
            this.graderBytes = graderBytes;

            // Every flag starts false, so an answer the grader never reports counts as wrong; a
            // count of zero gives an empty inner list.
            listAnswers = new List<List<bool>>();

            // Init all list with false value
            for (int i = 0; i < numAnswers.Count; i++)
            {
                listAnswers.Add(new List<bool>());

                for (int j = 0; j < numAnswers[i]; j++)
                {
                    listAnswers[i].Add(false);
                }
            }
        }

        // Must call before use other function
        public void LoadGrader()
        {
            try
            {
                var grader = Assembly.Load(graderBytes);

                configType = grader.GetType(StringTable.CachedString093());
                if (configType != null)
                {

                    object[] paramArgs = { filePaths };
                    // The grader type must have a constructor taking the list of project paths as
                    // its only argument.
                    configInstance = Activator.CreateInstance(configType, paramArgs);
                }
                else
                {
                    throw new Exception(StringTable.CachedString094());
                }

            }
            catch (Exception ex)
            {
                // Any failure, including the missing-type case, is rethrown as a plain Exception
                // carrying only the message, so the original stack is lost.
                throw new Exception(ex.Message ?? StringTable.CachedString033());
            }
        }

        public void SetDocument(object fileData)
        {
            // Quietly skipped when LoadGrader has not run or failed, so grading then runs against
            // whatever document the grader held before.
            if (configInstance == null || configType == null) { return; }            

            MethodInfo initMethod = configType.GetMethod(StringTable.CachedString095());
            if (initMethod != null)
            {
                initMethod.Invoke(configInstance, new object[] { fileData });
            }
        }

        public void ResetAnswers(int project)
        {
            // Only an empty outer list is guarded; a project outside the range still throws.
            if (listAnswers == null || listAnswers.Count == 0)
                return;

            for (int i = 0; i < listAnswers[project].Count; i++)
            {
                listAnswers[project][i] = false;
            }
        }

        public List<bool> GradeSlide(int project, object file)
        {

            try
            {
                // A failure to hand over the document fails the grading, as the grader would
                // otherwise go on with its previous document.
                SetDocument(file);
            }
            catch (Exception ex)
            {
                throw new Exception(StringTable.CachedString098() + ex.Message);
            }
            

            try
            {
                var method = configType.GetMethod(StringTable.CachedString096());
                if (method != null)
                {
                    object[] args = { project };
                    // The stored list is replaced by the grader's result; if that result is not a
                    // List<bool>, the stored entry becomes null.
                    return listAnswers[project] = method.Invoke(configInstance, args) as List<bool>;
                }
                else
                {
                    throw new Exception(StringTable.CachedString097());
                }
            }
            catch (Exception ex)
            {
                throw new Exception(StringTable.CachedString098() + ex.Message);
            }
        }

        public List<List<bool>> GetAnswers()
        {
            return listAnswers;
        }
    }
}
