/*
 * Groups a FileInfo with a last write time and a file pattern.
 */
using System;
using System.IO;

namespace IxtaDor
{
    class FileProp
    {
        public FileInfo File { get; set; }
        public DateTime LastWriteTime { get; set; }  
        public string FilePattern { get; set; }
    }
}
