/*
 * Writes FileText to FileName inside DirectoryPath, once those properties are set; Create writes
 * only when the directory already exists.
 */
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
                // A missing directory skips the write without any error.
                if (Directory.Exists(DirectoryPath))
                {
                    // WriteAllText replaces an existing file of that name.
                    File.WriteAllText(Path.Combine(DirectoryPath, FileName), FileText);
                }

            }
            catch (Exception ex)
            {
                // Printed, then passed on so that the caller learns that the write failed.
                Console.WriteLine(ex.Message);
                throw;
            }
        }


        public string DirectoryPath { get; set; }
        public string FileName { get; set; }
        public string FileText { get; set; }

    }
}
