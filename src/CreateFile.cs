using System;
using System.IO;

namespace IxtaDor
{
    class CreateFile
    {

        public void Create()
        {
            try
            {
                // Missing folder: nothing is written and no error is raised.
                if (Directory.Exists(DirectoryPath))
                {
                    File.WriteAllText(Path.Combine(DirectoryPath, FileName), FileText);
                }

            }
            catch (Exception ex)
            {
                // Errors are only printed, so the caller never learns that a write failed.
                Console.WriteLine(ex.Message);
            }
        }


        public string DirectoryPath { get; set; }
        public string FileName { get; set; }
        public string FileText { get; set; }

    }
}
